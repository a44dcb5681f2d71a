/*
 * Applies warehouse shipment and receipt data to transfer order lines and their lot and serial
 * entries, and applies purchase order change requests to an existing sales document, by turning
 * XML line nodes into JSON patches. Each XML line is matched to a line fetched earlier by item
 * number and line number, and the matched line supplies the line number and etag for the request
 * URL. When _bIfUseAPI is set, patches are collected and sent in one BatchRequest after the loop;
 * otherwise each line is sent at once through UpdateOrder or CreateOrder. The methods share class
 * state such as _bIfUseAPI, _sOrderStatus, _oConfigSettings and the warning and response status
 * lists.
 */
using System;
using System.Collections.Generic;
using TC;
using Obdalia.Int.Platform.BSPPlugin;
using System.Xml;
using System.Web;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Web.Caching;
using Obdalia.Int.Pub.Log;
using System.Xml.Linq;
using System.Net.Http.Formatting;
using Obdalia.Int.Platform.PropertyMgr;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Security.Policy;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Returns the first entry whose source ID and source reference number equal the arguments
        /// and whose lot and serial match in the way the arguments allow. If both sLotNum and
        /// sSerialNo are given, both must match; if only one is given, only that one is compared.
        /// If both are empty, no branch can be true and null is returned. Entry values are trimmed
        /// but the arguments are not. For example, sLotNum "L1" with an empty serial matches an
        /// entry whose lot is "L1 ", whatever its serial is.
        /// </summary>
        private JObject GetMatchedLotSerial(List<JToken> LotSerialArr, string sLotNum, string sSerialNo, string sSourceRefNo, string sSourceID)
        {
            string sMEName = "GetMatchedLotSerial()";
            LogMethodStarted(_sCLASS_NAME, sMEName);

            // Each Select wraps the previous anonymous object, so d.d.d.d.lot is the original
            // token, d.d.d.serialNo is the serial and d.d.sourceID is the source ID. A missing
            // field yields null, which never equals a non-empty argument.
            var matchedLine = LotSerialArr
                .Select(lot => new { lot, lotNo = lot[XML_LOTNO]?.ToString().Trim() })
                .Select(d => new { d, serialNo = d.lot[XML_SERIALNO]?.ToString().Trim() })
                .Select(d => new { d, sourceID = d.d.lot[FIELD_SOURCEID]?.ToString().Trim() })
                .Select(d => new { d, sourceRefNo = d.d.d.lot[FIELD_SOURCE_REF_NO]?.ToString().Trim() })
                .Where(d =>
                    (!string.IsNullOrEmpty(sLotNum) && !string.IsNullOrEmpty(sSerialNo) && sSerialNo == d.d.d.serialNo &&
                     sSourceRefNo == d.sourceRefNo && sSourceID == d.d.sourceID && sLotNum == d.d.d.d.lotNo) ||
                    (!string.IsNullOrEmpty(sLotNum) && string.IsNullOrEmpty(sSerialNo) && sLotNum == d.d.d.d.lotNo &&
                     sSourceRefNo == d.sourceRefNo && sSourceID == d.d.sourceID) ||
                    (!string.IsNullOrEmpty(sSerialNo) && string.IsNullOrEmpty(sLotNum) && sSerialNo == d.d.d.serialNo &&
                     sSourceRefNo == d.sourceRefNo && sSourceID == d.d.sourceID)
                )
                .Select(d => d.d.d.d.lot as JObject)
                .FirstOrDefault();

            LogMethodEnded(_sCLASS_NAME, sMEName);

            return matchedLine;
        }
        /// <summary>
        /// Sets receive quantities on transfer lines after shipping, then passes lines not named in
        /// the export to UpdateLineNotInExport with sDocumentType.
        /// </summary>
        private void UpdateTransferLineAfterShip(XmlNode xTransferOrder, List<XmlNode> xmlDetailsList, string sDocumentType, JArray ja,
            string sOrderNumber, bool bUsePartnerSetting, bool bCreateShipmentReceipt)
        {
            string sMEName = "UpdateTransferLineAfterShip()";
            LogMethodStarted(_sCLASS_NAME, sMEName);
            // This is passed as bUpdateLineAfterShip. With it set, PrepareLineQtyField_944_945TO
            // writes the receive quantity whether bCreateShipmentReceipt is true or false, and
            // never writes the ship quantity.
            bool bIfSetQtyToReceive2Zero = true;
            List<ChildBatchRequest> lstUpdateReq = new List<ChildBatchRequest>();
            foreach (XmlNode xmlLineNode in xmlDetailsList)
            {
                JObject jUpdatingLine = new JObject();
                // The returned line is indexed below without a null check, so every XML line is
                // expected to match a line in ja.
                JToken jMatchedLine = PrepareLineQtyField_944_945TO(xmlLineNode, ja, bCreateShipmentReceipt, jUpdatingLine, bIfSetQtyToReceive2Zero);
                // The order number is URL-encoded and the line number is converted to an int, so
                // the URL carries a plain numeric key.
                string sQueryUrl = _bIfUseAPI ? string.Format(WEBSERVICE_API_TRANSFER_ORDER_LINE_UPDATE, Str.ToURLString(sOrderNumber), Convert.ToInt32(jMatchedLine["lineNumber"].ToString())) 
                    : string.Format(WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_LINE_UPDATE, Str.ToURLString(sOrderNumber), Convert.ToInt32(jMatchedLine["lineNumber"].ToString()));

                // The matched line's etag goes with each patch, so ja must be current or the
                // update can be rejected as stale.
                if (_bIfUseAPI) lstUpdateReq.Add(new ChildBatchRequest(jUpdatingLine, sQueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH, xmlLineNode));
                else UpdateOrder(jUpdatingLine, sQueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString());
            }
            if (_bIfUseAPI) BatchRequest(lstUpdateReq, true);

            // This runs only after every export line has been sent, batch included. Only lines in
            // ja that no XML line names are passed on.
            JArray jArrLineNotInExport = FindItemNotInTxnExport(ja, xmlDetailsList);
            if (jArrLineNotInExport.Count != 0) UpdateLineNotInExport(jArrLineNotInExport, sOrderNumber, sDocumentType);

            LogMethodEnded(_sCLASS_NAME, sMEName);
        }
        /// <summary>
        /// Adds one transfer lot or serial entry per lot node. When bCreateShipmentandReceipt is
        /// set, ClearLotSerialOnTO runs first, so it cannot remove the entries created in this
        /// call.
        /// </summary>
        private void ProcessLotSerial944_945TO(List<XmlNode> lstLotNode, string sNo, List<XmlNode> lstLineNode, bool bCreateShipmentandReceipt)
        {
            string sMEName = "ProcessLotSerial944_945TO()";
            LogMethodStarted(_sCLASS_NAME, sMEName);
            if (bCreateShipmentandReceipt) ClearLotSerialOnTO(sNo, lstLineNode);

            foreach (XmlNode xmlLot in lstLotNode)
            {
                JObject jLot = new JObject();

                // A missing quantity counts as 1, one unit per serial entry. Negative quantities
                // are made positive, and a fractional value is kept.
                decimal decQty = xmlLot["quantity"] == null ? 1 : Math.Abs(decimal.Parse(xmlLot["quantity"].InnerText));
                jLot["itemNo"] = GetNodeValue(xmlLot, "itemNo");
                jLot["quantity"] = decQty;
                // The same value goes into quantity and base quantity. No unit conversion is done
                // here.
                jLot[FIELD_QUANTITY_BASE] = decQty;
                jLot[XML_SERIALNO] = GetNodeValue(xmlLot, XML_SERIALNO);
                jLot[XML_LOTNO] = GetNodeValue(xmlLot, XML_LOTNO);
                // Every entry is tied to the order number sNo, not to a value read from the lot
                // node.
                jLot[FIELD_SOURCEID] = sNo;
                // The source reference element is required. If it is missing, the indexer returns
                // null and InnerText throws. The text must also parse as an int.
                jLot[FIELD_SOURCE_REF_NO] = int.Parse(xmlLot[FIELD_SOURCE_REF_NO].InnerText);
                jLot[FRAMEWORK_PARM_CREATE_SHIPMENT_AND_RECEIPT] = bCreateShipmentandReceipt;

                // A date is sent only when its element exists and has text, so an empty element
                // leaves the field out of the payload instead of sending an empty string.
                if (xmlLot[XML_LOT_EXPIRATION_DATE] != null && !String.IsNullOrEmpty(GetNodeValue(xmlLot, XML_LOT_EXPIRATION_DATE)))
                {
                    jLot[XML_LOT_EXPIRATION_DATE] = GetNodeValue(xmlLot, XML_LOT_EXPIRATION_DATE);
                }

                if (xmlLot[XML_LOT_WARRANTY_DATE] != null && !String.IsNullOrEmpty(GetNodeValue(xmlLot, XML_LOT_WARRANTY_DATE)))
                {
                    jLot[XML_LOT_WARRANTY_DATE] = GetNodeValue(xmlLot, XML_LOT_WARRANTY_DATE);
                }

                // Entries are created one call at a time, in either mode. Nothing is batched here.
                CreateOrder(jLot, XML_CREATE_TRANSFER_LOT_SERIAL, null, false);
            }
            LogMethodEnded(_sCLASS_NAME, sMEName);
        }
        /// <summary>
        /// Writes the quantity into the caller's jUpdatingLine and returns the matched source line
        /// for building the URL and reading the etag. The quantity comes from "quantity", or from
        /// the qty-to-ship element if "quantity" is absent. The target field depends on the flags.
        /// Create and after-ship gives receive; create alone gives ship; no create gives receive.
        /// For example, quantity "5" with only bCreateShipAndReceipt set yields a ship quantity of
        /// 5. Unlike lot quantities, the sign is kept.
        /// </summary>
        private JObject PrepareLineQtyField_944_945TO(XmlNode xmlLineNode, JArray jArrSourceLine, bool bCreateShipAndReceipt, JObject jUpdatingLine, bool bUpdateLineAfterShip = false)
        {
            string sMEName = "PrepareLineQtyField_944_945TO()";
            LogMethodStarted(_sCLASS_NAME, sMEName);

            decimal dLineQty = xmlLineNode["quantity"] != null ? decimal.Parse(GetNodeValue(xmlLineNode, "quantity")) : decimal.Parse(GetNodeValue(xmlLineNode, FIELD_QTY_TO_SHIP));
            string sLineNo = GetNodeValue(xmlLineNode, "lineNumber");
            string sNumber = GetNodeValue(xmlLineNode, "number");

            JObject jMatchedLine = GetMatchedLine(jArrSourceLine, sNumber, sLineNo);

            if (bCreateShipAndReceipt)
            {
                if (bUpdateLineAfterShip) jUpdatingLine[XML_TRANSFER_QTY_TO_RECEIVE] = dLineQty;
                else jUpdatingLine[XML_TRANSFER_QTY_TO_SHIP] = dLineQty;
            }
            else
            {
                jUpdatingLine[XML_TRANSFER_QTY_TO_RECEIVE] = dLineQty;
            }

            LogMethodEnded(_sCLASS_NAME, sMEName);
            return jMatchedLine;
        }
        /// <summary>
        /// Builds and sends a patch for each shipment or receipt line, then handles source lines
        /// missing from the export. The quantity helper is called with bUpdateLineAfterShip false,
        /// so the create flag alone decides between ship and receive quantity.
        /// </summary>
        private void UpdateLineFor944_945TO(List<XmlNode> lstLineNode, string sTxnType, JArray jArrSourceLine, string sNo, bool bCreateShipAndReceipt, bool bDirectTransfer = false)
        {
            string sMEName = "UpdateLineFor944_945TO()";
            LogMethodStarted(_sCLASS_NAME, sMEName);
            List<ChildBatchRequest> lstUpdateReq = new List<ChildBatchRequest>();

            foreach (XmlNode xmlLineNode in lstLineNode)
            {
                JObject jLine = new JObject();
                JObject jMatchedLine = PrepareLineQtyField_944_945TO(xmlLineNode, jArrSourceLine, bCreateShipAndReceipt, jLine,false);

                // _sOrderStatus is set outside this method. Full line fields are added for open
                // orders, and for released orders only on receipt posting. In any other case the
                // patch holds just the quantity.
                if (_sOrderStatus == XML_STATUS_OPEN || (_sOrderStatus == XML_STATUS_RELEASED && sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT))
                    PrepareLineJson(xmlLineNode, jLine, sTxnType);

                // Quantity per unit of measure is dropped whatever added it, so this patch never
                // sends it.
                if (jLine[FIELD_QTY_PER_UOM] != null) jLine.Remove(FIELD_QTY_PER_UOM);

                if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_SHIPMENT)
                {
                    // if direct transfer checked, trigger create shipment, overwrite the qty to receive value                                       
                    if (bDirectTransfer) jLine[XML_TRANSFER_QTY_TO_RECEIVE] = decimal.Parse(jLine[XML_TRANSFER_QTY_TO_SHIP].ToString());

                    // jLine is passed by ref, so the helper may replace the object. It runs after
                    // the direct-transfer copy and sees both quantities.
                    CorrectFieldFor945TO(jMatchedLine, ref jLine);
                }

                string QueryUrl = _bIfUseAPI ? string.Format(WEBSERVICE_API_TRANSFER_ORDER_LINE_UPDATE, Str.ToURLString(sNo), Convert.ToInt32(jMatchedLine["lineNumber"].ToString()))
                    : string.Format(WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_LINE_UPDATE, Str.ToURLString(sNo), Convert.ToInt32(jMatchedLine["lineNumber"].ToString()));
                if (_bIfUseAPI) lstUpdateReq.Add(new ChildBatchRequest(jLine, QueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH, xmlLineNode));
                else UpdateOrder(jLine, QueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString());
            }
            // Batched patches are sent before lines not in the export are handled, the same order
            // as after-ship updates.
            if (_bIfUseAPI) BatchRequest(lstUpdateReq, true);
            JArray jArrLineNotInExport = FindItemNotInTxnExport(jArrSourceLine, lstLineNode);
            if (jArrLineNotInExport.Count != 0) UpdateLineNotInExport(jArrLineNotInExport, sNo, sTxnType);
            LogMethodEnded(_sCLASS_NAME, sMEName);
        }
        /// <summary>
        /// Applies a purchase order change to the matching sales document. It loads settings for
        /// the customer and transaction type, then finds the document by PO number and/or store
        /// code and checks that its customer matches. It can reopen a released document, patches
        /// the header, and then replaces or updates the lines as configured. A success status is
        /// recorded only if no step threw.
        /// </summary>
        private void UpdateSalesDocument(XmlNode xmlRequest)
        {
            string sMEName = "UpdateSalesDocument()";
            LogMethodStarted(_sCLASS_NAME, sMEName);

            string sCustomerNum = "";
            // The "//" XPath searches the whole request. A missing node or attribute throws here
            // before the try block.
            string sTransactionType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
            string sTransactionName = "Purchase Order Change";
            XmlNode xmlRootNode = null;
            string sDocumentNo = String.Empty;
            string sDocumentStatus = String.Empty;
            // This default is overwritten by the matched document's type once it is found.
            string sDocumentType = "Order";
            string sPONumber = String.Empty;
            string sStoreNumber = String.Empty;
            JToken jMatched860 = null;
            JObject jMatched860Header = new JObject();
            try
            {
                xmlRootNode = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_SO_PURCHASE_ORDER_CHANGE_HEADER));
                List<XmlNode> xmlLinesList = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LINE)).Cast<XmlNode>().ToList();

                // check partner level setting
                sCustomerNum = GetNodeValue(xmlRootNode, "sellToCustomerNumber");
                GetPartnerLevelConfigSettings(sCustomerNum, sTransactionType);
                
                // The partner-level flag decides whether the following reads use partner-specific
                // values. Matching defaults to the TRCPONumber mode, and a null update option
                // falls to the default branch of the switch.
                bool bIfUsePartnerSetting = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                string sMatchBaseOn = _oConfigSettings.GetValue(XML_SO_MATCH_BASE_ON, XML_SO_MATCH_BY_TRCPONUMBER, bIfUsePartnerSetting);
                
                string eUpdateOption = _oConfigSettings.GetValue(XML_SO_UPDATE_OPTION, null, bIfUsePartnerSetting);
                bool bIfReopRelOrder = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_REOPEN_SALES_ORDER, false, bIfUsePartnerSetting);          //Auto Re Open Released Order

                // check PO existance                
                sPONumber = GetNodeValue(xmlRootNode, "TRCPONumber");
                sStoreNumber = GetNodeValue(xmlRootNode, "TRCStoreCode");
                // Either a PO number or a store code is enough to look the document up.
                if (String.IsNullOrEmpty(sPONumber) && String.IsNullOrEmpty(sStoreNumber)) throw new Exception(XML_SO_PROVIDE_PO_NUM_STORE_NUM);
                CheckOrderExistFor860(sPONumber, sStoreNumber, sMatchBaseOn, ref jMatched860);

                // The request's customer must equal the matched document's customer. Otherwise
                // nothing is changed and an exception is thrown.
                if (sCustomerNum != jMatched860["sellToCustomerNumber"].ToString()) throw new Exception(MESSAGE_CUSTOMER_DIFFERENT_BETWEEN_SALES_ORDER_AND_860);

                sDocumentNo = jMatched860["number"].ToString();
                sDocumentStatus = jMatched860[XML_STATUS].ToString();
                sDocumentType = jMatched860[XML_DOCUMENT_TYPE].ToString();
                string sPatchHeaderUrl = string.Format(WEBSERVICE_UPDATE_SALES_HEADER_FOR_860, sDocumentType, Str.ToURLString(sDocumentNo));
                // In API mode the query filters on document number and type and selects only the
                // fields line matching and validation need. Only the document number is
                // URL-encoded.
                string QReqLineInfoUrl = _bIfUseAPI ? "salesOrderLines?$filter=documentNumber eq '" + Str.ToURLString(sDocumentNo) + "' and documentType eq '" + sDocumentType + "'&$select=documentType,documentNumber,lineNumber,number,unitPrice"
                    : string.Format(XML_SO_LINE_DETAIL_REQUEST_URL, sDocumentType, Str.ToURLString(sDocumentNo));
                
                // check cross ref
                CheckItemCrossRef(xmlLinesList, "Customer", sCustomerNum, sTransactionType);
                // Item data looked up per line type is used by ValidateLine_860_855_810C_812 in
                // both update modes.
                Dictionary<string, JArray> dictInfoFromBC = SearchTxnLineItemFromBC(xmlLinesList);

                // Reopening needs the setting and a released status. Orders always qualify; quotes
                // qualify only when the extension version check passes, and the same check decides
                // whether DocType is sent.
                if (bIfReopRelOrder && sDocumentStatus == XML_STATUS_RELEASED)
                {
                    if (sDocumentType == "Order" || (sDocumentType == XML_SALES_QUOTE_TYPE && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.6.0.69")))
                    {
                        JObject jReopenReq = new JObject();
                        jReopenReq["SODocNo"] = sDocumentNo;
                        if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.6.0.69")) jReopenReq["DocType"] = sDocumentType;
                        CreatePurchaseDoc(jReopenReq, WEBSERVICE_ODATA_REOPEN_SALES_ORDER, null);
                        // The document is fetched again after reopening because the change gives
                        // it a new etag. The header patch below would otherwise send the stale
                        // one.
                        CheckOrderExistFor860(sPONumber, sStoreNumber, sMatchBaseOn, ref jMatched860);
                    }
                }

                // Update Order Header
                PrepareHeaderJson(xmlRootNode, jMatched860Header, sTransactionType, bIfUsePartnerSetting, sDocumentType);
                // The header is patched before any line, using the etag of the most recently
                // fetched document.
                UpdateOrder(jMatched860Header, sPatchHeaderUrl, jMatched860[XML_PO_ODATA_ETAG].ToString());

                switch (eUpdateOption)
                {
                    // Replace-all validates and then replaces every line when lines are supplied.
                    // With no lines, it clears all lines of the document.
                    case XML_SO_UPDATE_OPTION_REPLACE_ALL:                                               
                        if (xmlLinesList.Count != 0)
                        {
                            ValidateLine_860_855_810C_812(xmlRootNode, xmlLinesList, dictInfoFromBC, sTransactionName, bIfUsePartnerSetting, sDocumentNo);
                            ReplaceLineFor860(xmlLinesList, sDocumentNo, sDocumentType, sTransactionType);
                        }
                        else ClearLineFor860(sDocumentNo, sDocumentType);
                        break;

                    // Update-changed, and any unknown option, fetches the current lines and checks
                    // items without line numbers against them. It then validates and updates. With
                    // no lines, nothing more is changed.
                    case XML_SO_UPDATE_OPTION_UPDATE_CHANGED:
                    default:
                        if (xmlLinesList.Count != 0)
                        {
                            JArray jMatchedLineArr = _bIfUseAPI ? GetReturnJArrayByAPI(QReqLineInfoUrl) : GetReturnJArray(string.Empty, QReqLineInfoUrl);
                            CheckDuplicateItemWithoutLineNumIn855(xmlLinesList, jMatchedLineArr, sDocumentNo);
                            ValidateLine_860_855_810C_812(xmlRootNode, xmlLinesList, dictInfoFromBC, sTransactionName, bIfUsePartnerSetting, sDocumentNo, jMatchedLineArr);
                            UpdateLineFor860(xmlLinesList, jMatchedLineArr, sDocumentNo, sDocumentType, sTransactionType, QReqLineInfoUrl);
                        }
                        break;
                }
                // Warnings gathered during processing are written under the document number, and
                // the OK status is appended to the shared response list.
                WriteDocWarningMessage(_WarningMessageList, sTransactionName, sDocumentNo.ToString(), sDocumentNo.ToString());
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sTransactionName, sDocumentNo.ToString(), sDocumentNo.ToString(), ""));

                LogMethodEnded(_sCLASS_NAME, sMEName);
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMEName);
        }
        /// <summary>
        /// Fetches data for the items on the lines, grouped by line type, and returns one merged
        /// JArray per type that has lines. bIfNativeBCField picks the type element and filter field
        /// names. For example, lines typed "Item", untyped and "Comment" produce keys "Item" (two
        /// lines) and "Comment".
        /// </summary>
        private Dictionary<string, JArray> SearchTxnLineItemFromBC(List<XmlNode> lstLineNode, bool bIfNativeBCField = false)
        {
            string sMEName = "SearchTxnLineItemFromBC()";

            LogMethodStarted(_sCLASS_NAME, sMEName);
            Dictionary<string, JArray> dictInfoFromBC = new Dictionary<string, JArray>();

            string sTypeNodeName = bIfNativeBCField ? BSP_FIELD_ITEM_TYPE_NATIVE : BSP_FIELD_ITEM_TYPE;
            string sNodeNameforFilter = bIfNativeBCField ? "No" : "number";
            
            Dictionary<string, string> dictTypeToUrlMapping = new Dictionary<string, string>
            {
                { XML_ITEM_TYPE_GLACCOUNT, XML_ITEM_GL_ACCOUNT_URL },
                { XML_ITEM_TYPE_FIXED_ASSET, XML_ITEM_FIXED_ASSET_URL },
                { "Comment", XML_ITEM_COMMENT_URL },
                { XML_ITEM_TYPE_RESOURCE, XML_ITEM_RESOURCE_URL },
                { XML_ITEM_TYPE_CHARGE_ITEM, XML_ITEMCHARGE_URL },
                { "Item", XML_PO_GET_ITEM_DETAIL_URL }
            };

            foreach (KeyValuePair<string, string> kvPairTypeToUrl in dictTypeToUrlMapping)
            {
                string sType = kvPairTypeToUrl.Key;
                string sApiUrl = kvPairTypeToUrl.Value;
                // Type text is trimmed and compared case-sensitively. Lines with no type element
                // count as "Item", and lines whose type matches none of the six keys are never
                // queried.
                List<XmlNode> xmlLineNodeofTypeX = lstLineNode.Where(xmlLineNode => (xmlLineNode[sTypeNodeName] != null && xmlLineNode[sTypeNodeName].InnerText.Trim() == sType) || (sType == "Item" && (xmlLineNode[sTypeNodeName] == null || xmlLineNode[sTypeNodeName].InnerText.Trim() == "Item"))).ToList();
                List<string> jFilteredQReqInfoArr = new List<string>();
                // The filter is split into several strings so that each stays within
                // _iFilterLengthLimit. Each string becomes its own request.
                FormUpRequestFilter(xmlLineNodeofTypeX, sNodeNameforFilter, "eq", "number", true, _iFilterLengthLimit, jFilteredQReqInfoArr);

                if (xmlLineNodeofTypeX.Count() > 0)
                {
                    JArray jArrTemp = new JArray();
                    foreach (string sReqInfo in jFilteredQReqInfoArr)
                        jArrTemp.Merge(GetReturnJArray(string.Empty, sApiUrl + "&" + sReqInfo));
                    dictInfoFromBC.Add(sType, jArrTemp);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMEName);
            return dictInfoFromBC;
        }
        /// <summary>
        /// Patches XML lines that match an existing line and creates the rest. A matched line whose
        /// cross-reference or item reference number changed is patched a second time after all
        /// lines are sent and the lines are fetched again, so the second patch uses fresh etags.
        /// </summary>
        private void UpdateLineFor860(List<XmlNode> lstLineNode, JArray jArrSourceLine, string sDocumentNo, string sDocumentType, string sTxnType, string sLineQueryUrl = "")
        {
            string sMEName = "UpdateLineFor860()";
            LogMethodStarted(_sCLASS_NAME, sMEName);

            // New lines get numbers above the current maximum in steps of 10000. For example, with
            // a maximum of 30000, two new lines without numbers get 40000 and 50000.
            int iMax = GetMaxLineNo(jArrSourceLine);
            List<ChildBatchRequest> lstUpdateReq = new List<ChildBatchRequest>();

            //for the items with the same item number but different line number, we cannot update in 1 patch
            //so wee need use a dictionary to save those lines and create after all lines have been handled
            Dictionary<string, JObject> dictLinesWithSameItemNumberAsSourceLine = new Dictionary<string, JObject>();

            foreach (XmlNode xmlLineNode in lstLineNode)
            {
                JObject jUpdatingLine = new JObject();
                string sLineNo = GetNodeValue(xmlLineNode, "lineNumber");
                string sNumber = GetNodeValue(xmlLineNode, "number");
                bool blMatched = false;
                JObject jMatchedLine = GetMatchedLine(jArrSourceLine, sNumber, sLineNo);
                if (jMatchedLine != null) blMatched = true;

                if (blMatched)
                {
                    PrepareLineJson(xmlLineNode, jUpdatingLine, sTxnType);
                    jUpdatingLine[XML_DOCUMENT_TYPE] = sDocumentType;
                    // A "Comment" type is not sent in the line patch, so the type field is
                    // removed.
                    if (jUpdatingLine[BSP_FIELD_ITEM_TYPE] != null && jUpdatingLine[BSP_FIELD_ITEM_TYPE].ToString() == "Comment")
                        jUpdatingLine.Remove(BSP_FIELD_ITEM_TYPE);
                    string sQueryUrl = string.Format(_bIfUseAPI ? WEBSERVICE_API_SALES_ORDER_LINES_UPDATE_BY_DOC_TYPE : XML_SO_UPDATE_SALE_LINE_REQUEST_URL
                        , sDocumentType, Str.ToURLString(sDocumentNo), int.Parse(jMatchedLine["lineNumber"].ToString()));
                    if (_bIfUseAPI) lstUpdateReq.Add(new ChildBatchRequest(jUpdatingLine, sQueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                    else UpdateOrder(jUpdatingLine, sQueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString());

                    //for the items with the same item number but different line number
                    if (jUpdatingLine[XML_CROSS_REFERENCE_NUMBER]?.ToString() != jMatchedLine[XML_CROSS_REFERENCE_NUMBER]?.ToString() ||
                        jUpdatingLine[XML_ITEM_REF_NO_NATIVE]?.ToString() != jMatchedLine[XML_ITEM_REF_NO_NATIVE]?.ToString())
                    {
                        // The dictionary is keyed by the matched line number, so two XML lines
                        // matching the same existing line make Add throw.
                        dictLinesWithSameItemNumberAsSourceLine.Add(jMatchedLine["lineNumber"].ToString(), jUpdatingLine);
                    }
                }
                else
                {
                    // An unmatched line has its type set before its JSON is built, which is not
                    // done for matched lines.
                    SetItemType(jUpdatingLine, xmlLineNode, sTxnType, sDocumentNo);
                    PrepareLineJson(xmlLineNode, jUpdatingLine, sTxnType);
                    jUpdatingLine[XML_DOCUMENT_TYPE] = sDocumentType;
                    if (jUpdatingLine[BSP_FIELD_ITEM_TYPE] != null && jUpdatingLine[BSP_FIELD_ITEM_TYPE].ToString() == "Comment")
                        jUpdatingLine.Remove(BSP_FIELD_ITEM_TYPE);

                    if (jUpdatingLine["lineNumber"] == null || string.IsNullOrEmpty(jUpdatingLine["lineNumber"]?.ToString()))
                    {
                        // iMax grows with each new line, so line numbers stay unique within this
                        // call.
                        iMax += 10000;
                        jUpdatingLine["lineNumber"] = iMax;
                    }

                    // New lines are posted without an etag because no record exists yet.
                    if (_bIfUseAPI) lstUpdateReq.Add(new ChildBatchRequest(jUpdatingLine, WEBSERVICE_API_SALES_ORDER_LINES, null, REQUEST_METHOD_POST));
                    else CreateOrder(jUpdatingLine, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);
                }
            }
            // This batch must finish before the lines are fetched again, so the second pass sees
            // the etags these patches produced.
            if (_bIfUseAPI) BatchRequest(lstUpdateReq, true);
            
            //for the items with the same item number but different line number, create them after the line creation/update process is completed
            if (dictLinesWithSameItemNumberAsSourceLine.Values.Count > 0)
            {
                lstUpdateReq.Clear();
                // The lines are fetched again from sLineQueryUrl, so callers must pass the same
                // query they used to fetch jArrSourceLine.
                jArrSourceLine = _bIfUseAPI ? GetReturnJArrayByAPI(sLineQueryUrl) : GetReturnJArray(string.Empty, sLineQueryUrl);

                dictLinesWithSameItemNumberAsSourceLine.ToList().ForEach(kvPairLineWithLineNo =>
                {
                    string sLineNo = kvPairLineWithLineNo.Key;
                    JObject jUpdatingLine = kvPairLineWithLineNo.Value;
                    string sNumber = jUpdatingLine["number"].ToString();

                    // The line is found again by its item number and the original line number
                    // saved as the dictionary key.
                    JObject jMatchedLine = GetMatchedLine(jArrSourceLine, sNumber, sLineNo);

                    string sQueryUrl = string.Format(_bIfUseAPI ? WEBSERVICE_API_SALES_ORDER_LINES_UPDATE_BY_DOC_TYPE : XML_SO_UPDATE_SALE_LINE_REQUEST_URL,
                        sDocumentType, Str.ToURLString(sDocumentNo), int.Parse(jMatchedLine["lineNumber"].ToString()));
                    if (_bIfUseAPI) lstUpdateReq.Add(new ChildBatchRequest(jUpdatingLine, sQueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                    else UpdateOrder(jUpdatingLine, sQueryUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString());
                });

                if (_bIfUseAPI) BatchRequest(lstUpdateReq, true);
            }

            LogMethodEnded(_sCLASS_NAME, sMEName);
        }

        /// <summary>
        /// Throws when any line has no item number, and when an item appears on more than one line
        /// and at least one of those lines has no line number. For example, item A on lines "10000"
        /// and "" gives a count of 2 with 1 non-empty and throws. Item A on a single line with no
        /// number passes.
        /// </summary>
        private void CheckDuplicateItemWithoutLineNum(List<XmlNode> xLinesList)
        {
            string sMEName = "CheckDuplicateItemWithoutLineNum()";
            LogMethodStarted(_sCLASS_NAME, sMEName);
            Dictionary<string, List<string>> dictItemsCountByLineNo = new Dictionary<string, List<string>>();

            foreach (XmlNode xmlLineNode in xLinesList)
            {
                string sNumber = GetNodeValue(xmlLineNode, "number");
                string sLineNo = GetNodeValue(xmlLineNode, "lineNumber");

                if (string.IsNullOrEmpty(sNumber)) throw new Exception(XML_PO_ITEM_CODE_CANNOT_BE_EMPTY);

                if (dictItemsCountByLineNo.ContainsKey(sNumber)) dictItemsCountByLineNo[sNumber].Add(sLineNo);
                else
                {
                    List<string> lstTemp = new List<string>();
                    lstTemp.Add(sLineNo);
                    dictItemsCountByLineNo.Add(sNumber, lstTemp);
                }
            }

            foreach (string sKey in dictItemsCountByLineNo.Keys)
            {
                // Comparing the total count with the non-empty count is true only when some
                // occurrence of a repeated item has no line number.
                if (dictItemsCountByLineNo[sKey].Count != 1
                    && dictItemsCountByLineNo[sKey].Count != dictItemsCountByLineNo[sKey].Count(x => !string.IsNullOrEmpty(x)))
                    throw new Exception(String.Format(XML_SO_ITEM_EXIST_TWO_LINES_WITH_NONUM_ERROR, sKey));
            }

            LogMethodEnded(_sCLASS_NAME, sMEName);
        }
    }
}
