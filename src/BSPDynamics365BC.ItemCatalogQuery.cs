/*
 * Builds an item catalog as XML by pulling every item page from a remote OData source, plus
 * per-location inventory, attributes, variants, variant stock details, translations, cross
 * references and price lists. Each data set is fetched in pages of _iPullRecordEachTime records,
 * and paging stops at the first page that comes back short. Version checks on _vPRIVARAExtVersion,
 * and in one case _vBCVersion, decide which data sets are fetched and which endpoint shapes are
 * used. Configuration flags decide whether the optional sets are fetched. The collected arrays are
 * then joined in memory to each item by item number and written out as nested XML elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using System.Data;
using Obdalia.Int.Platform.PropertyMgr;
using Obdalia.Int.Pub.Log;
using System.Data.SqlClient;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Web.UI;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Returns a TRANSACTION_CATALOG element that wraps a second TRANSACTION_CATALOG element
        /// holding an empty AccountID and one Item element per fetched item, sorted by ItemNo.
        /// sFilter is an optional item query prefix; when it is not empty, paging options are added
        /// after it with "&amp;". sAPIEntitySetName is used only on the API route, and
        /// sWebRequestURL is used only on the web service route. Any exception from a fetch or from
        /// date parsing leaves the method without a result. The method also changes _sCurrencyCode
        /// when the DEFAULT currency rule applies.
        /// </summary>
        private XElement QueryItemCatalog(string sFilter, JArray Jverify, string sWebRequestURL, string sAPIEntitySetName)
        {
            string sMethod = "QueryItemCatalog()";
            // The matching LogMethodEnded call is reached only on success, because the catch block
            // rethrows.
            LogMethodStarted(_sCLASS_NAME, sMethod);

            // Outer wrapper that is returned; the fully built catalog element is added to it at
            // the end.
            XElement xeCatalog = new XElement(TRANSACTION_CATALOG);
            
            // Collects every item page. It is the source for the final item list and the input for
            // the cross reference query.
            JArray JArrTempItem = new JArray();
            JArray jArrInventoryByLocation = new JArray();
            JArray jArrPriceList = new JArray();
            JArray jArrCustomer = new JArray();
            JArray jArrAttribute = new JArray();
            JArray jArrVariant = new JArray();
            JArray jArrSKU = new JArray();
            JArray jArrTranslation = new JArray();
            // Location codes used to build the inventory and variant detail filters. It is filled
            // from the fetched locations and then from the blank location added below.
            List<string> location_filter = new List<string>();
            JArray jArrReference = new JArray();
            try
            {
                // Location records supply both the filter codes and the Location elements written
                // for each item.
                JArray JLocation = GetInventoryLocation(Jverify);

                foreach (JToken tLocation in JLocation)
                {
                    location_filter.Add(tLocation[BSP_FIELD_ADDRESS_CODE]?.ToString());
                }

                // add a blank, unspecified location
                JObject jLocationUnspecified = new JObject();
                // The blank location lets stock recorded without a location code be matched and
                // reported. Every item gets a Location element for it, named "Unspecified".
                jLocationUnspecified.Add(new JProperty(BSP_FIELD_ADDRESS_CODE, string.Empty));
                jLocationUnspecified.Add(new JProperty("Name", "Unspecified"));
                JLocation.Add(jLocationUnspecified);
                // Its empty code also produces a "(… eq '')" clause in the location filters below.
                location_filter.Add(jLocationUnspecified[BSP_FIELD_ADDRESS_CODE].ToString());

                // The skip starts at one page size, because the first request below already
                // fetches the first page with no skip.
                int iRecord = _iPullRecordEachTime;
                int iRecordSkip = _iPullRecordEachTime;

                // Without an item filter, the paging options start the query string themselves.
                string sItemQuery = string.IsNullOrEmpty(sFilter) ? "?" : sFilter + "&";
                JArrTempItem = _bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134")
                    ? GetReturnJArrayByAPI(sAPIEntitySetName + sItemQuery + string.Format("$top={0}", iRecord))
                    : GetReturnJArray(sItemQuery + string.Format("$top={0}", iRecord), sWebRequestURL);

                JArray JArrItems = JArrTempItem;
                // Keeps paging while the last page was full. Example with a page size of 500 and
                // 1200 items: the first page returns 500, then skip 500 returns 500, then skip
                // 1000 returns 200 and the loop ends. A filter that matches exactly a multiple of
                // 500 costs one extra request, which returns an empty page.
                while (JArrItems.Count() == _iPullRecordEachTime)
                {
                    JArrItems = new JArray();
                    string strFilter = sItemQuery + string.Format("$top={0}&$skip={1}", iRecord, iRecordSkip);
                    JArrItems = _bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134")
                        ? GetReturnJArrayByAPI(sAPIEntitySetName + strFilter)
                        : GetReturnJArray(strFilter, sWebRequestURL);
                    iRecordSkip += _iPullRecordEachTime;

                    // Merge on two arrays appends the new page's records to the end of
                    // JArrTempItem, so pages keep their request order.
                    JArrTempItem.Merge(JArrItems);
                }

                // Shared paging counters for the rest of the method. Each later block resets them
                // before it starts its own paging.
                int Irecord = _iPullRecordEachTime;
                int iSkip = _iPullRecordEachTime;

                // Get all the inventories by location.
                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.1.172"))
                {
                    // Newer route: one query across all locations. Example with codes A and B plus
                    // the blank one: "?$top=500&$filter=((locationCode eq 'A') or (locationCode eq
                    // 'B') or (locationCode eq '')) and quantity ne 0".
                    string sFilterInventoryByLocation = string.Format("?$top={0}", Irecord);
                    if (location_filter.Count() > 0)
                    {
                        string sInventoryLocationFilter = string.Empty;
                        location_filter.ForEach(i =>
                        {
                            if (!string.IsNullOrEmpty(sInventoryLocationFilter))
                            {
                                sInventoryLocationFilter += " or ";
                            }
                            sInventoryLocationFilter += "(locationCode eq '" + i.ToURLString() + "')";
                        });

                        if (!string.IsNullOrEmpty(sInventoryLocationFilter))
                        {
                            // Zero-quantity rows are excluded here, so an item with no stock at a
                            // location ends up with an empty Location_Inventory_Qty.
                            sFilterInventoryByLocation += "&$filter=(" + sInventoryLocationFilter + ") and quantity ne 0";
                        }
                    }

                    // Results carry itemNo, locationCode and quantity, which the item projection
                    // below matches against.
                    JArray jArrTempInventoryByLocation = GetReturnJArray(sFilterInventoryByLocation, "PRIVARAInventoryByLocation");
                    jArrInventoryByLocation.Merge(jArrTempInventoryByLocation);

                    // The paging request repeats the full filter, including $top, and only adds
                    // $skip.
                    while (jArrTempInventoryByLocation.Count() == _iPullRecordEachTime)
                    {
                        jArrTempInventoryByLocation = GetReturnJArray(sFilterInventoryByLocation + string.Format("&$skip={0}", iSkip), "PRIVARAInventoryByLocation");
                        iSkip += _iPullRecordEachTime;
                        jArrInventoryByLocation.Merge(jArrTempInventoryByLocation);
                    }
                }
                else
                {
                    // Older route: the item condition is taken from the text after the first '='
                    // in sFilter. For example, "?$filter=ItemNo eq 'X'" gives " and ItemNo eq
                    // 'X'". With no item filter, inventory for all items is requested.
                    string sItemNoFilter = string.IsNullOrEmpty(sFilter) 
                                            ? string.Empty
                                            : " and " + sFilter.Split('=')[1];
                    foreach (string sLocation in location_filter)
                    {
                        // Paging restarts for each location, because every location is a separate
                        // query.
                        iSkip = _iPullRecordEachTime;
                        // One query per location, limited to nonzero inventory. Only ItemNo,
                        // inventory and Location_Filter are selected; the projection below matches
                        // on these field names.
                        string sFilterInventoryByLocation = "?$filter=inventory ne 0 and Location_Filter eq '"
                                                            + sLocation.ToURLString()
                                                            + "'"
                                                            + sItemNoFilter
                                                            + "&$select=ItemNo,inventory,Location_Filter";

                        JArray jArrTempInventoryByLocation = GetReturnJArray(sFilterInventoryByLocation, sWebRequestURL);

                        jArrInventoryByLocation.Merge(jArrTempInventoryByLocation);

                        while (jArrTempInventoryByLocation.Count() == _iPullRecordEachTime)
                        {

                            // The first request for a location has no $top, so the server's
                            // default page size applies. Later requests set $top and $skip
                            // explicitly, and the loop goes on only while a page holds exactly
                            // _iPullRecordEachTime rows.
                            jArrTempInventoryByLocation = GetReturnJArray(sFilterInventoryByLocation + string.Format("&$top={0}&$skip={1}", Irecord, iSkip), sWebRequestURL);
                            iSkip += _iPullRecordEachTime;
                            jArrInventoryByLocation.Merge(jArrTempInventoryByLocation);
                        }
                    }
                }

                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.1.113"))
                {
                    Irecord = _iPullRecordEachTime;
                    iSkip = _iPullRecordEachTime;

                    //Additional query to Item Attributes entities
                    string strFilterAttribute = "?$select=ItemNo,Name,Value,Unit_of_Measure"
                        + string.Format("&$top={0}", Irecord);

                    // All attributes are fetched with no item filter, even when sFilter limits the
                    // items. They are matched to items in memory by ItemNo.
                    JArray jArrTempAttribute = GetReturnJArray(strFilterAttribute, "PRIVARAItemAttribute");
                    jArrAttribute.Merge(jArrTempAttribute);

                    // Same full-page paging rule. The select list is rebuilt with $top and $skip
                    // for each further page.
                    while (jArrTempAttribute.Count() == _iPullRecordEachTime)
                    {
                        jArrTempAttribute = new JArray();
                        jArrTempAttribute = GetReturnJArray("?$select=ItemNo,Name,Value,Unit_of_Measure"
                        + string.Format("&$top={0}&$skip={1}", Irecord, iSkip), "PRIVARAItemAttribute");
                        iSkip += _iPullRecordEachTime;
                        jArrAttribute.Merge(jArrTempAttribute);
                    }

                    //Additional query to Item Variants entities
                    iSkip = _iPullRecordEachTime;

                    // Variant headers are also fetched for all items. Their ItemNo and Code form
                    // the key that joins them to the variant detail rows.
                    string strFilterVariant = "?$select=ItemNo,Code,Description,Description_2"
                        + string.Format("&$top={0}", Irecord);
                    JArray jArrTempVariant = GetReturnJArray(strFilterVariant, "PRIVARAItemVariant");
                    jArrVariant.Merge(jArrTempVariant);

                    while (jArrTempVariant.Count() == _iPullRecordEachTime)
                    {
                        jArrTempVariant = new JArray();
                        jArrTempVariant = GetReturnJArray("?$select=ItemNo,Code,Description,Description_2"
                        + string.Format("&$top={0}&$skip={1}", Irecord, iSkip), "PRIVARAItemVariant");
                        iSkip += _iPullRecordEachTime;
                        jArrVariant.Merge(jArrTempVariant);
                    }
                }

                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.123") && _bPullItemVariantDetails)
                {
                    //Additional query to Item Variant Details entities
                    Irecord = _iPullRecordEachTime;
                    iSkip = _iPullRecordEachTime;

                    // The selected fields are the ones read back in the variant join: Variant_Code
                    // for the key, and Location_Code plus the four quantities for the output.
                    string strVariantDetails = "?$select=ItemNo,Variant_Code,Location_Code,Qty_on_Purch_Order,Qty_on_Sales_Order,Qty_on_Hand,Qty_in_Transit" + string.Format("&$top={0}", Irecord);
                    string sInventoryLocationFilter = string.Empty;

                    // Builds the same OR chain of location codes as the inventory query, this time
                    // on Location_Code and including the blank code.
                    if (location_filter.Count() > 0)
                    {
                        location_filter.ForEach(i =>
                        {
                            if (!string.IsNullOrEmpty(sInventoryLocationFilter))
                            {
                                sInventoryLocationFilter += " or ";
                            }
                            sInventoryLocationFilter += "(Location_Code eq '" + i.ToURLString() + "')";
                        });

                        if (!string.IsNullOrEmpty(sInventoryLocationFilter))
                        {
                            strVariantDetails += "&$filter=(" + sInventoryLocationFilter + ")";
                        }
                    }

                    // Uses the same API-or-web-service rule as the item query, with the version
                    // check against 8.10.0.134.
                    JArray jArrTempVariantDetails = _bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134")
                        ? GetReturnJArrayByAPI(WEBSERVICE_API_ITEM_VARIANT + strVariantDetails)
                        : GetReturnJArray(strVariantDetails, "PRIVARAItemVariantDetails");

                    jArrSKU.Merge(jArrTempVariantDetails);

                    while (jArrTempVariantDetails.Count() == _iPullRecordEachTime)
                    {
                        jArrTempVariantDetails = new JArray();
                        // The query is rebuilt for each page because strVariantDetails already
                        // holds a $top without a skip. The location filter has to be added again
                        // so paging stays within the same result set.
                        string strVariantDetailsLoop = "?$select=ItemNo,Variant_Code,Location_Code,Qty_on_Purch_Order,Qty_on_Sales_Order,Qty_on_Hand,Qty_in_Transit"
                            + string.Format("&$top={0}&$skip={1}", Irecord, iSkip);

                        if (!string.IsNullOrEmpty(sInventoryLocationFilter))
                        {
                            strVariantDetailsLoop += "&$filter=(" + sInventoryLocationFilter + ")";
                        }

                        jArrTempVariantDetails = _bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134")
                            ? GetReturnJArrayByAPI(WEBSERVICE_API_ITEM_VARIANT + strVariantDetailsLoop)
                            : GetReturnJArray(strVariantDetailsLoop, "PRIVARAItemVariantDetails");

                        iSkip += _iPullRecordEachTime;
                        jArrSKU.Merge(jArrTempVariantDetails);
                    }
                }

                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.232") && _bPullItemTranslation)
                {
                    //Additional query to Item Translations entities
                    Irecord = _iPullRecordEachTime;
                    iSkip = _iPullRecordEachTime;
                    string strFilterTranslation = string.Format("?$top={0}", Irecord);

                    // All translations are requested without an item or location filter.
                    JArray jArrTempTranslation = GetReturnJArray(strFilterTranslation, "ItemTranslations");
                    jArrTranslation.Merge(jArrTempTranslation);

                    while (jArrTempTranslation.Count() == _iPullRecordEachTime)
                    {
                        jArrTempTranslation = new JArray();
                        jArrTempTranslation = GetReturnJArray(string.Format("?$top={0}&$skip={1}", Irecord, iSkip), "ItemTranslations");
                        iSkip += _iPullRecordEachTime;
                        jArrTranslation.Merge(jArrTempTranslation);
                    }
                }

                // verify that the web app has item reference entity
                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.6.0.69") && Extension.Validate(_vBCVersion, ">=", "17"))
                {
                    // Cross references are fetched only on these versions, and only when
                    // _bIfPullItemXRef is set or _sPullItemXRefFor is not empty.
                    if ((_bIfPullItemXRef || !string.IsNullOrEmpty(_sPullItemXRefFor)))
                    {
                        // Receives the collected items and fills jArrReference. The projection
                        // accepts reference records in either of two field shapes.
                        QueryInventoryItemXRef(JArrTempItem, ref jArrReference);
                    }
                }

                // append price list
                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.165") && _bPullItemPriceList)
                {
                    Irecord = _iPullRecordEachTime;
                    iSkip = _iPullRecordEachTime;

                    string sFilterPriceList = string.Format("?$top={0}", Irecord);
                    string sFilterPriceListSpecific = string.Empty;
                    // 0001-01-01 stands for an unset date, so each date condition also lets rows
                    // with that value through. The projection below later writes that value as an
                    // empty string.
                    string sDateFilter = "0001-01-01";

                    // With no configured range, only lines valid today are kept. For example, on
                    // 2024-03-10 the filter is "(Starting_Date le 2024-03-10 or Starting_Date eq
                    // 0001-01-01) and (Ending_Date ge 2024-03-10 or Ending_Date eq 0001-01-01 )".
                    if (string.IsNullOrEmpty(_sPriceListStartDate) && string.IsNullOrEmpty(_sPriceListEndDate))
                    {
                        string sDateStr = DateTime.Now.ToString("yyyy-MM-dd");

                        sFilterPriceListSpecific += "(Starting_Date le " + sDateStr + " or Starting_Date eq " + sDateFilter
                            + ") and (Ending_Date ge " + sDateStr + " or Ending_Date eq " + sDateFilter + " )";
                    }
                    else
                    {
                        // Configured dates go through Convert.ToDateTime, so a value that cannot
                        // be parsed throws here and ends the whole catalog query. The formatted
                        // values are yyyy-MM-dd.
                        string sCurrentDateTime = !string.IsNullOrEmpty(_sPriceListStartDate)
                            ? Convert.ToDateTime($"{_sPriceListStartDate}").ToString("yyyy-MM-dd")
                            : string.Empty;
                        
                        string sCurrentDateTimeLE = !string.IsNullOrEmpty(_sPriceListEndDate)
                            ? Convert.ToDateTime($"{_sPriceListEndDate}").ToString("yyyy-MM-dd")
                            : string.Empty;
                        if (!string.IsNullOrEmpty(_sPriceListStartDate) && !string.IsNullOrEmpty(_sPriceListEndDate))
                        {
                            // With both dates set, a line is kept when its own range overlaps the
                            // configured one: it starts on or before the configured end and ends
                            // on or after the configured start. Open dates of 0001-01-01 count as
                            // matching.
                            sFilterPriceListSpecific += "((Starting_Date le " + sCurrentDateTimeLE + " or Starting_Date eq " + sDateFilter
                                + ")and (Ending_Date ge " + sCurrentDateTime + " or Ending_Date eq " + sDateFilter + ")) ";
                        }
                        else
                        {
                            // With only one bound set, only that side is checked: the end date
                            // against the start bound, or the start date against the end bound.
                            if (!string.IsNullOrEmpty(_sPriceListStartDate) && string.IsNullOrEmpty(_sPriceListEndDate))
                            {
                                sFilterPriceListSpecific += "(Ending_Date ge " + sCurrentDateTime + " or Ending_Date eq " + sDateFilter + ") ";
                            }

                            if (!string.IsNullOrEmpty(_sPriceListEndDate) && string.IsNullOrEmpty(_sPriceListStartDate))
                            {
                                sFilterPriceListSpecific += "(Starting_Date le " + sCurrentDateTimeLE + " or Starting_Date eq " + sDateFilter + ") ";
                            }
                        }
                    }
                    // Every branch above yields a clause, so $filter is always present here. The
                    // customer and currency clauses below are therefore appended to it with "
                    // and".
                    if (!string.IsNullOrEmpty(sFilterPriceListSpecific))
                    {
                        // Lines with a Source_Type of Campaign are always excluded.
                        sFilterPriceList += string.Format("&$filter=(Source_Type ne 'Campaign') and ({0})", sFilterPriceListSpecific);
                    }

                    #region retrieve all the currency code by the price list
                    // _sCustomerNO is a semicolon-separated list. With no customers set, no
                    // Source_No restriction is added.
                    List<string> sListCustomerNo = new List<string>();
                    if (_sCustomerNO != null)
                    {
                        sListCustomerNo = _sCustomerNO.Split(';').ToList();
                    } 
                    else
                    {
                        sListCustomerNo = new List<string>();
                    }

                    if (sListCustomerNo.Count() > 0)
                    {
                        // The added empty entry also admits price lines with a blank Source_No.
                        // For example, "C1;C2" produces three Source_No clauses: C1, C2 and ''.
                        sListCustomerNo.Add("");
                        string sPriceListCustomerFilter = string.Empty;
                        string sCustCurrencyFilter = string.Empty;
                        
                        // One pass builds two filters: Source_No for price lines and number for
                        // the customer lookup. Both cover the same customer list.
                        sListCustomerNo.ForEach(i =>
                        {
                            if (!string.IsNullOrEmpty(sPriceListCustomerFilter))
                            {
                                sPriceListCustomerFilter += " or ";
                            }
                            sPriceListCustomerFilter += "(Source_No eq '" + i.ToURLString() + "')";

                            if (!string.IsNullOrEmpty(sCustCurrencyFilter))
                            {
                                sCustCurrencyFilter += " or ";
                            }
                            sCustCurrencyFilter += "(number eq '" + i.ToURLString() + "')";
                        });

                        if (!string.IsNullOrEmpty(sPriceListCustomerFilter))
                        {
                            sFilterPriceList += " and (" + sPriceListCustomerFilter + ") ";
                        }

                        // A currency setting that contains DEFAULT, ignoring case, means each
                        // listed customer's own currency code is looked up and used.
                        if (_sCurrencyCode != null && _sCurrencyCode.ToUpper().Contains("DEFAULT"))
                        {
                            if (!string.IsNullOrEmpty(sCustCurrencyFilter))
                            {
                                // The customer filter becomes the start of the query string, and
                                // $top and $skip are added after it.
                                sCustCurrencyFilter = "?$filter=(" + sCustCurrencyFilter + ")";
                            }

                            Irecord = _iPullRecordEachTime;
                            iSkip = _iPullRecordEachTime;
                            // Customers are read from the XML_PARTNER_WORKFLOWCUSTOMERS endpoint,
                            // using the same full-page paging rule as the other queries.
                            JArray jArrTempCust = GetReturnJArray(sCustCurrencyFilter + string.Format("&$top={0}", Irecord), XML_PARTNER_WORKFLOWCUSTOMERS);

                            jArrCustomer.Merge(jArrTempCust);

                            while (jArrTempCust.Count() == _iPullRecordEachTime)
                            {
                                jArrTempCust = new JArray();
                                jArrTempCust = GetReturnJArray(sCustCurrencyFilter  + string.Format("&$top={0}&$skip={1}", Irecord, iSkip), XML_PARTNER_WORKFLOWCUSTOMERS);
                                iSkip += _iPullRecordEachTime;
                                jArrCustomer.Merge(jArrTempCust);
                            }

                            // Appends each customer's currency to the _sCurrencyCode field,
                            // separated by ';'. This changes the configured value for the rest of
                            // this object's life. For example, "Default" with customers in EUR and
                            // a blank currency becomes "Default;EUR;".
                            foreach (var cust in jArrCustomer)
                            {
                                if(!string.IsNullOrEmpty(_sCurrencyCode))
                                {
                                    _sCurrencyCode += ";";
                                }
                                _sCurrencyCode += cust[XML_PUR_CUR_CODE].ToString();
                            }
                        }
                    }
                    
                    string sPriceListCurrencyFilter2 = string.Empty;
                    List<string> sListCurrencyCodeRev = new List<string>();

                    if (_sCurrencyCode != null)
                    {
                        // The split list may contain blank entries and the DEFAULT marker; both
                        // are skipped when the currency filter is built.
                        sListCurrencyCodeRev = _sCurrencyCode.Split(';').ToList();
                    }
                    else
                    {
                        sListCurrencyCodeRev = new List<string>();
                    }

                    if (sListCurrencyCodeRev.Count() > 0)
                    {
                        // Example: "Default;EUR;USD" yields "(Currency_Code eq 'EUR') or
                        // (Currency_Code eq 'USD')". A list holding only DEFAULT or blanks adds no
                        // currency condition.
                        sListCurrencyCodeRev.ForEach(i =>
                        {
                            if (!string.IsNullOrEmpty(i) && i.ToUpper() != "DEFAULT")
                            {
                                if (!string.IsNullOrEmpty(sPriceListCurrencyFilter2))
                                {
                                    sPriceListCurrencyFilter2 += " or ";
                                }
                                sPriceListCurrencyFilter2 += "(Currency_Code eq '" + i.ToURLString() + "')";
                            }
                        });

                        if (!string.IsNullOrEmpty(sPriceListCurrencyFilter2))
                        {
                            sFilterPriceList += " and (" + sPriceListCurrencyFilter2 + ") ";
                        }
                    }
                    #endregion

                    // Here the API route depends only on _bIfEnableApiForImport, with no version
                    // check. The API entity set is itemPriceLists.
                    JArray jArrTempPriceList = _bIfEnableApiForImport 
                        ? GetReturnJArrayByAPI("itemPriceLists" + sFilterPriceList) 
                        : GetReturnJArray(sFilterPriceList, "PRIVARAInventoryItemPriceList");

                    jArrPriceList.Merge(jArrTempPriceList);

                    Irecord = _iPullRecordEachTime;
                    iSkip = _iPullRecordEachTime;

                    // sFilterPriceList already contains $top and the full filter, so each further
                    // page only adds $skip.
                    while (jArrTempPriceList.Count() == _iPullRecordEachTime)
                    {
                        jArrTempPriceList = _bIfEnableApiForImport 
                            ? GetReturnJArrayByAPI("itemPriceLists" + sFilterPriceList + string.Format("&$skip={0}", iSkip)) 
                            : GetReturnJArray(sFilterPriceList + string.Format("&$skip={0}", iSkip), "PRIVARAInventoryItemPriceList");
                        iSkip += _iPullRecordEachTime;
                        jArrPriceList.Merge(jArrTempPriceList);
                    }
                }

                //Orchestrating the JSON data into XML file consumable by TC Ext
                var items = (from item in JArrTempItem.OrderBy(item => item["ItemNo"]) // use jtoken OrderBy and input func
                             select new
                             {
                                 // For each item, in ItemNo order: every location paired with
                                 // matching inventory rows, where either inventory field shape
                                 // (itemNo or ItemNo, locationCode or Location_Filter, quantity or
                                 // inventory) is accepted; attributes and translations with the
                                 // same item number; variants left-joined to detail rows on ItemNo
                                 // plus Code; cross references matched on Item_No or number; and
                                 // price lines matched on Asset_No. In the variant join,
                                 // DefaultIfEmpty(d.variant) makes a variant with no detail rows
                                 // appear once, with null location and quantity fields, because
                                 // the variant record lacks those fields.
                                 item,
                                 locations = JLocation.OrderBy(location => location[BSP_FIELD_ADDRESS_CODE].Value<string>())
                                                             .Select(location => new
                                                             {
                                                                 location,
                                                                 quantity = jArrInventoryByLocation
                                                                  .Where(inventory => ((string)inventory["itemNo"] == (string)item["ItemNo"]
                                                                                       || (string)inventory["ItemNo"] == (string)item["ItemNo"])
                                                                                      && ((string)inventory[XML_PO_LOCATION_CODE] == (string)location[BSP_FIELD_ADDRESS_CODE]
                                                                                          || (string)inventory["Location_Filter"] == (string)location[BSP_FIELD_ADDRESS_CODE])
                                                                                      )
                                                                  .Select(inventory => (inventory["inventory"] != null ? (string)inventory["inventory"] : (inventory["quantity"] != null ? (string)inventory["quantity"] : null)))
                                             }),
                                 attributes = jArrAttribute.OrderBy(attribute => (string)attribute["ItemNo"])
                                                           .Where(attribute => (string)attribute["ItemNo"] == (string)item["ItemNo"]),
                                 variants = jArrVariant.OrderBy(variant => (string)variant["ItemNo"])
                                                       .Where(variant => (string)variant["ItemNo"] == (string)item["ItemNo"])
                                                       .GroupJoin(
                                                           jArrSKU,
                                                           (variant => new { ItemNo = (string)variant["ItemNo"], Code = (string)variant[FIELD_CODE] }),
                                                           (variantDetails => new { ItemNo = (string)variantDetails["ItemNo"], Code = (string)variantDetails["Variant_Code"] }),
                                                           (variant, Variants) => new
                                                           {
                                                               variant,
                                                               Variants
                                                           })
                                                       .SelectMany(
                                                           d => d.Variants.DefaultIfEmpty(d.variant),
                                                           (d, Variant) => new
                                                           {
                                                               ItemNo = (string)d.variant["ItemNo"],
                                                               Code = (string)d.variant[FIELD_CODE],
                                                               Description = (string)d.variant["Description"],
                                                               Description_2 = (string)d.variant["Description_2"],
                                                               Location_Code = (string)Variant[FIELD_LOCATION_CODE_NATIVE],
                                                               Qty_on_Purch_Order = (string)Variant["Qty_on_Purch_Order"],
                                                               Qty_on_Sales_Order = (string)Variant["Qty_on_Sales_Order"],
                                                               Qty_on_Hand = (string)Variant["Qty_on_Hand"],
                                                               Qty_in_Transit = (string)Variant["Qty_in_Transit"]
                                                           }),
                                 translations = jArrTranslation.OrderBy(translation => (string)translation["Item_No"])
                                                           .Where(translation => (string)translation["Item_No"] == (string)item["ItemNo"]),
                                 xref = jArrReference.OrderBy(reference => reference["Item_No"]?.ToString())
                                                            .ThenBy(reference => reference["number"]?.ToString())
                                                            .ThenBy(reference => reference["Reference_Type"]?.ToString())
                                                            .ThenBy(reference => reference[XML_CROSS_REFERENCE_TYPE]?.ToString())
                                                            .Where(reference => reference["Item_No"]?.ToString() == item["ItemNo"].ToString()
                                                                                || reference["number"]?.ToString() == item["ItemNo"].ToString())
                                                            .Select(reference => new
                                                            {
                                                                Item_No = !string.IsNullOrEmpty(reference["Item_No"]?.ToString()) 
                                                                            ? reference["Item_No"]?.ToString() 
                                                                            : reference["number"]?.ToString(),
                                                                Variant_Code = !string.IsNullOrEmpty(reference["Variant_Code"]?.ToString()) 
                                                                                ? reference["Variant_Code"]?.ToString() 
                                                                                : reference[XML_PO_LINE_VAR_CODE]?.ToString() ,
                                                                Reference_No = !string.IsNullOrEmpty(reference["Reference_No"]?.ToString()) 
                                                                                ? reference["Reference_No"]?.ToString() 
                                                                                : reference[XML_CROSS_REFERENCE_NUMBER]?.ToString(),
                                                                Unit_of_Measure = !string.IsNullOrEmpty(reference["Unit_of_Measure"]?.ToString()) 
                                                                                    ? reference["Unit_of_Measure"]?.ToString() 
                                                                                    : reference["unitOfMeasure"]?.ToString(),
                                                                Description = !string.IsNullOrEmpty(reference["Description"]?.ToString())
                                                                                ? reference["Description"]?.ToString()
                                                                                : reference["description"]?.ToString(),
                                                                Description_2 = !string.IsNullOrEmpty(reference["Description_2"]?.ToString()) 
                                                                                ? reference["Description_2"]?.ToString() 
                                                                                : reference["description2"]?.ToString(),
                                                                Reference_Type = !string.IsNullOrEmpty(reference["Reference_Type"]?.ToString()) 
                                                                                    ? reference["Reference_Type"]?.ToString() 
                                                                                    : reference[XML_CROSS_REFERENCE_TYPE]?.ToString(),
                                                                Reference_Type_No = !string.IsNullOrEmpty(reference["Reference_Type_No"]?.ToString()) 
                                                                                    ? reference["Reference_Type_No"]?.ToString() 
                                                                                    : reference[XML_CROSS_REFERENCE_TYPE_NUMBER]?.ToString(),
                                                            }),
                                 priceList = jArrPriceList.OrderBy(priceList => (string)priceList["Asset_No"])
                                                            .Where(priceList => (string)priceList["Asset_No"] == (string)item["ItemNo"])
                                                            .Select(priceList => new
                                                            {
                                                                Price_List_Code = priceList["Price_List_Code"]?.ToString(),
                                                                PriceListDescription = priceList["PriceListDescription"]?.ToString(),
                                                                Source_Type = priceList["Source_Type"]?.ToString(),
                                                                Source_No = priceList[FIELD_SOURCE_NO_NATIVE]?.ToString(),
                                                                Asset_Type = priceList["Asset_Type"]?.ToString(),
                                                                Asset_No = priceList["Asset_No"]?.ToString(),
                                                                Description = priceList["Description"]?.ToString(),
                                                                Variant_Code = priceList["Variant_Code"]?.ToString(),
                                                                Work_Type_Code = priceList["Work_Type_Code"]?.ToString(),
                                                                Unit_of_Measure_Code = priceList[XML_PUR_UOM]?.ToString(),
                                                                Minimum_Quantity = priceList[XML_PUR_MINIMUM_QTY]?.ToString(),
                                                                Amount_Type = priceList["Amount_Type"]?.ToString(),
                                                                Currency_Code = priceList[XML_PUR_CUR_CODE]?.ToString(),
                                                                Unit_Price = priceList[XML_ITEM_CATALOG_UNIT_PRICE]?.ToString(),
                                                                Cost_Factor = priceList["Cost_Factor"]?.ToString(),
                                                                DirectUnitCost = priceList["DirectUnitCost"]?.ToString(),
                                                                Unit_Cost = priceList[XML_PO_LINE_UNIT_COST_NATIVE]?.ToString(),
                                                                Starting_Date = priceList[XML_PUR_STARTING_DATE].ToString() == "0001-01-01" ? "" : priceList[XML_PUR_STARTING_DATE].ToString(),
                                                                Ending_Date = priceList[XML_PUR_ENDING_DATE].ToString() == "0001-01-01" ? "" : priceList[XML_PUR_ENDING_DATE].ToString(),
                                                                Allow_Line_Disc = priceList["Allow_Line_Disc"]?.ToString(),
                                                                Line_Discount_Percent = priceList[XML_PUR_LINE_DISC_PCT]?.ToString(),
                                                            })
                             });
                
                // Remove the filter properties and the etags that are not mapped
                foreach (var item in items)
                {
                    // items is a deferred query, so it is evaluated once here and again when the
                    // XML is built. Both passes read the same JToken objects held in JArrTempItem,
                    // JLocation and jArrTranslation, so removals made here are seen in the second
                    // pass and keep these properties out of the Item elements.
                    item.item[XML_PO_ODATA_ETAG]?.Parent?.Remove();
                    item.item["Global_Dimension_1_Filter"]?.Parent?.Remove();
                    item.item["Global_Dimension_2_Filter"]?.Parent?.Remove();
                    item.item["Location_Filter"]?.Parent?.Remove();
                    item.item["Drop_Shipment_Filter"]?.Parent?.Remove();
                    item.item["Variant_Filter"]?.Parent?.Remove();
                    item.item["Lot_No_Filter"]?.Parent?.Remove();
                    item.item["Serial_No_Filter"]?.Parent?.Remove();
                    item.item["Unit_of_Measure_Filter"]?.Parent?.Remove();
                    item.item["Bin_Filter"]?.Parent?.Remove();
                    item.item["Date_Filter"]?.Parent?.Remove();

                    // Location records are shared by every item. The etag is therefore removed on
                    // the first item, and for later items the null-conditional calls do nothing.
                    foreach (var location in item.locations)
                    {
                        location.location[XML_PO_ODATA_ETAG]?.Parent?.Remove();
                    }

                    // Uses the same condition as the translation fetch. Without it,
                    // item.translations is always empty and there is nothing to clean.
                    if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.232") && _bPullItemTranslation)
                    {
                        foreach (var translation in item.translations)
                        {
                            translation[XML_PO_ODATA_ETAG]?.Parent?.Remove();
                        }
                    }
                }

                // Transform the JSON into an XML document which the TC Extension can process
                XElement xEl = new XElement(TRANSACTION_CATALOG,
                                    new XElement("AccountID"),
                                    items.Select(item => new XElement("Item",
                                        item.item.Children<JProperty>().Select(field => new XElement(field.Name, string.IsNullOrEmpty(field.Value?.ToString()?.Trim())
                                                                                                                    ? null
                                                                                                                    : field.Value.ToString()
                                                                                )
                                            ),
                                        new XElement("Attributes",
                                            item.attributes.Select(attribute => new XElement("Attribute",
                                                                                                attribute.Children<JProperty>().Select(field => new XElement(field.Name,
                                                                                                                                                                string.IsNullOrEmpty(field.Value?.ToString()?.Trim()) ? null : field.Value.ToString()
                                                                        )
                                                        )
                                            )
                                        )
                                        ),
                                        new XElement("Variants",
                                                        item.variants.Select(atd => new XElement(FIELD_ITEM_VARIANT,
                                                                                                new XElement(XML_ITEM_CATALOG_UNIT_OF_MEASURE_CODE, atd.ItemNo),
                                                                                                new XElement(XML_CATALOG_ITEM_VARIANT_CODE, atd.Code),
                                                                                                new XElement(XML_ITEM_VARIANT_DESCRIPTION_1, atd.Description),
                                                                                                new XElement(XML_ITEM_VARIANT_DESCRIPTION_2, atd.Description_2),
                                                                                                new XElement(XML_WH_INV_LOCATION_CODE, atd.Location_Code),
                                                                                                new XElement(XML_ITEM_VARIANT_QUANTITY_PURCHASE_ORDER, atd.Qty_on_Purch_Order),
                                                                                                new XElement(XML_ITEM_VARIANT_QUANTITY_SALES_ORDER, atd.Qty_on_Sales_Order),
                                                                                                new XElement(XML_ITEM_VARIANT_QUANTITY_ON_HAND, atd.Qty_on_Hand),
                                                                                                new XElement(XML_ITEM_VARIANT_QUANTITY_IN_TRANSIT, atd.Qty_in_Transit)
                                                                )
                                                        )
                                        ),
                                        new XElement("Translations",
                                            item.translations.Select(translation => new XElement("Translation",
                                                                                                translation.Children<JProperty>().Select(field => new XElement(field.Name,
                                                                                                                                                                string.IsNullOrEmpty(field.Value?.ToString()?.Trim()) ? null : field.Value.ToString()
                                                                        )
                                                        )
                                            )
                                        )
                                        ),
                                        new XElement("Locations",
                                            item.locations.Select(location => new XElement("Location",
                                                                                                location.location.Children<JProperty>().Select(field => new XElement(field.Name, string.IsNullOrEmpty(field.Value?.ToString()?.Trim())
                                                                                                                                                                                    ? null
                                                                                                                                                                                    : field.Value.ToString()
                                                                        )
                                                                ),
                                                                new XElement("Location_Inventory_Qty", location.quantity.FirstOrDefault())
                                                )
                                            )
                                        ),
                                        new XElement("CrossReferences",
                                                        item.xref.Select(reference => new XElement("CrossReference",
                                                                                                new XElement(XML_CROSS_REFERENCE_NUMBER, reference.Reference_No),
                                                                                                new XElement(XML_PO_LINE_VAR_CODE, reference.Variant_Code),
                                                                                                new XElement("description", reference.Description),
                                                                                                new XElement("description2", reference.Description_2),
                                                                                                new XElement("unitOfMeasure", reference.Unit_of_Measure),
                                                                                                new XElement(XML_CROSS_REFERENCE_TYPE, reference.Reference_Type),
                                                                                                new XElement(XML_CROSS_REFERENCE_TYPE_NUMBER, reference.Reference_Type_No)

                                                                )
                                                        )
                                        ),
                                        new XElement("PricesAndDiscounts",
                                                        item.priceList.Select(priceList => new XElement("PricesAndDiscounts",
                                                                                                new XElement("Price_List_Code", priceList.Price_List_Code),
                                                                                                new XElement("PriceListDescription", priceList.PriceListDescription),
                                                                                                new XElement("Source_Type", priceList.Source_Type),
                                                                                                new XElement(FIELD_SOURCE_NO_NATIVE, priceList.Source_No),
                                                                                                new XElement("Asset_Type", priceList.Asset_Type),
                                                                                                new XElement("Asset_No", priceList.Asset_No),
                                                                                                new XElement("Description", priceList.Description),
                                                                                                new XElement("Variant_Code", priceList.Variant_Code),
                                                                                                new XElement("Work_Type_Code", priceList.Work_Type_Code),
                                                                                                new XElement(XML_PUR_UOM, priceList.Unit_of_Measure_Code),
                                                                                                new XElement(XML_PUR_MINIMUM_QTY, priceList.Minimum_Quantity),
                                                                                                new XElement("Amount_Type", priceList.Amount_Type),
                                                                                                new XElement(XML_PUR_CUR_CODE, priceList.Currency_Code),
                                                                                                new XElement(XML_ITEM_CATALOG_UNIT_PRICE, priceList.Unit_Price),
                                                                                                new XElement("Cost_Factor", priceList.Cost_Factor),
                                                                                                new XElement("DirectUnitCost", priceList.DirectUnitCost),
                                                                                                new XElement(XML_PO_LINE_UNIT_COST_NATIVE, priceList.Unit_Cost),
                                                                                                new XElement(XML_PUR_STARTING_DATE, priceList.Starting_Date),
                                                                                                new XElement(XML_PUR_ENDING_DATE, priceList.Ending_Date),
                                                                                                new XElement("Allow_Line_Disc", priceList.Allow_Line_Disc),
                                                                                                new XElement(XML_PUR_LINE_DISC_PCT, priceList.Line_Discount_Percent)

                                                                )
                                                        )
                                        )
                                    )
                                )
                            );
                // Each Item holds its remaining JSON properties as elements, then Attributes,
                // Variants, Translations, Locations, CrossReferences and PricesAndDiscounts. Blank
                // or whitespace-only values become empty elements. Each Location gets
                // Location_Inventory_Qty from the first matching inventory row only, or an empty
                // element when no row matches. JSON property names are used directly as XML
                // element names, so a name that is not a valid XML name makes the XElement
                // constructor throw.
                xeCatalog.Add(xEl);
            }
            catch (Exception)
            {
                // The bare throw keeps the original stack trace. Nothing is caught or logged here,
                // and the end-of-method log line is skipped.
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMethod);
            // On success this is always a non-null element, even when no items were found: it then
            // holds only the inner catalog with its empty AccountID.
            return xeCatalog;
        }
    }
}
