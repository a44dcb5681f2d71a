/*
 * Pulls inventory report rows through OData queries and turns them into one item-import XML
 * element. Each request goes either to the API entity set or through the web request URL,
 * depending on the import switch and a minimum extension version. Location codes are read first,
 * then one of three query paths runs, chosen by _sLocationCode and whether _sSummasLoction is
 * "True". Each path writes a location code into every row. Optional cross-references are fetched
 * next, and filter and etag fields are stripped. Rows are then sorted by ItemNo, paired with their
 * matching references and emitted as Item elements.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Linq;


namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// sFilter is expected to be empty or an OData query string starting with "?$filter=".
        /// sAPIEntitySetName is prefixed to that query only on the API route; sWebRequestURL is
        /// used only on the other route.
        /// </summary>
        XElement QueryInventoryReport(string sFilter, JArray Jverify, string sWebRequestURL, string sAPIEntitySetName)
        {
            string sFunctionName = "QueryInventoryReport()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            JArray Jdata = new JArray();
            XElement XDataAll = new XElement(XML_ITEM_IMPORT);

            //Query all location code
            JArray JLocJson = GetInventoryLocation(Jverify);
            // Stays empty unless the cross-reference step fills it, so by default every Item gets
            // an empty CrossReferences element.
            JArray jArrReference = new JArray();

            // The etag is removed from the location rows, which are only read for their address
            // code afterwards.
            foreach (JToken item in JLocJson)
                item[XML_PO_ODATA_ETAG]?.Parent?.Remove();

            // Summed mode with no location filter makes one request with no $skip paging. Every
            // row is tagged with all known locations. For example, locations A and B give
            // "A;B;Unspecified".
            if (_sLocationCode == null && _sSummasLoction == "True")
            {
                //Query all item without filter location code
                Jdata = _bIfEnableApiForImport && TC.Utilities.Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134") ? GetReturnJArrayByAPI(sAPIEntitySetName + sFilter) : GetReturnJArray(sFilter, sWebRequestURL);

                #region Add location code tag
                foreach (var item in Jdata)
                {
                    string locationcode = string.Empty;
                    int i = 0;
                    foreach (var temp in JLocJson)
                    {
                        if (i == 0)
                        {
                            locationcode = temp[BSP_FIELD_ADDRESS_CODE].ToString();
                            i += 1;
                        }
                        else
                        {
                            locationcode = string.Format("{0};{1}", locationcode, temp[BSP_FIELD_ADDRESS_CODE].ToString());
                        }
                    }
                    item[XML_PO_LOCATION_CODE] = locationcode + ";Unspecified";
                }
                #endregion
            }
            else if (_sLocationCode != null && _sSummasLoction == "True")
            {
                List<string> listRes = new List<string>();
                string sPath = string.Empty;
                // The first entry of listRes is used below with its first and last characters
                // dropped, wrapped in parentheses and ANDed onto sFilter. With an empty sFilter it
                // becomes the whole $filter.
                SplitFilterParam(_sLocationCode, ';', "Location_Filter", listRes, Jverify);
                if (!string.IsNullOrEmpty(sFilter))
                    sPath = string.Format("{0} and ({1})", sFilter, listRes[0].Substring(1, listRes[0].Length - 2)) + string.Format("&$top={0}", _iPullRecordEachTime);
                else
                    sPath = string.Format("?$filter={0}", listRes[0].Substring(1, listRes[0].Length - 2)+ string.Format("&$top={0}", _iPullRecordEachTime));
                //Query all item with location code
                Jdata = _bIfEnableApiForImport && TC.Utilities.Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134") ? GetReturnJArrayByAPI(sAPIEntitySetName + sPath) : GetReturnJArray(sPath, sWebRequestURL);

                JArray jPullResults = Jdata;
                int iNextRowNumber = _iPullRecordEachTime;
                // The placeholder is filled with the running offset for each further page by
                // string.Format.
                sPath += "&$skip={0}";

                // Paging stops at the first page shorter than _iPullRecordEachTime. With a page
                // size of 100, pages at skip 100, 200 and so on are fetched until one returns
                // fewer than 100 rows. JArray.Merge appends each page to Jdata.
                while (jPullResults.Count == _iPullRecordEachTime )
                {
                    string sCurrentPullPath = string.Format(sPath, iNextRowNumber);
                    jPullResults = _bIfEnableApiForImport && TC.Utilities.Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134") ? GetReturnJArrayByAPI(sAPIEntitySetName + sCurrentPullPath) : GetReturnJArray(sCurrentPullPath, sWebRequestURL);
                    iNextRowNumber += _iPullRecordEachTime;
                    Jdata.Merge(jPullResults);
                }

                foreach (var item in Jdata) 
                {
                    // In summed mode the row's own Location_Filter is kept as its location code,
                    // with '|' separators turned into ';'.
                    item[XML_PO_LOCATION_CODE] = item["Location_Filter"].ToString().Replace('|', ';');
                }
            }
            else
            {
                // Per-location mode runs one paged query for each location code, and the results
                // are concatenated in location order.
                List<string> listRes = new List<string>();
                foreach (var item in JLocJson)
                {
                    listRes.Add(item[BSP_FIELD_ADDRESS_CODE]?.ToString());
                }
                // With no configured location, an empty code is also queried, so rows whose
                // Location_Filter is blank are pulled and later tagged "Unspecified".
                if (_sLocationCode == null) 
                {
                    listRes.Add(string.Empty);
                }

                //Query all item with location code
                JArray jArrCombineResult = new JArray();
                int iRowCountForPerQuery = _iPullRecordEachTime;
                // Only the text between the first and second '=' of sFilter is kept. For example,
                // "?$filter=No eq 'X'" becomes " and No eq 'X'", appended after the location
                // condition.
                string sExtraFilter = string.IsNullOrEmpty(sFilter) ? string.Empty : " and " + sFilter.Split('=')[1]; //相同字段取最后一个Filter 和baspublisher格式
                foreach (string temp_code in listRes)
                {
                    // The skip offset restarts at one page for each location, because each
                    // location is paged separately.
                    int iRowNumRecord = _iPullRecordEachTime;
                    string sPath = "?$filter=Location_Filter eq '" + temp_code.ToURLString() + "'" + sExtraFilter;
                    JArray jArrPullResult = _bIfEnableApiForImport && TC.Utilities.Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134") ? GetReturnJArrayByAPI(sAPIEntitySetName + sPath + string.Format("&$top={0}", iRowCountForPerQuery)) : GetReturnJArray(sPath + string.Format("&$top={0}", iRowCountForPerQuery), sWebRequestURL);
                    jArrCombineResult.Merge(jArrPullResult);
                    while (jArrPullResult.Count() == _iPullRecordEachTime)
                    {
                        jArrPullResult = _bIfEnableApiForImport && TC.Utilities.Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134") ? GetReturnJArrayByAPI(sAPIEntitySetName + sPath + string.Format("&$top={0}&$skip={1}", iRowCountForPerQuery, iRowNumRecord)) : GetReturnJArray(sPath + string.Format("&$top={0}&$skip={1}", iRowCountForPerQuery, iRowNumRecord), sWebRequestURL);
                        iRowNumRecord += _iPullRecordEachTime;
                        jArrCombineResult.Merge(jArrPullResult);
                    }
                }
                Jdata = jArrCombineResult;
                #region Add location code tag
                foreach (var j_item in Jdata)
                {
                    // Single quotes are removed from Location_Filter, and an empty result becomes
                    // "Unspecified".
                    j_item[XML_PO_LOCATION_CODE] = string.IsNullOrEmpty(j_item["Location_Filter"].ToString().Replace("'", string.Empty)) ? "Unspecified" : j_item["Location_Filter"].ToString().Replace("'", string.Empty);
                }
                #endregion
            }

            #region XRef
            //DCM-3134 query catalog item Xref
            if (TC.Utilities.Extension.Validate(_vPRIVARAExtVersion, ">=", "8.6.0.69") && TC.Utilities.Extension.Validate(_vBCVersion, ">=", "17"))
            {
                if (_bIfPullItemXRef || !string.IsNullOrEmpty(_sPullItemXRefFor))
                {
                    QueryInventoryItemXRef(Jdata, ref jArrReference);
                }
            }
            #endregion
            // These fields would otherwise become XML elements. Location_Filter can be dropped
            // here only because its value was already copied into the location code tag above.
            foreach (var item in Jdata)
            {
                item[XML_PO_ODATA_ETAG]?.Parent?.Remove();

                item["Global_Dimension_1_Filter"]?.Parent?.Remove();
                item["Global_Dimension_2_Filter"]?.Parent?.Remove();
                item["Location_Filter"]?.Parent?.Remove();
                item["Drop_Shipment_Filter"]?.Parent?.Remove();
                item["Variant_Filter"]?.Parent?.Remove();
                item["Lot_No_Filter"]?.Parent?.Remove();
                item["Serial_No_Filter"]?.Parent?.Remove();
                item["Unit_of_Measure_Filter"]?.Parent?.Remove();
                item["Bin_Filter"]?.Parent?.Remove();
                item["Date_Filter"]?.Parent?.Remove();
            }

            // Items are sorted by ItemNo as strings. A reference belongs to an item when either
            // its Item_No or its number equals the ItemNo. Each reference field falls back between
            // two key spellings, such as "Description" and "description", so rows in either shape
            // map to the same values.
            var items =
from jItem in Jdata.OrderBy(item => item["ItemNo"].ToString())
select new
{
    item = jItem,
    xref =
   from reference in jArrReference.OrderBy(reference => reference["Item_No"]?.ToString()).ThenBy(reference => reference["number"]?.ToString()).ThenBy(reference => reference["Reference_Type"]?.ToString()).ThenBy(reference => reference[XML_CROSS_REFERENCE_TYPE]?.ToString()).Where(reference => ((reference["Item_No"]?.ToString() == jItem["ItemNo"].ToString()) || (reference["number"]?.ToString() == jItem["ItemNo"].ToString())))
    select new
           {
               Reference_No = !string.IsNullOrEmpty(reference["Item_No"]?.ToString()) ? reference["Item_No"]?.ToString() : reference["number"]?.ToString(),  
               Variant_Code = !string.IsNullOrEmpty(reference["Variant_Code"]?.ToString()) ? reference["Variant_Code"]?.ToString() : reference[XML_PO_LINE_VAR_CODE]?.ToString(),
               Reference_No_ = !string.IsNullOrEmpty(reference["Reference_No"]?.ToString()) ? reference["Reference_No"]?.ToString() : reference[XML_CROSS_REFERENCE_NUMBER]?.ToString(),
               Unit_of_Measure = !string.IsNullOrEmpty(reference["Unit_of_Measure"]?.ToString()) ? reference["Unit_of_Measure"]?.ToString() : reference["unitOfMeasure"]?.ToString(),
               Description = !string.IsNullOrEmpty(reference["Description"]?.ToString()) ? reference["Description"]?.ToString() : reference["description"]?.ToString(),
               Description_2 = !string.IsNullOrEmpty(reference["Description_2"]?.ToString()) ? reference["Description_2"]?.ToString() : reference["description2"]?.ToString(),
               Reference_Type = !string.IsNullOrEmpty(reference["Reference_Type"]?.ToString()) ? reference["Reference_Type"]?.ToString() : reference[XML_CROSS_REFERENCE_TYPE]?.ToString(),
               Reference_Type_No = !string.IsNullOrEmpty(reference["Reference_Type_No"]?.ToString()) ? reference["Reference_Type_No"]?.ToString() : reference[XML_CROSS_REFERENCE_TYPE_NUMBER]?.ToString()
           }
};
            // Blank or whitespace-only values become empty elements. Each Item lists its fields in
            // JSON property order, followed by CrossReferences.
            XElement XData = new XElement(XML_ITEM_IMPORT, new XElement("AccountID"), from item in items
                                                             select new XElement("Item", from field in item.item.Children<JProperty>() select new XElement(field.Name, (string.IsNullOrEmpty(field.Value?.ToString()?.Trim()) ? null : field.Value.ToString())),
                                                                     new XElement("CrossReferences", from reference in item.xref select new XElement("CrossReference", new XElement(XML_CROSS_REFERENCE_NUMBER, reference.Reference_No_), new XElement(XML_PO_LINE_VAR_CODE, reference.Variant_Code),new XElement("description",reference.Description), new XElement("description2",reference.Description_2),new XElement("unitOfMeasure",reference.Unit_of_Measure), new XElement(XML_CROSS_REFERENCE_TYPE, reference.Reference_Type), new XElement(XML_CROSS_REFERENCE_TYPE_NUMBER, reference.Reference_Type_No)))));

            // The built element is nested inside another element with the same XML_ITEM_IMPORT
            // name, so callers receive that name twice in the hierarchy.
            XDataAll.Add(XData);
            return XDataAll;
        }
    }
}
