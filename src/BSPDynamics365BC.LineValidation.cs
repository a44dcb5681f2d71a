/*
 * Checks inbound XML purchase transactions against BC data fetched through OData or API requests,
 * and applies purchase order acknowledgements to BC. UpdatePurchaseOrder reads the acknowledgement
 * header and lines and loads partner settings. It then matches the order, may reopen it, and
 * checks for ambiguous unnumbered lines before running ValidateLine_860_855_810C_812. Only after
 * that does it update the header, optionally delete BC lines through RemoveItemForPoAck, reload
 * and update the lines, and optionally release the order. ValidateLine_810P_856_944_945TO covers
 * invoice, ship notice and transfer types, and GetItemTrackingCode looks up tracking-code records
 * per line number. Failed checks surface as thrown exceptions, and _oConfigSettings,
 * _WarningMessageList and _ResponseStatusList are shared with the rest of the class.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    #region Includes

    using global::Obdalia.Int.Platform.BSPPlugin;
    using System;
    using Newtonsoft.Json.Linq;
    using System.Xml;
    using Newtonsoft.Json;
    using System.Net.Http;
    using static Obdalia.Int.Platform.BSPDynamics365BC.Constants;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http.Formatting;
    #endregion

    /// <summary>
    /// The <c>BSPDynamics365BC</c> class is the entry to Dynamics 365 BC BSP plugin.
    /// </summary>
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Gets item tracking code.
        /// </summary>
        /// <param name="jArrSourceLine">The ja array source line.</param>
        /// <returns>Item tracking code.</returns>
        private Dictionary<string, JToken> GetItemTrackingCode(JArray jArrSourceLine)
        {
            string sMETHOD_NAME = "GetItemTrackingCode()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            JToken jTokenTrackingCode;
            string sLineNum;
            string sItemCode;
            string sKeyWord;
            Dictionary<string, JToken> dicItemTrckingCode = new Dictionary<string, JToken>();
            // Each source line becomes the text of its trimmed number and ItemTrackingCode joined
            // by a pipe, and Distinct drops repeated pairs. Two lines with number "10" and code
            // "A" therefore cause only one lookup. A source line lacking either property makes
            // ToString throw.
            foreach (string itemCodeWithLine in jArrSourceLine.Select(e => e["number"].ToString().Trim() + "|" + e["ItemTrackingCode"].ToString().Trim()).Distinct().ToList())
            {
                // The part before the pipe comes from the line's number property and becomes the
                // dictionary key; the part after it is the tracking code.
                sLineNum = itemCodeWithLine.Split('|')[0];
                sItemCode = itemCodeWithLine.Split('|')[1];
                jTokenTrackingCode = null;
                // With an empty tracking code no request is sent, and the entry for that number is
                // stored as null.
                if (!string.IsNullOrEmpty(sItemCode))
                {
                    sKeyWord = string.Format("TRCItemTrckingCode?$filter=code eq '{0}'", sItemCode);
                    // Only the first record the filter returns is kept; FirstOrDefault gives null
                    // when nothing matches.
                    jTokenTrackingCode = GetReturnJArray(string.Empty, sKeyWord).FirstOrDefault();
                }

                // The first pair seen for a number wins. If number "10" appears with codes "A" and
                // then "B", the record looked up for "A" is kept, although the "B" lookup was
                // still requested.
                if (!dicItemTrckingCode.ContainsKey(sLineNum))
                {
                    dicItemTrckingCode.Add(sLineNum, jTokenTrackingCode);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return dicItemTrckingCode;
        }

        /// <summary>
        /// Update po ack
        /// </summary>
        /// <param name="xmlRequest">
        /// transaction xml
        /// </param>
        public void UpdatePurchaseOrder(XmlNode xmlRequest)
        {
            string sMETHOD_NAME = "UpdatePurchaseOrder()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            JToken jaExistSalesOrderHeader = null;
            string sBuyFromVendor = string.Empty;
            string sTxnDisplayName = string.Empty;
            string sTxnType = string.Empty;
            XmlNode xmlPOHeader = null;
            List<XmlNode> xmlDetailsList = new List<XmlNode>();
            string sOrderNumber = string.Empty;
            try
            {
                // The TransactionType attribute of the first transaction element is one of the two
                // keys used to load partner-level settings below.
                sTxnType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
                // This fixed name selects the acknowledgement branch in
                // ValidateLine_860_855_810C_812 and labels the warnings and status entries written
                // at the end.
                sTxnDisplayName = "Purchase Order Acknowledgement";
                xmlPOHeader = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_PURCHASE_ORDER_ACKNOWLEDGEMENT_HEADER));
                // Lines are gathered from every PO line element under any purchase order lines
                // element in the request.
                xmlDetailsList = xmlRequest.SelectNodes(string.Format("//{0}/{1}", XML_PURCHASE_ORDER_LINES, XML_PO_LINE)).Cast<XmlNode>().ToList();
                sBuyFromVendor = GetNodeValue(xmlPOHeader, "buyFromVendorNumber");
                // A request with no lines is rejected before any BC request is made.
                if (xmlDetailsList.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }

                // Must run before the settings reads below, so that they reflect this vendor and
                // transaction type.
                this.GetPartnerLevelConfigSettings(sBuyFromVendor, sTxnType);

                // Each of the four switches defaults to false when it is not configured.
                bool bUsePartnerSetting = this._oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                bool bReopenPurchaseOrder = this._oConfigSettings.GetBoolValue(FRAMEWORK_PARM_REOPEN_PURCHASE_ORDER, false);
                bool bIfRemoveline = this._oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_REMOVE_LINE_ITEM, false);
                bool bIfReleaseOrder = this._oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_RELEASE_PURCHASE_ORDER, false);

                sOrderNumber = GetNodeValue(xmlPOHeader, "number");

                // CheckOrderMatched fills the existing header through the ref argument; the vendor
                // check below indexes it directly.
                this.CheckOrderMatched(sOrderNumber, sTxnType, ref jaExistSalesOrderHeader, XML_PO_HEADER_REQUEST_URL);

                // The vendor on the acknowledgement must equal the order's vendor by exact string
                // comparison, otherwise nothing is changed in BC.
                if (sBuyFromVendor != jaExistSalesOrderHeader["buyFromVendorNumber"].ToString())
                {
                    throw new Exception("Error: Vendor Number is different between PO Ack and PO.");
                }

                string sHeaderRequestUrl = string.Format(XML_PO_UPDATE_PURCHASE_HEADER_URL, Str.ToURLString(sOrderNumber));
                string sLineRequestUrl = string.Format(XML_PO_LINE_DETAIL_REQUEST_URL, Str.ToURLString(sOrderNumber));

                // In API mode a different line URL is used, and both reads of the existing lines
                // below follow the same mode.
                if (this._bIfUseAPI)
                {
                    sLineRequestUrl = string.Format(XML_PO_LINE_DETAIL_REQUEST_BY_API_URL, Str.ToURLString(sOrderNumber));
                }

                // Only when the extension version compares below the given version does the line
                // request get the cross reference field appended.
                if (_vPRIVARAExtVersion.Validate("<", "8.8.0.52"))
                {
                    sLineRequestUrl += ",crossReferenceNumber";
                }

                // A released order is reopened only when the setting allows it. The header is then
                // fetched again, so the status and ETag used below describe the reopened order.
                // First throws if that fetch returns nothing.
                if (jaExistSalesOrderHeader[XML_STATUS].ToString() == XML_STATUS_RELEASED && bReopenPurchaseOrder)
                {
                    var requestBody = new JObject();
                    string sRequestReopenUrl = XML_PO_RE_OPEN_REQUEST_URL;
                    requestBody[XML_PO_PURCHASE_DOC_NO] = sOrderNumber;
                    CreatePurchaseDoc(requestBody, sRequestReopenUrl);

                    string getPOUrl = string.Format(XML_GET_PO_INFORMATION_URL, Str.ToURLString(sOrderNumber));
                    jaExistSalesOrderHeader = GetReturnJArray(string.Empty, getPOUrl).First();
                }

                // Orders in any other status skip validation and both updates, yet the release
                // step below still runs when it is enabled.
                if (jaExistSalesOrderHeader[XML_STATUS].ToString() == XML_STATUS_RELEASED || jaExistSalesOrderHeader[XML_STATUS].ToString() == XML_STATUS_OPEN)
                {
                    var bodyHeaderJson = new JObject();
                    // The ETag captured here, before validation, is what UpdateOrder sends with
                    // the header update.
                    string sODataETag = jaExistSalesOrderHeader[XML_PO_ODATA_ETAG].ToString();
                    JArray jaExistingPurchaseLine = this._bIfUseAPI ? this.GetReturnJArrayByAPI(sLineRequestUrl) : GetReturnJArray(string.Empty, sLineRequestUrl);
                    // SearchTxnLineItemFromBC returns BC records keyed by line type.
                    // ValidateLine_860_855_810C_812 uses them for lines that are not yet on the
                    // order.
                    Dictionary<string, JArray> dicItemWithType = this.SearchTxnLineItemFromBC(xmlDetailsList, false);
                    // Runs first, so an unnumbered line whose item sits on several order lines
                    // fails before anything is written.
                    this.CheckDuplicateItemWithoutLineNumIn855(xmlDetailsList, jaExistingPurchaseLine, sOrderNumber);
                    // All line validation finishes before the header update, so a rejected line
                    // leaves the header unchanged, apart from any reopen already done above.
                    this.ValidateLine_860_855_810C_812(xmlPOHeader, xmlDetailsList, dicItemWithType, sTxnDisplayName, bUsePartnerSetting, sOrderNumber, jaExistingPurchaseLine);

                    this.PreparePurchaseHeaderJson(xmlPOHeader, bodyHeaderJson, sTxnDisplayName);
                    this.UpdateOrder(bodyHeaderJson, sHeaderRequestUrl, sODataETag);
                    // The highest line number is taken from the lines loaded before any removal
                    // and is later handed to UpdateLineFor855.
                    int iMaxLineNo = this.GetMaxLineNo(jaExistingPurchaseLine);

                    // RemoveItemForPoAck deletes BC lines left unmatched by nonzero-quantity XML
                    // lines, and returns only those XML lines.
                    if (bIfRemoveline)
                    {
                        xmlDetailsList = this.RemoveItemForPoAck(jaExistingPurchaseLine, xmlDetailsList);
                    }

                    // The lines are read again because RemoveItemForPoAck both deleted BC lines
                    // and removed entries from the array it was given.
                    jaExistingPurchaseLine = this._bIfUseAPI ? GetReturnJArrayByAPI(sLineRequestUrl) : GetReturnJArray(string.Empty, sLineRequestUrl);
                    this.UpdateLineFor855(xmlDetailsList, sTxnDisplayName, jaExistingPurchaseLine, sOrderNumber, iMaxLineNo);

                    // Warnings collected during validation are written with the order number as
                    // both document references, followed by an OK status entry.
                    this.WriteDocWarningMessage(this._WarningMessageList, sTxnDisplayName, sOrderNumber.ToString(), sOrderNumber.ToString());
                    this._ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sTxnDisplayName, sOrderNumber.ToString(), sOrderNumber.ToString()));
                }

                // The release runs whenever the setting is on, whether or not the status branch
                // above ran.
                if (bIfReleaseOrder)
                {
                    var reqestBody = new JObject();
                    string sRequestReleaseUrl = XML_RELEASE_PURCHASE_DOCUMENT_URL;
                    reqestBody[XML_PO_PURCHASE_DOC_NO] = sOrderNumber;
                    CreatePurchaseDoc(reqestBody, sRequestReleaseUrl);
                }
            }
            catch (Exception)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Compare PO-Ack po num and line num in xml
        /// </summary>
        /// <param name="xmlDetailsList">
        /// The xml line list.
        /// </param>
        /// <param name="ja">
        /// Dynamics 365 BC Purchase Line
        /// </param>
        /// <param name="sOrderNumber">
        /// The purchase order num.
        /// </param>
        public void CheckDuplicateItemWithoutLineNumIn855(List<XmlNode> xmlDetailsList, JArray ja, string sOrderNumber)
        {
            string sMETHOD_NAME = "CheckDuplicateItemWithoutLineNumIn855()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            Dictionary<string, List<string>> dicItemWithLineNum = new Dictionary<string, List<string>>();
            // Only XML lines whose lineNumber element is missing or empty are checked here.
            var xmlLinesWithoutLineNum = xmlDetailsList
                .Select(line => new { line, lineNum = line["lineNumber"]?.InnerText })
                .Where(d => string.IsNullOrEmpty(d.lineNum))
                .Select(d => d.line)
                .ToList();
            foreach (var item in ja)
            {
                string lineNumber = item["lineNumber"].ToString();
                string number = item["number"].ToString();
                if (dicItemWithLineNum.ContainsKey(number))
                {
                    dicItemWithLineNum[number].Add(lineNumber);
                }
                else
                {
                    var listLine = new List<string>();
                    listLine.Add(lineNumber);
                    dicItemWithLineNum.Add(number, listLine);
                }
            }

            // An unnumbered XML line fails when its item appears on two or more BC lines, since no
            // single line can be chosen. An item found once, or not at all, passes here.
            foreach (var xmlLine in xmlLinesWithoutLineNum)
            {
                string number = GetNodeValue(xmlLine, "number");
                // An unnumbered line must still carry an item number.
                if (string.IsNullOrEmpty(number))
                {
                    throw new Exception(XML_PO_ITEM_CODE_CANNOT_BE_EMPTY);
                }

                if (dicItemWithLineNum.ContainsKey(number) && dicItemWithLineNum[number].Count > 1)
                {
                    throw new Exception(string.Format(XML_PO_MULTIPLE_ITEM_FOUND_ON_PO, sOrderNumber, number));
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Remove no exist line for PO ACK
        /// </summary>
        /// <param name="ja">
        /// BC purchase line
        /// </param>
        /// <param name="xmlDetailsList">
        /// xml purchase line
        /// </param>
        /// <returns>
        /// line wait to update
        /// </returns>
        private List<XmlNode> RemoveItemForPoAck(JArray ja, List<XmlNode> xmlDetailsList)
        {
            string sMETHOD_NAME = "RemoveItemForPoAck()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            List<XmlNode> lstLineNode = new List<XmlNode>();
            foreach (XmlNode xmlLine in xmlDetailsList)
            {
                // Comment lines carry no quantity, so they are treated as quantity "1" and are
                // always kept.
                string sItemType = GetNodeValue(xmlLine, BSP_FIELD_ITEM_TYPE);
                string sQuantity = string.Empty;
                if (sItemType != "Comment")
                {
                    // Indexing a missing quantity element yields null, and reading InnerText from
                    // it throws.
                    sQuantity = xmlLine["quantity"].InnerText;
                }
                else
                {
                    sQuantity = "1";
                }

                string sItemNumber = xmlLine["number"].InnerText;
                string sLineNum = GetNodeValue(xmlLine, "lineNumber");
                // decimal.Parse throws on non-numeric text. A zero-quantity line is left out of
                // the returned list and its BC line stays in ja, so that BC line is deleted below.
                if (decimal.Parse(sQuantity) != 0)
                {
                    if (ja != null)
                    {
                        // Each BC line matched by item and line number is removed from ja. After
                        // the loop, ja holds only BC lines that no kept XML line matched.
                        JObject jMatchedLine = GetMatchedLine(ja, sItemNumber, sLineNum);
                        if (jMatchedLine != null)
                        {
                            // Remove detaches the token from its parent array, so the caller's
                            // array shrinks as well.
                            jMatchedLine.Remove();
                        }
                    }

                    lstLineNode.Add(xmlLine);
                }
            }

            if (ja != null)
            {
                foreach (JObject line in ja)
                {
                    string strLineUrl = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, WEBSERVICE_ODATA_PURCHASE_LINES, string.Format("documentType='Order', documentNumber='{0}', lineNumber={1}", Str.ToURLString(line["documentNumber"].ToString()), line["lineNumber"].ToString()));
                    this.CheckResponseAnyException(this.SendRequest(this._HttpClient, null, REQUEST_METHOD_DELETE, strLineUrl).Result);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return lstLineNode;
        }

        /// <summary>
        /// Validate the line
        /// </summary>
        /// <param name="lstLineNode">
        /// The xml line
        /// </param>
        /// <param name="jArrSourceLine">
        /// BC Line
        /// </param>
        /// <param name="sTxnType">
        /// The transaction type
        /// </param>
        /// <param name="bUsePartnerSetting">
        /// config switch
        /// </param>
        /// <param name="sDocumentNo">
        /// doc no
        /// </param>
        private void ValidateLine_810P_856_944_945TO(List<XmlNode> lstLineNode, JArray jArrSourceLine, string sTxnType, bool bUsePartnerSetting, string sDocumentNo = null)
        {
            string sMETHOD_NAME = "ValidateLine_810P_856_944_945TO()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            string sQty = string.Empty;
            string sItemNo = string.Empty;
            string sLineNo = string.Empty;
            string sItemNoWithLineNo = string.Empty;
            string sCrossRefrenceNumber = string.Empty;
            string sLineItemType = string.Empty;
            foreach (XmlNode xmlLine in lstLineNode)
            {
                // When quantity is empty, the quantity-to-ship field is used instead.
                sQty = GetNodeValue(xmlLine, "quantity");
                if (String.IsNullOrEmpty(sQty))
                {
                    sQty = GetNodeValue(xmlLine, FIELD_QTY_TO_SHIP);
                }

                sItemNo = GetNodeValue(xmlLine, "number");
                // An empty item number fails before any type-specific check.
                if (String.IsNullOrEmpty(sItemNo))
                {
                    throw new Exception(XML_PO_ITEM_CODE_CANNOT_BE_EMPTY);
                }

                sLineNo = GetNodeValue(xmlLine, "lineNumber");
                sCrossRefrenceNumber = GetNodeValue(xmlLine, XML_CROSS_REFERENCE_NUMBER);
                sLineItemType = GetNodeValue(xmlLine, BSP_FIELD_ITEM_TYPE);
                sItemNoWithLineNo = GetItemFormat(sItemNo, sLineNo);
                // Only comment lines may lack a quantity. The error names the item with its line
                // number, plus the cross reference number when one is present.
                if (string.IsNullOrEmpty(sQty) && sLineItemType != "Comment")
                {
                    throw new Exception(string.Format(XML_PO_PLEASE_ENTER_ITEM_QUANTITY, sItemNoWithLineNo, string.IsNullOrEmpty(sCrossRefrenceNumber) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sCrossRefrenceNumber)));
                }

                // Transaction types not listed here get only the common checks above.
                switch (sTxnType)
                {
                    case XML_POSTED_PURCHASE_INVOICE:
                        // The create-receipt-and-invoice setting is read for every line, honouring
                        // the partner-level switch.
                        var bCreateInvoiceAndReceipt = this._oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_RECEIPT_AND_INVOICE, false, bUsePartnerSetting);
                        // The item must exist on the source lines for this document, item number
                        // and line number.
                        if (!this.CheckIfEDIItemExist(jArrSourceLine, sDocumentNo, sItemNo, sLineNo))
                        {
                            throw new Exception(string.Format(XML_PO_ITEM_DO_NOT_EXIST, sItemNo, sDocumentNo));
                        }

                        // Comment lines only need to exist; cost and quantity checks apply to
                        // other types.
                        if (sLineItemType != "Comment")
                        {
                            this.CheckItemCostPrice(xmlLine, jArrSourceLine, sTxnType, bUsePartnerSetting, sItemNo, sLineNo, sCrossRefrenceNumber);
                            // BC versions below 16 use the older quantity check. Version 16 and
                            // above use the variant that also takes the cross reference and
                            // document number.
                            if (_vBCVersion.Validate("<", "16"))
                            {
                                this.CheckItemQtyForPostInv(jArrSourceLine, sQty, sItemNo, sLineNo, bCreateInvoiceAndReceipt, sTxnType, sCrossRefrenceNumber);
                            }
                            else
                            {
                                this.CheckItemQtyForPostInv16(jArrSourceLine, sQty, sItemNo, sLineNo, bCreateInvoiceAndReceipt, sTxnType, sCrossRefrenceNumber, sDocumentNo);
                            }
                        }

                        break;

                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOI:
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI:
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP:
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI:
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP:
                        // All five ship notice types share the same existence check, over-shipment
                        // check and cost stripping.
                        if (!this.CheckIfEDIItemExist(jArrSourceLine, sDocumentNo, sItemNo, sLineNo))
                        {
                            throw new Exception(string.Format(XML_PO_ITEM_DO_NOT_EXIST, sItemNoWithLineNo, sDocumentNo));
                        }

                        string sOption = this._oConfigSettings.GetValue(XML_PO_OVER_SHIPMENT, string.Empty, bUsePartnerSetting);
                        // The error option is enforced only on open orders. Released orders on BC
                        // 16 or later go to CheckASNOverShipV16 with whatever option is set, and
                        // all other combinations get no over-shipment check.
                        if (sOption.Equals(XML_PO_OVER_SHIP_AGAINST_ERROR) && _sPurchaseOrderStatus == XML_STATUS_OPEN)
                        {
                            this.CheckASNOverShip(sItemNo, sLineNo, sQty, jArrSourceLine, sCrossRefrenceNumber);
                        }
                        else if (_sPurchaseOrderStatus == XML_STATUS_RELEASED && _vBCVersion.Validate(">=", "16"))
                        {
                            CheckASNOverShipV16(sItemNo, sLineNo, sQty, jArrSourceLine, sCrossRefrenceNumber, sDocumentNo, sOption);
                        }

                        // The unit cost value is read before nodes are removed, because it decides
                        // below whether its node must also be taken out.
                        var strPOLineUnitCost = GetNodeValue(xmlLine, XML_PO_LINE_UNIT_COST);

                        // A non-empty direct unit cost node is removed from the XML line, so later
                        // steps no longer see it.
                        if (!String.IsNullOrEmpty(GetNodeValue(xmlLine, "directUnitCost")))
                        {
                            xmlLine.RemoveChild(xmlLine.SelectSingleNode("directUnitCost"));
                        }

                        // Without a unit cost value its node is left as it is.
                        if (String.IsNullOrEmpty(strPOLineUnitCost))
                        {
                            break;
                        }

                        xmlLine.RemoveChild(xmlLine.SelectSingleNode(XML_PO_LINE_UNIT_COST));
                        break;

                    // Transfer receipt advice checks existence, then quantity. The pre-16 call
                    // does not pass the cross reference.
                    case XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE:
                        var bCreateInvoiceAndReceiptForTransfer = this._oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_RECEIPT_AND_INVOICE, false, bUsePartnerSetting);
                        if (!this.CheckIfEDIItemExist(jArrSourceLine, sDocumentNo, sItemNo, sLineNo))
                        {
                            throw new Exception(string.Format(XML_PO_ITEM_DO_NOT_EXIST, sItemNo, sDocumentNo));
                        }

                        if (_vBCVersion.Validate("<", "16"))
                        {
                            this.CheckItemQtyForPostInv(jArrSourceLine, sQty, sItemNo, sLineNo, bCreateInvoiceAndReceiptForTransfer, sTxnType);
                        }
                        else
                        {
                            this.CheckItemQtyForPostInv16(jArrSourceLine, sQty, sItemNo, sLineNo, bCreateInvoiceAndReceiptForTransfer, sTxnType, sCrossRefrenceNumber, sDocumentNo);
                        }

                        break;

                    // Both transfer posting types always use the pre-16 quantity check, whatever
                    // the BC version.
                    case TXN_POST_TRANSFER_ORDER_TO_RECEIPT:
                    case TXN_POST_TRANSFER_ORDER_TO_SHIPMENT:
                        if (!this.CheckIfEDIItemExist(jArrSourceLine, sDocumentNo, sItemNo, sLineNo))
                        {
                            throw new Exception(string.Format(XML_TRANFER_ITEM_DOES_NOT_EXIST, sItemNo, sDocumentNo));
                        }

                        this.CheckItemQtyForPostInv(jArrSourceLine, sQty, sItemNo, sLineNo, bUsePartnerSetting, sTxnType);
                        break;

                    default:
                        break;
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Validate the line
        /// </summary>
        /// <param name="xmlHeaderNode">
        /// xml header
        /// </param>
        /// <param name="lstLineNode">
        /// xml purchase line
        /// </param>
        /// <param name="dicItemWithType">
        /// item grouped by item type
        /// </param>
        /// <param name="sTxnType">
        /// type
        /// </param>
        /// <param name="bUsePartnerSetting">
        /// config switch
        /// </param>
        /// <param name="sOrderNo">
        /// po number
        /// </param>
        /// <param name="jArrOriginLine">
        /// bc purchase line
        /// </param>
        /// <param name="bIfNativeBCField">
        /// if the input is native field
        /// </param>
        private void ValidateLine_860_855_810C_812(XmlNode xmlHeaderNode, List<XmlNode> lstLineNode, Dictionary<string, JArray> dicItemWithType, string sTxnType, bool bUsePartnerSetting, string sOrderNo = null, JArray jArrOriginLine = null, bool bIfNativeBCField = false)
        {
            string sMETHOD_NAME = "ValidateLine_860_855_810C_812()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            string sQty = string.Empty;
            string sItemNo = string.Empty;
            string sLineNo = string.Empty;
            string sItemNoWithLineNo = string.Empty;
            string sCrossRefrenceNumber = string.Empty;
            // bIfNativeBCField switches every field name read below to its native form, for
            // example "No" instead of "number" and "Line_No" instead of "lineNumber".
            string sLineItemType = bIfNativeBCField ? BSP_FIELD_ITEM_TYPE_NATIVE : BSP_FIELD_ITEM_TYPE;
            string sQuantity = bIfNativeBCField ? "Quantity" : "quantity";
            string sNumber = bIfNativeBCField ? "No" : "number";
            string sLineNumber = bIfNativeBCField ? "Line_No" : "lineNumber";
            string sCrossRef = bIfNativeBCField ? XML_CROSS_REFERENCE_NUMBER_NATIVE : XML_CROSS_REFERENCE_NUMBER;

            // Validate the xml line based on the BC
            foreach (XmlNode xmlLine in lstLineNode)
            {
                // sQty is assigned only for non-comment lines, so on a comment line it still holds
                // the previous line's value.
                string sLineType = GetNodeValue(xmlLine, sLineItemType);
                if (sLineType != "Comment")
                {
                    sQty = GetNodeValue(xmlLine, sQuantity);
                }

                sItemNo = GetNodeValue(xmlLine, sNumber);
                sLineNo = GetNodeValue(xmlLine, sLineNumber);
                sCrossRefrenceNumber = GetNodeValue(xmlLine, sCrossRef);
                // An empty line type is treated as "Item" for the lookup and every check below.
                if (string.IsNullOrEmpty(sLineType))
                {
                    sLineType = "Item";
                }

                // The indexer throws KeyNotFoundException when dicItemWithType has no entry for
                // this line type.
                var dicItem = dicItemWithType[sLineType];
                JArray jaItemWithLineNoCorrected = new JArray();

                dicItem.Where(item => (item["number"])?.ToString() == sItemNo)
                    .ToList()
                    .ForEach(item =>
                    {
                        JObject jItem = (JObject)item;
                        if (jItem["lineNumber"] == null)
                        {
                            jItem.Add(new JProperty("lineNumber", sLineNo));
                        }

                        jaItemWithLineNoCorrected.Add(jItem);
                    });

                // The empty item check comes after the lookup, so an empty number fails here
                // rather than during matching.
                if (string.IsNullOrEmpty(sItemNo))
                {
                    throw new Exception(XML_PO_ITEM_CODE_CANNOT_BE_EMPTY);
                }

                sItemNoWithLineNo = GetItemFormat(sItemNo, sLineNo);
                if (string.IsNullOrEmpty(sQty) && sLineType != "Comment")
                {
                    throw new Exception(string.Format(XML_PO_PLEASE_ENTER_ITEM_QUANTITY, sItemNoWithLineNo, string.IsNullOrEmpty(sCrossRefrenceNumber) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sCrossRefrenceNumber)));
                }

                bool bHasLine = false;
                // Transaction types not listed here get only the common checks above.
                switch (sTxnType)
                {
                    case "Purchase Order Change":
                        // The update option read here decides whether lines are matched to the
                        // order or only to BC records.
                        string sType = this._oConfigSettings.GetValue(XML_SO_UPDATE_OPTION, string.Empty, bUsePartnerSetting);
                        var sPriceVerification = this._oConfigSettings.GetValue(FRAMEWORK_PARAM_PRICE_VERIFICATION, (string)null, bUsePartnerSetting);
                        string sPrice = GetNodeValue(xmlLine, "unitPrice");
                        // Replace-all requires a price on every non-comment line and checks only
                        // that the item exists among BC records of its type, not on the order.
                        if (sType.Equals(XML_SO_UPDATE_OPTION_REPLACE_ALL))
                        {
                            if (string.IsNullOrEmpty(sPrice) && sLineType != "Comment")
                            {
                                throw new Exception(string.Format(MESSAGE_PRICE_MISSING_ERROR, sLineType, sItemNoWithLineNo));
                            }

                            bHasLine = this.CheckIfEDIItemExist(jaItemWithLineNoCorrected, null, sItemNo, null);
                            if (!bHasLine)
                            {
                                throw new Exception(string.Format(XML_PO_ITEM_ERROR_IN_BC, sItemNo));
                            }
                        }
                        else if (sType.Equals(XML_SO_UPDATE_OPTION_UPDATE_CHANGED))
                        {
                            // Update-changed first looks for the line on the order by order
                            // number, item and line number, passing the extra true flag.
                            bHasLine = this.CheckIfEDIItemExist(jArrOriginLine, sOrderNo, sItemNo, sLineNo, true);
                            if (bHasLine && sLineType != "Comment")
                            {
                                // update
                                if (string.IsNullOrEmpty(sPrice))
                                {
                                    // An existing non-comment line without a price skips the rest
                                    // of this iteration, so no price processing is done for it.
                                    continue;
                                }

                                // Existing lines have their unit price processed against the
                                // order's own lines.
                                this.ProcessUnitPrice(xmlHeaderNode, xmlLine, jArrOriginLine, bUsePartnerSetting);
                            }
                            else
                            {
                                // new remove or new update
                                bHasLine = this.CheckIfEDIItemExist(jaItemWithLineNoCorrected, null, sItemNo, null);
                                // Comment lines and lines not on the order must exist among BC
                                // records of their type.
                                if (!bHasLine)
                                {
                                    throw new Exception(string.Format(XML_PO_ITEM_ERROR_IN_BC, sItemNo));
                                }
                                else if (sLineType == "Item" || sLineType == XML_ITEM_TYPE_RESOURCE)
                                {
                                    // Item and resource lines need a price unless the price option
                                    // assigns the BC price. ProcessUnitPrice then uses the matched
                                    // type records instead of order lines.
                                    if (string.IsNullOrEmpty(sPrice) && sPriceVerification != PRICE_OPTION_ASSIGN_D365BC_PRICE)
                                    {
                                        throw new Exception(string.Format(MESSAGE_PRICE_MISSING_ERROR, sLineType, sItemNoWithLineNo));
                                    }

                                    this.ProcessUnitPrice(xmlHeaderNode, xmlLine, jaItemWithLineNoCorrected, bUsePartnerSetting);
                                }
                            }
                        }

                        break;

                    case "Purchase Order Acknowledgement":
                        // This setting is read without the partner-level switch, unlike the
                        // settings in the other branches.
                        var bRemove = this._oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_REMOVE_LINE_ITEM, false);
                        // With line removal on, a zero-quantity line is skipped, because
                        // RemoveItemForPoAck drops it. Comment lines are never skipped here.
                        // Parsing throws when sQty is not numeric.
                        if (sLineType != "Comment" && decimal.Parse(sQty) == 0 && bRemove)
                        {
                            continue; // Don't require item validation
                        }

                        // Acknowledged lines are first matched to the order by order number, item
                        // and line number.
                        bHasLine = this.CheckIfEDIItemExist(jArrOriginLine, sOrderNo, sItemNo, sLineNo);
                        if (sLineType != "Comment")
                        {
                            if (bHasLine)
                            {
                                var sUnitCost = GetNodeValue(xmlLine, bIfNativeBCField ? XML_PO_LINE_UNIT_COST_NATIVE : XML_PO_LINE_UNIT_COST);
                                var sDirectUnitCost = GetNodeValue(xmlLine, bIfNativeBCField ? "Direct_Unit_Cost" : "directUnitCost");
                                // A matched line is cost-checked only when both unit cost and
                                // direct unit cost are present; otherwise it is accepted as it is.
                                if (string.IsNullOrEmpty(sUnitCost) || string.IsNullOrEmpty(sDirectUnitCost))
                                {
                                    continue;
                                }

                                this.CheckItemCostPrice(xmlLine, jArrOriginLine, sTxnType, bUsePartnerSetting, sItemNo, sLineNo);
                            }
                            else
                            {
                                // A line not on the order must exist among BC records of its type.
                                // Its cost is then checked against that whole type group, not just
                                // the matched records.
                                bHasLine = this.CheckIfEDIItemExist(jaItemWithLineNoCorrected, null, sItemNo, null);
                                if (!bHasLine)
                                {
                                    throw new Exception(string.Format(XML_PO_ITEM_ERROR_IN_BC, sItemNo));
                                }

                                this.CheckItemCostPrice(xmlLine, dicItem, sTxnType, bUsePartnerSetting, sItemNo, sLineNo);
                            }
                        }

                        break;

                    case XML_PURCHASE_INVOICE:
                        bHasLine = this.CheckIfEDIItemExist(jaItemWithLineNoCorrected, null, sItemNo, null); // PI doesn't include line number.
                        // Comment lines only need to exist; other types also get a cost check
                        // against the matched records.
                        if (bHasLine)
                        {
                            if (sLineType != "Comment")
                            {
                                this.CheckItemCostPrice(xmlLine, jaItemWithLineNoCorrected, sTxnType, bUsePartnerSetting, sItemNo, sLineNo, sCrossRefrenceNumber);
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format(XML_PO_ITEM_ERROR_IN_BC, sItemNo));
                        }

                        break;
                    // Credit memos follow the invoice rules, but pass a trailing true flag to
                    // CheckItemCostPrice.
                    case XML_PURCHASE_CREDIT_MEMO:
                        bHasLine = this.CheckIfEDIItemExist(jaItemWithLineNoCorrected, null, sItemNo, null);
                        if (bHasLine)
                        {
                            if (sLineType != "Comment")
                            {
                                this.CheckItemCostPrice(xmlLine, jaItemWithLineNoCorrected, sTxnType, bUsePartnerSetting, sItemNo, sLineNo, sCrossRefrenceNumber, true);
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format(XML_PO_ITEM_ERROR_IN_BC, sItemNo));
                        }

                        break;
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
    }
}
