/*
 * Reconciles quantities between incoming XML line nodes and existing purchase, transfer or sales
 * lines held as JSON, and builds JSON patch bodies for the quantity-to-receive, quantity-to-ship
 * and quantity-to-invoice fields. GetMatchedLine is the shared lookup that pairs an XML line with
 * a JSON line by item number and, when given, line number. UpdateLineAfterPostReceipt patches
 * every exported line through PrepareLineQtyField. It then passes the source lines that
 * FindItemNotInTxnExport leaves unmatched to UpdateLineNotInExport, which zeroes their pending
 * quantities. When _bIfUseAPI is set, patches are collected and sent in one BatchRequest;
 * otherwise each goes out at once through UpdateOrder. The two duplicate checks query by vendor
 * and document number and throw when any record comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;
using System.Runtime.Remoting.Messaging;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.SqlClient;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Validates one XML detail line against its existing order line and fills oLineDocument
        /// with the quantity fields to patch. It also copies sales order references onto the XML
        /// node, applies the over-shipment policy given in sOverShipment, and sets isPartialShipped
        /// when less than the remaining quantity is shipped. It returns the matched JSON line. ja
        /// must hold a line matching the node's item and line number, because the matched line's
        /// fields are read without a null check.
        /// </summary>
        private JObject GetExistedPoLineAndProcessOverShip(XmlNode DetailsList, JArray ja, JObject oLineDocument, string sOrderNumber, string sDocumentType, string sOverShipment, ref bool isPartialShipped,string sItemCrossRef)
        {
            const string METHOD_NAME = nameof(GetExistedPoLineAndProcessOverShip) + LEFT_PARENTHESES + RIGHT_PARENTHESES;

            #region Checking qty: if over shipped in db then block txn, if qty to ship not met remaining qty, stamp partial shipped flag
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            string sItemNo = GetNodeValue(DetailsList, "number");
            string sLineNo = GetNodeValue(DetailsList, "lineNumber");
            string ItemNoFormat = GetItemFormat(sItemNo, sLineNo);
            // decimal.Parse throws if the node's quantity text is empty or not numeric, which
            // stops the whole transaction before any field is set.
            decimal dQtyToShip = decimal.Parse(GetNodeValue(DetailsList, "quantity"));

            
            
            JObject oMatchedLine = GetMatchedLine(ja, sItemNo, sLineNo);
            decimal dQtyReceived = decimal.Parse(oMatchedLine[XML_PO_LINE_QTY_RECEIVED].ToString());
            // Remaining is ordered minus already received; for example, quantity 10 and received 4
            // give 6, so shipping 8 is an over-shipment of 2.
            decimal dQuantityRemaining = decimal.Parse(oMatchedLine["quantity"].ToString()) - dQtyReceived;

            var overReceiptQuantity = default(decimal);
            string overReceiptCode = string.Empty;

            // Copies the matched line's sales order number and line number into the XML node. A
            // description is added only when the node has none, so an incoming description is
            // kept.
            CreateChildNode(DetailsList, XML_PO_LINE_SALES_ORDER_NUMBER, oMatchedLine[XML_PO_LINE_SALES_ORDER_NUMBER].ToString());
            CreateChildNode(DetailsList, XML_PO_LINE_SALES_ORDER_LINE_NUMBER, oMatchedLine[XML_PO_LINE_SALES_ORDER_LINE_NUMBER].ToString());
            if (DetailsList["description"] == null)
            {
                CreateChildNode(DetailsList, "description", oMatchedLine["description"].ToString());
            }
            // Over-receipt data is read only on version 16 or later; on older versions the
            // quantity stays 0 and the code stays empty, and the released-order branch below is
            // never taken.
            if (Extension.Validate(_vBCVersion, ">=", "16"))
            {
                overReceiptQuantity = decimal.Parse(oMatchedLine["overReceiptQuantity"].ToString());
                overReceiptCode = oMatchedLine["overReceiptCode"].ToString();
            }

            // Open orders, and every order on versions before 16, handle excess by raising the
            // ordered quantity itself rather than by using an over-receipt allowance.
            if (this._sPurchaseOrderStatus == XML_STATUS_OPEN || Extension.Validate(_vBCVersion, "<", "16"))
            {
                if (dQuantityRemaining < dQtyToShip)
                {
                    if (string.IsNullOrEmpty(sOverShipment))
                    {
                        // With no policy, the excess is absorbed by raising the ordered quantity:
                        // received 4 and shipping 8 gives quantity 12 and quantity to receive 8.
                        // If sOverShipment holds a value other than the warning or error
                        // constants, neither field is set here.
                        oLineDocument["quantity"] = dQtyToShip + dQtyReceived;
                        oLineDocument[XML_PO_LINE_QTY_TO_RECEIVE] = dQtyToShip;
                    }
                    //Over shipped and set to Over-shipment Against: Warning
                    else if (sOverShipment.Equals(XML_PO_OVER_SHIP_AGAINST_WARNING))
                    {
                        oLineDocument["quantity"] = dQtyToShip + dQtyReceived;
                        oLineDocument[XML_PO_LINE_QTY_TO_RECEIVE] = dQtyToShip;
                        // Under the warning policy, processing continues and the message is
                        // queued. The cross-reference text is appended only when sItemCrossRef is
                        // non-empty.
                        _WarningMessageList.Add(String.Format(XML_PO_WARNING_ITEM_OVER_SHIP_MESSAGE, oMatchedLine["lineNumber"].ToString(), sItemNo, (String.IsNullOrEmpty(sItemCrossRef) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sItemCrossRef))));
                    }
                    //Over shipped and set to Over-shipment Against: Error
                    else if (sOverShipment.Equals(XML_PO_OVER_SHIP_AGAINST_ERROR))
                    {
                        // Under the error policy, the exception is raised before oLineDocument
                        // gets any quantity, so the line is never patched.
                        throw new Exception(String.Format(XML_PO_ERROR_ITEM_OVER_SHIP_MESSAGE, oMatchedLine["lineNumber"].ToString(), sItemNo, (String.IsNullOrEmpty(sItemCrossRef) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sItemCrossRef))));
                    }
                }
                //Not over shipped
                else
                {
                    // When the shipment fits in the remaining quantity, only the quantity to
                    // receive is set and the ordered quantity is left unchanged.
                    oLineDocument[XML_PO_LINE_QTY_TO_RECEIVE] = dQtyToShip;
                }

                // Partial shipment remains
                if (dQuantityRemaining > dQtyToShip) isPartialShipped = true;



            }
            else if (this._sPurchaseOrderStatus == XML_STATUS_RELEASED && Extension.Validate(_vBCVersion, ">=", "16"))
            {
                // Released orders on version 16 or later never change the ordered quantity; excess
                // must fit within overReceiptQuantity. Example: remaining 6, over-receipt 2 and
                // shipping 9 gives 8 < 9, so it throws. With no policy, a shipment within
                // remaining plus over-receipt passes without a warning.
                if (string.IsNullOrEmpty(sOverShipment))
                {
                    if (dQuantityRemaining + overReceiptQuantity < dQtyToShip)
                    {
                        if(string.IsNullOrEmpty(overReceiptCode))
                        {
                            // The message chosen depends on whether an over-receipt code exists:
                            // no code means no excess is allowed, while a code means the allowance
                            // was exceeded.
                            throw new Exception("Over-Receipt Code must have a value in Purchase Line: Document Type=Order, Document No.=" + sOrderNumber + ", Line No.=" + oMatchedLine["lineNumber"].ToString() + ". It cannot be zero or empty.");
                        }
                        else
                        {
                            throw new Exception(string.Format("You cannot enter more than {0} in the Over-Receipt Quantity field.", overReceiptQuantity));
                        }
                    }
                }
                //Over shipped and set to Over-shipment Against: Warning
                else if (sOverShipment.Equals(XML_PO_OVER_SHIP_AGAINST_WARNING))
                {
                    // The warning policy checks the allowance only when the shipment actually
                    // exceeds the remaining quantity, and warns only after the allowance check
                    // passes.
                    if (dQuantityRemaining < dQtyToShip)
                    {
                        if (dQuantityRemaining + overReceiptQuantity < dQtyToShip)
                        {
                            if (string.IsNullOrEmpty(overReceiptCode))
                            {
                                throw new Exception("Over-Receipt Code must have a value in Purchase Line: Document Type=Order, Document No.=" + sOrderNumber + ", Line No.=" + oMatchedLine["lineNumber"].ToString() + ". It cannot be zero or empty.");
                            }
                            else
                            {
                                throw new Exception(string.Format("You cannot enter more than {0} in the Over-Receipt Quantity field.", overReceiptQuantity));
                            }
                        }
                        _WarningMessageList.Add(String.Format(XML_PO_WARNING_ITEM_OVER_SHIP_MESSAGE, oMatchedLine["lineNumber"].ToString(), sItemNo, (String.IsNullOrEmpty(sItemCrossRef) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sItemCrossRef))));
                    }
                }
                //Over shipped and set to Over-shipment Against: Error
                else if (sOverShipment.Equals(XML_PO_OVER_SHIP_AGAINST_ERROR))
                {
                    // The error policy rejects any excess at all, whatever the over-receipt
                    // allowance.
                    if (dQuantityRemaining < dQtyToShip)
                    {
                        throw new Exception(String.Format(XML_PO_ERROR_ITEM_OVER_SHIP_MESSAGE, oMatchedLine["lineNumber"].ToString(), sItemNo, (String.IsNullOrEmpty(sItemCrossRef) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sItemCrossRef))));
                    }
                }
                // Every non-throwing path in the released branch sets the quantity to receive to
                // the shipped amount. If the status is neither open nor released on version 16 or
                // later, nothing is set and isPartialShipped is left unchanged.
                oLineDocument[XML_PO_LINE_QTY_TO_RECEIVE] = dQtyToShip;

                // Partial shipment remains
                if (dQuantityRemaining > dQtyToShip) isPartialShipped = true;



            }
            #endregion
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return oMatchedLine;
        }
        /// <summary>
        /// The fields used as keys depend on the flags. Line number comes from XML_LINENO when
        /// bIsShipment is set, from "Line_No" when bIfNativeBCField is set, and from "lineNumber"
        /// otherwise; item number comes from "No" or "number". With a non-empty sLineNo, both
        /// values must equal the inputs as strings. With an empty sLineNo, the first line with the
        /// item matches. It returns null when nothing matches.
        /// </summary>
        private JObject GetMatchedLine(JArray jArrExistedLine, string sItemNo, string sLineNo, bool bIsShipment = false, bool bIfNativeBCField = false)
        {
            const string METHOD_NAME = nameof(GetMatchedLine) + LEFT_PARENTHESES + RIGHT_PARENTHESES;

            JObject oExistedLineToReturn = jArrExistedLine
                .Select(line => (line: line, lineNo: bIsShipment ? line[XML_LINENO]?.ToString() : line[bIfNativeBCField ? "Line_No" : "lineNumber"]?.ToString()))
                .Select(d => (d, itemNo: d.line[bIfNativeBCField ? "No" : "number"].ToString()))
                .Where(d => (!String.IsNullOrEmpty(sLineNo) && d.Item1.lineNo != null && d.Item1.lineNo == sLineNo && d.itemNo == sItemNo) || (String.IsNullOrEmpty(sLineNo) && d.itemNo == sItemNo))
                .Select(d => d.Item1.line as JObject)
                .FirstOrDefault();

            // Logs only whether a match was found, not which line.
            LogTrace($"{METHOD_NAME}: {oExistedLineToReturn != null}");
            return oExistedLineToReturn;
        }

        /// <summary>
        /// Patches each exported line after posting and then clears pending quantities on source
        /// lines the export did not mention. PrepareLineQtyField must run for every node before
        /// FindItemNotInTxnExport, because that call removes matched entries from jArrSourceLine.
        /// </summary>
        private void UpdateLineAfterPostReceipt(XmlNode xmlHeaderNode, List<XmlNode> lstLineNode, string sDocumentType, JArray jArrSourceLine, string sOrderNo, bool bUsePartnerSetting, bool bCreateReceiptAndInvoice = false)
        {
            const string METHOD_NAME = nameof(UpdateLineAfterPostReceipt) + LEFT_PARENTHESES + RIGHT_PARENTHESES;
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            List<ChildBatchRequest> lstChildBatchRequest = new List<ChildBatchRequest>();
            foreach (XmlNode xmlLine in lstLineNode)
            {
                var oLineDocument = new JObject();
                // Passing true for bUpdateLineAfterReceipt makes a combined receipt-and-invoice
                // run set quantity to invoice instead of quantity to receive.
                JToken result = PrepareLineQtyField(xmlLine, jArrSourceLine, oLineDocument, sDocumentType, bCreateReceiptAndInvoice, true);

                // The target URL uses the matched line's own lineNumber, parsed as an int, and the
                // order number in URL form; _bIfUseAPI selects the API or OData URL pattern.
                string sDocumentLineRequestUrl = _bIfUseAPI ? String.Format(WEBSERVICE_API_PURCHASE_ORDER_LINE_UPDATE, sOrderNo.ToURLString(), int.Parse(result["lineNumber"].ToString())) : String.Format(XML_PO_UPDATE_PURCHASE_LINE_URL, sOrderNo.ToURLString(), int.Parse(result["lineNumber"].ToString()));

                if (result[BSP_FIELD_ITEM_TYPE] != null && result[BSP_FIELD_ITEM_TYPE].ToString().Trim() != "Item")
                {
                    // Non-Item lines are read again, and the ETag of the fetched line is used
                    // instead of the one held in jArrSourceLine. First throws if the read returns
                    // no rows.
                    string sRequestUrl = _bIfUseAPI ? string.Format(XML_PO_PURCHASE_DOC_LINES_REQUEST_BY_API_URL, sOrderNo.ToURLString(), int.Parse(result["lineNumber"].ToString())) : String.Format(XML_PO_PRIVARA_PURCHASE_DOC_LINES_REQUEST_URL, sOrderNo.ToURLString(), int.Parse(result["lineNumber"].ToString()));
                    var ja = _bIfUseAPI && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.51") ? GetReturnJArrayByAPI(sRequestUrl) : GetReturnJArray(string.Empty, sRequestUrl);
                    result = ja.First();
                    if (_bIfUseAPI)
                    {
                        lstChildBatchRequest.Add(
                            new ChildBatchRequest(oLineDocument, sDocumentLineRequestUrl, result[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                    }
                    else
                    {
                        UpdateOrder(oLineDocument, sDocumentLineRequestUrl, result[XML_PO_ODATA_ETAG].ToString());
                    }
                }
                else
                {
                    // Item lines use the ETag already present on the matched source line, with no
                    // extra read.
                    if (_bIfUseAPI)
                    {
                        lstChildBatchRequest.Add(
                            new ChildBatchRequest(oLineDocument, sDocumentLineRequestUrl, result[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                    }
                    else
                    {
                        UpdateOrder(oLineDocument, sDocumentLineRequestUrl, result[XML_PO_ODATA_ETAG].ToString());
                    }
                }
            }

            if (_bIfUseAPI)
            {
                // In API mode nothing is sent inside the loop; every line patch goes out here in
                // one batch.
                BatchRequest(lstChildBatchRequest, true);
            }
            // FindItemNotInTxnExport is called without sTxnType, so XML lines are matched on their
            // "lineNumber" value.
            JArray jArrLineNotInExport = FindItemNotInTxnExport(jArrSourceLine, lstLineNode);
            if (jArrLineNotInExport.Count != 0)
            {
                UpdateLineNotInExport(jArrLineNotInExport, sOrderNo, sDocumentType);
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);

        }

        /// <summary>
        /// Zeroes pending quantities on lines absent from the export; sTxnType selects the entity
        /// and fields. Outside API mode, several branches send two PATCHes: both fields first, then
        /// only the remaining field. The second PATCH takes a freshly read line's ETag because the
        /// first update changes the stored one.
        /// </summary>
        private void UpdateLineNotInExport(JArray jArrLineNotInExport, string sOrderNo, string sTxnType)
        {
            const string METHOD_NAME = nameof(UpdateLineNotInExport) + LEFT_PARENTHESES + RIGHT_PARENTHESES;
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            List<ChildBatchRequest> lstChildBatchRequest = new List<ChildBatchRequest>();
            foreach (JToken jLineNotInExport in jArrLineNotInExport)
            {
                var qtyObj = new JObject();
                var nLineNoNotInExport = int.Parse(jLineNotInExport["lineNumber"].ToString());
                string sURLPostfix = String.Empty;
                switch (sTxnType)
                {
                    case XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE:
                        sURLPostfix = _bIfUseAPI ? String.Format(WEBSERVICE_API_PURCHASE_ORDER_LINE_UPDATE, sOrderNo.ToURLString(), nLineNoNotInExport) : String.Format(XML_PO_UPDATE_PURCHASE_LINE_URL, sOrderNo.ToURLString(), nLineNoNotInExport);
                        // Only inventory lines whose ordered and received values differ as text
                        // are touched; fully received lines and other inventory types are skipped.
                        if (jLineNotInExport["quantity"].ToString() != jLineNotInExport[XML_PO_LINE_QTY_RECEIVED].ToString() && jLineNotInExport[XML_LINE_LEVEL_INVENTORY_TYPE].ToString().Trim() == "Inventory")
                        {
                            qtyObj[XML_PO_LINE_QTY_TO_RECEIVE] = 0;
                            qtyObj[FIELD_QTY_TO_INVOICE] = 0;
                            if (_bIfUseAPI)
                            {
                                lstChildBatchRequest.Add(
                                    new ChildBatchRequest(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                            }
                            else
                            {
                                UpdateOrder(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString());

                                // The read between the two updates supplies the current ETag;
                                // First throws if the line no longer comes back.
                                string sRequestUrl = string.Format(XML_PO_PRIVARA_PURCHASE_DOC_LINES_REQUEST_URL, sOrderNo.ToURLString(), nLineNoNotInExport);
                                var ja = GetReturnJArray(string.Empty, sRequestUrl);
                                var jPOLine = ja.First();

                                qtyObj.Remove(XML_PO_LINE_QTY_TO_RECEIVE);
                                qtyObj[FIELD_QTY_TO_INVOICE] = 0;
                                UpdateOrder(qtyObj, sURLPostfix, jPOLine[XML_PO_ODATA_ETAG].ToString());
                            }
                        } 
                        break;

                    // Both transfer transactions zero ship and receive together; the second
                    // non-API PATCH re-sends only the receive field.
                    case TXN_POST_TRANSFER_ORDER_TO_RECEIPT:
                    case TXN_POST_TRANSFER_ORDER_TO_SHIPMENT:
                        sURLPostfix = _bIfUseAPI ? String.Format(WEBSERVICE_API_TRANSFER_ORDER_LINE_UPDATE, sOrderNo.ToURLString(), nLineNoNotInExport) : String.Format(WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_LINE_UPDATE, sOrderNo.ToURLString(), nLineNoNotInExport);
                        if (jLineNotInExport["quantity"].ToString() != jLineNotInExport[XML_PO_LINE_QTY_RECEIVED].ToString() && jLineNotInExport[XML_LINE_LEVEL_INVENTORY_TYPE].ToString().Trim() == "Inventory")
                        {
                            qtyObj[XML_TRANSFER_QTY_TO_SHIP] = 0;
                            qtyObj[XML_TRANSFER_QTY_TO_RECEIVE] = 0;
                            if (_bIfUseAPI)
                            {
                                lstChildBatchRequest.Add(
                                    new ChildBatchRequest(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                            }
                            else
                            {
                            UpdateOrder(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString());

                            string sRequestUrl = string.Format(XML_TO_PRIVARA_TRANSFER_DOC_LINES_REQUEST_URL, sOrderNo.ToURLString(), nLineNoNotInExport);
                            var ja = GetReturnJArray(string.Empty, sRequestUrl);
                            var jPOLine = ja.First();

                            qtyObj.Remove(XML_TRANSFER_QTY_TO_SHIP);
                            qtyObj[XML_TRANSFER_QTY_TO_RECEIVE] = 0;
                            UpdateOrder(qtyObj, sURLPostfix, jPOLine[XML_PO_ODATA_ETAG].ToString());
                            }
                        }
                        break;

                    // Sales lines are cleared only when something was shipped and the line is not
                    // fully invoiced, with a single PATCH and no re-read.
                    case "Sales Invoice":
                        sURLPostfix = _bIfUseAPI ? String.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, sOrderNo.ToURLString(), nLineNoNotInExport) : String.Format(XML_PO_UPDATE_SALES_ORDER_LINE_URL, sOrderNo.ToURLString(), nLineNoNotInExport);
                        if (decimal.Parse(jLineNotInExport["quantityShipped"].ToString()) != 0 && jLineNotInExport["quantity"].ToString() != jLineNotInExport[XML_PO_LINE_QTY_INVOICED].ToString())
                        {
                            qtyObj[FIELD_QTY_TO_INVOICE] = 0;
                            if (_bIfUseAPI)
                            {
                                lstChildBatchRequest.Add(
                                    new ChildBatchRequest(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                            }
                            else
                            {
                                UpdateOrder(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString());
                            }
                        }
                        break;
                    // Purchase lines not fully invoiced are handled in three ways: received beyond
                    // invoiced zeroes both fields, for example quantity 10, received 6, invoiced
                    // 4; non-Item types zero only quantity to receive; all others zero quantity to
                    // receive with the source ETag.
                    default:
                        sURLPostfix = _bIfUseAPI ? String.Format(WEBSERVICE_API_PURCHASE_ORDER_LINE_UPDATE, sOrderNo.ToURLString(), nLineNoNotInExport) : String.Format(XML_PO_UPDATE_PURCHASE_LINE_URL, sOrderNo.ToURLString(), nLineNoNotInExport);
                        if (jLineNotInExport[XML_PO_LINE_QTY_INVOICED].ToString() != jLineNotInExport["quantity"].ToString())
                        {
                            if (decimal.Parse(jLineNotInExport[XML_PO_LINE_QTY_RECEIVED].ToString()) > decimal.Parse(jLineNotInExport[XML_PO_LINE_QTY_INVOICED].ToString()))
                            {
                                var dZeroValue = default(decimal);
                                var dValueInvTo = default(decimal);
                                qtyObj[XML_PO_LINE_QTY_TO_RECEIVE] = dZeroValue;
                                qtyObj[FIELD_QTY_TO_INVOICE] = dValueInvTo;
                                if (_bIfUseAPI)
                                {
                                    lstChildBatchRequest.Add(
                                        new ChildBatchRequest(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                                }
                                else
                                {
                                    UpdateOrder(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString());

                                    string sRequestUrl = string.Format(XML_PO_PRIVARA_PURCHASE_DOC_LINES_REQUEST_URL, sOrderNo.ToURLString(), nLineNoNotInExport);
                                    var ja = GetReturnJArray(string.Empty, sRequestUrl);
                                    var jPOLine = ja.First();

                                    qtyObj.Remove(XML_PO_LINE_QTY_TO_RECEIVE);
                                    qtyObj[FIELD_QTY_TO_INVOICE] = dValueInvTo;

                                    UpdateOrder(qtyObj, sURLPostfix, jPOLine[XML_PO_ODATA_ETAG].ToString());
                                }
                            }
                            else if (jLineNotInExport[BSP_FIELD_ITEM_TYPE] != null && jLineNotInExport[BSP_FIELD_ITEM_TYPE].ToString().Trim() != "Item")
                            {
                                if (_bIfUseAPI)
                                {
                                    qtyObj[XML_PO_LINE_QTY_TO_RECEIVE] = 0;
                                    lstChildBatchRequest.Add(
                                        new ChildBatchRequest(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                                }
                                else
                                {
                                    // Outside API mode, non-Item lines are read first so the
                                    // single PATCH carries the current ETag rather than the source
                                    // one.
                                    string sRequestUrl = string.Format(XML_PO_PRIVARA_PURCHASE_DOC_LINES_REQUEST_URL, sOrderNo.ToURLString(), nLineNoNotInExport);
                                    var ja = GetReturnJArray(string.Empty, sRequestUrl);
                                    var jPOLine = ja.First();

                                    qtyObj[XML_PO_LINE_QTY_TO_RECEIVE] = 0;
                                    UpdateOrder(qtyObj, sURLPostfix, jPOLine[XML_PO_ODATA_ETAG].ToString());
                                }
                            }
                            else
                            {
                                qtyObj[XML_PO_LINE_QTY_TO_RECEIVE] = 0;
                                if (_bIfUseAPI)
                                {
                                    lstChildBatchRequest.Add(
                                        new ChildBatchRequest(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                                }
                                else
                                {
                                    UpdateOrder(qtyObj, sURLPostfix, jLineNotInExport[XML_PO_ODATA_ETAG].ToString());
                                }
                            }
                        }
                        break;
                }
            }
            // API-mode patches from all branches are sent once, after every line has been
            // examined.
            if (_bIfUseAPI)
            {
                BatchRequest(lstChildBatchRequest, true);
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Removes from jArrSourceLine, in place, each line matched by an XML node, and returns
        /// that same array, so the caller's array is changed. For "Sales Invoice" the node's sales
        /// order line number is used as the line number. Each node removes at most one line, so
        /// duplicate nodes remove successive matches.
        /// </summary>
        private JArray FindItemNotInTxnExport(JArray jArrSourceLine, List<XmlNode> lstLineNode, string sTxnType = null)
        {
            const string METHOD_NAME = nameof(FindItemNotInTxnExport) + LEFT_PARENTHESES + RIGHT_PARENTHESES;
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            foreach (XmlNode xmlLine in lstLineNode)
            {
                string sItemNo = GetNodeValue(xmlLine, "number");
                string sLineNo = string.Empty;
                if (sTxnType == "Sales Invoice")
                {
                    sLineNo = GetNodeValue(xmlLine, XML_PO_LINE_SALES_ORDER_LINE_NUMBER);
                }
                else
                {
                    sLineNo = GetNodeValue(xmlLine, "lineNumber");
                }
                JObject oMatchedLine = GetMatchedLine(jArrSourceLine, sItemNo, sLineNo);
                if (oMatchedLine != null)
                {
                    // Remove detaches the line from its parent JArray; this is safe here because
                    // the loop walks the XML list, not the array.
                    oMatchedLine.Remove();
                }
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);

            return jArrSourceLine;
        }

        /// <summary>
        /// Sets the quantity fields on jUpdatingLine for one XML line according to sTxnType and the
        /// two flags, and returns the matched line. Comment lines and unlisted transaction types
        /// leave jUpdatingLine empty. The ordered, received and invoiced values are parsed for
        /// every line, so the matched line must carry all three.
        /// </summary>
        private JObject PrepareLineQtyField(XmlNode xmlLineNode, JArray jArrExistedLine, JObject jUpdatingLine, string sTxnType, bool bCreateReceiptAndInvoice = false, bool bUpdateLineAfterReceipt = false)
        {
            const string METHOD_NAME = nameof(PrepareLineQtyField) + LEFT_PARENTHESES + RIGHT_PARENTHESES;
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            JObject jMatchedPurchaseLine;

            string sLineNo = string.Empty;
            string sItemNo = string.Empty;
            string ItemNoFormat = string.Empty;
            sLineNo = GetNodeValue(xmlLineNode, "lineNumber");
            sItemNo = GetNodeValue(xmlLineNode, "number");
            string sLineType = GetNodeValue(xmlLineNode, BSP_FIELD_ITEM_TYPE);
            jMatchedPurchaseLine = GetMatchedLine(jArrExistedLine, sItemNo, sLineNo);

            decimal dQtyOrdered = decimal.Parse(jMatchedPurchaseLine["quantity"].ToString());
            decimal dQtyReceived = decimal.Parse(jMatchedPurchaseLine[XML_PO_LINE_QTY_RECEIVED].ToString());
            decimal dQtyInvoiced = decimal.Parse(jMatchedPurchaseLine[XML_PO_LINE_QTY_INVOICED].ToString());

            if (sLineType != "Comment")
            {
                #region Process for regular lines
                // The quantity is parsed only for non-comment lines, so a comment node without a
                // numeric quantity does not throw here.
                decimal dQtyToShip = decimal.Parse(GetNodeValue(xmlLineNode, "quantity"));
                if (bCreateReceiptAndInvoice && sTxnType == XML_POSTED_PURCHASE_INVOICE)
                {
                    if (bUpdateLineAfterReceipt)
                    {
                        //update qty
                        if (dQtyInvoiced < dQtyOrdered)
                        {
                            // Caps quantity to invoice at what is still uninvoiced; for example,
                            // ordered 10, invoiced 7 and shipping 5 gives 3. A fully invoiced line
                            // gets no field.
                            jUpdatingLine[FIELD_QTY_TO_INVOICE] = dQtyToShip <= dQtyOrdered - dQtyInvoiced ? dQtyToShip : dQtyOrdered - dQtyInvoiced;
                        }

                    }
                    else
                    {
                        //update qty
                        if (dQtyReceived < dQtyOrdered)
                        {
                            // The same cap applies to receiving: ordered 10, received 8 and
                            // shipping 5 gives quantity to receive 2.
                            jUpdatingLine[XML_PO_LINE_QTY_TO_RECEIVE] = dQtyToShip <= dQtyOrdered - dQtyReceived ? dQtyToShip : dQtyOrdered - dQtyReceived;
                        }
                    }
                }
                else if (!bCreateReceiptAndInvoice && sTxnType == XML_POSTED_PURCHASE_INVOICE)
                {
                    //update Qty to Invoice
                    jUpdatingLine[FIELD_QTY_TO_INVOICE] = dQtyToShip;
                }
                else if (!bCreateReceiptAndInvoice && sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE)
                {
                    // For warehouse receipts the shipped quantity is used uncapped, unlike the
                    // purchase invoice branch above.
                    jUpdatingLine[XML_PO_LINE_QTY_TO_RECEIVE] = dQtyToShip;
                }
                else if (bCreateReceiptAndInvoice && sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE)
                {
                    // In a combined run, the receipt pass sets quantity to receive and the later
                    // pass sets quantity to invoice, both uncapped.
                    if (bUpdateLineAfterReceipt)
                    {
                        jUpdatingLine[FIELD_QTY_TO_INVOICE] = dQtyToShip;
                    }
                    else
                    {
                        jUpdatingLine[XML_PO_LINE_QTY_TO_RECEIVE] = dQtyToShip;
                    }
                }
                #endregion
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);

            return jMatchedPurchaseLine;
        }


        /// <summary>
        /// Throws when any purchase document already has this vendor invoice number for the vendor
        /// value passed in sVendorName, which is compared with buyFromVendorNumber. Purchase
        /// invoices also filter on documentType 'Invoice'.
        /// </summary>
        public void CheckDuplicatedInv(string sVendorInvoiceNo, string sHeaderRequestUrl, string sDocumentType, string sVendorName)
        {
            const string METHOD_NAME = nameof(CheckDuplicatedInv) + LEFT_PARENTHESES + RIGHT_PARENTHESES;
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            string sQueryString = string.Empty;
            // Single quotes are doubled for the OData string literal before URL encoding, so AB'12
            // becomes 'AB''12'. A null input leaves an empty literal.
            sQueryString = string.Format("?$filter={0} eq '{1}' and {2} eq '{3}'&$select=vendorInvoiceNo", XML_PO_INVOICE_NUMBER, sVendorInvoiceNo?.Replace("'", "''").ToURLString(), "buyFromVendorNumber", sVendorName?.Replace("'", "''").ToURLString());
            if(sDocumentType.Equals(XML_PURCHASE_INVOICE))
            {
                sQueryString = string.Format("?$filter={0} eq '{1}' and {2} eq '{3}' and documentType eq 'Invoice'&$select=vendorInvoiceNo", XML_PO_INVOICE_NUMBER, sVendorInvoiceNo?.Replace("'", "''").ToURLString(), "buyFromVendorNumber", sVendorName?.Replace("'", "''").ToURLString());
            }
            
            var sRequestUrlQuery = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, sHeaderRequestUrl + sQueryString);

            // Result blocks the calling thread until the GET completes.
            string sPurchaseInvoiceQueryResult = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sRequestUrlQuery, false).Result;

            CheckResponseAnyException(sPurchaseInvoiceQueryResult);

            // Only whether a first element exists matters; an empty result array gives null and
            // passes the check.
            var duplicatedValues = GetResponseJArrayValue(sPurchaseInvoiceQueryResult).FirstOrDefault();

            if (duplicatedValues != null)
            {
                throw new Exception(string.Format(XML_DUPLICATED_INVOICE_ERROR, sVendorInvoiceNo));
            }
        
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);

        }

        /// <summary>
        /// Same duplicate check for purchase credit memos, using the native credit memo number and
        /// vendor fields and selecting No. There is no document-type filter.
        /// </summary>
        public void CheckDuplicatedPurCrMemo(string sVendorCrMemoNo, string sHeaderRequestUrl, string sVendorName)
        {
            const string METHOD_NAME = nameof(CheckDuplicatedPurCrMemo) + LEFT_PARENTHESES + RIGHT_PARENTHESES;
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            string sQueryString = string.Empty;
            sQueryString = string.Format("?$filter={0} eq '{1}' and {2} eq '{3}'&$select=No", XML_PUR_CR_MEMO_NUMBER, sVendorCrMemoNo?.Replace("'", "''").ToURLString(), XML_PO_BUY_FROM_VENDOR_NUMBER_NATIVE, sVendorName?.Replace("'", "''").ToURLString());

            var sRequestUrlQuery = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, sHeaderRequestUrl + sQueryString);

            string sPurCrMemoQueryResult = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sRequestUrlQuery, false).Result;

            CheckResponseAnyException(sPurCrMemoQueryResult);

            var duplicatedValues = GetResponseJArrayValue(sPurCrMemoQueryResult).FirstOrDefault();

            if (duplicatedValues != null)
            {
                throw new Exception(string.Format(XML_DUPLICATED_PUR_CR_MEMO_ERROR, sVendorCrMemoNo));
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }
    }
}
