/*
 * Receives a sales return against an existing return order in the ERP and posts it.
 * CreatePostedSalesReturnReceipt looks up the order, reopens it if configured and released, and
 * patches the header. It then has ProcessSRetOrderLines set received quantities and zero any line
 * missing from the request, optionally applies lot and serial data, and posts with Receive or
 * Receive And Invoice. The resulting posted receipt and credit memo numbers are added to the
 * response statuses. If a step inside the try fails, lines changed so far are restored from the
 * snapshot taken before the update, their lot and serial data is rolled back, and the exception is
 * rethrown. The header patch runs before that try.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Obdalia.Int.Pub.Log;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    /// <summary>
    /// Summary description for BSPDynamics365BC.
    /// </summary>
    partial class BSPDynamics365BC
    {
        #region ProcessSalesReturn Process
        private void CreatePostedSalesReturnReceipt(XmlNode xmlRequest)
        {
            string sMethodName = "CreatePostedSalesReturnReceipt()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JObject jResponseHeader = new JObject();

            string sDocumentType = DOCUMENTTYPE_SALES_RETURN_RECEIPT;
            string sDocType = DOCTYPE_RETURN_ORDER;
            string sTMOReqTxnType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;

            string sOrderNo = string.Empty; //Mandatory attribute
            string sOrderStatus = string.Empty;
            bool bPartialRecived = false;
            Dictionary<string, int> dictLotLineCount = new Dictionary<string, int>();
            JArray jArrSourceLineCopy = new JArray();
            JArray jArrUpdatedLineCopy = new JArray();
            XmlNode xmlHeaderNode = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, "Order"));
            List<XmlNode> lstItemNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();
            List<XmlNode> lstLotNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT)).Cast<XmlNode>().ToList();
            #region Partner level experiment
            // Configuration is looked up by the sell-to customer number, or by an empty key when
            // the header has none.
            GetPartnerLevelConfigSettings(xmlHeaderNode["sellToCustomerNumber"] == null ? string.Empty : xmlHeaderNode["sellToCustomerNumber"].InnerText, sTMOReqTxnType);
            bool bPartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
            bool bReopenSalesOrder = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_REOPEN_SALES_ORDER, false);
            bool bIsLotOverride = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_LOTOVERRIDE, false);
            #endregion
            bool bIfPostCreditMemo = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_SALES_RETURN_POST_CREDIT_MEMO, false);

            sOrderNo = GetNodeValue(xmlHeaderNode, "number");
            // The order number is required because every later lookup, update and post is keyed by
            // it.
            if (string.IsNullOrEmpty(sOrderNo)) throw new Exception("Sales Return Order Number was missing.");

            JToken jSalesReturnHeader = CheckSOReturnExisted(sOrderNo);
            sOrderStatus = jSalesReturnHeader[XML_STATUS].ToString();
            // The document type stored on the order replaces the default and is used in the header
            // URL and the post call.
            sDocType = jSalesReturnHeader[XML_DOCUMENT_TYPE].ToString();

            string sUpdateHeaderRequestUri = string.Format(WEBSERVICE_UPDATE_SALES_HEADER_FOR_860, sDocType, sOrderNo.ToURLString());

            if (bReopenSalesOrder && sOrderStatus == XML_STATUS_RELEASED)
            {
                var jParam = new JObject();
                jParam["No"] = sOrderNo;
                CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_SALES, WEBSERVICE_ODATA_PROCEDURE_REOPEN, jParam);
                // Re-read after reopening so the ETag passed to the header update is current.
                jSalesReturnHeader = CheckSOReturnExisted(sOrderNo);
            }
            PrepareHeaderJson(xmlHeaderNode, jResponseHeader, sDocumentType, bPartnerLevel, sDocType);
            if (jResponseHeader["sellToCustomerNumber"] != null)
            {
                // The customer number only selects configuration and is removed so it is not sent
                // in the header patch.
                jResponseHeader.Remove("sellToCustomerNumber");
            }
            jResponseHeader = UpdateOrder(jResponseHeader, sUpdateHeaderRequestUri, jSalesReturnHeader[XML_PO_ODATA_ETAG].ToString());

            try
            {
                #region Order and Item - Update the return order lines with the received items.
                // The snapshot, updated copies and partial flag are passed by ref so the catch
                // block can still use them if a later step throws.
                ProcessSRetOrderLines(lstItemNode, sOrderNo, ref jArrSourceLineCopy, ref jArrUpdatedLineCopy, ref bPartialRecived);
                #endregion

                #region Lot
                if (bIsLotOverride)
                {
                    // dictLotLineCount is passed here and read by the rollback, which uses it to
                    // find line numbers with lot and serial data to undo.
                    ProcessLotSerial(lstLotNode, sOrderNo, lstItemNode, dictLotLineCount, false, sDocType);
                }
                #endregion

                JObject jPostParam = new JObject();
                jPostParam["No"] = sOrderNo;
                jPostParam[XML_DOCUMENT_TYPE_NATIVE] = sDocType;
                if (bIfPostCreditMemo)
                {
                    // Receive And Invoice also creates the posted credit memo that is looked up
                    // below.
                    jPostParam[WEBSERVICE_ODATA_PROCEDURE_OPTION] = "Receive And Invoice";
                }
                else
                {
                    jPostParam[WEBSERVICE_ODATA_PROCEDURE_OPTION] = "Receive";
                }
                CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_SALES, WEBSERVICE_ODATA_PROCEDURE_POST, jPostParam);

                // Takes the highest-numbered posted receipt for this return order; indexing the
                // first row throws if none is found.
                JToken jPostedReturnReceipt = GetReturnJArray("?$filter=Return_Order_No eq '" + sOrderNo + "'&$orderby=No desc&$top=1&$select=No,Return_Order_No", "PostedReturnReceipt")[0]; // Order number is the Return no.
                string sReturnReceiptNo = jPostedReturnReceipt["No"].ToString();
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Posted Return Receipt", sReturnReceiptNo.ToString(), sReturnReceiptNo.ToString()));

                if (bIfPostCreditMemo)
                {
                    //Also create PostedSalesCreditMemo
                    JToken jPostedCreditMemo = GetReturnJArray("?$filter=returnOrderNumber eq '" + sOrderNo + "'&$orderby=number desc&$top=1&$select=number,returnOrderNumber", WEBSERVICE_ODATA_PRIVARA_POSTED_CREDIT_MEMO)[0]; // Order number is the Return no.
                    string sCreditMemoNo = jPostedCreditMemo["number"].ToString();
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Posted Sales Credit Memo", sCreditMemoNo.ToString(), sCreditMemoNo.ToString()));
                }
                string sSalesReturnDocType = XML_SALES_RETURN_DOCUMENT_TYPE;
                if (bPartialRecived)
                {
                    // The partial-receipt warning is added when ProcessSRetOrderLines zeroed any
                    // line that the request did not mention.
                    _WarningMessageList.Add(string.Format(MESSAGE_ERROR_SALES_RETURN_QTY_IS_PARTIALRECEIVED, sOrderNo));
                }
                WriteDocWarningMessage(_WarningMessageList, sSalesReturnDocType, sOrderNo.ToString(), sOrderNo.ToString());
            }
            catch (Exception err)
            {
                LogException(err);

                LogTrace("CreateSalesReturnReceipt(): Rollback");
                // Rollback runs only when some line was updated, since the copies are otherwise
                // empty.
                if (!string.IsNullOrEmpty(sOrderNo) && jArrUpdatedLineCopy.Count() > 0)
                {
                    // Current lines are re-read so the ETag used for each restore matches the
                    // line's latest state.
                    JArray jArrTransferOrderSinkHeader = GetReturnJArray(string.Format("?$filter=documentNumber eq '{0}'", sOrderNo.ToURLString()), WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);

                    foreach (JObject jSourceLineCopy in jArrSourceLineCopy)
                    {
                        #region XML_LINE_LEVEL_INVENTORY_TYPE - To rollback only inventory type item lines
                        // Only item lines whose inventory type is present and is not non-inventory
                        // are restored.
                        if (jSourceLineCopy[XML_LINE_LEVEL_INVENTORY_TYPE] != null && jSourceLineCopy[BSP_FIELD_ITEM_TYPE].ToString() == "Item" && jSourceLineCopy[XML_LINE_LEVEL_INVENTORY_TYPE].ToString() != XML_LINE_INVENTORY_TYPE_NON_INVENTORY)
                        #endregion
                        {
                            #region Look for the Sales order based on unique key
                            foreach (JObject jShippedLine in jArrTransferOrderSinkHeader)
                            {
                                if (jSourceLineCopy["lineNumber"].ToString() == jShippedLine["lineNumber"].ToString())
                                {
                                    // The URL keys the line by document type, order number and
                                    // line number.
                                    string sDeletionUrlSuffix = WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES + string.Format("(documentType='Return Order',documentNumber='{0}',lineNumber={1})", sOrderNo.ToURLString(), jSourceLineCopy["lineNumber"].ToString());
                                    JObject jDeletePayload = new JObject();
                                    // A restore payload is built only for lines that were actually
                                    // updated; other lines get an empty object.
                                    if (jArrUpdatedLineCopy.Where(line => line["lineNumber"].ToString() == jSourceLineCopy["lineNumber"].ToString()).FirstOrDefault() != null)
                                    {
                                        jDeletePayload = PrepareRollBackLineJson(jSourceLineCopy, jArrUpdatedLineCopy);
                                    }
                                    if (jDeletePayload != null || jDeletePayload.ToString() != String.Empty)
                                    {
                                        //Rollback also LotSerial info
                                        if (dictLotLineCount.Keys.Contains(jSourceLineCopy["lineNumber"].ToString()))
                                        {
                                            // Lot and serial data for the line is rolled back
                                            // before the line itself, using the recorded count.
                                            RollBackLotSerialForItem(sOrderNo, jSourceLineCopy["lineNumber"].ToString(), dictLotLineCount[jSourceLineCopy["lineNumber"].ToString()]);
                                        }
                                        UpdateOrder(jDeletePayload, sDeletionUrlSuffix, jShippedLine[XML_PO_ODATA_ETAG].ToString());
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }
                // The original exception is rethrown after the rollback attempt.
                throw;
            }
            finally
            {
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion

        #region Shared Process per Line
        /// <summary>
        /// Updates each return line named in the request and then sets the quantity to receive to 0
        /// on order lines the request did not mention. Lines are sent through the API in batches or
        /// one by one through OData, depending on _bIfUseAPI.
        /// </summary>
        private void ProcessSRetOrderLines(List<XmlNode> lstLineNode, string sOrderNo, ref JArray jArrSourceLineCopy, ref JArray jArrUpdatedLineCopy, ref bool bPartialRecived) 
        {
            string sMethodName = "CreateSalesReturnReceipt()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Reads the order's return lines through the API or through OData, matching the mode
            // used for later writes.
            JArray jArrSourceLine = _bIfUseAPI ? GetReturnJArrayByAPI("salesOrderLines?$filter=documentNumber eq '" + sOrderNo.ToURLString() + "' and documentType eq 'Return Order'") : GetReturnJArray(string.Format("?$filter=documentNumber eq '{0}' and documentType eq 'Return Order'", sOrderNo.ToURLString()), WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);
            // The copy is taken before any change so the caller's rollback can restore original
            // values.
            jArrSourceLineCopy = jArrSourceLine.Copy();
            List<ChildBatchRequest> lstRequestLines = new List<ChildBatchRequest>();
            List<ChildBatchRequest> lstEmptyQtyLineModifiers = new List<ChildBatchRequest>();
            Dictionary<string, string> dictExistedLinesRecord = new Dictionary<string, string>();

            #region Grabb the Lines of the Return order in PRIVARA
            foreach (XmlNode xmlItemNode in lstLineNode)
            {
                #region Validate if itemNode contain Item Number & LineNumber
                // Each item must carry both an item number and a line number, since lines are
                // matched by line number.
                if (xmlItemNode["number"] == null)
                    throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ITEM_NUMBER);
                if (xmlItemNode["lineNumber"] == null)
                    throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_NUMBER, xmlItemNode["number"].InnerText));
                #endregion

                // Updates the matching order line. In API mode the request is added to
                // lstRequestLines; updated lines go into jArrUpdatedLineCopy, and the partial flag
                // may be set.
                UpdateSalesReturnOrderLine(xmlItemNode, sOrderNo, jArrSourceLine, ref lstRequestLines, ref jArrUpdatedLineCopy, ref bPartialRecived);

                #region Record all lines found in TMO
                // Records which line numbers the request covered; a repeated line number keeps the
                // first item number.
                if (!dictExistedLinesRecord.ContainsKey(xmlItemNode["lineNumber"].InnerText))
                {
                    dictExistedLinesRecord.Add(xmlItemNode["lineNumber"].InnerText, xmlItemNode["number"].InnerText);
                }
                #endregion
            }

            if (_bIfUseAPI) 
            {
                // In API mode all line updates are sent together in one batch.
                BatchRequest(lstRequestLines);
            }
            #endregion
            #region Grabb the Lines of the Return order in PRIVARA - And check always if there's something not updated to clear not received.
            foreach (JObject jSalesLine in jArrSourceLine)
            {
                decimal dQtyToReceive = 0;
                // A value that does not parse as a number counts as 0, and the line is left alone.
                decimal.TryParse(jSalesLine[FIELD_RETURN_QTY_TO_RECEIVE].ToString(), out dQtyToReceive);

                if (!dictExistedLinesRecord.ContainsKey(jSalesLine["lineNumber"].ToString()) && dQtyToReceive != 0)
                {
                    bPartialRecived = true;
                    JObject jBoyd = new JObject();
                    // Need to submit empty Qty to QtyToReceive
                    jBoyd[FIELD_RETURN_QTY_TO_RECEIVE] = 0;

                    // The URL keys the line and selects only the fields needed in the response.
                    string sUniqueUrlPart = string.Format("(documentType='Return Order',documentNumber='{0}',lineNumber={1})" + "?$select=documentNumber,lineNumber,number,returnQtyToReceive", sOrderNo.ToURLString(), jSalesLine["lineNumber"].ToString());
                    string sUniqueXlineUrl = (_bIfUseAPI ? WEBSERVICE_API_SALES_ORDER_LINES : WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES) + sUniqueUrlPart;
                    if (_bIfUseAPI)
                    {
                        // In API mode the change is queued with the line's ETag as a PATCH;
                        // otherwise it is sent at once.
                        lstEmptyQtyLineModifiers.Add(new ChildBatchRequest(jBoyd, sUniqueXlineUrl, jSalesLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                    }
                    else
                    {
                        UpdateOrder(jBoyd, sUniqueXlineUrl, jSalesLine[XML_PO_ODATA_ETAG].ToString());
                    }
                }
            }

            // The zeroing batch is sent only when at least one line needs it.
            if (_bIfUseAPI && lstEmptyQtyLineModifiers.Count() > 0) 
            {
                BatchRequest(lstEmptyQtyLineModifiers);
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            #endregion
        }
        #endregion
    }
}
