/*
 * Takes one warehouse receipt ASN request in XML and applies it to Business Central through OData
 * and API calls. ProcessWarehouseReceiptASN reads the transaction type, receipt number and
 * location, loads the partner-level settings and checks that the receipt exists. It then uses
 * GetWhsRcptHeaderLines to split every Order into a stripped header copy, merged item lines and
 * merged lot nodes. Those lists drive the purchase order header UDF updates, the receipt line and
 * lot updates, and an optional post whose result goes into the shared _ResponseStatusList. Any
 * failure is rethrown to the caller, and steps already sent to the service are not undone here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Runs the whole ASN flow in a fixed order: existence check, parsing, PO header UDFs,
        /// receipt lines, lot/serial rework per document, then either posting or a warning-only
        /// status. Each failure throws. Remote updates made before the failing step stay in place,
        /// because nothing in this method reverts them.
        /// </summary>
        private void ProcessWarehouseReceiptASN(XmlNode xmlRequest)
        {
            #region LOCAL VARIABLES

            string methodName = "ProcessWarehouseReceiptASN()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            List<XmlNode> lotList;
            List<XmlNode> lineList;

            #endregion

            try
            {
                #region VARIABLES - DATA INITIALIZATION

                string strObject = "Posted Warehouse Receipt";
                string strPostedReceiptNum = string.Empty;
                // Reads the TransactionType attribute of the first XML_TRANSACTION element
                // anywhere in the request. If the element or the attribute is missing, this line
                // throws a NullReferenceException before any remote call is made.
                string sTMORequestTxnType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
                // Takes the first matching node's InnerText for both the receipt number and its
                // location code. A missing node throws here, the same way as above.
                string sWhseReceiptNo = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_WHSE_RECEIPT_NUMBER)).InnerText;
                string sWhseReceiptLocID = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_WHSE_RECEIPT_LOCATION_CODE)).InnerText;
                // "//Order" matches Order elements at any depth in the request, so nested Order
                // elements are processed as well.
                List<XmlNode> lstOrderNode = xmlRequest.SelectNodes("//Order").Cast<XmlNode>().ToList();
                List<XmlNode> lstOrderHeaderNode = new List<XmlNode>();
                lineList = new List<XmlNode>();
                lotList = new List<XmlNode>();
                JArray jWhseReceiptResult = null;

                // The receipt's location code and the request's transaction type are passed here.
                // The two _oConfigSettings reads below come after this call.
                GetPartnerLevelConfigSettings(sWhseReceiptLocID, sTMORequestTxnType);

                bool blnIsPartnerLevelSetting = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                // Chooses the branch at the end of the flow: true posts the receipt, and false
                // only records a warning and an Info status for the updated receipt.
                bool blnIfCreatePostedWhseRcpt = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_CREATE_POSTED_WAREHOUSE_RECEIPT, false, blnIsPartnerLevelSetting);

                // The flag is set unconditionally, so the check below depends only on whether
                // _sBaseAPIURL is still empty.
                _bIfUseAPI = true;

                //To solve the issue that multiple folders running together cause _sBaseAPIURL to be empty
                if (_bIfUseAPI && string.IsNullOrEmpty(_sBaseAPIURL))
                {
                    GetCompanyIDForAPI();
                }

                #endregion

                #region SEND FILE
                // Continues only when the receipt lookup returns exactly one record. Zero or
                // several matches fall through to the exception in the else branch.
                if (CheckWarehouseReceiptExisting(sWhseReceiptNo, ref jWhseReceiptResult))
                {
                    //Get Warehouse Receipt Headers and Lines from Node Order/Item
                    GetWhsRcptHeaderLines(lstOrderNode, ref lstOrderHeaderNode, ref lineList, ref lotList);

                    //Validate lineList to avoid sending 0 lines 
                    if (lineList == null || lineList.Count() == 0)
                    {
                        throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_CANNOT_SENT_0_ITEM_LINES);
                    }
                    //Update related PO Header for Invoice status
                    UpdatePOHeaderRelatedToWhseReceipt(lstOrderHeaderNode, sTMORequestTxnType);

                    //Update Warehouse Receipt lines
                    UpdateWarehouseReceiptLine(lineList, sWhseReceiptNo);

                    // Lot work is skipped entirely when no lot node was collected. In that case
                    // only the line quantities are sent.
                    if (lotList != null && lotList.Count() > 0)
                    {
                        // Builds the distinct, trimmed, non-empty documentNumber values of the
                        // merged lines. For example, lines with "PO1", "PO1" and "PO2" give
                        // ["PO1", "PO2"]. The filters below compare the raw InnerText with these
                        // trimmed values.
                        List<string> lstDocumentNo = lineList.Select(line => line.SelectSingleNode("documentNumber")?.InnerText.Trim()).Where(number => !string.IsNullOrEmpty(number)).Distinct().ToList();

                        // Runs once over the full line and lot lists, before the per-document loop
                        // begins.
                        UpdateWarehouseReceiptLotUOM(lineList, lotList);

                        lstDocumentNo.ForEach(number =>
                        {
                            // A document is handled only when at least one lot has FIELD_SOURCEID
                            // text equal to the number and at least one line has that
                            // documentNumber. A line without a documentNumber child makes these
                            // filters throw.
                            if ((lotList.Where(node => !string.IsNullOrEmpty(node.SelectSingleNode(FIELD_SOURCEID)?.InnerText) && node.SelectSingleNode(FIELD_SOURCEID)?.InnerText == number)?.Count() > 0) && lineList.Where(node => node.SelectSingleNode("documentNumber").InnerText == number).Count() > 0)
                            {
                                //Need to clear Warehouse Receipt Line Entry - linked Lot/Serial first because inventory posting not working - it posts the Receipt lines first and then the lot/serials 
                                //causing inventory error

                                //1st need to clear the Entry
                                ClearLotSerialOnTO(number, lineList.Where(node => node.SelectSingleNode("documentNumber").InnerText == number).ToList());

                                //Add Lot Serial Numbers related to Warehouse Receipt line for ActQty
                                ProcessPurchaseLotSerial(lotList.Where(node => !string.IsNullOrEmpty(node.SelectSingleNode(FIELD_SOURCEID)?.InnerText) && node.SelectSingleNode(FIELD_SOURCEID)?.InnerText == number).ToList(), number, lineList.Where(node => node.SelectSingleNode("documentNumber").InnerText == number).ToList(), null);
                            }
                        });
                    }
                    // Posting branch. The else branch leaves the receipt updated but not posted.
                    if (blnIfCreatePostedWhseRcpt)
                    {
                        //Post Warehouse Receipt Line
                        JObject jActionPara = new JObject();
                        // The unbound Post action takes the warehouse receipt number as its single
                        // "No" parameter.
                        jActionPara["No"] = sWhseReceiptNo;
                        JObject jResult = CallODataV4UnboundAction(
                            WEBSERVICE_ODATA_PRIVARA_POSTED_WAREHOUSE_RECEIPT,
                            WEBSERVICE_ODATA_PROCEDURE_POST,
                            jActionPara, null
                            );
                        // Treats the post as failed only when the status field is present and
                        // blank. A missing field, or any non-blank value, counts as success.
                        if (jResult[FIELD_DOC_STATUS_NATIVE] != null && String.IsNullOrEmpty(jResult[FIELD_DOC_STATUS_NATIVE].ToString().Trim()))
                        {
                            throw new Exception(string.Format(MSG_ERROR_WAREHOUSE_RECEIPT_FAILED_TO_POST, sWhseReceiptNo));
                        }

                        //ORDER BY and TOP so that it will return the POSTED Receipt No for the current record
                        strPostedReceiptNum = GetReturnJArray("?$filter=Whse_Receipt_No eq '" + Str.ToURLString(sWhseReceiptNo) + "'&$orderby=No desc&$top=1&$select=No,Whse_Receipt_No", "PostedWhseReceipt")[0]["No"].ToString();

                        //Record Status
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, strObject, strPostedReceiptNum, strPostedReceiptNum, ""));

                        // Runs after posting. A receipt that still matches with a partial or blank
                        // status means only part of the quantity was received, so a Warning is
                        // added next to the Info status.
                        if (CheckIfWhseReceiptPartiallyReceived(sWhseReceiptNo))
                        {
                            // Issue a warning message
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format("Warning: A partial Posted Warehouse Receipt was created for Warehouse Receipt {0}.", sWhseReceiptNo), TransactionMode.Export, strObject, strPostedReceiptNum, strPostedReceiptNum, ""));
                        }

                        // update related purchase order line with corresponding posted receipt line number
                        GetPostedPurReceiptNumForWR(lstOrderHeaderNode, null, true);
                    }
                    else
                    {
                        // Without posting, a warning message is written against the warehouse
                        // receipt object and the result is reported under the receipt number
                        // instead of a posted number.
                        _WarningMessageList.Add(string.Format(MSG_WARNING_WR_UPDATED, sWhseReceiptNo));
                        WriteDocWarningMessage(_WarningMessageList, IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT, sWhseReceiptNo, sWhseReceiptNo);

                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT, sWhseReceiptNo, sWhseReceiptNo, ""));
                        
                    }


                    

                }
                else
                {
                    // Raised when the existence check found zero or more than one receipt with
                    // this number.
                    throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_RECEIPT_NOT_EXISTING, sWhseReceiptNo));
                }


                #endregion
            }
            catch (Exception)
            {
                // Rethrows with the original stack, so LogMethodEnded below runs only when no
                // exception occurred.
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, methodName);

        }


        /// <summary>
        /// Turns each Order into one header clone plus item and lot entries. Item lines are merged
        /// by order number and lineNumber, summing their quantities. Non-serial lots are merged by
        /// item number and lot number, and serial lots are always kept separate. The lists passed
        /// by ref are appended to, not replaced, so earlier contents stay and take part in the
        /// duplicate checks.
        /// </summary>
        private void GetWhsRcptHeaderLines(List<XmlNode> orderList, ref List<XmlNode> orderHeaderList, ref List<XmlNode> lineList, ref List<XmlNode> lotList)
        {
            #region LOCAL VARIABLES

            string methodName = "CheckWarehouseReceiptExisting()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            #endregion

            foreach (XmlNode orderNode in orderList)
            {
                #region REMOVE NODES - KEEP HEADERS
                //to get warehouse receipt header information
                var currOrderNo = new
                {
                    orderNo = orderNode.SelectSingleNode("number")?.InnerText
                };

                // XmlNode.Clone is a deep copy. Removing children from the clone leaves the
                // original Order intact for the line pass below, which still reads its Item
                // descendants.
                var newOrder = orderNode.Clone();
                XmlNode xmlAddress = newOrder.SelectSingleNode("ShipToAddress");

                // Only direct children are matched by these relative paths. They are copied into
                // lists first because removing nodes while iterating a live XmlNodeList would skip
                // some of them.
                List<XmlNode> lstOrderQty = newOrder.SelectNodes("Item").Cast<XmlNode>().ToList();
                //Remove package node
                List<XmlNode> lstOrderPack = newOrder.SelectNodes(XML_PO_PACK).Cast<XmlNode>().ToList();

                List<XmlNode> lstTare = newOrder.SelectNodes(XML_FIELD_TARE).Cast<XmlNode>().ToList();


                if (xmlAddress != null)
                {
                    newOrder.RemoveChild(xmlAddress);
                }

                if (lstOrderQty != null)
                {
                    foreach (XmlNode node in lstOrderQty)
                    {
                        newOrder.RemoveChild(node);
                    }
                }
                if (lstOrderPack != null)
                {
                    foreach (XmlNode node in lstOrderPack)
                    {
                        newOrder.RemoveChild(node);
                    }
                }

                if (lstTare != null)
                {
                    foreach (XmlNode node in lstTare)
                    {
                        //Remove tare node
                        newOrder.RemoveChild(node);
                    }
                }

                // The header clone keeps the Order's own fields.
                // UpdatePOHeaderRelatedToWhseReceipt later reads its documentNumber and throws if
                // any header lacks one.
                orderHeaderList.Add(newOrder);

                #endregion

                #region GET LINES
                //to get warehouse receipt line information
                List<XmlNode> lstOrderItemQty = orderNode.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();

                // Every Order must hold at least one Item. One empty Order fails the whole request
                // even if the other Orders have lines.
                if (lstOrderItemQty == null || lstOrderItemQty.Count() == 0)
                {
                    throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_CANNOT_SENT_0_ITEM_LINES);
                }


                foreach (XmlNode orderItemQty in lstOrderItemQty)
                {
                    var currOrderInfo = new
                    {
                        itemNo = orderItemQty.SelectSingleNode("number")?.InnerText,
                        lineNo = orderItemQty.SelectSingleNode("lineNumber")?.InnerText
                    };
                    string sNativeID = orderItemQty.SelectSingleNode(XML_SOURCE_NO)?.InnerText;
                    // Item number and lineNumber are mandatory. A missing value stops the whole
                    // request, not just this Order.
                    if (string.IsNullOrEmpty(currOrderInfo.itemNo))
                    {
                        throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ITEM_NUMBER));
                    }

                    if (string.IsNullOrEmpty(currOrderInfo.lineNo))
                    {
                        throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_NUMBER, currOrderInfo.itemNo));
                    }

                    #region Set Purchase Order For WR

                    // An item without a source number gets the Order's number. This changes the
                    // original request node, and it happens before the clone below so the stored
                    // line carries the value.
                    if (string.IsNullOrEmpty(sNativeID))
                    {
                        XmlNode xmlSourceNode = orderItemQty.SelectSingleNode(XML_SOURCE_NO);
                        if (xmlSourceNode != null)
                        {
                            xmlSourceNode.InnerText = currOrderNo.orderNo;
                        }
                        else
                        {
                            // The new element is created in no namespace and appended as the last
                            // child of the item.
                            xmlSourceNode = orderItemQty.OwnerDocument.CreateNode(XmlNodeType.Element, XML_SOURCE_NO, null);
                            xmlSourceNode.InnerText = currOrderNo.orderNo;

                            orderItemQty.AppendChild(xmlSourceNode);
                        }
                    }

                    #endregion

                    //Check if itemNo has existed in lineList
                    XmlNode existLine = lineList.Where(line => 
                                line.SelectSingleNode("documentNumber").InnerText == currOrderNo.orderNo && 
                                line.SelectSingleNode("lineNumber").InnerText == currOrderInfo.lineNo)
                            .FirstOrDefault();

                    // The duplicate key is the stored line's documentNumber against this Order's
                    // number, plus lineNumber. For example, two Items with lineNumber 10000 in
                    // Order PO1 whose stored line has documentNumber PO1 become one line.
                    if (existLine == null)
                    {
                        // The stored line is a clone with its direct Lot, pack and tare children
                        // removed. Lots are collected separately from the original item further
                        // down.
                        var newLine = orderItemQty.Clone();
                        //Remove lot node tempararily, it will be added back later to another parentnode
                        List<XmlNode> listLot = newLine.SelectNodes(XML_PO_LOT).Cast<XmlNode>().ToList();

                        //Remove package node
                        List<XmlNode> listPack = newLine.SelectNodes(XML_PO_PACK).Cast<XmlNode>().ToList();

                        List<XmlNode> listTare = newLine.SelectNodes(XML_FIELD_TARE).Cast<XmlNode>().ToList();

                        if (listLot != null)
                        {
                            foreach (XmlNode node in listLot)
                            {
                                newLine.RemoveChild(node);
                            }
                        }
                        if (listPack != null)
                        {
                            foreach (XmlNode node in listPack)
                            {
                                newLine.RemoveChild(node);
                            }
                        }
                        if (newLine != null)
                        {
                            foreach (XmlNode node in listTare)
                            {
                                //Remove tare node
                                newLine.RemoveChild(node);
                            }
                        }
                        lineList.Add(newLine);
                    }
                    else
                    {
                        //accumulate quantity with existing line
                        decimal.TryParse(orderItemQty.SelectSingleNode("quantity")?.InnerText, out decimal qty);

                        decimal.TryParse(existLine.SelectSingleNode("quantity")?.InnerText, out decimal existQty);
                        existQty = existQty + qty;
                        //Update new qty to existing line node
                        existLine.SelectSingleNode("quantity").InnerText = existQty.ToString();

                    }

                    //Get Lot/Serial Header 
                    List<XmlNode> listOrderItemLot = orderItemQty.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT)).Cast<XmlNode>().ToList();
                    if (listOrderItemLot != null)
                    {
                        foreach (XmlNode orderItemLot in listOrderItemLot)
                        {
                            XmlNode lot = orderItemLot;
                            // A lot with a serial number is always appended as its own entry and
                            // never merged.
                            if (!string.IsNullOrEmpty(lot.SelectSingleNode(XML_SERIALNO)?.InnerText))
                            {
                                //do not check existing serial
                                lotList.Add(lot);
                            }
                            else
                            {
                                // A non-serial lot merges into an earlier entry whose sourceId
                                // equals this item's number and whose lotSerialNumber equals this
                                // lot's lotNumber. Otherwise it is appended.
                                XmlNode existLot = lotList.Where(node => node.SelectSingleNode("sourceId")?.InnerText == currOrderInfo.itemNo
                                        && node.SelectSingleNode("lotSerialNumber")?.InnerText == lot.SelectSingleNode("lotNumber")?.InnerText)
                                    .FirstOrDefault();

                                if (existLot != null)
                                {
                                    // The sum is written into the earlier lot node, which is a
                                    // node of the request document itself, not a copy. For
                                    // example, quantities 2 and 3 leave "5" there.
                                    decimal.TryParse(lot.SelectSingleNode("quantity")?.InnerText, out decimal qty);

                                    decimal.TryParse(existLot.SelectSingleNode("quantity")?.InnerText, out decimal existQty);
                                    existQty = existQty + qty;


                                    //Update new qty to existing line node
                                    existLot.SelectSingleNode("quantity").InnerText = existQty.ToString();
                                }
                                else
                                {
                                    lotList.Add(lot);
                                }
                            }


                        }
                    }

                    #endregion
                }

            }
            LogMethodEnded(_sCLASS_NAME, methodName);
        }

        /// <summary>
        /// Looks up the receipt by its No and returns true only for exactly one row. The returned
        /// array, which may be null, is handed back through the ref parameter in every case where
        /// no exception occurs.
        /// </summary>
        private bool CheckWarehouseReceiptExisting(string sWhseReceiptNo, ref JArray jWhseReceiptResult)
        {
            #region LOCAL VARIABLES

            string methodName = "CheckWarehouseReceiptExisting()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            bool blnResult = false;
            string jsonQueryPara = "?$select=No";

            #endregion

            try
            {
                #region VALIDATION

                // The number goes through Str.ToURLString before being placed in quotes, so the
                // filter reads like "&$filter=(No eq 'WR1')" for a plain value such as WR1.
                jsonQueryPara += string.Format("&$filter=(No eq '{0}')", Str.ToURLString(sWhseReceiptNo));

                JArray jWhseReceiptArray = GetReturnJArray(jsonQueryPara, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT);

                if (jWhseReceiptArray != null && jWhseReceiptArray.Count() == 1)
                {
                    blnResult = true;
                }

                jWhseReceiptResult = jWhseReceiptArray;

                #endregion
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, methodName);

            return blnResult;
        }

        /// <summary>
        /// Returns true when exactly one receipt with this No has a Document_Status of 'Partially
        /// Received' or a single space. Any other count or status gives false.
        /// </summary>
        private bool CheckIfWhseReceiptPartiallyReceived(string sWhseReceiptNo)
        {
            #region LOCAL VARIABLES

            string methodName = "CheckIfWhseReceiptPartiallyShipped()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            bool blnResult = false;

            #endregion

            try
            {
                #region VALIDATION

                // The second status term compares against a string holding one space, not an empty
                // string.
                string jsonQueryPara = "?$filter=No eq '" + Str.ToURLString(sWhseReceiptNo) + "' and (Document_Status eq 'Partially Received' or Document_Status eq ' ')" +
                    "&$select=No,Document_Status";

                JArray jWhseReceiptArray = GetReturnJArray(jsonQueryPara, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT);

                if (jWhseReceiptArray != null && jWhseReceiptArray.Count() == 1)
                {
                    blnResult = true;
                }

                #endregion
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, methodName);

            return blnResult;
        }



        /// <summary>
        /// Updates UDF fields on the purchase orders named by the header clones' documentNumber
        /// values. All changes are sent as PATCH calls in one batch, and each call carries the
        /// record's etag.
        /// </summary>
        private void UpdatePOHeaderRelatedToWhseReceipt(List<XmlNode> lstOrderNode, string sTMORequestTxnType)
        {
            #region LOCAL VARIABLES

            string methodName = "UpdatePOHeaderRelatedToWhseReceipt()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            string strUDFFieldList = "UDF1,UDF2,UDF3,UDF4,UDF5,TRCStatus";

            #endregion

            try
            {
                // The list holds six names: five UDF fields and TRCStatus.
                List<string> lstUDFFieldName = strUDFFieldList.Split(',').ToList();

                if (lstOrderNode.Count() > 0)
                {
                    // Any header without a documentNumber fails the update before the service is
                    // queried.
                    if (lstOrderNode.Where(xmlLineNode => string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("documentNumber")?.InnerText)).Count() > 0)
                    {
                        throw new Exception(MESSAGE_ERROR_WAREHOUSE_RECEIPT_WITHOUT_ORDER_DOCUMENT_NUMBER);
                    }

                    // Duplicate numbers are removed before building the filter. For example,
                    // headers PO1, PO1 and PO2 give "number eq 'PO1' or number eq 'PO2'".
                    string sODataOrderList = string.Join(" or ", lstOrderNode.Select(xmlLineNode => xmlLineNode.SelectSingleNode("documentNumber")?.InnerText).Distinct().Select(number => "number eq '" + Str.ToURLString(number) + "'"));

                    string strPurchaseOrderQuery = "?$filter=(documentType eq 'Order') and (" + sODataOrderList + ")" +
                        "&$select=number,documentType,id";
                    JArray arrPurchaseOrder = GetReturnJArray(strPurchaseOrderQuery, XML_PO_HEADER_REQUEST_URL);

                    // When no purchase order with documentType Order matches, no batch is sent.
                    if (arrPurchaseOrder.Count() > 0)
                    {
                        List<ChildBatchRequest> lstHeaderUpdateBatchRequest = new List<ChildBatchRequest>();
                        arrPurchaseOrder.ToList().ForEach((JToken jOrderHeader) =>
                        {
                            JObject jOrderNoNode = new JObject();
                            jOrderNoNode[FIELD_NUMBER] = jOrderHeader[FIELD_NUMBER];
                            // Each PATCH carries the etag read here. A record returned without
                            // "@odata.etag" throws at this line.
                            string sEtag = jOrderHeader["@odata.etag"].ToString();

                            JObject jOrderHeaderData = new JObject();
                            // The key segment is the serialized jOrderNoNode passed through
                            // Sanitize, appended to XML_PO_HEADER_REQUEST_URL.
                            string sOrderHeaderUpdatePath = XML_PO_HEADER_REQUEST_URL + "(" + jOrderNoNode.ToString().Sanitize() + ")";

                            // check whether the related UDF exist or not by checking at least on UDF existing in the jOrderHeader.
                            bool blnIfRelatedUDFExists = false;
                            // "return" inside the lambda only moves on to the next name. The flag
                            // becomes true if any of the six names is present on the record.
                            lstUDFFieldName.ForEach(UDFFIeldName => {
                                if(jOrderHeader[UDFFIeldName] == null){
                                    return;
                                } else{
                                    blnIfRelatedUDFExists = true;
                                }
                            });

                            // only when the related UDF exist, the UDF will be updated, if the UDF does not exist the update will not be performed to avoid UDF name error.
                            if(blnIfRelatedUDFExists == true){
                                lstUDFFieldName.ForEach(UDFFIeldName =>
                                {
                                    string sUDFValue = string.Empty; //STMC-42(#43) - added null/empty check
                                    // The target value is Str.WhiteSpace when the field is missing
                                    // or empty. Otherwise it stays an empty string.
                                    if (jOrderHeader[UDFFIeldName] == null || string.IsNullOrEmpty(jOrderHeader[UDFFIeldName].ToString()))
                                    {
                                        sUDFValue = Str.WhiteSpace;
                                    }
                                    // For deletion requests, TRCStatus is the one field whose
                                    // target becomes VALUE_STATUS_VOID.
                                    if (sTMORequestTxnType == TMOREQUEST_TYPE_DELETION && UDFFIeldName == DYNAMICS365BC_FIELD_TRC_STATUS) //STMC-42(#43)
                                    {
                                        sUDFValue = VALUE_STATUS_VOID;
                                    }
                                    // A field is written only when its current text is non-empty
                                    // and differs from the target. Outside deletions, a populated
                                    // UDF1 such as "ABC" is therefore sent as
                                    // Str.ToJsonString(""), and fields that are already empty are
                                    // never sent.
                                    if(!string.IsNullOrEmpty(jOrderHeader[UDFFIeldName].ToString()) && jOrderHeader[UDFFIeldName].ToString() != sUDFValue){
                                        jOrderHeaderData[UDFFIeldName] = Str.ToJsonString(sUDFValue);
                                    }
                                });

                                // An empty JObject serializes to "{}", which is two characters. A
                                // longer text means at least one field changed, so only records
                                // with real changes are added to the batch.
                                if (jOrderHeaderData.ToString().Count() > 2)
                                {
                                    ChildBatchRequest currOrderHeaderUpdateBatchRequest = new ChildBatchRequest(jOrderHeaderData, sOrderHeaderUpdatePath, sEtag, REQUEST_METHOD_PATCH);
                                    lstHeaderUpdateBatchRequest.Add(currOrderHeaderUpdateBatchRequest);
                                }
                            }

                        });
                        BatchRequest(lstHeaderUpdateBatchRequest, false);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, methodName);
        }


        /// <summary>
        /// Works like the purchase order variant for transfer orders, but covers only the five UDF
        /// fields and has no status field. The records are fetched through the API endpoint, the
        /// filter comes from FormUpRequestFilter, and each record is patched by its XML_PO_ORDER_ID
        /// value.
        /// </summary>
        private void UpdateTransferHeaderRelatedToWhseReceipt(List<XmlNode> lstOrderNode)
        {
            #region LOCAL VARIABLES

            string methodName = "UpdateTransferHeaderRelatedToWhseReceipt()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            string strUDFFieldList = "UDF1,UDF2,UDF3,UDF4,UDF5";
            #endregion

            try
            {
                List<string> lstUDFFieldName = strUDFFieldList.Split(',').ToList();

                if(lstOrderNode.Count > 0)
                {
                    if (lstOrderNode.Where(xmlLineNode => string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("documentNumber")?.InnerText)).Count() > 0)
                    {
                        throw new Exception(MESSAGE_ERROR_WAREHOUSE_RECEIPT_WITHOUT_ORDER_DOCUMENT_NUMBER);
                    }
    
                    // The query string is "?" followed by the text that FormUpRequestFilter
                    // returns for these header nodes.
                    string sQuery = "?" + FormUpRequestFilter(lstOrderNode, "number", "eq", "", true); 

                    JArray arrTransOrderHeaderList = GetReturnJArrayByAPI(WEBSERVICE_API_TRANSFER_ORDER_HEADER + sQuery);

                    if(arrTransOrderHeaderList.Count > 0)
                    {
                        List<ChildBatchRequest> lstHeaderUpdateReq = new List<ChildBatchRequest>();
                        arrTransOrderHeaderList.ToList().ForEach((JToken jTranOrderHeader) =>
                        {
                            JObject jOrderNoNode = new JObject();
                            jOrderNoNode[FIELD_NUMBER] = jTranOrderHeader[FIELD_NUMBER];
                            string sEtag = jTranOrderHeader["@odata.etag"].ToString();
    
                            JObject jTranOrderHeaderData = new JObject();
                            string sOrderHeaderUpdatePath = WEBSERVICE_API_TRANSFER_ORDER_HEADER + "(" + jTranOrderHeader[XML_PO_ORDER_ID] + ")";


                            // check whether the related UDF exist or not by checking at least on UDF existing in the jOrderHeader.
                            bool blnIfRelatedUDFExists = false;
                            // As in the purchase order variant, the loop marks the record for
                            // updating when at least one UDF name is present.
                            lstUDFFieldName.ForEach(UDFFIeldName => {
                                if(jTranOrderHeader[UDFFIeldName] == null){
                                    return;
                                } else{
                                    blnIfRelatedUDFExists = true;
                                }
                            });

                            // only when the related UDF exist, the UDF will be updated, if the UDF does not exist the update will not be performed to avoid UDF name error.
                            if(blnIfRelatedUDFExists == true){
                                lstUDFFieldName.ForEach(UDFFIeldName =>
                                {
                                    string sUDFValue = string.Empty;
                                    // Here the target becomes whitespace only for a missing field.
                                    // A populated field such as UDF2 "X" is then sent as
                                    // Str.ToJsonString(""), and missing or empty fields are
                                    // skipped by the next check.
                                    if (jTranOrderHeader[UDFFIeldName] == null)
                                    {
                                        sUDFValue = Str.WhiteSpace;
                                    }
                                    if (jTranOrderHeader[UDFFIeldName] != null && !string.IsNullOrEmpty(jTranOrderHeader[UDFFIeldName].ToString()) && jTranOrderHeader[UDFFIeldName].ToString() != sUDFValue)
                                    {
                                        jTranOrderHeaderData[UDFFIeldName] = Str.ToJsonString(sUDFValue);
                                    }
                                });
    
                                // Uses the same "{}" length test to leave out records with nothing
                                // to change.
                                if(jTranOrderHeaderData.ToString().Length > 2)
                                {
                                    ChildBatchRequest childHeaderUpdateReq = new ChildBatchRequest(jTranOrderHeaderData, sOrderHeaderUpdatePath, sEtag, REQUEST_METHOD_PATCH);
                                    lstHeaderUpdateReq.Add(childHeaderUpdateReq);
                                }
                            }
                        });

                        BatchRequest(lstHeaderUpdateReq, true);

                    }
                }
                
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, methodName);
        }

        /// <summary>
        /// Checks every line and joins all messages into one exception thrown at the end, so one
        /// call reports every bad line. A missing item number or missing quantity ends the checks
        /// for that line only.
        /// </summary>
        private void ValidateLineNode_WhseRcpt944(List<XmlNode> lstLineNode)
        {
            #region LOCAL VARIABLES

            string methodName = "ValidateLineNode_WhseRcpt944()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            #endregion

            string sErrorMsg = string.Empty;
            lstLineNode.ForEach(xmlLineNode =>
            {
                if (string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("number")?.InnerText))
                {
                    sErrorMsg += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE, MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ITEM_NUMBER);
                    return;
                }

                // Read only after the check above, so the node is known to exist and have text
                // here.
                string sCurrItemNumber = xmlLineNode.SelectSingleNode("number").InnerText;

                if (string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("documentNumber")?.InnerText))
                {
                    sErrorMsg += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE, string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_DOCUMENT_NUMBER, sCurrItemNumber));
                }
                if (string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("lineNumber")?.InnerText))
                {
                    sErrorMsg += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE, string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_NUMBER, sCurrItemNumber));
                }
                if (string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("quantity")?.InnerText))
                {
                    sErrorMsg += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE, string.Format(MESSAGE_ERROR_WAREHOUSE_RECEIPT_QTY_TO_RECEIVE_EMPTY, sCurrItemNumber));
                    // Skips the positive-quantity test, since there is no text to parse.
                    return;
                }
                else
                {
                    // Zero and negative values such as "0" or "-2" are reported. Text that is not
                    // a number makes decimal.Parse throw a FormatException right away, outside the
                    // collected messages.
                    if (decimal.Parse(xmlLineNode.SelectSingleNode("quantity").InnerText) <= 0)
                    {
                        sErrorMsg += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE, string.Format(MESSAGE_ERROR_WAREHOUSE_RECEIPT_QTY_TO_RECEIVE_LESS_THAN_0, sCurrItemNumber));
                    }
                }
            });
            if (!string.IsNullOrEmpty(sErrorMsg))
            {
                throw new Exception(sErrorMsg);
            }
            LogMethodEnded(_sCLASS_NAME, methodName);
        }

    }
}
