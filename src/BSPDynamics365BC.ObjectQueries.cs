/*
 * Pulls records from a Business Central backend over OData web services or API endpoints and
 * attaches them to XML import documents. Two paging helpers turn a key list into filter strings,
 * then request each filter page by page until a page comes back short, merging every page into one
 * JArray. The query methods choose the API route or the OData route from an enable flag plus an
 * extension version check, convert returned JSON objects into XElements and attach them to a
 * transaction, line or parent element. VAT amount lines come from an unbound action and can also
 * be summed per VAT identifier. Two methods set shared fields: the OData service name list and the
 * region string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <param name="lstKey">field value</param>
        /// <param name="sKeyFieldName">special field name</param>
        /// <param name="sAssistFilter">additional filter</param>
        private JArray QueryObjectByFilter(string sWebServcEndpoint, List<string> lstKey, string sKeyFieldName, string sExpand = null, List<string> lstSelectField = null, string sAssistFilter = null)
        {
            // Collects rows from every filter entry and every page, so the caller gets one flat
            // array.
            JArray jArrFullResult = new JArray();
            string sSelect = string.Empty;

            if (lstSelectField != null && lstSelectField.Any())
            {
                // Field names are joined with commas into a single $select value, for example
                // "Code,Name".
                sSelect = string.Join(",", lstSelectField);
            }
            //form up filter
            List<string> lstReqFilter = new List<string>();
            // This call fills lstReqFilter from the key values, the field name, the "eq" operator
            // and _iFilterLengthLimit; each entry it adds becomes its own request sequence below,
            // and if none is added no request is sent and an empty array is returned.
            FormUpRequestFilter(lstKey, sKeyFieldName, "eq", "", true, _iFilterLengthLimit, lstReqFilter);
            lstReqFilter.ForEach(sFilter =>
            {
                // The extra filter is wrapped in parentheses and joined with "and", so "Status eq
                // 'Open'" yields "<key filter> and (Status eq 'Open')" and cannot weaken the key
                // condition.
                string sUri = "?" + sFilter
                    + (string.IsNullOrEmpty(sAssistFilter) ? string.Empty : " and (" + sAssistFilter + ")")
                    + (string.IsNullOrEmpty(sSelect) ? string.Empty : ("&$select=" + sSelect))
                    + (string.IsNullOrEmpty(sExpand) ? string.Empty : ("&$expand=" + sExpand));

                // Paging starts over for each filter entry; skip grows by the page size after
                // every request.
                var iTop = _iPullRecordEachTime;
                var iSkip = 0;
                JArray jArrResult = new JArray();

                do
                {
                    // With a page size of 100 the requests use $skip=0, 100, 200 and so on; 230
                    // matching rows take three requests, and exactly 200 rows take a third request
                    // that returns nothing.
                    string sPaging = string.Format("&$top={0}&$skip={1}", iTop, iSkip);
                    // The OData helper receives the query string and the service name as separate
                    // arguments.
                    jArrResult = this.GetReturnJArray(sUri + sPaging, sWebServcEndpoint);
                    // Merge with default settings appends the page's items to the running result.
                    jArrFullResult.Merge(jArrResult);
                    iSkip += _iPullRecordEachTime;
                }
                while (jArrResult.Count() == _iPullRecordEachTime);
            });
            return jArrFullResult;
        }



        /// <param name="lstKey">field value</param>
        /// <param name="sKeyFieldName">special field name</param>
        /// <param name="sAssistFilter">additional filter</param>
        private JArray QueryApiObjByFilter(string sWebServcEndpoint, List<string> lstKey, string sKeyFieldName, string sExpand = null, List<string> lstSelectField = null, string sAssistFilter = null)
        {
            // Same paging and filter logic as QueryObjectByFilter; only the request route differs.
            JArray jArrFullResult = new JArray();
            string sSelect = string.Empty;

            if (lstSelectField != null && lstSelectField.Any())
            {
                sSelect = string.Join(",", lstSelectField);
            }
            //form up filter
            List<string> lstReqFilter = new List<string>();
            FormUpRequestFilter(lstKey, sKeyFieldName, "eq", "", true, _iFilterLengthLimit, lstReqFilter);
            lstReqFilter.ForEach(sFilter =>
            {
                string sUri = "?" + sFilter
                    + (string.IsNullOrEmpty(sAssistFilter) ? string.Empty : " and (" + sAssistFilter + ")")
                    + (string.IsNullOrEmpty(sSelect) ? string.Empty : ("&$select=" + sSelect))
                    + (string.IsNullOrEmpty(sExpand) ? string.Empty : ("&$expand=" + sExpand));

                var iTop = _iPullRecordEachTime;
                var iSkip = 0;
                JArray jArrResult = new JArray();

                do
                {
                    string sPaging = string.Format("&$top={0}&$skip={1}", iTop, iSkip);
                    // The API helper takes one string, so the endpoint and the query are
                    // concatenated here.
                    jArrResult = this.GetReturnJArrayByAPI(sWebServcEndpoint + sUri + sPaging);
                    jArrFullResult.Merge(jArrResult);
                    iSkip += _iPullRecordEachTime;
                }
                while (jArrResult.Count() == _iPullRecordEachTime);
            });
            return jArrFullResult;
        }


        private void QuerySalesOrderComment(XElement xTransactionEle, XElement xLinesEle, string sDocumentNo, string sDocumentType)
        {
            // These names select which child elements of a line are compared with a comment's
            // document number and line number.
            string sDocNoField = "documentNumber";
            string sLineNoField = "lineNumber";
            // Warehouse shipment lines carry the sales document number and line number in their
            // source fields instead.
            if (sDocumentType == "Warehouse Order - Shipment")
            {
                sDocNoField = XML_SOURCE_NO;
                sLineNoField = XML_SOURCE_LINE_NO;
            }

            // The document type defaults to 'Order'; the document number is passed through
            // ToURLString before it goes into the filter.
            string sFilter = "?$filter=documentType eq 'Order' and number eq '" + sDocumentNo.ToURLString()
                + "'&$select=documentLineNo,lineNumber,date,code,comment";

            if (sDocumentType == DOCTYPE_RETURN_ORDER)
            {
                // For return orders the caller's document type value itself is placed in the
                // filter.
                sFilter = "?$filter=documentType eq '" + sDocumentType + "' and number eq '" + sDocumentNo.ToURLString()
                    + "'&$select=documentLineNo,lineNumber,date,code,comment";
            }

            JArray jArrResult = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ?
                this.GetReturnJArrayByAPI(WEBSERVICE_API_SALES_COMMENT_LINES + sFilter) :
                this.GetReturnJArray(sFilter, "PRIVARACreateSOComments");

            if (jArrResult.Count > 0)
            {
                foreach (JObject jObj in jArrResult)
                {
                    // The etag property is removed so it is not carried into the comment XML.
                    if (jObj[XML_PO_ODATA_ETAG] != null) { jObj.Remove(XML_PO_ODATA_ETAG); }
                    // Each JSON object becomes an XML element named Comment with one child per
                    // remaining property.
                    XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(jObj.ToString(), "Comment");
                    XElement xComment = XElement.Load(new XmlNodeReader(xmlDoc));
                    // A document line number of "0" marks a header comment, which goes on the
                    // transaction element.
                    if (xComment.Element(XML_SO_COMMENT_DOCUMENT_LINE_NO).Value.ToString() == "0")
                    {
                        xTransactionEle.Add(xComment);
                    }
                    else
                    {
                        // Line comments are matched on both document number and line number; a
                        // comment with no matching line is not added anywhere.
                        var xLnEle = xLinesEle.Elements().Where
                            (line => line.Element(sDocNoField).Value == sDocumentNo && line.Element(sLineNoField).Value == xComment.Element(XML_SO_COMMENT_DOCUMENT_LINE_NO).Value)
                            .FirstOrDefault();
                        if (xLnEle != null)
                        {
                            xLnEle.Add(xComment);
                        }
                    }
                }
            }
        }
        private void QueryWhseShipComment(XElement xTransactionsEle, ImportTxnInfo txnInfo)
        {
            // One request returns every comment line of the warehouse shipment.
            string filter = "?$filter=No eq '" + txnInfo.WhseShipNo + "'&$select=Line_No,Date,Comment,Code";
            JArray jArrResult = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ?
                this.GetReturnJArrayByAPI(WEBSERVICE_API_WHSE_COMMENT_SHEET + filter) :
                this.GetReturnJArray(filter, WEBSERVICE_ODATA_WHSE_COMMENT_SHEET);

            if (jArrResult.Count > 0)
            {
                // All comments are gathered under one WhseShipComment element before it is
                // attached.
                XElement xWhseShipComment = new XElement("WhseShipComment");
                foreach (JObject jObj in jArrResult)
                {
                    if (jObj[XML_PO_ODATA_ETAG] != null) { jObj.Remove(XML_PO_ODATA_ETAG); }
                    XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(jObj.ToString(), "Comment");
                    XElement xComment = XElement.Load(new XmlNodeReader(xmlDoc));
                    xWhseShipComment.Add(xComment);
                }
                // An existing WhseShipComment element is kept, and the one just built is not
                // added, so repeated calls do not duplicate the block.
                if (xTransactionsEle.Element("WhseShipComment") == null)
                {
                    xTransactionsEle.Add(xWhseShipComment);
                }
            }
        }
        private void QueryLocationCard(XElement xParentEle, ImportTxnInfo txnInfo)
        {
            string sMethod = "QueryLocationCard()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            string sLocationCode = txnInfo.WhseShipLocationCode;
            // For a transport booking on a sales order, the location code comes from the parent
            // element and may be null when that element is absent.
            if (txnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && txnInfo.ObjectType == XML_SALESORDER)
            {
                sLocationCode = xParentEle.Element(XML_PO_LOCATION_CODE)?.Value;
            }

            var webSvcName = _vPRIVARAExtVersion.Validate(">=", "8.7.0.29") ? WEBSERVICE_ODATA_PRIVARA_LOCATION_CARD : WEBSERVICE_ODATA_LOCATION_CARD;
            // Only the first returned row is used; it is added to the parent as ShipFromAddress.
            JArray jArrResult = this.QueryObjectByFilter(
                webSvcName, new List<string>() { sLocationCode }, FIELD_CODE, null, null, null);
            if (jArrResult.Any())
            {
                JObject jObj = jArrResult.FirstOrDefault() as JObject;
                if (jObj[XML_PO_ODATA_ETAG] != null) { jObj.Remove(XML_PO_ODATA_ETAG); }
                XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(jObj.ToString(), "ShipFromAddress");
                XElement xLocationCard = XElement.Load(new XmlNodeReader(xmlDoc));
                xParentEle.Add(xLocationCard);
            }

            LogMethodEnded(_sCLASS_NAME, sMethod);
        }
        /// <summary>Get VAT Amount Line Data for Invoice and Credit Memo.</summary>
        private void QueryVATAmountLines(XElement xTxnEle, ImportTxnInfo objImportTxnInfo, string sNo)
        {
            string sMethod = "QueryVATAmountLines()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            JObject jObjRequestParam = new JObject();
            jObjRequestParam["No"] = sNo;
            // Posted is true only for "Posted Invoice" and "Posted Credit Memo".
            jObjRequestParam["Posted"] = (objImportTxnInfo.TransactionType == "Posted Invoice" ||
                    objImportTxnInfo.TransactionType == "Posted Credit Memo");

            // "Posted Invoice" and "Invoice" map to Invoice; every other transaction type is sent
            // as "Credit Memo".
            jObjRequestParam["DocType"] = objImportTxnInfo.TransactionType == "Posted Invoice" ||
                    objImportTxnInfo.TransactionType == "Invoice" ? "Invoice" : "Credit Memo";

            // The rows are read from the "value" property of the action response.
            var jTokResult = CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_SALES,
                    WEBSERVICE_ODATA_PROCEDURE_GET_VAT_AMOUNT_LINES, jObjRequestParam, null)["value"];

            // The token is reparsed so the rest of the method works with a JArray.
            JArray jArrResult = JArray.Parse(jTokResult.ToString());
            if (jArrResult.Any())
            {
                var xVATAmountLinesEle = new XElement("VATAmountLines");
                jArrResult.ToList().ForEach(jTokVATAmountLine =>
                {
                    // Each row becomes a VATAmountLine element holding its properties as child
                    // elements.
                    var xVatAmtLine = XElement.Load(new XmlNodeReader(JsonConvert.DeserializeXmlNode(jTokVATAmountLine.ToString(), "VATAmountLine")));
                    xVATAmountLinesEle.Add(xVatAmtLine);
                });
                xTxnEle.Add(xVATAmountLinesEle);

                // When consolidation is on, the summed block is added next to the raw lines, so
                // both appear on the transaction.
                if (_bConsolidateVatAmountLines)
                {
                    ConsolidateVatAmountLines(xTxnEle, jArrResult);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethod);
        }

        private void ConsolidateVatAmountLines(XElement xTxnEle, JArray jArrOriginVatAmountLines)
        {
            string sMethod = "ConsolidateVatAmountLines()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            List<JObject> lstJVatAmountLinesSummed = new List<JObject>();
            // Only these amount fields are summed; every one of them must be present and parse as
            // a decimal on each row.
            List<string> lstConsoFieldName = new List<string>()
            {
                "VAT_Base","VAT_Amount","Amount_Including_VAT","Line_Amount"
                ,"Inv_Disc_Base_Amount","Invoice_Discount_Amount"
                ,"Calculated_VAT_Amount","Pmt_Discount_Amount"
            };

            // One consolidated line is built for each distinct VAT_Identifier.
            jArrOriginVatAmountLines.Select(jVat => jVat["VAT_Identifier"].ToString()).Distinct().ToList()
                .ForEach(sIdentifier =>
                {
                    JObject jVat = new JObject();
                    jVat["VAT_Identifier"] = sIdentifier;
                    // VAT_Percent is taken from the first row with that identifier rather than
                    // summed; rows VAT25 (25, base 100) and VAT25 (25, base 50) give VAT_Percent
                    // 25 and VAT_Base 150.
                    jVat["VAT_Percent"] = jArrOriginVatAmountLines.Where(jOriginVat => jOriginVat["VAT_Identifier"].ToString() == sIdentifier)
                        .Select(jOriginVat => decimal.Parse(jOriginVat["VAT_Percent"].ToString()))
                        .FirstOrDefault();
                    lstConsoFieldName.ForEach(sField =>
                    {
                        // Each listed field is the decimal sum over all rows that share the
                        // identifier.
                        jVat[sField] = jArrOriginVatAmountLines.Where(jOriginVat => jOriginVat["VAT_Identifier"].ToString() == sIdentifier)
                            .Sum(jOriginVat => decimal.Parse(jOriginVat[sField].ToString()));
                    });
                    lstJVatAmountLinesSummed.Add(jVat);
                });

            var xConsoVatLinesEle = new XElement("ConsoVatAmountLines");
            lstJVatAmountLinesSummed.ForEach(jVat =>
            {
                // Each summed object becomes a ConsoVatAmountLine element inside
                // ConsoVatAmountLines.
                var xConsoVatLine = XElement.Load(new XmlNodeReader(JsonConvert.DeserializeXmlNode(jVat.ToString(), "ConsoVatAmountLine")));
                xConsoVatLinesEle.Add(xConsoVatLine);
            });
            xTxnEle.Add(xConsoVatLinesEle);

            LogMethodEnded(_sCLASS_NAME, sMethod);
        }

        /// <summary>Query the OData Svc list from Dynamics 365 BC.</summary>
        private void GetODataV4SvcNameList()
        {
            // The call blocks on .Result, so the request completes before the response is checked.
            var res = SendRequest(_HttpClient, null, HttpMethod.Get.Method, _sBaseODataV4Url, false).Result;
            CheckResponseAnyException(res);

            // Only the "name" of each service entry is kept, replacing any earlier list.
            _lstODataV4SvcName = GetResponseJArrayValue(res).Select(jTok => jTok["name"].ToString()).ToList();
        }

        private void QueryBCRegion()
        {
            // The region is reset first, so it stays empty when the version check fails or no
            // matching extension name is found.
            _sBCRegion = string.Empty;
            if (_vPRIVARAExtVersion.Validate(">", "8.9.0.112"))
            {
                // Extension records are only queried when the extension version is above
                // 8.9.0.112.
                JArray jArrResult = GetReturnJArray("?$filter=startswith(Name, 'AllaDex')", WEBSERVICE_ODATA_EXTENSION_MGT);
                if (jArrResult.Any())
                {
                    string sMgtName = (jArrResult.FirstOrDefault() as JObject)["Name"].ToString();
                    // "NA" is tested before "Europe" and "DK", so a name containing both is
                    // treated as North America; the tests are case-sensitive.
                    if (sMgtName.Contains("NA"))
                    {
                        _sBCRegion = BCRegion.NorthAmerica;
                    }
                    else if (sMgtName.Contains("Europe") || sMgtName.Contains("DK"))
                    {
                        _sBCRegion = BCRegion.Europe;
                    }
                }
            }
        }

        /// <summary>For Transfer Order Shipment, get the fields from Source Order Line.</summary>
        private void QueryWhseShipSourceLine(XElement xLinesEle, List<string> lstDocNo, ImportTxnInfo objImportTxnInfo)
        {
            string sMethod = "QueryWhseShipSourceLine()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            // The source document type of the first line decides the services and key names used
            // for every line.
            string sourceDocumentType = xLinesEle.Elements().First().Element(FIELD_SOURCE_DOCUMENT).Value;
            string sWebServcName = string.Empty;
            string sWEndpointApi = string.Empty; ;
            string sDocNoNodeName = "Document_No";
            string sLineNoNodeName = "Line_No";
            List<string> lstOtherFieldSelect = new List<string>();
            JArray jArrPRIVARASalesLine = new JArray();

            // Any type containing "Sales" uses the sales document line service; every other type
            // is treated as a transfer order with camel-case key fields.
            if (sourceDocumentType.Contains("Sales"))
            {
                sWebServcName = WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES_UDF;
                sWEndpointApi = WEBSERVICE_API_PRIVARA_SALES_DOCUMENT_LINES_UDF;
            }
            else
            {
                sWebServcName = WEBSERVICE_TRANSFER_ORDER_LINE;
                sDocNoNodeName = "documentNumber";
                sLineNoNodeName = "lineNumber";
                sWEndpointApi = WEBSERVICE_API_TRANSFER_ORDER_LINE;
            }
            // The field list of the chosen OData service is fetched and looked up under that
            // service name.
            Dictionary<string, List<FieldInfo>> dicFieldList = GetEndpointField(new List<string>()
            { sWebServcName}, false);
            // Only fields starting with "PRIVARA" or containing "UDF" are copied. The key fields
            // are added for the query, but they are needed for matching only.
            List<string> lstUDFSelect = dicFieldList[sWebServcName].Select(objField => objField.Name).Where(sField => sField.StartsWith("PRIVARA") || sField.Contains("UDF")).ToList();
            lstUDFSelect.AddRange(new List<string>() { sDocNoNodeName, sLineNoNodeName });

            // The same version gate as the other queries picks the API endpoint or the OData
            // service for the source lines.
            JArray jArrSourceLineWithUDF = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ?
            this.QueryApiObjByFilter(sWEndpointApi,
                lstDocNo, sDocNoNodeName, null, lstUDFSelect, null) :
            this.QueryObjectByFilter(sWebServcName,
                lstDocNo, sDocNoNodeName, null, lstUDFSelect, null);

            // The key fields are removed after the query so they are not copied onto the lines as
            // extra elements.
            lstUDFSelect.Remove(sDocNoNodeName);
            lstUDFSelect.Remove(sLineNoNodeName);

            // Only for transport bookings on warehouse shipments are weight, volume and parcel
            // fields pulled from the sales order lines.
            if (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == "Warehouse Order - Shipment")
            {
                lstOtherFieldSelect = new List<string>() { "grossWeight", "netWeight", "unitVolume", "unitsPerParcel" };
                lstOtherFieldSelect.AddRange(new List<string>() { "documentNumber", "lineNumber" });

                jArrPRIVARASalesLine = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ?
                this.QueryApiObjByFilter(WEBSERVICE_API_SALES_ORDER_LINES,
                    lstDocNo, "documentNumber", null, lstOtherFieldSelect, null) :
                this.QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES,
                    lstDocNo, "documentNumber", null, lstOtherFieldSelect, null);

                // As above, the key names are dropped once the request has been made, leaving only
                // the fields to copy.
                lstOtherFieldSelect.Remove("documentNumber");
                lstOtherFieldSelect.Remove("lineNumber");
            }

            xLinesEle.Elements().ToList().ForEach(xLineEle =>
            {
                // Each warehouse line is joined to source rows by its source number and source
                // line number, compared as strings, for example "SO1001" and "10000".
                string sDocNo = xLineEle.Element(XML_SOURCE_NO).Value;
                string sLineNo = xLineEle.Element(XML_SOURCE_LINE_NO).Value;

                JToken jTokWithUDF = jArrSourceLineWithUDF.Where(jTok =>
                   ((JObject)jTok)[sDocNoNodeName].ToString() == sDocNo
                   && ((JObject)jTok)[sLineNoNodeName].ToString() == sLineNo
                 ).FirstOrDefault();
                if (jTokWithUDF != null)
                {
                    lstUDFSelect.ForEach(sNodeName =>
                    {
                        // Only fields present on the matched row are added, each as a child
                        // element named after the field.
                        if (jTokWithUDF[sNodeName] != null)
                        {
                            XElement xUDF = new XElement(sNodeName, jTokWithUDF[sNodeName].ToString());
                            xLineEle.Add(xUDF);
                        }
                    });
                }

                // This list is empty unless the transport booking branch above ran, so the step is
                // skipped otherwise.
                if (jArrPRIVARASalesLine.Count > 0)
                {
                    JToken jTok = jArrPRIVARASalesLine.Where(jSalesTok =>
                     ((JObject)jSalesTok)["documentNumber"].ToString() == sDocNo
                     && ((JObject)jSalesTok)["lineNumber"].ToString() == sLineNo
                    ).FirstOrDefault();
                    if (jTok != null)
                    {
                        lstOtherFieldSelect.ForEach(sNodeName =>
                        {
                            if (jTok[sNodeName] != null)
                            {
                                XElement xOtherField = new XElement(sNodeName, jTok[sNodeName].ToString());
                                xLineEle.Add(xOtherField);
                            }
                        });
                    }
                }
            });
            LogMethodEnded(_sCLASS_NAME, sMethod);
        }

        private string GetLinkedSONum(string poNum, XElement xLines)
        {
            string sMethod = "GetLinkedSONum()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            JArray jArrTmp = new JArray();
            string template =
                "?$select=itemNo,sourceID,sourceRefNo,entryNo" +
                "&$filter=sourceID eq '{0}' ";

            // The first query returns every lot or serial assignment whose sourceID equals the
            // purchase order number.
            var jARLotSerial = GetReturnJArray(
                string.Format(template, poNum.ToURLString()), WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL);
            // Item numbers are read from every "number" element under the lines, in document
            // order.
            string[] sItemNos = xLines.Descendants("number")
                    .Select(x => x.Value)
                    .ToArray();

            String sLinkedSONum = null;
            // The first item with an assignment is the only one looked up; later items are
            // ignored.
            foreach (String itemNum in sItemNos)
            {
                var jVal = jARLotSerial.Where(e => ((JObject)e)["itemNo"].ToString().Equals(itemNum)).FirstOrDefault();
                if (jVal != null)
                {
                    string entryNo = ((JObject)jVal)[XML_ENTRYNO].ToString();
                    // The second query looks for one row with the same entry number and item and a
                    // sourceType of 37; its sourceID is returned.
                    template =
                        "?$top=1" +
                        "&$select=itemNo,sourceID,entryNo" +
                        "&$filter=entryNo eq {0} and itemNo eq '{1}'" +
                        " and sourceType eq 37";

                    jArrTmp = GetReturnJArray(
                        string.Format(template, entryNo.ToURLString(), itemNum.ToURLString()),
                        WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL);
                    if (jArrTmp.Count > 0)
                    {
                        sLinkedSONum = ((JObject)jArrTmp[0])[FIELD_SOURCEID].ToString();
                    }
                    // The loop stops after the first matched item even when the second query finds
                    // nothing, which leaves the result null.
                    break;
                }
            };

            LogMethodEnded(_sCLASS_NAME, sMethod);
            // Null is returned when no item has an assignment or the second lookup is empty.
            return sLinkedSONum;
        }

    }
}
