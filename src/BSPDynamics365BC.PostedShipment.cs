/*
 * Handles inbound shipping-advice (945) requests against an OData service by finding the sales or
 * transfer order named in the XML, checking its lines, lots and packs, writing header and line
 * changes back, and, if configured, posting a shipment (plus a receipt or an invoice).
 * CheckOrderMatched and CheckSOExisted fetch the order first, and the @odata etag they return is
 * sent with each later update, so the order is re-read after any reopen or line insert. Results go
 * into the shared _WarningMessageList and _ResponseStatusList, and the shared _sOrderStatus holds
 * the transfer order's current status. The sales path tries to undo its line changes when a step
 * fails; the transfer path only logs and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Obdalia.Int.Platform.BSPPlugin;
using System.Xml;
using Obdalia.Int.Platform.PropertyMgr;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Check order match
        /// <summary>
        /// Looks up the order by number at sOrderUrl and hands it back through existedPO. The
        /// document type picks both the filter and what happens when nothing is found: the
        /// stock-transfer receipt advice and both transfer posting types return quietly and leave
        /// existedPO as the caller passed it, while "Transfer Shipment" and every other type throw.
        /// Only HttpRequestException is caught and turned into the not-found error; the exceptions
        /// thrown inside the switch pass through unchanged.
        /// </summary>
        public void CheckOrderMatched(string sOrderNumber, string sXmlDocumentType, ref JToken existedPO, string sOrderUrl)
        {
            string sMethodName = "CheckOrderMatched()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sOrderFilter = string.Empty;
            try
            {
                switch (sXmlDocumentType)
                {
                    case XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE:
                        // The receipt advice and the default case share the configured warehouse
                        // match filter; the transfer cases below build a plain number filter
                        // instead.
                        sOrderFilter = string.Format(XML_WAREHOUSE_ORDER_MATCH_FILTER, Str.ToURLString(sOrderNumber));
                        var existedTransferORder = GetReturnJTokenByEntry(sOrderFilter, sOrderUrl);
                        // A missing order is not an error here, so existedPO keeps the caller's
                        // value.
                        if (existedTransferORder == null)
                            return; 
                        existedPO = existedTransferORder;
                        break;

                    case TXN_POST_TRANSFER_ORDER_TO_RECEIPT:
                    case TXN_POST_TRANSFER_ORDER_TO_SHIPMENT:
                        // Both transfer posting types use a plain equality filter on the number
                        // field, with the number URL-encoded.
                        sOrderFilter = string.Format("?$filter=number eq '{0}'", Str.ToURLString(sOrderNumber));
                        var existingTransferOrder = GetReturnJTokenByEntry(sOrderFilter, sOrderUrl);

                        if (existingTransferOrder == null)
                            return;
                        existedPO = existingTransferOrder;
                        break;
                    case "Transfer Shipment":
                        sOrderFilter = string.Format("?$filter=number eq '{0}'", Str.ToURLString(sOrderNumber));

                        var existingTransferOrder1 = GetReturnJTokenByEntry(sOrderFilter, sOrderUrl);
                        // Unlike the posting types above, a transfer shipment must already exist,
                        // so a missing order is reported as a PO/TO match error.
                        if (existingTransferOrder1 == null)
                            throw new Exception(string.Format(XML_PO_AND_TO_MATCHED_ERROR, sOrderNumber));
                        existedPO = existingTransferOrder1;
                        break;
                    default:
                        sOrderFilter = string.Format(XML_WAREHOUSE_ORDER_MATCH_FILTER, Str.ToURLString(sOrderNumber));
                        var existingPO = GetReturnJTokenByEntry(sOrderFilter, sOrderUrl);
                        // Any type not listed above is treated as a purchase-style order that must
                        // exist.
                        if (existingPO == null)
                            throw new Exception(string.Format(XML_PO_CANNOT_FIND_ORDER_ERROR, sOrderNumber));
                        existedPO = existingPO;
                        break;
                }
            }
            catch (HttpRequestException ex)
            {
                LogTrace(ex.Message);
                // A failed HTTP call is reported as the same "cannot find order" message the
                // caller would get for a missing order.
                throw new Exception(string.Format(XML_PO_CANNOT_FIND_ORDER_ERROR, sOrderNumber));
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }


        #endregion




        #region ASN
        /// <summary>
        /// Returns the ASN type from the request's ASNType node, or from the customer template when
        /// that node is absent. The value is checked after trimming, upper-casing and removing
        /// Str.WhiteSpace, but it is returned as received, so " nopack " passes as "NOPACK" and "
        /// nopack " is returned. An empty type skips the check and is returned empty.
        /// </summary>
        private string CheckASNType(XmlNode xmlSalesOrder)
        {
            string sMethodName = "CheckAsnType()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            var ASNTypeStringList = new List<string> { "NOPACK", "PICKANDPACK", ASN_SOIP, "PALLETPICKANDPACK", "PALLETSTANDARD" };
            // A missing sellToCustomerNumber node gives an empty customer number, which is still
            // used for the template lookup.
            var sCustomerNO = xmlSalesOrder["sellToCustomerNumber"] == null ? string.Empty : xmlSalesOrder["sellToCustomerNumber"].InnerText;
            var sASNType = xmlSalesOrder["ASNType"] == null ? GetCustomerASNType(sCustomerNO) : xmlSalesOrder["ASNType"].InnerText;
            if (!string.IsNullOrEmpty(sASNType) && !ASNTypeStringList.Contains(sASNType.Trim().ToUpper().Replace(Str.WhiteSpace, string.Empty)))
            {
                throw new Exception("Invalid ASN Type");
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);

            return sASNType;
        }

        /// <summary>
        /// Reads the ASNType field from the PRIVARACustomerTemplate entry matching the customer
        /// number and returns an empty string when no template is found.
        /// </summary>
        private string GetCustomerASNType(string CustomerNO)
        {
            string sMethodName = "GetCustomerASNType()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            var sASNType = string.Empty;
            var urlCallOut = string.Format("?$filter=CustomerNo eq '{0}'", Str.ToURLString(CustomerNO));
            var CustomerTemplate = GetReturnJToken(urlCallOut, "PRIVARACustomerTemplate");

            if (CustomerTemplate != null)
            {
                sASNType = CustomerTemplate["ASNType"].ToString();
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return sASNType;
        }
        #endregion


        #region Error Reponse
        /// <summary>
        /// Decides whether the Order number in a 945 request names a sales order or a transfer
        /// order. A sales document of type Order wins; otherwise a transfer order with that number
        /// gives "Transfer Order". When neither is found, the sales-order type is still returned,
        /// so callers get a type even for unknown numbers. The Order node must exist and carry a
        /// non-empty number.
        /// </summary>
        private string Get945DocTypeByNo(XmlNode xmlRequest)
        {
            string sMethodName = "Get945DocTypeByNo()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            var xmlOrderNode = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, "Order"));
            string sReqiusitionType = TRANSACTION_SALESORDER;

            if (xmlOrderNode == null || string.IsNullOrEmpty(GetNodeValue(xmlOrderNode, "number")))
            {
                throw new Exception("Error: Document Number on Order node cannot be empty.");
            }
            var sellNo = GetNodeValue(xmlOrderNode, "number");
            // The filter parts are joined as filter, optional document type, then $select=number,
            // so the response carries only the number and the check only needs Any().
            var salenoFilter = "?$filter=number eq '" + Str.ToURLString(sellNo) + "'";
            var salenofilterType = " and documentType eq 'Order'";
            var salenoSelection = "&$select=number";

            if (GetReturnJArray(salenoFilter + salenofilterType + salenoSelection, "PRIVARASalesDocument").Any())
            {
                sReqiusitionType = TRANSACTION_SALESORDER;
            }
            else if (GetReturnJArray(salenoFilter + salenoSelection, "PRIVARATransferOrder").Any())
            {
                sReqiusitionType = "Transfer Order";
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return sReqiusitionType;
        }
        #endregion

        #region 945
        #region TransferOrder
        /// <summary>
        /// Applies a 945 to a transfer order in this order: find the order, load and validate its
        /// lines and lots, reopen it if configured and Released, update the header, re-read and
        /// update the lines, apply lot data, then either post a shipment (and a receipt for direct
        /// transfers) or just record the update. Without posting, an order this method reopened is
        /// released again.
        /// </summary>
        private void CreatePostedTransferShipment(XmlNode xmlRequest)
        {
            string sMethodName = "CreatePostedTransferShipment()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            var sDirectTransfer = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;

            var sTONumber = string.Empty;
            var sStatus = string.Empty;
            var sNewShipmentNumber = string.Empty;
            var sNewInventoryReceiptNumber = string.Empty;
            JToken existedPO = null;
            var jLineArray = new JArray();
            var jTOHeaderUpdate = new JObject();

            try
            {
                var xmlOrderNode = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, "Order"));

                // Lot handling, posting to shipment and reopening a released order are each
                // switched on by their own framework setting, and each defaults to false.
                var lotTransfer = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_LOTOVERRIDE, false);
                var allowPosting = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_POST_TRANSFER_ORDER_TO_SHIPMENT, false);
                var bReopenOrder = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_REOPEN_SALES_ORDER, false);

                bool bDirectTransfer = false;

                sTONumber = GetNodeValue(xmlOrderNode, "number");

                // The transfer-to-shipment type returns quietly when the order is not found,
                // leaving existedPO null.
                CheckOrderMatched(sTONumber, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT, ref existedPO, "PRIVARATransferOrder");

                //Get original TO status
                sStatus = existedPO[XML_STATUS].ToString();

                // The shared _sOrderStatus starts as the status before any reopen; sStatus keeps
                // that original value for the checks at the end.
                _sOrderStatus = sStatus;
                //Get Direct transfer flag
                bDirectTransfer = bool.Parse(existedPO[XML_TRANSFER_FIELD_DIRECT_TRANSFER].ToString());
                //Prepare Line Json
                string sEntry = _bIfUseAPI ? string.Format(WEBSERVICE_API_TRANSFER_ORDER_LINE_SELECT, Str.ToURLString(sTONumber), 0) : string.Format(WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_LINE_SELECT, Str.ToURLString(sTONumber), 0);
                jLineArray = _bIfUseAPI ? GetReturnJArrayByAPI(sEntry) : GetReturnJArray(string.Empty, sEntry);

                // Items and lots are read from the request as rebuilt by FormatXmlRequest with the
                // order's lines, not from the raw XML.
                var xmlTransferOrder = FormatXmlRequest(xmlRequest, jLineArray, sTONumber, true, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT);
                var xmlItems = xmlTransferOrder.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();
                var xmlLotItems = xmlTransferOrder.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT)).Cast<XmlNode>().ToList();

                //Verify each line
                ValidateLine_810P_856_944_945TO(xmlItems, jLineArray, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT, false, sTONumber);
                // Lots are validated only when the request has lot nodes and lot override is on;
                // both operands are plain bools, so & gives the same result as &&.
                if (xmlLotItems.Count != 0 & lotTransfer)
                {
                    UpdateQtyPerUOMNode(xmlItems, jLineArray, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT);
                    Dictionary<string, JToken> jItemCodes = GetItemTrackingCode(jLineArray);
                    ValidateLot(xmlLotItems, xmlItems, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT, jItemCodes);
                }

                // A Released order is reopened before any update, then fetched again so the etag
                // and _sOrderStatus used below match the reopened order.
                if (bReopenOrder && sStatus == XML_STATUS_RELEASED)
                {
                    var jReopenParam = new JObject();
                    jReopenParam["No"] = sTONumber;
                    CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_TRANSFER, WEBSERVICE_ODATA_PROCEDURE_REOPEN, jReopenParam);
                    CheckOrderMatched(sTONumber, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT, ref existedPO, "PRIVARATransferOrder");
                    _sOrderStatus = existedPO[XML_STATUS].ToString();
                }

                //Update header
                PreparePurchaseHeaderJson(xmlOrderNode, jTOHeaderUpdate, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT);
                // Drops update fields that the fetched order does not have, and number is set
                // after that so it is always sent.
                CorrectFieldFor945TO(existedPO as JObject, ref jTOHeaderUpdate);
                jTOHeaderUpdate["number"] = sTONumber;

                var sOdataUrl = string.Format(WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_UPDATE, Str.ToURLString(sTONumber));
                // Sends the update with the etag from the latest fetch of the order.
                UpdateOrder(jTOHeaderUpdate, sOdataUrl, existedPO[XML_PO_ODATA_ETAG].ToString());

                //update line
                jLineArray = _bIfUseAPI ? GetReturnJArrayByAPI(sEntry) : GetReturnJArray(string.Empty, sEntry);
                UpdateLineFor944_945TO(xmlItems, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT, jLineArray, sTONumber, true, bDirectTransfer);


                if (xmlLotItems.Count != 0 & lotTransfer)
                {
                    // Lot and serial data are written only after the line quantities are in place,
                    // under the same conditions as the lot validation.
                    ProcessLotSerial944_945TO(xmlLotItems, sTONumber, xmlItems, true);
                }

                if (allowPosting)
                {
                    var jPostToShipParam = new JObject();
                    jPostToShipParam[XML_TRANSFER_DOC_NUMBER] = sTONumber;

                    // A response without a number counts as a failed post and throws.
                    var jShipPostReturn = CreatePurchaseDoc(jPostToShipParam, WEBSERVICE_ODATA_PRIVARA_CREATE_TRANSFER_SHIP);
                    if (jShipPostReturn["number"] != null)
                    {
                        sNewShipmentNumber = jShipPostReturn["number"].ToString();
                        //转移单存在部分发货
                        if (CheckIfTransferOrderPartialShip(sTONumber))
                        {
                            _WarningMessageList.Add(string.Format("Warning: A partial shipment was created for Transfer Order {0}.", sTONumber));
                        }
                        WriteDocWarningMessage(_WarningMessageList, "Shipment", sNewShipmentNumber, sNewShipmentNumber);
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Shipment", sNewShipmentNumber, sNewShipmentNumber, string.Empty));
                    }
                    else
                    {
                        throw new Exception("Error: Posting to shipment was failed!");
                    }
                    // A direct transfer is also posted as a receipt, reusing the same parameter
                    // object that holds the transfer number.
                    if (bDirectTransfer)
                    {
                        var jReceivePostReturn = CreatePurchaseDoc(jPostToShipParam, WEBSERVICE_ODATA_PRIVARA_CREATE_TRANSFER_RECEIPT);
                        sNewInventoryReceiptNumber = jReceivePostReturn["number"].ToString();
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_TRANSFER_POSTED_TRANSFER_RECEIPT, sNewInventoryReceiptNumber, sNewInventoryReceiptNumber, string.Empty));
                    }
                }
                else
                {
                    // The order is released again only when this run reopened it, that is, it
                    // started Released and now reads Open.
                    if (bReopenOrder && sStatus == XML_STATUS_RELEASED && _sOrderStatus == XML_STATUS_OPEN)
                    {
                        var jReleaseParam = new JObject();
                        jReleaseParam["No"] = sTONumber;
                        CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_TRANSFER, WEBSERVICE_ODATA_PROCEDURE_RELEASE, jReleaseParam);
                    }
                    _WarningMessageList.Add(string.Format(" Warning: Transfer Order {0} is updated.", sTONumber));
                    WriteDocWarningMessage(_WarningMessageList, "Shipment", sTONumber, sTONumber);
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Transfer Order Update", sTONumber, sTONumber, string.Empty));
                }

            }
            catch (Exception ex)
            {
                // No changes are undone on failure here; the exception is logged and rethrown with
                // its stack.
                LogException(ex);
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }



        /// <summary>
        /// Keeps only the update fields whose names the source order also has. Removing is done on
        /// a deep clone, which then replaces the caller's object, because removing properties from
        /// the object being enumerated would throw. Example: update {number, shipmentDate, x}
        /// against an order with number and shipmentDate leaves {number, shipmentDate}. A property
        /// the source holds as JSON null is still found by the indexer, so that field is kept.
        /// </summary>
        private void CorrectFieldFor945TO(JObject jSource, ref JObject jUpdating)
        {
            string sMethodName = "CorrectFieldFor945TO()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JObject jTemp = jUpdating.DeepClone() as JObject;
            foreach (var jUpdatingDetail in jUpdating)
            {
                if (jSource[jUpdatingDetail.Key] == null)
                {
                    jTemp.Remove(jUpdatingDetail.Key);
                }
            }
            jUpdating = jTemp;
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion

        #region SalesOrder
        /// <summary>
        /// Applies a 945 to a sales order: it merges and validates lines and packs, loads partner
        /// settings, optionally reopens the order and adds non-item lines, updates the header and
        /// lines, applies lots, then posts a shipment (and an invoice if configured) unless line
        /// processing turns posting off. On failure before a shipment exists, it puts changed lines
        /// back to their source values, rolls back lots, and deletes the lines added from the
        /// request.
        /// </summary>
        private void CreatePostedSalesShipment(XmlNode xmlRequest)
        {
            string sMethodName = "CreatePostedSalesShipment()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);



            var jSaleUpdateObj = new JObject();
            var jPostToShipParam = new JObject();

            var sHeaderDocType = DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE;
            var sPORequestNode = "Order";
            var sTransactionType = "Shipment";
            var transactionType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;

            var sPoNumber = string.Empty;
            var sNewShipmentNumber = string.Empty;
            var sNewInvocieNumber = string.Empty;
            var lTransactionLine = new List<int>();
            // Lines added by ProcessAdditionalNonItemLineIn945; the rollback deletes each one.
            var lLineNumberChangedInASN = new List<int>();
            // Filled by ProcessLineForShipment and read again by ProcessPackage after posting.
            var lItemLotsQty = new Dictionary<string, string>();
            // Keyed by line number as a string; the rollback undoes lots and serials only for
            // lines found here.
            var dItemPackQtys = new Dictionary<string, int>();


            // Both arrays are declared outside the try so the rollback can compare the lines
            // before the update (jSourceLines) with the lines that were changed
            // (jSaleUpdateLines).
            var jSourceLines = new JArray();
            var jSaleUpdateLines = new JArray();
            try
            {
                // A pallet-level shipping advice that carries no pallet ID nodes is handled as the
                // plain pick-and-pack type for everything below.
                if(transactionType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOTPI&&
                   xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_FIELD_PALLET_ID)).Count == 0)
                {
                    transactionType = TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOPI;
                }
                var xmlOrderNode = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, "Order"));
                var xmlLines = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();
                var xmlLotItems = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT)).Cast<XmlNode>().ToList();
                var xmlPackItems = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_PACK)).Cast<XmlNode>().ToList();


                // Lines with the same key are merged first, so a request that merges to no lines
                // is rejected before anything is written.
                xmlLines = Sum945OrASNLineByKey(xmlLines);
                if (xmlLines.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }
                // Packs are checked with the merged quantities, before the order is touched.
                ValidatePackQty(transactionType, xmlLines, FIELD_QTY_TO_SHIP);


                //Config
                GetPartnerLevelConfigSettings(xmlOrderNode["sellToCustomerNumber"] == null ? string.Empty : xmlOrderNode["sellToCustomerNumber"].InnerText, transactionType);
                // Settings are read after GetPartnerLevelConfigSettings, so they reflect the
                // customer's partner-level values.
                var bPartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                var bLotTransfer = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_LOTOVERRIDE, false);
                var bInsertInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_EXPORTASINOIVE, false);
                var bNotShip = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_NOT_POST_SALES_ORDER, false);
                var bNotShipIncomplete = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_NOT_POST_INCOMPLETE_SALES_ORDER, false);
                // This flag comes from the reopen-sales-order setting and controls both the reopen
                // and the non-item line step below.
                var bNonItemLine = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_REOPEN_SALES_ORDER, false);

                //Check SO
                sPoNumber = GetNodeValue(xmlOrderNode, "number");

                if (string.IsNullOrEmpty(sPoNumber))
                    throw new Exception("Sales Order Number was missing.");

                // The fetched header gives the shipped flag, the status and the etag used by the
                // header update.
                var jSOHeader = CheckSOExisted(sPoNumber, true);

                bool bIsShipped = (bool)jSOHeader[BSP_FIELD_SHIPPED];
                // The status tested here is the one read before the reopen; the next check uses
                // that same value.
                if (bNonItemLine && jSOHeader[XML_STATUS].ToString() == XML_STATUS_RELEASED)
                {
                    var jReopenParam = new JObject();
                    jReopenParam["SODocNo"] = sPoNumber;
                    CreatePurchaseDoc(jReopenParam, WEBSERVICE_ODATA_REOPEN_SALES_ORDER);
                }
                //Process not inventory when post
                if (bNonItemLine && jSOHeader[XML_STATUS].ToString() == XML_STATUS_RELEASED || jSOHeader[XML_STATUS].ToString() == XML_STATUS_OPEN)
                {
                    // Because && binds tighter than ||, an Open order always takes this step, and
                    // a Released one only with the flag set. The header is fetched again
                    // afterwards because inserted lines change its etag.
                    var bReleased = false;
                    ProcessAdditionalNonItemLineIn945(xmlLines, sPoNumber, transactionType, ref lLineNumberChangedInASN, ref bReleased);
                    jSOHeader = CheckSOExisted(sPoNumber, true);
                }



                var sFreightWorkDescription = GetNodeValue(xmlOrderNode, BSP_FIELD_WORK_DESCRIPTION);
                // A work description in the request is copied to the header only when it is not
                // empty.
                if(!string.IsNullOrEmpty(sFreightWorkDescription))
                {
                    jSaleUpdateObj[BSP_FIELD_WORK_DESCRIPTION] = sFreightWorkDescription;
                }
                PrepareHeaderJson(xmlOrderNode, jSaleUpdateObj, sHeaderDocType, bPartnerLevel, sPORequestNode);
                AddASNType(transactionType, jSaleUpdateObj);

                // sellToCustomerNumber is removed so the header update never changes the customer.
                if (jSaleUpdateObj["sellToCustomerNumber"] != null)
                jSaleUpdateObj.Remove("sellToCustomerNumber");

                var sOdataUrl = "PRIVARASalesDocument" + string.Format("(documentType='Order',number='{0}')", Str.ToURLString(sPoNumber));
                // The header is addressed by document type Order and the URL-encoded number.
                UpdateOrder(jSaleUpdateObj, sOdataUrl, jSOHeader[XML_PO_ODATA_ETAG].ToString());

                //ProcessLine
                ProcessLineForShipment(xmlLines, sPoNumber, bIsShipped, lItemLotsQty, ref jSourceLines, ref jSaleUpdateLines, bNotShipIncomplete, ref bNotShip);
                // Lots are applied only with lot override on and at least one lot node in the
                // request.
                if (bLotTransfer && xmlLotItems.Any())
                {
                    ProcessLotSerial(xmlLotItems, sPoNumber, xmlLines, dItemPackQtys, false, null);
                }
                // bNotShip can be set by ProcessLineForShipment through its ref parameter, for
                // example when incomplete orders must not be posted, so the choice to post is made
                // only here.
                if (!bNotShip)
                {
                    MarkItemToUnProcess(sPoNumber);

                    if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.207"))
                    {
                        var bindingId = string.Format("documentType='Order',number='{0}'", sPoNumber);
                        var actionName = bInsertInvoice ? WEBSVC_ODATA_ACTION_POSTTOSHIPANDINV : WEBSVC_ODATA_ACTION_POSTTOSHIP;

                        CallODataV4BoundAction("PRIVARASalesDocument", bindingId, actionName);
                        sNewShipmentNumber = GetLastPostDocNo(sPoNumber, "Ship");
                        sNewInvocieNumber = bInsertInvoice ? GetLastPostDocNo(sPoNumber, "Invoice") : string.Empty;
                    }
                    else
                    {
                        jPostToShipParam[BSP_FIELD_SONUM] = sPoNumber;
                        if (bInsertInvoice)
                        {
                            jPostToShipParam[BSP_FIELD_CREATEINVOICE] = true;
                        }
                        else
                        {
                            jPostToShipParam[BSP_FIELD_CREATEINVOICE] = false;
                        }
                        var jSalesReturn = CreateOrder(jPostToShipParam, "PRIVARACreateShipment", null, false);
                        // The shipment number comes back in the same field that carried the order
                        // number.
                        sNewShipmentNumber = jSalesReturn[BSP_FIELD_SONUM].ToString();
                        // An invoice number that is missing from the response gives an empty
                        // string here.
                        sNewInvocieNumber = bInsertInvoice ? (jSalesReturn[BSP_FIELD_INVOICENUMBER]?.ToString() ?? string.Empty) : string.Empty;
                    }

                    if (CheckSOPartialShip(sPoNumber))
                    {
                        _WarningMessageList.Add(string.Format("Warning: A partial shipment was created for Sales Order {0}.", sPoNumber));
                    }

                    // Packages are written only after posting because they are linked to the new
                    // shipment number.
                    ProcessPackage(xmlPackItems, sNewShipmentNumber, transactionType, lItemLotsQty, sPoNumber, FIELD_QTY_TO_SHIP);
                    WriteDocWarningMessage(_WarningMessageList, sTransactionType, sNewShipmentNumber.ToString(), sNewShipmentNumber.ToString());

                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sTransactionType, sNewShipmentNumber.ToString(), sNewShipmentNumber.ToString(), string.Empty));

                    if (bInsertInvoice)
                    {
                        // The invoice line is added whenever invoicing is on, even if its number
                        // is empty.
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Posted Invoice", sNewInvocieNumber.ToString(), sNewInvocieNumber.ToString(), string.Empty));
                    }
                }
                else
                {
                    //Order Updated
                    _WarningMessageList.Add(string.Format(" Warning:  SalesOrder {0} is updated.", sPoNumber));
                    // Without posting, the result is reported as an update of the sales order
                    // under its own number.
                    WriteDocWarningMessage(_WarningMessageList, sTransactionType, sPoNumber, sPoNumber);
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Sales Order Update", sPoNumber, sPoNumber, string.Empty));
                }

            }
            catch (Exception ex)
            {
                LogException(ex);
                LogTrace("CreateShipment(): Rollback");

                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.0.34") && string.IsNullOrEmpty(sNewShipmentNumber) && !string.IsNullOrEmpty(sPoNumber))
                {
                    var xmlLineArray = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();
                    // The current lines are fetched so each rollback update carries that line's
                    // latest etag.
                    var jSaleLines = GetReturnJArray(string.Format("?$filter=documentNumber eq '{0}'", Str.ToURLString(sPoNumber)), WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);

                    // Only item lines with an inventory type other than non-inventory are
                    // restored.
                    foreach (JObject jSourceLineCopy in jSourceLines)
                    {
                        if (jSourceLineCopy[XML_LINE_LEVEL_INVENTORY_TYPE] != null
                            && jSourceLineCopy[BSP_FIELD_ITEM_TYPE].ToString() == "Item"
                            && jSourceLineCopy[XML_LINE_LEVEL_INVENTORY_TYPE].ToString() != XML_LINE_INVENTORY_TYPE_NON_INVENTORY)
                        {
                            foreach (JObject jSaleLine in jSaleLines)
                            {
                                if (jSourceLineCopy["lineNumber"].ToString() == jSaleLine["lineNumber"].ToString())
                                {
                                    var sLineEntry = WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES +
                                                        string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})", Str.ToURLString(sPoNumber), jSourceLineCopy["lineNumber"]);
                                    JObject jSaleLineUpdate = null;
                                    // A line that was updated gets its source values back through
                                    // PrepareRollBackLineJson; an untouched line only gets its
                                    // processed flag restored, if the source had one.
                                    if (jSaleUpdateLines.Where(line => line["lineNumber"].ToString() == jSourceLineCopy["lineNumber"].ToString()).FirstOrDefault() != null)
                                    {
                                        jSaleLineUpdate = PrepareRollBackLineJson(jSourceLineCopy, jSaleUpdateLines);
                                    }
                                    else if(jSourceLineCopy[ XML_LINE_PRIVARA_LINE_PROCESSED ] != null)
                                    {
                                        jSaleLineUpdate = new JObject() { [XML_LINE_PRIVARA_LINE_PROCESSED] = bool.Parse(jSourceLineCopy[XML_LINE_PRIVARA_LINE_PROCESSED].ToString()) };
                                    }

                                    if (jSaleLineUpdate != null && jSaleLineUpdate.ToString() != string.Empty)
                                    {
                                        // Lots and serials are rolled back before the line update
                                        // for lines that were given lot quantities.
                                        if (dItemPackQtys.Keys.Contains(jSourceLineCopy["lineNumber"].ToString()))
                                        {
                                            RollBackLotSerialForItem(sPoNumber, jSourceLineCopy["lineNumber"].ToString(), dItemPackQtys[jSourceLineCopy["lineNumber"].ToString()]);
                                        }

                                        UpdateOrder(jSaleLineUpdate, sLineEntry, jSaleLine[XML_PO_ODATA_ETAG].ToString());
                                    }
                                }
                            }
                        }
                    }

                    if (lLineNumberChangedInASN.Count() > 0)
                    {
                        // Each line added from the request is deleted by its document type, number
                        // and line number.
                        lLineNumberChangedInASN.ForEach(lineNum =>
                        {
                            var sLine = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES, 
                                string.Format("documentType='Order',documentNumber='{0}',lineNumber={1}", Str.ToURLString(sPoNumber), lineNum));
                            CheckResponseAnyException(SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sLine, false).GetAwaiter().GetResult());
                        });
                    }
                }
                if (!string.IsNullOrEmpty(sNewShipmentNumber))
                {
                    // A shipment that was already posted is not removed; a warning asks for manual
                    // deletion.
                    _WarningMessageList.Add("Error occurred and we can't delete the shipment:" + sNewShipmentNumber + ". Please delete it manually.");
                }
                // Rethrows with the original stack after the rollback.
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);

        }

        #endregion
        #endregion

    }
}
