/*
 * Creates and updates Business Central documents over OData, and checks EDI line prices and costs
 * against the values Business Central holds. The create methods POST a JSON body to the base URL
 * plus an endpoint path and parse the reply. For sales and purchase headers and lines they then
 * fetch the new record's etag and PATCH the same body back through UpdateOrder, which sends the
 * etag in an If-Match header on the shared HTTP client. Lookup helpers check for duplicate PO
 * numbers and for sales or return orders that are missing or already fully shipped, and throw when
 * a check fails. The price and cost helpers either rewrite the EDI XML line, add to the shared
 * warning list, or collect errors and throw them together as one exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin.Common;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin
    {
        /// <summary>
        /// POSTs jObj to the endpoint named by sUrl, then finishes sales headers and sales lines
        /// with a second step. It looks up the created record to get its etag and PATCHes the same
        /// body to the record's key URL through UpdateOrder. The reply of that PATCH is returned.
        /// For any other endpoint the parsed POST reply is returned as is. The document type falls
        /// back to "Order" when the body has no document type field.
        /// </summary>
        private JObject CreateOrder(JObject jObj, string sUrl, XmlNode xmlLineNode = null, bool bUsePartnerSetting = false)
        {
            string method = "CreateOrder()";
            LogMethodStarted(_sCLASS_NAME, method);
            JObject jResult = new JObject();
            string url = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, sUrl);
            string sDocumentType = jObj[XML_DOCUMENT_TYPE] == null ? "Order" : jObj[XML_DOCUMENT_TYPE].ToString();
            // The call blocks on .Result. CheckResponseAnyException runs before parsing, so an
            // error reply is handled there rather than reaching JObject.Parse.
            string sResultContent = SendRequest(_HttpClient, jObj, REQUEST_METHOD_POST, url, false).Result;
            CheckResponseAnyException(sResultContent);
            jResult = JObject.Parse(sResultContent);
            if (sUrl == WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT)
            {
                // The header is found again by document type and by the number that the POST
                // assigned. The returned entry supplies the etag that the PATCH needs.
                string sFilter = sUrl + string.Format(XML_PURCHASE_DOCUMENT_MATCH_FILTER, sDocumentType, (jResult["number"]).ToString().ToURLString());
                var jEntry = this.GetReturnJTokenByEntry(null, sFilter);
                // The key form targets one record. For example, number SO1001 with the default
                // type gives "(documentType='Order',number='SO1001')" appended to the endpoint
                // path.
                sFilter = sUrl + string.Format("(documentType='{0}',number='{1}')", sDocumentType, (jResult["number"]).ToString().ToURLString());
                jResult = UpdateOrder(jObj, sFilter, jEntry[XML_PO_ODATA_ETAG].ToString());
                return jResult;
            }
            else if (sUrl == WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES)
            {
                // Sales lines are keyed by three parts. Document type and document number are
                // quoted strings, while lineNumber is inserted unquoted as a number, e.g.
                // "lineNumber eq 10000".
                string sFilter = sUrl + string.Format("?$filter=documentType eq '{0}' and documentNumber eq '{1}' and lineNumber eq {2}", sDocumentType, (jResult["documentNumber"]).ToString().ToURLString(), jResult["lineNumber"]);
                var jEntry = this.GetReturnJTokenByEntry(null, sFilter);

                // The entry found by the filter is indexed directly, so the lookup has to return a
                // line. The price check runs only for Item or resource lines, and only when the
                // caller supplied the EDI line node.
                if (!string.IsNullOrEmpty(((jEntry[BSP_FIELD_ITEM_TYPE]).ToString()).Trim()))
                {
                    if (((jEntry[BSP_FIELD_ITEM_TYPE]).ToString() == "Item") || ((jEntry[BSP_FIELD_ITEM_TYPE]).ToString() == XML_ITEM_TYPE_RESOURCE))
                    {
                        if (xmlLineNode != null)
                        {
                            CheckUnitPrice(jResult, xmlLineNode, bUsePartnerSetting, jObj);
                        }
                    }
                }

                sFilter = sUrl + string.Format("(documentType='{0}',documentNumber='{1}',lineNumber={2})", sDocumentType, (jResult["documentNumber"]).ToString().ToURLString(), jResult["lineNumber"]);
                // Both unit-of-measure keys are removed only after the POST has already sent them,
                // so the PATCH leaves them out. This changes the caller's jObj in place.
                jObj.Remove(XML_LINE_UNIT_OF_MEASURE_CODE);
                jObj.Remove("unitOfMeasure");
                jResult = UpdateOrder(jObj, sFilter, jEntry[XML_PO_ODATA_ETAG].ToString());
                return jResult;
            }
            return jResult;
        }

        /// <summary>
        /// Does the same POST-then-PATCH work as CreateOrder, for purchase headers and purchase
        /// lines. For headers the etag comes straight from the POST reply, with no second lookup.
        /// Lines are looked up again by type, document number and line number to read their etag.
        /// When sDocType is null, string.Format puts an empty documentType into the key.
        /// </summary>
        private JObject CreatePurchaseDoc(JObject Document, string RequestUrl, string sDocType = null)
        {
            string method = "CreatePurchaseDoc()";
            LogMethodStarted(_sCLASS_NAME, method);
            JObject jResult = new JObject();

            string sUrl = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, RequestUrl);
            string sResultContent = SendRequest(_HttpClient, Document, REQUEST_METHOD_POST, sUrl, false).Result;
            CheckResponseAnyException(sResultContent);
            jResult = JObject.Parse(sResultContent);

            if (RequestUrl == XML_PO_HEADER_REQUEST_URL)
            {
                string sFilter = RequestUrl + string.Format("(documentType='{0}',number='{1}')", sDocType, (jResult["number"]).ToString().ToURLString());
                jResult = UpdateOrder(Document, sFilter, jResult[XML_PO_ODATA_ETAG].ToString());
                return jResult;
            }
            else if (RequestUrl == WEBSERVICE_ODATA_PURCHASE_LINES)
            {
                string sFilter = RequestUrl + string.Format("?$filter=documentType eq '{0}' and documentNumber eq '{1}' and lineNumber eq {2}", sDocType, (jResult["documentNumber"]).ToString().ToURLString(), jResult["lineNumber"]);
                var jEntry = this.GetReturnJTokenByEntry(null, sFilter);
                sFilter = RequestUrl + string.Format("(documentType='{0}',documentNumber='{1}',lineNumber={2})", sDocType, (jResult["documentNumber"]).ToString().ToURLString(), jResult["lineNumber"]);
                jResult = UpdateOrder(Document, sFilter, jEntry[XML_PO_ODATA_ETAG].ToString());
                return jResult;
            }
            return jResult;
        }

        /// <summary>
        /// Only POSTs the credit memo body and returns the parsed reply. No etag lookup or PATCH
        /// follows.
        /// </summary>
        private JObject CreatePurCredMemoDoc(JObject jReqBody, string sUrl)
        {
            string method = "CreatePurCredMemoDoc()";
            LogMethodStarted(_sCLASS_NAME, method);
            JObject jResult = new JObject();

            string url = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, sUrl);
            string sResultContent = SendRequest(_HttpClient, jReqBody, REQUEST_METHOD_POST, url, false).Result;
            CheckResponseAnyException(sResultContent);
            jResult = JObject.Parse(sResultContent);
            return jResult;
        }

        /// <summary>
        /// PATCHes Document to the record URL built from RequestUrl. The etag goes in the If-Match
        /// header, so the update is tied to the record version that was read.
        /// </summary>
        private JObject UpdateOrder(JObject Document, string RequestUrl, string etag)
        {
            JObject jResult = new JObject();

            string sUrl = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, RequestUrl);
            // The If-Match header is added to the shared client's default headers for this PATCH;
            // SendRequest removes it again when the request is done.
            _HttpClient.DefaultRequestHeaders.Add("If-Match", etag);
            string sResultContent = SendRequest(_HttpClient, Document, REQUEST_METHOD_PATCH, sUrl, false).Result;
            CheckResponseAnyException(sResultContent);
            jResult = JObject.Parse(sResultContent);

            return jResult;
        }


        /// <summary>
        /// Decides which store field the sales documents use by reading the keys of the first sales
        /// document returned. It returns true when TRCLocationCode is present. If both keys appear,
        /// the one met last in the loop wins. When the server returns no document at all, the
        /// method returns false, skips the duplicate check and does not log its end.
        /// </summary>
        private bool CheckDuplicatePONum(XmlNode xmlSalesOrder, bool bUsePartnerSetting)
        {
            string method = "CheckDuplicatePONum()";

            LogMethodStarted(_sCLASS_NAME, method);

            string sLocationCode = string.Empty;

            string sPONum = xmlSalesOrder["TRCPONumber"] == null ? string.Empty : xmlSalesOrder["TRCPONumber"].InnerText;

            string sStoreType = string.Empty;
            bool isTRCLocationCode = false;

            JArray arrayJson = GetReturnJArray("?$top=1", WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT);
            if (arrayJson.Count > 0)
            {
                foreach (var element in JObject.Parse(arrayJson[0].ToString()))
                {
                    if (element.Key == "TRCLocationCode")
                    {
                        sStoreType = "TRCLocationCode";
                        sLocationCode = xmlSalesOrder["TRCLocationCode"] == null ? string.Empty : xmlSalesOrder["TRCLocationCode"].InnerText;
                        isTRCLocationCode = true;
                    }
                    else if (element.Key == "TRCStoreCode")
                    {
                        sStoreType = "TRCStoreCode";
                        sLocationCode = xmlSalesOrder["TRCStoreCode"] == null ? string.Empty : xmlSalesOrder["TRCStoreCode"].InnerText;
                        isTRCLocationCode = false;
                    }
                }

                // The duplicate check runs only when the duplicate-PO setting is on and the EDI
                // order carries a PO number. Any existing document with the same PO number and
                // store value throws. The error text depends on which store field matched.
                if (_oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_DUPLICATE_PO, false, bUsePartnerSetting) && !string.IsNullOrEmpty(sPONum))
                {
                    // Only the location value goes through ToURLString. The PO number is inserted
                    // as read from the XML.
                    string sFilter = string.Format(ODATA_FILTER_2_EQUAL, "TRCPONumber", sPONum, sStoreType, sLocationCode.ToURLString());
                    if (GetReturnJArray(sFilter, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT).Count >= 1)
                    {
                        if (isTRCLocationCode)
                        {
                            throw new Exception(string.Format(MESSAGE_DUPLICATE_ORDER_ERROR, sPONum, sLocationCode));
                        }
                        else
                        {
                            throw new Exception(string.Format(MESSAGE_DUPLICATE_ORDER_ERROR_WAREHOUSE, sPONum, sLocationCode));
                        }
                    }
                }

                LogMethodEnded(_sCLASS_NAME, method);
            }
            return isTRCLocationCode;
        }

        /// <summary>
        /// Looks up a sales order by number and returns its entry. A missing order throws, unless
        /// bcreateInoice is set; in that case a null entry is returned instead.
        /// </summary>
        private JToken CheckSOExisted(string sSONum, bool checkFullyShip, bool bcreateInoice = false)
        {
            string method = "CheckSOExisted()";
            LogMethodStarted(_sCLASS_NAME, method);
            string sFilter = string.Format(XML_WAREHOUSE_ORDER_MATCH_FILTER, sSONum.ToURLString());
            try
            {
                var jEntry = this.GetReturnJTokenByEntry(sFilter, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT);

                if (jEntry == null && !bcreateInoice)
                {
                    throw new Exception(string.Format(MESSAGE_SO_EMPTY_ERROR, sSONum));
                }

                LogMethodEnded(_sCLASS_NAME, method);

                // The fully-shipped check runs after LogMethodEnded. It reads the
                // completely-shipped flag with a bool cast, so it needs a non-null entry that has
                // that field.
                if (checkFullyShip && (bool)jEntry[XML_COMPLETELY_SHIPPED])
                {
                    throw new Exception(string.Format("Sales Order: {0} has already been shipped completely.", sSONum));
                }
                return jEntry;
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                LogTrace(ex.Message);
                if (!bcreateInoice)
                    throw new Exception(string.Format(MESSAGE_SO_EMPTY_ERROR, sSONum));
                return null;
            }
        }

        /// <summary>
        /// Does the same work as CheckSOExisted for return orders, with the document type fixed to
        /// 'Return Order'. There is no invoice bypass. A missing or fully shipped return order
        /// always throws.
        /// </summary>
        private JToken CheckSOReturnExisted(string sSORetNum)
        {
            string method = "CheckSOReturnExisted()";
            LogMethodStarted(_sCLASS_NAME, method);
            string sFilter = string.Format("?$filter=documentType eq 'Return Order' and number eq '{0}'", sSORetNum.ToURLString());
            var jEntry = this.GetReturnJTokenByEntry(sFilter, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT);

            if (jEntry == null)
            {
                throw new Exception(string.Format(MESSAGE_SO_RET_EMPTY_ERROR, sSORetNum));
            }

            LogMethodEnded(_sCLASS_NAME, method);

            if ((bool)jEntry[XML_COMPLETELY_SHIPPED])
            {
                throw new Exception(string.Format("Sales Return Order: {0} has already been shipped completely.", sSORetNum));
            }
            return jEntry;
        }

        /// <summary>
        /// Fills jCreatingLine with values from the leaf children of an EDI 850 line, each
        /// converted to the type that TxnSalesLine reports for that field name.
        /// </summary>
        private void PrepareLineJsonFor850(XmlNode xmlLineNode, JObject jCreatingLine, bool bUsePartnerSetting, JArray jArrItem)
        {
            string method = "PrepareLineJsonFor850()";

            LogMethodStarted(_sCLASS_NAME, method);

            TxnSalesLine OTxnSalesLine = new TxnSalesLine();
            var lineTypeValue = GetNodeValue(xmlLineNode, BSP_FIELD_ITEM_TYPE);

            // The price step must run before the copy loop below. Under the assign-Business
            // Central-price option it removes unitPrice from the XML, so that price is never
            // copied into the JSON line. A line with no type counts as Item.
            if (string.IsNullOrEmpty(lineTypeValue) || lineTypeValue == "Item")
            {
                ProcessUnitPrice16(xmlLineNode, jArrItem, bUsePartnerSetting);
            }

            // Item is set first as a default. The loop overwrites it if the XML line has its own
            // item-type node, because the assignment uses the node name as the key.
            jCreatingLine[BSP_FIELD_ITEM_TYPE] = "Item";
            foreach (XmlNode node in xmlLineNode)
            {
                // Only nodes with at most one child are copied, meaning an empty element or an
                // element holding a single text node. Comments are skipped. Elements with several
                // children are left out.
                if (node.ChildNodes.Count <= 1 && node.NodeType != XmlNodeType.Comment)
                {
                    string sTypeName = OTxnSalesLine.FindTypeByName(node.Name);
                    dynamic oConvertedValue = GetValueByType(sTypeName, node.InnerText);
                    jCreatingLine[node.Name] = oConvertedValue;
                }
            }

            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// Returns true only when exactly one existing line matches. With no line number, the match
        /// is on item number alone. With a line number, both line number and item number must
        /// match. Example: lines {10,"A"} and {20,"A"} with item "A" and no line number give two
        /// matches, so false. With line "20" they give one match, so true.
        /// </summary>
        public bool CheckIfEDIItemExist(JArray jArrExistedLine, string sOrderNo, string sItemNo, string sLineNo, bool blockError = false)
        {
            string method = "CheckIfEDIItemExist()";
            bool result = false;

            result = jArrExistedLine.Select(line => new { line, lineNo = ((JToken)line["lineNumber"]).ToString() })
                            .Select(d => new { d, itemNo = ((JToken)d.line["number"]).ToString() })
                            .Where(d => (string.IsNullOrEmpty(sLineNo) && d.itemNo == sItemNo) ||
                                        (!string.IsNullOrEmpty(sLineNo) && d.d.lineNo == sLineNo && d.itemNo == sItemNo)
                                                                            ).Select(d => d.d.line).Count() == 1;

            // Only a lookup by line number can throw. A lookup by item only returns false on zero
            // or several matches. blockError turns the throw into a false result.
            if (!string.IsNullOrEmpty(sLineNo) && !result && !blockError)
            {
                throw new Exception(string.Format(XML_PO_LINE_NUMBER_ITEM_NOT_FOUND, sOrderNo, sItemNo, sLineNo));
            }

            LogTrace(string.Format("{0}({1}, {2}, {3}): {4}",method, sOrderNo, sLineNo, sItemNo, result));
            return result;
        }

        /// <summary>
        /// Checks one EDI purchase line's cost against the Business Central cost. Before checking,
        /// it moves the EDI unit cost into the LCY cost node of the XML line. Which Business
        /// Central field is compared, and whether the EDI unit cost or the EDI direct unit cost is
        /// used, depends on the validate-against setting and the document type. Mismatches become
        /// warnings or errors. The errors are thrown together at the end.
        /// </summary>
        private void ProcessPurchaseCostPrice(XmlNode xmlLineNode, JArray jArrLineItem, string sDocumentType, bool bPartnerSetting, string sUnitCost, string sDirectUnitCost, string sXRefNo, bool bIfNativeBCField  = false)
        {
            string method = "ProcessPurchaseCostPrice()";
            LogMethodStarted(_sCLASS_NAME, method);

            string sValidateAgainst = _oConfigSettings.GetValue(XML_PO_VALIDATE_UNIT_COST_AGAINST, null, bPartnerSetting);//get value from partner setting
            string sValidationError = _oConfigSettings.GetValue(XML_PO_VALIDATION_ERROR, null, bPartnerSetting);//get value from partner setting
            // decimal.Parse throws on null or unparsable text, so both cost strings must hold
            // numbers in a format the current culture accepts.
            decimal dEdiUnitPrice = decimal.Parse(sUnitCost);
            decimal dEdiDirectUnitPrice = decimal.Parse(sDirectUnitCost);
            decimal d365UnitCost = 0;
            List<ErrorMessage> lstErrorMsg = new List<ErrorMessage>();
            // With bIfNativeBCField set, the node names "No", "Line_No" and the native item-type
            // name are read. Otherwise the API-style names are read.
            var lineNumberValue = GetNodeValue(xmlLineNode, bIfNativeBCField ? "No" : "number");
            var lineLineNoValue = GetNodeValue(xmlLineNode, bIfNativeBCField ? "Line_No" : "lineNumber");
            var lineTypeValue = GetNodeValue(xmlLineNode, bIfNativeBCField ? BSP_FIELD_ITEM_TYPE_NATIVE : BSP_FIELD_ITEM_TYPE);

            if (string.IsNullOrEmpty(lineTypeValue))
            {
                lineTypeValue = "Item"; //default as item if not exist in EDI File
            }


            // First branch: the setting is empty or direct unit cost, and the document is a PO
            // acknowledgement or a posted invoice. The Business Central directUnitCost is compared
            // with the EDI direct unit cost. Line types other than Item and resource still get the
            // node rewrite, but no comparison.
            if ((string.IsNullOrEmpty(sValidateAgainst) || sValidateAgainst == FRAMEWORK_PARAM_VALIDATE_AGAINST_DIRECT_UNIT_COST) &&//nil, directUnCost
                (sDocumentType == "Purchase Order Acknowledgement" ||
                    sDocumentType == XML_POSTED_PURCHASE_INVOICE))
            {
                sValidateAgainst = "directUnitCost";

                //For PO Acknowledgement and Posted invoice
                xmlLineNode.RemoveChild(xmlLineNode.SelectSingleNode(XML_PO_LINE_UNIT_COST));
                CreateChildNode(xmlLineNode, XML_PO_LINE_UNIT_COST_LCY, sUnitCost.ToString());

                if (lineTypeValue == "Item")
                {
                    d365UnitCost = GetD365UnitCost(jArrLineItem, lineNumberValue, lineLineNoValue, sDocumentType, sValidateAgainst);
                    ValidateUnitCost(d365UnitCost, dEdiDirectUnitPrice, lstErrorMsg, sValidateAgainst, sValidationError, lineNumberValue, lineLineNoValue, sDocumentType, sXRefNo);
                }
                else if (lineTypeValue == XML_ITEM_TYPE_RESOURCE)
                {
                    d365UnitCost = GetD365UnitCost(jArrLineItem, lineNumberValue, lineLineNoValue, sDocumentType, sValidateAgainst);
                    ValidateUnitCost(d365UnitCost, dEdiDirectUnitPrice, lstErrorMsg, sValidateAgainst, sValidationError, lineNumberValue, lineLineNoValue, sDocumentType, sXRefNo);
                }
            }
            else if ((string.IsNullOrEmpty(sValidateAgainst) || sValidateAgainst == FRAMEWORK_PARAM_VALIDATE_AGAINST_DIRECT_UNIT_COST) &&//nil, directUnCost
                (sDocumentType == XML_PURCHASE_INVOICE || sDocumentType == XML_PURCHASE_CREDIT_MEMO))
            {
                sValidateAgainst = "directUnitCost";

                string lineUnitCostKeyBC = sDocumentType.Equals(XML_PURCHASE_CREDIT_MEMO) ? XML_PO_LINE_UNIT_COST_NATIVE : XML_PO_LINE_UNIT_COST;
                string lineUnitCostLCYKeyBC = sDocumentType.Equals(XML_PURCHASE_CREDIT_MEMO) ? XML_PO_LINE_UNIT_COST_LCY_NATIVE : XML_PO_LINE_UNIT_COST_LCY;

                xmlLineNode.RemoveChild(xmlLineNode.SelectSingleNode(lineUnitCostKeyBC));
                CreateChildNode(xmlLineNode, lineUnitCostLCYKeyBC, sUnitCost.ToString());

                if (lineTypeValue == "Item")
                {
                    d365UnitCost = GetD365UnitCost(jArrLineItem, lineNumberValue, lineLineNoValue, sDocumentType, XML_PO_LINE_LAST_DIRECT_COST);
                    ValidateUnitCost(d365UnitCost, dEdiDirectUnitPrice, lstErrorMsg, sValidateAgainst, sValidationError, lineNumberValue, lineLineNoValue, sDocumentType, sXRefNo);
                }
                else if (lineTypeValue == XML_ITEM_TYPE_RESOURCE)
                {
                    d365UnitCost = GetD365UnitCost(jArrLineItem, lineNumberValue, lineLineNoValue, sDocumentType, sValidateAgainst);
                    ValidateUnitCost(d365UnitCost, dEdiDirectUnitPrice, lstErrorMsg, sValidateAgainst, sValidationError, lineNumberValue, lineLineNoValue, sDocumentType, sXRefNo);
                }
            }
            else if (sValidateAgainst == FRAMEWORK_PARAM_VALIDATE_AGAINST_UNIT_COST)//UnCost
            {

                string lineUnitCostKeyBC = sDocumentType == XML_PURCHASE_CREDIT_MEMO ? XML_PO_LINE_UNIT_COST_NATIVE: XML_PO_LINE_UNIT_COST;
                string lineUnitCostLCYKeyBC = sDocumentType == XML_PURCHASE_CREDIT_MEMO ? XML_PO_LINE_UNIT_COST_LCY_NATIVE : XML_PO_LINE_UNIT_COST_LCY;

                if (sDocumentType == XML_PURCHASE_INVOICE || sDocumentType == XML_PURCHASE_CREDIT_MEMO)
                {
                    sValidateAgainst = XML_PO_LINE_UNIT_COST;
                }
                else
                {
                    sValidateAgainst = XML_PO_LINE_UNIT_COST_LCY;
                }

                xmlLineNode.RemoveChild(xmlLineNode.SelectSingleNode(lineUnitCostKeyBC));
                CreateChildNode(xmlLineNode, lineUnitCostLCYKeyBC, sUnitCost.ToString());

                if (lineTypeValue == "Item")
                {
                    d365UnitCost = GetD365UnitCost(jArrLineItem, lineNumberValue, lineLineNoValue, sDocumentType, sValidateAgainst);
                    ValidateUnitCost(d365UnitCost, dEdiUnitPrice, lstErrorMsg, sValidateAgainst, sValidationError, lineNumberValue, lineLineNoValue, sDocumentType, sXRefNo);
                }
                else if (lineTypeValue == XML_ITEM_TYPE_RESOURCE)
                {
                    d365UnitCost = GetD365UnitCost(jArrLineItem, lineNumberValue, lineLineNoValue, sDocumentType, sValidateAgainst);
                    ValidateUnitCost(d365UnitCost, dEdiUnitPrice, lstErrorMsg, sValidateAgainst, sValidationError, lineNumberValue, lineLineNoValue, sDocumentType, sXRefNo);
                }
            }

            // All collected messages go into one exception, one message per line, so the caller
            // sees every mismatch at once.
            if (lstErrorMsg.Count > 0)
            {
                StringBuilder sbErrorMessages = new StringBuilder();
                foreach (var item in lstErrorMsg)
                {
                    sbErrorMessages.AppendLine(item.Message);
                }
                throw new Exception(sbErrorMessages.ToString());
            }

            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// Compares the two decimals exactly. Decimal equality ignores scale, so 10.00 equals 10,
        /// but 10.01 does not. On a mismatch, the warning option appends to the shared warning list
        /// and the error option adds to lstErrorMsg. Any other or empty sValidationError lets the
        /// mismatch pass silently.
        /// </summary>
        private void ValidateUnitCost(decimal d365UnitCost, decimal dEdiUnitCost, List<ErrorMessage> lstErrorMsg, string sValidateAgainst, string sValidationError, string sItemNo, string sLineNo, string sDocumentType, string sXRefNo)
        {
            string method = "ValidateUnitCost()";
            LogMethodStarted(_sCLASS_NAME, method);
            string sItemFormat = GetItemFormat(sItemNo, sLineNo);
            try
            {
                // The counter is local to this call, so each error added here is numbered 1.
                int errCnt = 0;
                if (d365UnitCost != dEdiUnitCost)//not match
                {
                    switch (sValidationError)
                    {
                        case XML_PO_VALIDATE_WARN_UNIT_COST: //warning
                            _WarningMessageList.Add(string.Format(XML_PO_UNIT_COST_WARNING_MESSAGE, sValidateAgainst, sItemFormat, d365UnitCost, dEdiUnitCost, (string.IsNullOrEmpty(sXRefNo) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNo))));
                            break;
                        case XML_PO_VALIDATE_ERROR_UNIT_COST: // error
                            lstErrorMsg.Add(new ErrorMessage(++errCnt, string.Format(XML_PO_UNIT_COST_ERROR_MESSAGE, sValidateAgainst, sItemFormat, d365UnitCost, dEdiUnitCost, (string.IsNullOrEmpty(sXRefNo) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNo)))));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// Compares the EDI unitPrice of a sales line with the Business Central price from
        /// GetD365UnitPrice, then acts on the price-verification setting. The method returns at
        /// once, without logging its end, when the setting is empty.
        /// </summary>
        private void ProcessUnitPrice(XmlNode xmlHeaderNode, XmlNode xmlLineNode, JArray jArrSourceLine, bool bPartnerSetting)
        {
            string method = "ProcessUnitPrice()";
            LogMethodStarted(_sCLASS_NAME, method);

            string sPriceVerificationLevel = _oConfigSettings.GetValue(FRAMEWORK_PARAM_PRICE_VERIFICATION, null, bPartnerSetting);
            List<ErrorMessage> lstErrorMsg = new List<ErrorMessage>();
            int errCnt = 0;
            if (string.IsNullOrEmpty(sPriceVerificationLevel)) return;

            string sSKU, sLineNumber, sXRefNum;
            decimal d365UnitPrice = 0, ediUnitPrice = 0;

            sSKU = GetNodeValue(xmlLineNode, "number");
            sLineNumber = GetNodeValue(xmlLineNode, "lineNumber");
            sXRefNum = GetNodeValue(xmlLineNode, XML_CROSS_REFERENCE_NUMBER);

            d365UnitPrice = GetD365UnitPrice(jArrSourceLine, sSKU, sLineNumber, xmlHeaderNode);

            if (xmlLineNode["unitPrice"] != null)
            {
                // Convert.ToDecimal parses with the current culture and throws on text it cannot
                // read.
                ediUnitPrice = Convert.ToDecimal(xmlLineNode["unitPrice"].InnerText);
            }
            else
            {
                // A missing EDI price is treated as 0, and a unitPrice node holding "0" is added
                // to the line. For example, with a Business Central price of 12.50 this counts as
                // a mismatch. Under the assign-Business Central-price options, the node is then
                // removed again.
                XmlNode xmlNodeUnitPrice = xmlLineNode.OwnerDocument.CreateElement("unitPrice");
                xmlNodeUnitPrice.InnerText = "0";
                xmlLineNode.AppendChild(xmlNodeUnitPrice);
                ediUnitPrice = 0;
            }

            try
            {
                string sItemFormat = GetItemFormat(sSKU, sLineNumber);
                if (d365UnitPrice != ediUnitPrice)
                {
                    // The options are applied only on a mismatch. Warn-only keeps the EDI price.
                    // The two assign-Business Central options remove unitPrice from the XML, one
                    // of them also warning. The error option queues an error that is thrown after
                    // the loop.
                    if (sPriceVerificationLevel == PRICE_OPTION_ASSIGN_EDI_PRICE_WITH_WARN)
                    {
                        _WarningMessageList.Add(string.Format(MESSAGE_WARNING_PRICE_DIFF, sItemFormat, ediUnitPrice, d365UnitPrice, (string.IsNullOrEmpty(sXRefNum) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNum))) + MESSAGE_WARNING_ASSIGN_EDI_PRICE);
                    }
                    else if (sPriceVerificationLevel == PRICE_OPTION_ASSIGN_D365BC_PRICE)
                    {
                        if (xmlLineNode["unitPrice"] != null)
                        {
                            xmlLineNode.RemoveChild(xmlLineNode["unitPrice"]);
                        }
                    }
                    else if (sPriceVerificationLevel == PRICE_OPTION_ASSIGN_D365BC_PRICE_WITH_WARN)
                    {
                        if (xmlLineNode["unitPrice"] != null)
                        {
                            xmlLineNode.RemoveChild(xmlLineNode["unitPrice"]);
                        }
                        _WarningMessageList.Add(string.Format(MESSAGE_WARNING_PRICE_DIFF, sItemFormat, ediUnitPrice, d365UnitPrice, (string.IsNullOrEmpty(sXRefNum) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNum))) + MESSAGE_WARNING_ASSIGN_D365BC_PRICE);
                    }
                    else if (sPriceVerificationLevel == PRICE_OPTION_DIFF_D365BC_AND_EDI_PRICE_WITH_ERROR)
                    {
                        lstErrorMsg.Add(new ErrorMessage(++errCnt, string.Format(MESSAGE_WARNING_PRICE_DIFF, sItemFormat, ediUnitPrice, d365UnitPrice, (string.IsNullOrEmpty(sXRefNum) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNum)))));
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }

            if (lstErrorMsg.Count > 0)
            {
                StringBuilder sbErrorMessages = new StringBuilder();
                foreach (var item in lstErrorMsg)
                {
                    sbErrorMessages.AppendLine(item.Message);
                }
                throw new Exception(sbErrorMessages.ToString());
            }
            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// Handles only the assign-Business Central-price option. It removes unitPrice from the XML
        /// line without comparing any prices. Every other non-empty option does nothing here.
        /// </summary>
        private void ProcessUnitPrice16(XmlNode xmlSalesOrderDetail, JArray jaItemList, bool bPartnerSetting)
        {
            string method = "ProcessUnitPrice()";
            LogMethodStarted(_sCLASS_NAME, method);

            string sPriceVerificationLevel = _oConfigSettings.GetValue(FRAMEWORK_PARAM_PRICE_VERIFICATION, null, bPartnerSetting);
            if (string.IsNullOrEmpty(sPriceVerificationLevel)) return;

            if (sPriceVerificationLevel == PRICE_OPTION_ASSIGN_D365BC_PRICE)
            {
                if (xmlSalesOrderDetail["unitPrice"] != null)
                {
                    xmlSalesOrderDetail.RemoveChild(xmlSalesOrderDetail["unitPrice"]);
                }
            }

            LogMethodEnded(_sCLASS_NAME, method);
        }
    }
}
