/*
 * Applies inbound receipt data to the ERP through its web services. For a sales return line, it
 * matches the XML line to the order line already fetched from the server and checks the quantity
 * to receive against what is left. It then keeps a copy of the server's current values and either
 * queues a PATCH or updates the line at once. Last, it stamps location and unit-of-measure values
 * onto the matching Lot nodes. For a warehouse receipt, ProcessWarehouseReceipt confirms the
 * receipt exists, picks purchase or transfer nodes, loads partner settings, updates header, order
 * headers and lines, rebuilds purchase lots, and may post the receipt. Results go to the shared
 * _ResponseStatusList and _WarningMessageList, and the flow relies on the _bIfUseAPI,
 * _oConfigSettings and _bCalculateLotQty fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Linq;

using System.Net.Http;
using System.Net.Http.Formatting;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// The ref parameters collect results across calls. lstLineUpdateBatchRequest gets a PATCH
        /// request in API mode, and jArrUpdatedLineCopy gets the server's prior values for the
        /// fields being sent. bPartialRecived is only ever set to true here, never reset, so the
        /// caller sees whether any line was partly received.
        /// </summary>
        private void UpdateSalesReturnOrderLine(XmlNode xmlSRetLine, string sOrderNo, JArray jArrSourceLine, ref List<ChildBatchRequest> lstLineUpdateBatchRequest, ref JArray jArrUpdatedLineCopy, ref bool bPartialRecived)
        {
            string sMethodName = "UpdateSalesReturnOrderLine()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // The key selects the return order line by document type, URL-escaped order number and
            // line number. The line number is left unquoted because it is numeric, and $select
            // trims the response to the fields this update needs.
            string sFilter = string.Format("(documentType='Return Order',documentNumber='{0}',lineNumber={1})?$select=documentNumber,lineNumber,number,returnQtyToReceive"
                            , Str.ToURLString(sOrderNo), xmlSRetLine["lineNumber"].InnerText);

            // The endpoint depends on _bIfUseAPI: the API sales line endpoint or the OData
            // document line endpoint.
            string sRequestUrl = (_bIfUseAPI ? WEBSERVICE_API_SALES_ORDER_LINES : WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES) + sFilter;

            JObject jObjLineCopy = new JObject();
            // PrepareLineJson fills jObjLineCopy with the fields to send. Its property names later
            // decide which server values are copied into the snapshot.
            PrepareLineJson(xmlSRetLine, jObjLineCopy, DOCUMENTTYPE_SALES_RETURN_RECEIPT);

            // The source line must match the XML line on both lineNumber and item number. A line
            // whose number matches but whose item differs is treated as not found.
            JObject jSourceLine = jArrSourceLine.Select(i => new { i, sretItemNo = i["number"].ToString() })
                                .Select(d => new { d, sItemNo = xmlSRetLine["number"].InnerText })
                                .Where(d => xmlSRetLine["lineNumber"] != null && d.d.i["lineNumber"].ToString().Equals(xmlSRetLine["lineNumber"].InnerText)
                                && d.d.sretItemNo.Equals(d.sItemNo)).Select(d => d.d.i as JObject).FirstOrDefault();
            // No matching server line means the item is not on this return order, so the whole
            // line fails.
            if (jSourceLine == null)
                throw new Exception(string.Format(MESSAGE_INVENTORYID_NOT_EXIST_IN_SALES_RETURN, sOrderNo, xmlSRetLine["number"].InnerText));

            string sItemNumber = jSourceLine["number"].ToString();
            string sLineNumber = jSourceLine["lineNumber"].ToString();
            decimal dReturnQtyToReceive = 0M;
            decimal dOrderedQty = 0M;
            decimal dReturnQtyLeft = 0M;
            decimal dAlreadyReturnReceivedQty = 0M;

            // If a quantity fails to parse, TryParse leaves it at 0.
            decimal.TryParse(jSourceLine["quantity"].ToString(), out dOrderedQty);
            decimal.TryParse(jSourceLine["returnQtyReceived"].ToString(), out dAlreadyReturnReceivedQty);

            decimal.TryParse(xmlSRetLine[FIELD_RETURN_QTY_TO_RECEIVE].InnerText, out dReturnQtyToReceive);

            // Example: ordered 10 and already received 4 leaves 6. Receiving 7 throws, receiving 5
            // marks a partial receipt, and receiving exactly 6 changes neither.
            dReturnQtyLeft = dOrderedQty - dAlreadyReturnReceivedQty;

            if (dReturnQtyToReceive > dReturnQtyLeft)
                throw new Exception(string.Format(MESSAGE_ERROR_SALES_RETURN_QTY_IS_OVERRECEIVED, sLineNumber, sItemNumber));

            if (dReturnQtyToReceive < dReturnQtyLeft)
                bPartialRecived = true;

            // This records the server's current value for each property being sent, so the caller
            // keeps the values that existed before the change. A property the server line lacks is
            // stored as null.
            JObject jObjTempCopy = new JObject();
            foreach (JProperty jProperty in jObjLineCopy.Properties())
            {
                string sName = jProperty.Name;
                jObjTempCopy[sName] = jSourceLine[sName];
            }
            jArrUpdatedLineCopy.Add(jObjTempCopy);

            // Both paths send the line's ETag, so the server rejects the change if the line was
            // modified since it was read. In API mode the request is only queued and the caller
            // must send the batch.
            if (_bIfUseAPI)
                lstLineUpdateBatchRequest.Add(new ChildBatchRequest(jObjLineCopy, sRequestUrl, jSourceLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH, xmlSRetLine));
            else
                UpdateOrder(jObjLineCopy, sRequestUrl, jSourceLine[XML_PO_ODATA_ETAG].ToString());

            // A location code in the XML line takes precedence over the server line's location for
            // the lot updates below.
            string sXmlLocationCode = string.Empty;
            if (xmlSRetLine[XML_PO_LOCATION_CODE] != null)
                sXmlLocationCode = xmlSRetLine[XML_PO_LOCATION_CODE].InnerText;
            string sLocationCode = jSourceLine[XML_PO_LOCATION_CODE].ToString();
            decimal dQtyUOM = 0M;
            decimal.TryParse(jSourceLine[FIELD_QTY_PER_UOM].ToString(), out dQtyUOM);

            // Only an XML-supplied location is pushed onto the line node and onto every Lot node
            // of the item.
            if (!string.IsNullOrEmpty(sXmlLocationCode))
                UpdateLotLocationForSRet(sXmlLocationCode, sItemNumber, xmlSRetLine);

            // The UOM update always runs, using the XML location when present and the server
            // line's location otherwise.
            if (!string.IsNullOrEmpty(sXmlLocationCode))
                UpdateLotUomForSRet(dQtyUOM, sItemNumber, sLineNumber, sXmlLocationCode, xmlSRetLine);
            else
                UpdateLotUomForSRet(dQtyUOM, sItemNumber, sLineNumber, sLocationCode, xmlSRetLine);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Writes the location onto the line and onto every Lot node in the whole document with
        /// this item number, whatever line those lots belong to.
        /// </summary>
        private void UpdateLotLocationForSRet(string sLocationCode, string sItemNumber, XmlNode xmlSRetLine)
        {
            string sMethodName = "UpdateLotLocationForSRet()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            CreateChildNode(xmlSRetLine, XML_PO_LOCATION_CODE, sLocationCode);
            // Str.ToXMLPathString turns the item number into the XPath literal used in the
            // predicate.
            XmlNodeList xmlLotlist = xmlSRetLine.OwnerDocument.SelectNodes("descendant::Lot[itemNo=" + Str.ToXMLPathString(sItemNumber) + "]");
            if (xmlLotlist != null)
            {
                foreach (XmlNode xmlLot in xmlLotlist)
                {
                    CreateChildNode(xmlLot, XML_PO_LOCATION_CODE, sLocationCode);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Narrower than the location update: only lots whose itemNo matches and whose sourceRefNo
        /// equals this line number are touched. A qty per UOM of zero or less leaves the document
        /// unchanged.
        /// </summary>
        private void UpdateLotUomForSRet(decimal dQtyUOM, string sItemNumber, string sLineNumber, string sLocationCode, XmlNode xmlSRetLine)
        {
            string sMethodName = "UpdateLotUomForSRet()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            if (dQtyUOM > 0)
            {
                XmlNodeList xmlLotList = xmlSRetLine.OwnerDocument.SelectNodes("descendant::Lot[itemNo=" + Str.ToXMLPathString(sItemNumber) + " and sourceRefNo='" + sLineNumber + "']");
                if (xmlLotList != null)
                {
                    foreach (XmlNode xmlLot in xmlLotList)
                    {
                        CreateChildNode(xmlLot, XML_PO_LOCATION_CODE, sLocationCode);

                        if (dQtyUOM > 0)
                            CreateChildNode(xmlLot, FIELD_QTY_PER_UOM, dQtyUOM.ToString());
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #region 944, 948, 949(Receipt Related to Warehouse Shipment)
        /// <summary>
        /// Process the Warehouse Receipt
        /// </summary>
        private void ProcessWarehouseReceipt(XmlNode xmlRequest)
        {
            // Handles the whole inbound warehouse receipt. All validation happens before any
            // server update, and any exception is rethrown to the caller.
            string sMethodName = "ProcessWarehouseReceipt()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sWhseReceiptStatus = "Posted Warehouse Receipt";
            // The TransactionType attribute of the transaction node later selects partner-level
            // configuration.
            string sTransactionType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
            string sWarehouseNumber = string.Empty;
            JArray jArrWhseReceiptResult = null;
            try
            {
                XmlNode xmlWhseReceiptHeader = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_FIELD_WAREHOUSE_STOCK_TRANSFER_ADVICE));
                List<XmlNode> lstPOHeader = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_HEADER)).Cast<XmlNode>().ToList();
                List<XmlNode> lstTOHeader = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_TRANSFER_FIELD_TOHEADER)).Cast<XmlNode>().ToList();
                List<XmlNode> lstWhseReceiptLineNode = new List<XmlNode>();
                List<XmlNode> lstWhseReceiptLotNode = new List<XmlNode>();

                // A receipt number is required because every later lookup, update and posting is
                // keyed by it.
                if (!string.IsNullOrEmpty(xmlWhseReceiptHeader.SelectSingleNode(XML_WHSE_RECEIPT_NUMBER)?.InnerText))
                {
                    sWarehouseNumber = xmlWhseReceiptHeader.SelectSingleNode(XML_WHSE_RECEIPT_NUMBER).InnerText;
                }
                else
                {
                    throw new Exception(MESSAGE_ERROR_WAREHOUSE_RECEIPT_WITHOUT_NUMBER);
                }

                // At least one purchase or transfer order header must be present to decide which
                // line and lot nodes to read.
                if (lstPOHeader.Count() == 0 && lstTOHeader.Count() == 0)
                    throw new Exception("Error: Please provide purchase order number or transfer order number.");

                bool bIsPOReceipt = true;
                // This flow forces API mode. If the base API URL is not yet known, the company ID
                // is looked up first so API requests can be built.
                _bIfUseAPI = true;//The 949 Warehouse is not available yet,always use the API

                if ((_bIfUseAPI) && string.IsNullOrEmpty(_sBaseAPIURL))
                {
                    GetCompanyIDForAPI();
                }

                // CheckWarehouseReceiptExisting also fills jArrWhseReceiptResult, whose first
                // entry later supplies the ETag for the header update.
                if (CheckWarehouseReceiptExisting(sWarehouseNumber, ref jArrWhseReceiptResult))
                {
                    //944 based on Purchase Reciept, use node = PO
                    if (lstPOHeader.Count() != 0)
                    {
                        // Purchase headers take precedence: if any PO header exists, transfer line
                        // and lot nodes are ignored.
                        lstWhseReceiptLineNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_944_PO_LINE)).Cast<XmlNode>().ToList();
                        lstWhseReceiptLotNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_944_PO_LOT)).Cast<XmlNode>().ToList();
                    }
                    else//944 based on Transfer Reciept, use node = TO
                    {
                        bIsPOReceipt = false;
                        lstWhseReceiptLineNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_TRANSFER_FIELD_TOLINE)).Cast<XmlNode>().ToList();
                        lstWhseReceiptLotNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_TRANSFER_FIELD_TOLOT)).Cast<XmlNode>().ToList();
                    }

                    // A receipt with no line nodes cannot be applied, so it fails before any
                    // update.
                    if (lstWhseReceiptLineNode == null || lstWhseReceiptLineNode.Count == 0)
                    {
                        throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_CANNOT_SENT_0_ITEM_LINES);
                    }

                    if (bIsPOReceipt)
                    {
                        // The partner settings are keyed by the order's location code, the PO
                        // location or the transfer-to code, plus the transaction type. A missing
                        // location becomes an empty string.
                        string sLocationCode = GetNodeValue(lstPOHeader.FirstOrDefault(), XML_PO_LOCATION_CODE);
                        string sOrderID = GetNodeValue(lstPOHeader.FirstOrDefault(), "number");
                        GetPartnerLevelConfigSettings(sLocationCode == null ? string.Empty : sLocationCode, sTransactionType);

                    }
                    else
                    {
                        string sLocationCode = GetNodeValue(lstTOHeader.FirstOrDefault(), XML_TRANSFER_TO_CODE);
                        string sOrderID = GetNodeValue(lstTOHeader.FirstOrDefault(), "number");
                        GetPartnerLevelConfigSettings(sLocationCode == null ? string.Empty : sLocationCode, sTransactionType);
                    }

                    // The partner-level flag is passed into the next lookups so they read
                    // partner-specific values.
                    bool bPartnerLevelSetting = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                    _bCalculateLotQty = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_CALCULATELOTQTY_FOR_944_WAREHOUSE_RECEIPT, false, bPartnerLevelSetting);
                    var bCreatePostedReceipt = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_CREATE_POSTED_WAREHOUSE_RECEIPT, false, bPartnerLevelSetting);

                    // The header update only runs when the installed extension version passes this
                    // check.
                    if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                    {
                        UpdateWhseReceiptHeader(xmlWhseReceiptHeader, sWarehouseNumber, jArrWhseReceiptResult);
                    }

                    // The order headers are updated before the lines.
                    if (lstPOHeader.Count() != 0)
                        UpdatePOHeaderRelatedToWhseReceipt(lstPOHeader, sTransactionType);
                    else
                        UpdateTransferHeaderRelatedToWhseReceipt(lstTOHeader);

                    // MergeLineNode_WhseRcpt944 replaces both lists through its out parameters, so
                    // all later steps see the merged line and lot nodes.
                    ValidateLineNode_WhseRcpt944(lstWhseReceiptLineNode);
                    MergeLineNode_WhseRcpt944(lstWhseReceiptLineNode, lstWhseReceiptLotNode, bIsPOReceipt
                        , out lstWhseReceiptLineNode, out lstWhseReceiptLotNode);

                    UpdateWarehouseReceiptLine(lstWhseReceiptLineNode, sWarehouseNumber);


                    if (lstWhseReceiptLotNode != null && lstWhseReceiptLotNode.Any())
                    {
                        // This is the distinct set of trimmed document numbers on the lines; lines
                        // with a missing or blank number are skipped.
                        List<string> lstDocumentNumber = lstWhseReceiptLineNode
                            .Select(line => line.SelectSingleNode("documentNumber")?.InnerText.Trim())
                            .Where(number => !string.IsNullOrEmpty(number))
                            .Distinct().ToList();
                        // Lot UOM values are updated once for all lots before the per-document lot
                        // handling below.
                        UpdateWarehouseReceiptLotUOM(lstWhseReceiptLineNode, lstWhseReceiptLotNode);

                        lstDocumentNumber.ForEach(number =>
                        {
                            // A document is processed only if it has at least one lot whose source
                            // id equals its number and at least one line carrying that number.
                            if (lstWhseReceiptLotNode
                                    .Where(node =>
                                        !string.IsNullOrEmpty(node.SelectSingleNode(FIELD_SOURCEID)?.InnerText)
                                        && node.SelectSingleNode(FIELD_SOURCEID)?.InnerText == number
                                    )?.Count() > 0
                                && lstWhseReceiptLineNode
                                    .Where(node => node.SelectSingleNode("documentNumber").InnerText == number)
                                    .Count() > 0
                            )

                            {
                                // Only purchase receipts rebuild lot records. Existing lot and
                                // serial data for the document's lines is cleared first, and then
                                // the document's lots are created again from the XML.
                                if (bIsPOReceipt)
                                {
                                    ClearLotSerialOnTO(number, lstWhseReceiptLineNode
                                                .Where(node => node.SelectSingleNode("documentNumber").InnerText == number)
                                                .ToList());

                                    //Clear the lot quantity and and lot, before creating the new records
                                    ProcessPurchaseLotSerial(
                                            lstWhseReceiptLotNode.Where(node =>
                                                !string.IsNullOrEmpty(node.SelectSingleNode(FIELD_SOURCEID)?.InnerText) && node.SelectSingleNode(FIELD_SOURCEID)?.InnerText == number).ToList()
                                            , number
                                            , lstWhseReceiptLineNode.Where(node => node.SelectSingleNode("documentNumber").InnerText == number).ToList()
                                            , null
                                        );

                                }
                            }
                        });
                    }

                    // When posting is configured, the warehouse receipt is posted. Otherwise it is
                    // only updated and a warning is reported.
                    if (bCreatePostedReceipt)
                    {
                        JObject jObjParameter = new JObject();
                        jObjParameter["No"] = sWarehouseNumber;

                        JObject jObjOutput = CallODataV4UnboundAction(WEBSERVICE_ODATA_PRIVARA_POSTED_WAREHOUSE_RECEIPT, WEBSERVICE_ODATA_PROCEDURE_POST, jObjParameter);

                        // A status field that is present but blank counts as a failed post; if the
                        // field is absent, processing continues.
                        if (jObjOutput[FIELD_DOC_STATUS_NATIVE] != null && string.IsNullOrEmpty(jObjOutput[FIELD_DOC_STATUS_NATIVE].ToString().Trim()))
                        {
                            throw new Exception(string.Format(MSG_ERROR_WAREHOUSE_RECEIPT_FAILED_TO_POST, sWarehouseNumber));
                        }

                        // Sorting by No descending and taking the top 1 picks the newest posted
                        // receipt for this warehouse receipt. Indexing [0] throws if none is
                        // returned.
                        string sPostedWhseReceiptNo = GetReturnJArray("?$filter=Whse_Receipt_No eq '" + Str.ToURLString(sWarehouseNumber) + "'&$orderby=No desc&$top=1&$select=No,Whse_Receipt_No", "PostedWhseReceipt")[0]["No"].ToString();
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK,
                            TransactionMode.Export, sWhseReceiptStatus, sPostedWhseReceiptNo.ToString(), sPostedWhseReceiptNo.ToString()));

                        //Generate the warning message if only partial posted
                        if (CheckIfWhseReceiptPartiallyReceived(sWarehouseNumber))
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format("Warning: A partial Posted Warehouse Receipt was created for Warehouse Receipt {0}.", sWarehouseNumber),
                                TransactionMode.Export, sWhseReceiptStatus, sPostedWhseReceiptNo, sPostedWhseReceiptNo));

                        // Also reports the posted purchase or transfer receipt numbers of the
                        // orders involved.
                        GetPostedPurReceiptNumForWR(lstPOHeader, lstTOHeader, bIsPOReceipt);
                    }
                    else
                    {
                        // Without posting, a warning is written for the document and the status
                        // reports the warehouse receipt number itself.
                        _WarningMessageList.Add(string.Format(MSG_WARNING_WR_UPDATED, sWarehouseNumber));
                        WriteDocWarningMessage(_WarningMessageList, IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT, sWarehouseNumber, sWarehouseNumber);
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK,
                            TransactionMode.Export, IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT, sWarehouseNumber, sWarehouseNumber));

                    }
                }
                else
                {
                    // An unknown warehouse receipt number fails the whole request before any
                    // update.
                    throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_RECEIPT_NOT_EXISTING, sWarehouseNumber));
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }


        /// <summary>
        /// Update the warehouse receipt header field
        /// </summary>
        private void UpdateWhseReceiptHeader(XmlNode xmlReceiptNode, string sWhseReceiptNo, JArray jWhseReceiptResult)
        {
            string sMethodName = "UpdateWhseReceiptHeader()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Only child elements whose names start with "TRC" become header fields, each sent
            // with its text value as a string.
            JObject jObjWhseReceipt = new JObject();
            if (xmlReceiptNode.HasChildNodes)
            {
                jObjWhseReceipt.Add(xmlReceiptNode.ToXElement().Elements().Where(element => element.Name.ToString().StartsWith("TRC")).Select(element =>
                     new JProperty(element.Name.ToString(), element.Value)));
            }

            // If no such fields exist, no request is sent. The update uses the ETag from the first
            // receipt lookup result.
            if (jObjWhseReceipt.Count > 0)
            {
                var jArrHeaderResult = jWhseReceiptResult[0];
                string sRequestUrl = string.Format(WEBSERVICE_UPDATE_WHSE_RECEIPT_HEADER, sWhseReceiptNo);

                UpdateOrder(jObjWhseReceipt, sRequestUrl, jArrHeaderResult[XML_PO_ODATA_ETAG].ToString());
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Reports the latest posted receipt number of each order that took part in the warehouse
        /// receipt. Purchase orders are read through the OData purchase header source, and transfer
        /// orders through the API.
        /// </summary>
        private void GetPostedPurReceiptNumForWR(List<XmlNode> lstPOHeaderNode, List<XmlNode> lstTOHeaderNode, bool bIsPOReceipt)
        {
            string sMethodName = "GetPostedPurReceiptNumForWR()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            if (bIsPOReceipt)
            {
                // The order numbers are de-duplicated and joined with "or". For example, orders A,
                // A and B give "number eq 'A' or number eq 'B'", so the server is queried once.
                string sOrderList = string.Join(" or ", lstPOHeaderNode.Select(order => GetNodeValue(order, "number"))
                             .Distinct().Select(number => "number eq '" + Str.ToURLString(number) + "'"));

                string sRequestURL = "?$filter=(documentType eq 'Order') and (" + sOrderList + ")&$select=number,lastReceivingNo";
                var jArrPurchaseOrderResult = GetReturnJArray(sRequestURL, XML_PO_HEADER_REQUEST_URL);

                // Each returned order adds one OK status carrying its lastReceivingNo; an empty
                // result adds nothing.
                if (jArrPurchaseOrderResult.Count() > 0)
                {
                    foreach (JToken jArrInnerResult in jArrPurchaseOrderResult.ToList())
                    {
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK,
                            TransactionMode.Export, XML_POSTED_PURCHASE_RECEIPT, jArrInnerResult["lastReceivingNo"].ToString(), jArrInnerResult["lastReceivingNo"].ToString()));
                    }
                }
            }

            else
            {
                // Transfer orders are filtered on their number field by FormUpRequestFilter and
                // report lastReceiptNo for each returned order.
                string sRequestUrl = "?" + FormUpRequestFilter(lstTOHeaderNode, "number", "eq");
                var jArrTransferOrderResult = GetReturnJArrayByAPI(WEBSERVICE_API_TRANSFER_ORDER_HEADER + sRequestUrl);

                if (jArrTransferOrderResult.Count() > 0)
                {
                    foreach (JToken jArrInnerResult in jArrTransferOrderResult.ToList())
                    {
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK,
                            TransactionMode.Export, XML_TRANSFER_POSTED_TRANSFER_RECEIPT, jArrInnerResult["lastReceiptNo"].ToString(), jArrInnerResult["lastReceiptNo"].ToString()));
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion 944 (Recceipt Related to Warehouse Shipment)
    }
}
