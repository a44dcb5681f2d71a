/*
 * Builds queries against the Business Central web services and turns inbound XML document headers
 * into JSON request bodies. The cost and price helpers pick a matching line out of a JArray of
 * source lines and read a decimal from it. The GetReturn* helpers format a URL from _sBaseUrl,
 * send a blocking GET through _HttpClient, check the reply and unwrap either the value array or
 * the whole object. When the API import flag is on and the extension version passes its check, the
 * ForRequest wrappers switch to _HttpAPIClient, which is created lazily on first use. The header
 * preparers walk each header child node, convert leaf text to typed JSON values, and handle
 * ship-to and bill-to address nodes separately, sometimes first creating a missing ship-to address
 * record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;
using Obdalia.Int.Pub.Log;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region 2.5.4 - Get D365 Unit Cost

        /// <summary>
        /// Finds the line for sItemNo, and for sLineNo where the document type uses it. It reads
        /// the cost from the field named by sValidateAgainst, falls back to the last-direct-cost
        /// field when that name contains "direct" and to the unit-cost field otherwise, and returns
        /// 0 when none of these fields is on the line.
        /// </summary>
        private decimal GetD365UnitCost(JArray jArrLineItem, string sItemNo, string sLineNo, string sDocumentType, string sValidateAgainst)
        {
            string sMethodName = "GetD365UnitCost()";

            decimal dUnitCost = 0.0M;

            string sUnitCostField = string.Empty;
            JObject jLineItem = null;
            switch (sDocumentType)
            {
                case XML_PURCHASE_INVOICE:
                case XML_PURCHASE_CREDIT_MEMO:
                    // Purchase invoices and credit memos match on item number only, so the first
                    // line with that number wins even when the item appears on several lines.
                    jLineItem = jArrLineItem.Where(item => item["number"].ToString() == sItemNo).Select(item => item as JObject).FirstOrDefault();
                    break;
                case "Purchase Order Acknowledgement":
                    // When sLineNo is given, both item and line number must match; the
                    // null-conditional on lineNumber makes lines without that property simply not
                    // match instead of failing.
                    jLineItem = jArrLineItem.Where(item => string.IsNullOrEmpty(sLineNo) ? item["number"].ToString() == sItemNo :
                        item["number"].ToString() == sItemNo && item["lineNumber"]?.ToString() == sLineNo).Select(item => item as JObject).FirstOrDefault();
                    break;
                case XML_POSTED_PURCHASE_INVOICE:
                    jLineItem = jArrLineItem.Where(item => string.IsNullOrEmpty(sLineNo) ? item["number"].ToString() == sItemNo :
                        item["number"].ToString() == sItemNo && item["lineNumber"].ToString() == sLineNo).Select(item => item as JObject).FirstOrDefault();
                    break;
            }

            // The requested field wins whenever the line has it. The fallback test is a
            // case-sensitive substring check, so a name such as "lastDirectCost" does not count as
            // containing "direct" and falls to the unit-cost field.
            if (jLineItem[sValidateAgainst] != null)
            {
                dUnitCost = decimal.Parse(jLineItem[sValidateAgainst].ToString());
                sUnitCostField = sValidateAgainst;
            }
            else if (sValidateAgainst.Contains("direct") && jLineItem[XML_PO_LINE_LAST_DIRECT_COST] != null)
            {//Last Direct Cost
                dUnitCost = decimal.Parse(jLineItem[XML_PO_LINE_LAST_DIRECT_COST].ToString());
                sUnitCostField = XML_PO_LINE_LAST_DIRECT_COST;
            }
            else if (!sValidateAgainst.Contains("direct") && jLineItem[XML_PO_LINE_UNIT_COST] != null)
            {//Standard Cost
                dUnitCost = decimal.Parse(jLineItem[XML_PO_LINE_UNIT_COST].ToString());
                sUnitCostField = XML_PO_LINE_UNIT_COST;
            }
            else
            {
                dUnitCost = 0.0M;
                // The label is written to the trace in place of a field name, so a logged cost of
                // 0 with this text can be told apart from a real zero cost.
                sUnitCostField = "No unit cost fields found.";
            }

            LogTrace(string.Format("{0} {1}: {2} ({3})", sMethodName, sItemNo, dUnitCost, sUnitCostField));

            return dUnitCost;
        }

        #endregion

        #region 2.5.5 - Get D365 Unit Price

        /// <summary>
        /// Requires the header's order date, which is only checked for presence here. It takes
        /// unitPrice from the line GetMatchedLine returns; if that returns null, it uses the first
        /// source line whose number equals sItemNo, and returns 0 when neither matches.
        /// </summary>
        private decimal GetD365UnitPrice(JArray jArrSourceLine, string sItemNo, string sLineNo, XmlNode xmlHeaderNode)
        {
            string sMethodName = "GetD365UnitPrice()";

            decimal dUnitPrice = 0.0M;

            string sOrderDate = GetNodeValue(xmlHeaderNode, XML_PO_DATE);

            if (string.IsNullOrEmpty(sOrderDate))
            {
                throw new Exception("Purchase Order Date was missing.");
            }

            // step 1, extract items from purchase order line
            JObject jPoLine = GetMatchedLine(jArrSourceLine, sItemNo, sLineNo, false, false);

            if (jPoLine != null)
            {
                dUnitPrice = decimal.Parse(jPoLine["unitPrice"].ToString());
            }

            if (jPoLine == null)
            {
                // This fallback ignores sLineNo, so with repeated items it takes the first
                // occurrence in array order.
                foreach (JToken jItem in jArrSourceLine)
                {
                    if (jItem["number"].ToString() == sItemNo)
                    {
                        dUnitPrice = Convert.ToDecimal(jItem["unitPrice"].ToString());
                        break;
                    }
                }
            }

            LogTrace(string.Format("{0}: {1}({2})", sMethodName, sItemNo, dUnitPrice));

            return dUnitPrice;
        }

        #endregion

        #region 3.3.4 - GetReturnJToken

        /// <summary>
        /// Returns the first element of the response's value array, or null when the query matched
        /// nothing; .Result blocks the calling thread until the request completes.
        /// </summary>
        private JToken GetReturnJToken(string sFilter, string sRequestName)
        {
            // REQUEST_URL_COMMON takes base URL, endpoint name and filter, in that order, as in
            // the other GET helpers below.
            string sRequestUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, sRequestName, sFilter);
            string sContent = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sRequestUrl).Result;

            CheckResponseAnyException(sContent);
            JArray jArrResult = GetResponseJArrayValue(sContent);

            if (jArrResult.Count > 0)
            {
                return jArrResult[0];
            }

            return null;
        }

        #endregion

        #region 3.3.6 - GetReturnJToken Searching on Key

        /// <summary>
        /// Unlike GetReturnJToken, returns the whole parsed response object rather than one element
        /// of a value array, so callers read the record's fields directly from it.
        /// </summary>
        private JToken GetReturnJTokenByKeySearching(string sFilter, string sRequestName)
        {
            string sRequestUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, sRequestName, sFilter);
            string sContent = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sRequestUrl).Result;

            CheckResponseAnyException(sContent);
            JToken jReceipt = JObject.Parse(sContent);

            return jReceipt;
        }

        #endregion

        #region 3.3.7 - GetReturnJToken Filter by Entry

        /// <summary>
        /// Parses the reply itself so that an empty body, or a reply whose value is missing or not
        /// an array, yields null instead of an exception; otherwise the first record is returned.
        /// </summary>
        private JToken GetReturnJTokenByEntry(string sFilter, string sRequestName)
        {
            string sRequestUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, sRequestName, sFilter);
            string sContent = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sRequestUrl).Result;
            CheckResponseAnyException(sContent);

            JToken jArrResult = null;
            JArray jArrValue = null;
            if (!string.IsNullOrEmpty(sContent))
            {
                jArrResult = JObject.Parse(sContent);
                jArrValue = jArrResult["value"] as JArray;
            }

            if (jArrValue != null && jArrValue.Count > 0)
            {
                // Use index 0 since there should only be one record returned
                jArrResult = jArrResult["value"][0];
            }
            else
            {
                // Also covers a parsed object whose value array is empty or missing, which would
                // otherwise be returned whole.
                jArrResult = null;
            }

            return jArrResult;
        }

        #endregion

        #region 3.3.8 - GetReturnJTokenArray

        /// <summary>
        /// Both the flag and the version check must hold for the API path; in that case only
        /// sRequestURL is used, and sFilter and sWebServcEndpointName matter only on the
        /// web-service path.
        /// </summary>
        private JArray GetReturnJArrayForRequest(string sFilter, string sWebServcEndpointName, string sRequestURL = "")
        {
            //for api authenticate, it has higher priority.
            if (_bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", VERSION_8_10_0_134))
            {
                return GetReturnJArrayByAPI(sRequestURL);
            }

            return GetReturnJArray(sFilter, sWebServcEndpointName);
        }

        private JArray GetReturnJArray(string sFilter, string sWebServcEndpointName)
        {
            string sRequestUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, sWebServcEndpointName, sFilter);
            string sContent = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sRequestUrl).Result;
            CheckResponseAnyException(sContent);

            // Every record in the value array is returned; any narrowing is done by the filter in
            // the URL.
            JArray jArrResult = GetResponseJArrayValue(sContent);

            return jArrResult;
        }

        /// <summary>
        /// Appends sRequestURL directly to _sBaseAPIURL, so the caller passes the path and query
        /// relative to that base, including any leading separator.
        /// </summary>
        private JArray GetReturnJArrayByAPI(string sRequestURL)
        {
            //when HttpAPIClient is null, need to get company id fisrt, 
            //and this is also the flag to judge if it is first calling.
            if (_HttpAPIClient == null)
            {
                GetCompanyIDForAPI();
            }

            string sRequestUrl = _sBaseAPIURL + sRequestURL;
            string sContent = SendRequest(_HttpAPIClient, null, REQUEST_METHOD_GET, sRequestUrl).Result;
            CheckResponseAnyException(sContent);

            JArray jArrResult = GetResponseJArrayValue(sContent);

            return jArrResult;
        }
        #endregion

        #region 3.3.9 - GetQueryJToken
        /// <summary>
        /// Routes to the API query or the web-service query under the same switch as
        /// GetReturnJArrayForRequest, passing the endpoint, key list and key field name.
        /// </summary>
        private JArray QueryObjectByFilterForRequest(string sWebServcEndpoint, List<string> lstKey, string sKeyFieldName, string sExpand = null, List<string> lstSelectField = null, string sAssistFilter = null)
        {
            if (_bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", VERSION_8_10_0_134))
            {
                return QueryApiObjByFilter(sWebServcEndpoint, lstKey, sKeyFieldName, null, null, null);
            }

            return QueryObjectByFilter(sWebServcEndpoint, lstKey, sKeyFieldName, null, null, null);
        }
        #endregion

        #region 4.1.1 - CheckAllItemsExist

        /// <summary>
        /// Checks every XML line against the items fetched per type in dicItemWithType and gathers
        /// all problems before failing. One exception then lists every missing item, missing
        /// quantity and missing price, grouped in that order rather than by line.
        /// </summary>
        private void CheckAllItemsExist(List<XmlNode> lstLineNode, Dictionary<string, JArray> dicItemWithType, string sPriceVerificationOption)
        {
            string sMethodName = "CheckAllItemsExist()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<string> lstInventoryIDExistErrMsg = new List<string>();
            List<string> lstQtyMissingErrMsg = new List<string>();
            List<string> lstPriceErrMsg = new List<string>();

            // The 1-based counter appears only in the missing-code and unknown-type messages, and
            // it must be advanced on every path, including the early continue.
            int iLineNumber = 1; // initialize line number
            foreach (XmlNode xmlLineNode in lstLineNode)
            {
                string sNo = GetNodeValue(xmlLineNode, XML_CROSS_REFERENCE_NUMBER);

                string sItemType = GetNodeValue(xmlLineNode, BSP_FIELD_ITEM_TYPE);

                sItemType = string.IsNullOrEmpty(sItemType) ? "Item" : sItemType;

                // A line with no number element cannot be looked up or named in the later
                // messages, so it is reported and skipped; its other checks do not run.
                if (xmlLineNode["number"] == null)
                {
                    lstInventoryIDExistErrMsg.Add(string.Format("Error: Line {0} ", iLineNumber.ToString()) + "Item code was missing." + "\n");
                    iLineNumber++;
                    continue;
                }

                if (dicItemWithType.ContainsKey(sItemType))
                {
                    // Compares the exact text of the line's number element with each item's
                    // number, so 'A-100' does not match 'a-100'.
                    if (dicItemWithType[sItemType].Where(i => i["number"].ToString() == xmlLineNode["number"].InnerText).Count() == 0)
                    {
                        lstInventoryIDExistErrMsg.Add(string.Format(MESSAGE_INVENTORYID_NOT_EXIST_IN365, xmlLineNode["number"].InnerText, sItemType) + "\n");
                    }
                }
                else
                {
                    // An item type with no entry in the dictionary is reported for the line
                    // without checking the number against any list.
                    lstInventoryIDExistErrMsg.Add(string.Format("Error:\u00A0Line {0} Item type {1} does not exist in Dynamics 365 BC.\n", iLineNumber.ToString(), sItemType));
                }

                // Comment lines are the only type exempt from the quantity check; lines defaulted
                // to "Item" above are still checked.
                if (xmlLineNode["quantity"] == null && sItemType != "Comment")
                {
                    lstQtyMissingErrMsg.Add(string.Format(MESSAGE_QTY_MISSING_ERROR, sItemType, string.IsNullOrEmpty(sNo)
                        ? "Item # '" + xmlLineNode["number"].InnerText + "'"
                        : "Item # '" + xmlLineNode["number"].InnerText + "'" + Str.WhiteSpace + string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sNo)));
                }

                if (xmlLineNode["unitPrice"] == null)
                {
                    // Price is required only for Item and charge-item lines, and not at all when
                    // the verification option assigns the Business Central price.
                    if (string.IsNullOrEmpty(sItemType) || sItemType == "Item" || sItemType == XML_ITEM_TYPE_CHARGE_ITEM)
                    {
                        if (sPriceVerificationOption != PRICE_OPTION_ASSIGN_D365BC_PRICE)
                        {
                            lstPriceErrMsg.Add(string.Format(MESSAGE_PRICE_MISSING_ERROR, sItemType, string.IsNullOrEmpty(sNo) ? "Item # '" + xmlLineNode["number"].InnerText + "'" :
                                "Item # '" + xmlLineNode["number"].InnerText + "'" + Str.WhiteSpace + string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sNo)));
                        }
                    }
                }

                iLineNumber++;
            }

            if (lstInventoryIDExistErrMsg.Count > 0 || lstQtyMissingErrMsg.Count > 0 || lstPriceErrMsg.Count > 0)
            {
                var sbFullErrorMsg = new StringBuilder();

                foreach (string sInventoryIDExistMsg in lstInventoryIDExistErrMsg)
                {
                    sbFullErrorMsg.AppendFormat(sInventoryIDExistMsg);
                }

                foreach (string sQtyMissingMsg in lstQtyMissingErrMsg)
                {
                    sbFullErrorMsg.AppendFormat(sQtyMissingMsg);
                }

                foreach (string sPriceMsg in lstPriceErrMsg)
                {
                    sbFullErrorMsg.AppendFormat(sPriceMsg);
                }

                // The assembled text becomes the exception message, so LogMethodEnded is reached
                // only when all three lists are empty.
                throw new Exception(sbFullErrorMsg.ToString());
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #endregion

        #region 4.2.3 - ProcessShipToAddress

        /// <summary>
        /// Looks up the customer's ship-to address by customer number and address code. Only when
        /// the lookup returns no records does it create the address, by posting a JSON object built
        /// from the child elements of xShipToAddress.
        /// </summary>
        private void ProcessShipToAddress(string sCustomerNumber, string sShipToCode, XmlNode xShipToAddress)
        {
            string sMethodName = "ProcessShipToAddress()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // 4.2.3.1
            string sFilter = string.Format(ODATA_FILTER_2_EQUAL, "customerNo", sCustomerNumber, BSP_FIELD_ADDRESS_CODE, sShipToCode);
            string sRequestUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, "PRIVARACreateShipToAddress", sFilter);
            string sContent = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sRequestUrl).Result;
            CheckResponseAnyException(sContent);
            JArray jArrShipToAddress = GetResponseJArrayValue(sContent);

            // 4.2.3.2
            if (jArrShipToAddress.Count == 0)
            {
                JObject jCreateShipToAddress = new JObject();
                jCreateShipToAddress["customerNo"] = sCustomerNumber;

                // Works as a flag: the loop stops at the first child whose text is not blank once
                // Str.WhiteSpace is removed, so the count ends as either 0 or 1.
                int iCountNotEmpty = 0;
                foreach (var item in xShipToAddress)
                {
                    if (!string.IsNullOrEmpty((item as XmlNode).InnerText.Replace(Str.WhiteSpace, string.Empty)))
                    {
                        iCountNotEmpty += 1;
                        break;
                    }
                }

                foreach (XmlNode node in xShipToAddress)
                {
                    string sFieldName = string.Empty;

                    if (node.Name == BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCOUNTRY)
                    {
                        sFieldName = "countryRegionCode";
                    }
                    else if (node.Name == BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOZIP)
                    {
                        sFieldName = "postCode";
                    }
                    else
                    {
                        // Other fields use the element name with "shipTo" removed and lower-cased;
                        // for example shipToCity becomes city.
                        sFieldName = node.Name.Replace("shipTo", string.Empty).ToLower();
                    }

                    if (!string.IsNullOrEmpty(node.InnerText))
                    {
                        jCreateShipToAddress[sFieldName] = node.InnerText;
                    }
                    else
                    {
                        // Empty elements are sent as empty strings only when at least one sibling
                        // has text; if every element is blank, they are all left out and only
                        // customerNo is posted.
                        if (iCountNotEmpty > 0)
                            jCreateShipToAddress[sFieldName] = string.Empty;
                    }
                }

                // 4.2.3.3

                sRequestUrl = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, "PRIVARACreateShipToAddress");
                // The create call uses REQUEST_URL_COMMON_2 with no filter, and its reply goes
                // through the same error check as the lookup.
                sContent = SendRequest(_HttpClient, jCreateShipToAddress, REQUEST_METHOD_POST, sRequestUrl).Result;
                CheckResponseAnyException(sContent);
                JObject jResult = JObject.Parse(sContent);
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #endregion

        #region 5.2 - PrepareHeaderJson

        /// <summary>
        /// Fills jHeader from the header XML for the transaction types in the first case group, or
        /// copies only the fields known to the transfer order API entity for the transfer case. Any
        /// other sTxnType leaves jHeader untouched apart from logging.
        /// </summary>
        private void PrepareHeaderJson(XmlNode xmlHeaderNode, JObject jHeader, string sTxnType, bool bUsePartnerSetting, string sDocumentType = "")
        {
            string sMethodName = "PrepareHeaderJson()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Supplies the field type names that GetValueByType uses to convert each leaf value
            // before it is written to jHeader.
            var TxnSalesHeader = new TxnSalesHeader();
            bool bAddNotExistShipToAddress = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ADDNOTEXISTSHIPTOADDRESS, false, bUsePartnerSetting);
            switch (sTxnType)
            {
                case XML_SALES_ORDER_SUFFIX:
                case XML_SALES_QUOTE_SUFFIX:
                case XML_SALES_INVOICE_SUFFIX:
                case DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE:
                case "Purchase Order Change":
                case DOCUMENTTYPE_SALES_RETURN_RECEIPT:

                    jHeader[XML_DOCUMENT_TYPE] = sDocumentType;

                    // Only orders, quotes and invoices get a number. It is appended to the XML
                    // before the field loop, so the loop copies it into jHeader like any other
                    // leaf, and only when SetNextDocNbr returned a value.
                    if (sTxnType.Equals(XML_SALES_ORDER_SUFFIX) || sTxnType.Equals(XML_SALES_QUOTE_SUFFIX) || sTxnType.Equals(XML_SALES_INVOICE_SUFFIX))
                    {
                        string sNextDocNbr = SetNextDocNbr(sTxnType);
                        if (!string.IsNullOrEmpty(sNextDocNbr))
                        {
                            XmlNode xNode = xmlHeaderNode.OwnerDocument.CreateElement("number");
                            xNode.InnerText = sNextDocNbr;
                            xmlHeaderNode.AppendChild(xNode);
                        }
                    }
                    // A child is copied as a typed value only when it is a single-text leaf and
                    // not an address, customer, drop-ship or whitespace node; the address nodes
                    // are handled by the branches below.
                    foreach (XmlNode xmlFieldNode in xmlHeaderNode.ChildNodes)
                    {
                        if (xmlFieldNode.Name != "ShipToAddress" && xmlFieldNode.Name != BSP_FIELD_BILLTOADDRESS && xmlFieldNode.Name != "Customer"
                        && xmlFieldNode.ChildNodes.Count == 1 && xmlFieldNode.FirstChild.Name == "#text"
                        && xmlFieldNode.Name != XML_DROPSHIP_CODE && xmlFieldNode.Name != "#whitespace")
                        {
                            string sType = TxnSalesHeader.FindType(xmlFieldNode.Name);
                            object objValue = GetValueByType(sType, xmlFieldNode.InnerText);
                            jHeader[xmlFieldNode.Name] = JToken.FromObject(objValue);
                        }
                        else if (xmlHeaderNode[XML_DROPSHIP_CODE] != null && xmlHeaderNode[XML_DROPSHIP_CODE].InnerText == XML_PO_EDI_DROP_SHIP && xmlFieldNode.Name == "ShipToAddress")
                        {
                            // When the drop-ship code equals the drop-ship value, the whole
                            // ship-to address is written via CreateJson with its flag set to true.
                            CreateJson(jHeader, xmlFieldNode, true);
                        }
                        else if (xmlHeaderNode[XML_DROPSHIP_CODE] == null && xmlFieldNode.Name == "ShipToAddress")
                        {
                            // Without a drop-ship code, a ship-to address that carries a code is
                            // referenced by shipToCode, and one without a code is written inline.
                            // Under any other drop-ship value the ship-to address is not copied at
                            // all.
                            if (!string.IsNullOrEmpty(xmlFieldNode.SelectSingleNode(XML_PO_DESCENDANT_SHIP_TO_CODE)?.InnerText))
                            {
                                if (bAddNotExistShipToAddress)
                                {
                                    string sCustomerNumber = xmlHeaderNode["sellToCustomerNumber"]?.InnerText;

                                    // Creating a missing address needs both the framework setting
                                    // and an extension version passing the VERSION_8_5_0_50 check;
                                    // otherwise the code is set on the header without creating
                                    // anything.
                                    if (Extension.Validate(_vPRIVARAExtVersion, ">=", VERSION_8_5_0_50))
                                    {
                                        ProcessShipToAddress(sCustomerNumber, xmlFieldNode.SelectSingleNode(XML_PO_DESCENDANT_SHIP_TO_CODE).InnerText, xmlFieldNode);
                                    }
                                }
                                jHeader["shipToCode"] = xmlFieldNode.SelectSingleNode(XML_PO_DESCENDANT_SHIP_TO_CODE).InnerText;
                            }
                            else
                            {
                                CreateJson(jHeader, xmlFieldNode, false);
                            }
                        }

                        // The bill-to check sits outside the if/else chain above, so it is written
                        // inline whenever it has children and the custom-address flag is set.
                        if (xmlFieldNode.Name == BSP_FIELD_BILLTOADDRESS)
                        {
                            if (xmlFieldNode.HasChildNodes && _bAddBillToAddressOnSalesHeaderAsCustomAddress)
                            {
                                CreateJson(jHeader, xmlFieldNode, false);
                            }
                        }
                    }
                    break;
                case TXN_PURCHASE_ORDER_DASH_TRANSFER_ORDER:

                    List<string> lstTables = new List<string> { WEBSVC_API_TRANSFER_ORDER_ENTITY };

                    // Only the transfer order entity is requested, so the dictionary lookup below
                    // uses that same key.
                    var EndpointFieldInfoDic = GetEndpointField(lstTables, true);

                    var lstFieldInfos = EndpointFieldInfoDic[WEBSVC_API_TRANSFER_ORDER_ENTITY];

                    var lstField = lstFieldInfos.Select(fieldInfo => fieldInfo.Name).ToList();

                    // The header is round-tripped through JSON so each XML child becomes a
                    // property under XML_HEADER, which is then filtered to the field names the
                    // endpoint reports.
                    var jHeaderResult = JObject.Parse(JsonConvert.SerializeXmlNode(xmlHeaderNode));

                    var jResultHeaderProps = jHeaderResult[XML_HEADER].Children().Cast<JProperty>().Where(jProp => lstField.Contains(jProp.Name)).ToList();

                    // Values are assigned as produced by the XML conversion, so they are not typed
                    // through GetValueByType the way the sales branch values are.
                    jResultHeaderProps?.ForEach(jProp => jHeader[jProp.Name] = jProp.Value);
                    break;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #endregion

        #region 5.3 - PreparePurchaseHeaderJson

        /// <summary>
        /// Copies header leaf values into jHeader. They are typed by the transfer header
        /// descriptors for the two transfer posting transactions and by the purchase header
        /// descriptors otherwise; purchase invoices also get their document type set to "Invoice"
        /// first.
        /// </summary>
        private void PreparePurchaseHeaderJson(XmlNode xmlHeaderNode, JObject jHeader, string sTxnType)
        {
            string sMethodName = "PreparePurchaseHeaderJson()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            var TxnPurchaseHeader = new TxnPurchaseHeader();

            var TxnTransferHeader = new TxnTransferHeader();

            string sTypeDescriptor = string.Empty;

            if (sTxnType.Equals(XML_PURCHASE_INVOICE))
            {
                jHeader[XML_DOCUMENT_TYPE] = "Invoice";
            }

            if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT || sTxnType == TXN_POST_TRANSFER_ORDER_TO_SHIPMENT)
            {
                foreach (XmlNode xmlFieldNode in xmlHeaderNode.ChildNodes)
                {
                    // The transfer posts copy every single-text leaf without exclusions, and no
                    // address processing is done for them.
                    if (xmlFieldNode.ChildNodes.Count == 1 && xmlFieldNode.FirstChild.Name.Equals("#text"))
                    {
                        sTypeDescriptor = TxnTransferHeader.FindType(xmlFieldNode.Name);
                        object objValue = GetValueByType(sTypeDescriptor, xmlFieldNode.InnerText);
                        jHeader[xmlFieldNode.Name] = JToken.FromObject(objValue);
                    }
                }
            }
            else
            {
                foreach (XmlNode xmlFieldNode in xmlHeaderNode.ChildNodes)
                {
                    // The pack and amount-including-VAT fields are left out of the purchase
                    // header, and the ship-to address is handed to ProcessAddress instead of being
                    // copied as a leaf.
                    if (xmlFieldNode.Name != "ShipToAddress" && xmlFieldNode.ChildNodes.Count == 1 && xmlFieldNode.FirstChild.Name.Equals("#text")
                        && xmlFieldNode.Name != XML_PO_PACK && xmlFieldNode.Name != FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE)
                    {
                        sTypeDescriptor = TxnPurchaseHeader.FindType(xmlFieldNode.Name);
                        object objValue = GetValueByType(sTypeDescriptor, xmlFieldNode.InnerText);
                        jHeader[xmlFieldNode.Name] = JToken.FromObject(objValue);
                    }

                    if (xmlFieldNode.Name == "ShipToAddress")
                    {
                        ProcessAddress(xmlFieldNode, jHeader, null);
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #endregion

        #region 5.4 - PreparePurCredMemoHeaderJson

        /// <summary>
        /// Builds a credit memo header from the XML, typing each leaf by the matching entry in
        /// lstHeaderFieldInfo, and sends the ship-to address into jCreatingAddress rather than into
        /// the header.
        /// </summary>
        private void PreparePurCredMemoHeaderJson(XmlNode xmlHeaderNode, JObject jCreatingHeader, JObject jCreatingAddress, List<FieldInfo> lstHeaderFieldInfo)
        {
            string sMethodName = "PreparePurCredMemoHeaderJson()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sAddressCode = string.Empty;
            jCreatingHeader[XML_DOCUMENT_TYPE_NATIVE] = "Credit Memo";

            foreach (XmlNode xmlFieldNode in xmlHeaderNode.ChildNodes)
            {
                if (xmlFieldNode.Name != "ShipToAddress" && xmlFieldNode.ChildNodes.Count == 1 && xmlFieldNode.FirstChild.Name.Equals("#text")
                    && xmlFieldNode.Name != XML_PO_PACK && xmlFieldNode.Name != FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE)
                {
                    // An element with no matching entry in the field list is skipped without any
                    // error, so only fields the endpoint describes reach the header.
                    FieldInfo fieldInfo = lstHeaderFieldInfo.Where(info => info.Name == xmlFieldNode.Name).FirstOrDefault();
                    if (fieldInfo != null)
                    {
                        string sType = fieldInfo.Type;
                        object objValue = GetValueByType(sType, xmlFieldNode.InnerText);
                        jCreatingHeader[xmlFieldNode.Name] = JToken.FromObject(objValue);
                    }
                }

                if (xmlFieldNode.Name == "ShipToAddress")
                {
                    // sAddressCode is filled by reference; the header uses it only under the
                    // alternate ship-to option, and the option itself is sent only when address
                    // updates are enabled.
                    PreparePurCredMemoAddressJson(xmlFieldNode, jCreatingAddress, lstHeaderFieldInfo, ref sAddressCode);

                    if (_sShipToOption == SHIPTOOPTION_ALTERNATE)
                    {
                        jCreatingHeader["Order_Address_Code"] = sAddressCode;
                    }

                    if (_bUpdateAddress)
                    {
                        jCreatingHeader["ShipToOptions"] = _sShipToOption;
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion
    }
}
