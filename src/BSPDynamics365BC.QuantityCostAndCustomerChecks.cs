using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.Web;

using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC //Must be similar to BSP configuration name
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {

        #region Check Cost Qty

        //Need customer wise configuration to perform qty validation on Invoice. You should be able to invoice from Open status only.
        private void    CheckItemQtyForPostInv16(JArray jArrSourceLine, string sItemQty, string sItemNo, string sLineNo, 
            bool bCreateReceiptandInvoice, string sTxnType, string sXRefNo = null, string sOrderNo = null) //v8.9.65.1
        {
            // Checks one line of a posting request against its order line, using the status in
            // _sPurchaseOrderStatus to choose the formulas; a status other than open or released
            // runs no check at all. Quantities are parsed from the matched JSON line, so a missing
            // field or non-numeric text raises an exception before any rule is applied.
            JObject obj = GetMatchedLine(jArrSourceLine, sItemNo, sLineNo,false,false);

            // The requested quantity arrives as text, and decimal.Parse reads it with the current
            // culture.
            decimal iQty = decimal.Parse(sItemQty);
            decimal iPOQty = decimal.Parse(obj["quantity"].ToString());
            decimal iPORcvdQty = decimal.Parse(obj[XML_PO_LINE_QTY_RECEIVED].ToString());
            decimal iCostQty = 0;
            decimal iQtyPostedAsInvoiced = 0;
            decimal iQtyPostedAsShipped = 0;
            // The over-receipt code decides further down whether overReceiptQuantity counts toward
            // what may still be received.
            string sOverRcptCode = obj["overReceiptCode"].ToString();
            decimal iOverRcptQty = decimal.Parse(obj["overReceiptQuantity"].ToString());
            string sItemNoLineNo = string.Empty;

            if (_sPurchaseOrderStatus == XML_STATUS_OPEN)
            {
                // For a transfer receipt the limits come from the shipped quantity: with quantity
                // 10, quantityShipped 6 and 2 received, 4 are left to ship and 4 shipped units
                // wait to be received.
                if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT)
                {

                    decimal iQtyShipped = decimal.Parse(obj["quantityShipped"].ToString());
                    iQtyPostedAsShipped = iPOQty - iQtyShipped;
                    iCostQty = iQtyShipped - iPORcvdQty;
                }
                else
                {
                    // Receivable quantity is ordered plus allowed over-receipt minus received, and
                    // the over-receipt quantity counts only when a code is set: quantity 10,
                    // over-receipt 2 with a code and 4 received gives 8; without a code it gives
                    // 6.
                    iCostQty = iPOQty + (string.IsNullOrEmpty(sOverRcptCode) ? 0 : iOverRcptQty) - iPORcvdQty;
                    // On an open order the invoiceable amount is what has been received but not
                    // yet invoiced, for example 4 received and 1 invoiced leaves 3.
                    iQtyPostedAsInvoiced = iPORcvdQty - decimal.Parse(obj[XML_PO_LINE_QTY_INVOICED].ToString());
                }

                // Built once so every error below names the line and item the same way.
                sItemNoLineNo = GetItemFormat(sItemNo, sLineNo);

                if (sTxnType == XML_POSTED_PURCHASE_INVOICE)
                {
                    // When the caller receives and invoices in one step, the receivable quantity
                    // is the limit; the message is filled with the released and open status names
                    // and the order number.
                    if (iCostQty < iQty && bCreateReceiptandInvoice)
                    {
                        throw new Exception(string.Format(MESSAGE_PO_STATUS_VALIDATION_ERROR,
                            XML_STATUS_RELEASED, sOrderNo, XML_STATUS_OPEN));
                    }

                    // When only invoicing, the limit is the received-but-uninvoiced quantity; the
                    // cross-reference text is added to the message only when sXRefNo is given.
                    if (iQtyPostedAsInvoiced < iQty && !bCreateReceiptandInvoice)
                    {
                        throw new Exception(
                            string.Format(
                                XML_PO_CANNOT_INVOICE_MORE_ERROR,
                                iQtyPostedAsInvoiced.ToString(),
                                sItemNoLineNo,
                                string.IsNullOrEmpty(sXRefNo)
                                    ? string.Empty
                                    : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNo)));
                    }
                }
                else if (sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE) //v8.9.65.0
                {
                    // A warehouse receipt on an open order may not exceed the receivable quantity,
                    // whether or not it also invoices.
                    if (iCostQty < iQty)
                        throw new Exception(string.Format(
                            MESSAGE_PO_STATUS_VALIDATION_ERROR,
                            XML_STATUS_RELEASED, sOrderNo, XML_STATUS_OPEN));

                    // A drop-shipment line, flagged by the text true in any letter case, cannot be
                    // received and invoiced together; a missing flag counts as not drop-shipped.
                    if ((obj[XML_PO_LINE_DROP_SHIPMENT] != null
                         && obj[XML_PO_LINE_DROP_SHIPMENT].ToString().ToLower() == "true")
                        && bCreateReceiptandInvoice)
                    {
                        throw new Exception(XML_PO_LINE_INVOICE_DROP_SHIP_ERROR);
                    }
                }
                else if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT)
                {
                    // Combined receipt and invoice of a transfer is limited by what is still left
                    // to ship on the order line.
                    if (iQtyPostedAsShipped < iQty && bCreateReceiptandInvoice)
                    {
                        throw new Exception(string.Format(
                                                XML_TRANFER_SHIP_ERROR,
                                                iQtyPostedAsShipped.ToString(),
                                                sItemNoLineNo
                                            ));
                    }

                    // A receipt alone is limited by units shipped but not yet received; the
                    // cross-reference slot of the message is left empty.
                    if (iCostQty < iQty && !bCreateReceiptandInvoice)
                    {
                        throw new Exception(string.Format(
                               XML_PO_CANNOT_RECEIVE_MORE_ERROR, iCostQty.ToString(), sItemNoLineNo, string.Empty));
                    }
                }
            }
            else if (_sPurchaseOrderStatus == XML_STATUS_RELEASED)
            {
                // Released orders use the same transfer formulas as open orders.
                if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT)
                {
                    decimal iQtyShipped = decimal.Parse(obj["quantityShipped"].ToString());
                    iQtyPostedAsShipped = iPOQty - iQtyShipped;
                    iCostQty = iQtyShipped - iPORcvdQty;
                }
                else if (sTxnType == XML_POSTED_PURCHASE_INVOICE)
                {
                    iCostQty = iPOQty + (string.IsNullOrEmpty(sOverRcptCode) ? 0 : iOverRcptQty) - iPORcvdQty;
                    // For an invoice on a released order the invoiceable amount is ordered minus
                    // invoiced, not received minus invoiced, so units not yet received count:
                    // quantity 10 with 1 invoiced allows 9.
                    iQtyPostedAsInvoiced = iPOQty - decimal.Parse(obj[XML_PO_LINE_QTY_INVOICED].ToString());
                }
                else
                {
                    // Other transaction types on a released order keep the open-order formulas.
                    iCostQty = iPOQty + (string.IsNullOrEmpty(sOverRcptCode) ? 0 : iOverRcptQty) - iPORcvdQty;
                    iQtyPostedAsInvoiced = iPORcvdQty - decimal.Parse(obj[XML_PO_LINE_QTY_INVOICED].ToString());
                }

                sItemNoLineNo = GetItemFormat(sItemNo, sLineNo);

                if (sTxnType == XML_POSTED_PURCHASE_INVOICE)
                {
                    // The line passes at once when the requested quantity fits within the
                    // invoiceable amount and nothing has been received beyond the
                    // ordered-plus-allowed quantity; the over-receipt flag is then left unchanged.
                    if (iQty <= iQtyPostedAsInvoiced && iCostQty >= 0)
                    {
                        return;
                    }

                    else
                    {
                        // Without an over-receipt code, going past the receivable quantity is
                        // reported as a missing code, but only while the received quantity differs
                        // from the ordered quantity and receipt is combined with invoicing.
                        if (string.IsNullOrEmpty(sOverRcptCode))
                        {
                            //V16 Fixes
                            if (iCostQty < iQty && iPOQty!=iPORcvdQty && bCreateReceiptandInvoice)
                            {
                                // The message is built inline and carries the order number and the
                                // caller's line number, not the line's own lineNumber field.
                                throw new Exception("Over-Receipt Code must have a value in Purchase Line: Document Type=Order, Document No." + "=" + sOrderNo + ", Line No." + "=" + sLineNo + ". It cannot be zero or empty.");
                            }
                            if (iQtyPostedAsInvoiced < iQty && !bCreateReceiptandInvoice)
                            {
                                throw new Exception(
                                    string.Format(
                                        XML_PO_CANNOT_INVOICE_MORE_ERROR,
                                        iQtyPostedAsInvoiced.ToString(),
                                        sItemNoLineNo,
                                        string.IsNullOrEmpty(sXRefNo)
                                            ? string.Empty
                                            : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNo)));
                            }                          
                        }
                        else
                        {
                            // With a code set, exceeding the ordered plus over-receipt quantity is
                            // reported against the over-receipt quantity itself.
                            if (iCostQty < iQty && bCreateReceiptandInvoice)
                            {
                                throw new Exception(string.Format("You cannot enter more than {0} in the Over-Receipt Quantity field.", iOverRcptQty));
                            }

                            if (iQtyPostedAsInvoiced < iQty && !bCreateReceiptandInvoice)
                            {
                                throw new Exception(
                                    string.Format(
                                        XML_PO_CANNOT_INVOICE_MORE_ERROR,
                                        iQtyPostedAsInvoiced.ToString(),
                                        sItemNoLineNo,
                                        string.IsNullOrEmpty(sXRefNo)
                                            ? string.Empty
                                            : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNo)));
                            }

                            // Reaching here means no exception was thrown; a request above the
                            // ordered quantity but within the over-receipt allowance sets
                            // _bOverReceiptStatus. Example with receipt and invoice combined:
                            // quantity 10, nothing received or invoiced, over-receipt 2 with a
                            // code, request 11. The request exceeds the invoiceable 10, so the
                            // early return is skipped, 11 fits in 12 so nothing throws, and the
                            // flag is set.
                            if ((iPOQty < iQty && iQty <= iCostQty))
                            {
                                _bOverReceiptStatus = true;
                                return;
                            }                            
                        }
                    }                    
                }
                else if (sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE) //v8.9.65.0
                {
                    // A warehouse receipt on a released order without an over-receipt code may not
                    // exceed ordered minus received, because the over-receipt quantity was left
                    // out of the receivable amount; exceeding it is reported as a missing code.
                    if (string.IsNullOrEmpty(sOverRcptCode))
                    {
                        if (iCostQty < iQty)
                        {
                            throw new Exception("Over-Receipt Code must have a value in Purchase Line: Document Type=Order, Document No." + "=" + sOrderNo + ", Line No." + "=" + sLineNo + ". It cannot be zero or empty.");
                        }
                        if ((obj[XML_PO_LINE_DROP_SHIPMENT] != null
                               && obj[XML_PO_LINE_DROP_SHIPMENT].ToString().ToLower() == "true")
                              && bCreateReceiptandInvoice)
                        {
                            throw new Exception(XML_PO_LINE_INVOICE_DROP_SHIP_ERROR);
                        }
                    }
                    else
                    {
                        // With a code, exceeding the allowance is reported against the
                        // over-receipt quantity; a drop-shipment line whose request uses up
                        // exactly the receivable amount is rejected with the linked sales order
                        // number taken from the line.
                        if (iCostQty < iQty)
                        {
                            throw new Exception(string.Format("You cannot enter more than {0} in the Over-Receipt Quantity field.", iOverRcptQty));
                        }
                        else if ((obj[XML_PO_LINE_DROP_SHIPMENT] != null
                                     && obj[XML_PO_LINE_DROP_SHIPMENT].ToString().ToLower() == "true")
                                    && iCostQty == iQty)
                        {
                            throw new Exception("You cannot change Quantity because the order line is associated with sales order "
                                + obj[XML_PO_LINE_SALES_ORDER_NUMBER].ToString() + ".");
                        }
                        // This drop-shipment check runs after the two above and rejects combined
                        // receipt and invoice whatever the quantity.
                        if ((obj[XML_PO_LINE_DROP_SHIPMENT] != null
                              && obj[XML_PO_LINE_DROP_SHIPMENT].ToString().ToLower() == "true")
                             && bCreateReceiptandInvoice)
                        {
                            throw new Exception(XML_PO_LINE_INVOICE_DROP_SHIP_ERROR);
                        }
                    }
                }
                else if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT)
                {
                    // Transfer receipts on released orders follow the same two limits as on open
                    // orders.
                    if (iQtyPostedAsShipped < iQty && bCreateReceiptandInvoice)
                    {
                        throw new Exception(string.Format(
                                                XML_TRANFER_SHIP_ERROR,
                                                iQtyPostedAsShipped.ToString(),
                                                sItemNoLineNo
                                            ));
                    }
                    if (iCostQty < iQty && !bCreateReceiptandInvoice)
                    {
                        throw new Exception(string.Format(
                               XML_PO_CANNOT_RECEIVE_MORE_ERROR, iCostQty.ToString(), sItemNoLineNo, string.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Status-independent variant: limits come from the ordered, received, invoiced and shipped
        /// quantities only, with no over-receipt allowance, and it sets no shared state.
        /// Transaction types other than the four tested below parse the fields but check nothing.
        /// </summary>
        private void CheckItemQtyForPostInv(JArray jArrSourceLine, string sItemQty, string sItemNo, string sLineNo, bool bCreateReceiptandInvoice, string sTxnType, string sXRefNo = null)
        {
            JObject obj = GetMatchedLine(jArrSourceLine, sItemNo, sLineNo,false,false);

            decimal iQty = decimal.Parse(sItemQty);
            decimal iPORcvdQty = decimal.Parse(obj[XML_PO_LINE_QTY_RECEIVED].ToString());
            decimal iCostQty = 0;
            decimal iQtyPostedAsInvoiced = 0;
            decimal iQtyPostedAsShipped = 0;

            // Both transfer directions share the shipped-based formulas: remaining to ship is
            // quantity minus quantityShipped, and receivable is shipped minus received.
            if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT || sTxnType == TXN_POST_TRANSFER_ORDER_TO_SHIPMENT)
            {

                decimal iQtyShipped = decimal.Parse(obj["quantityShipped"].ToString());
                iQtyPostedAsShipped = decimal.Parse(obj["quantity"].ToString()) - iQtyShipped;
                iCostQty = iQtyShipped - iPORcvdQty;
            }
            else
            {
                // Purchase types use ordered minus received as receivable, for example 10 ordered
                // and 7 received leaves 3, and received minus invoiced as invoiceable.
                iCostQty = decimal.Parse(obj["quantity"].ToString()) - iPORcvdQty;
                iQtyPostedAsInvoiced = iPORcvdQty - decimal.Parse(obj[XML_PO_LINE_QTY_INVOICED].ToString());
            }

            string sItemNoLineNo = GetItemFormat(sItemNo, sLineNo);

            if (sTxnType == XML_POSTED_PURCHASE_INVOICE)
            {
                // Unlike the status-aware variant, a combined receipt and invoice that is too
                // large reports the receivable quantity with a receive-more message and the
                // cross-reference text.
                if (iCostQty < iQty && bCreateReceiptandInvoice)
                {
                    throw new Exception(string.Format(XML_PO_CANNOT_RECEIVE_MORE_ERROR, iCostQty.ToString(),
                                                sItemNoLineNo,
                                                    string.IsNullOrEmpty(sXRefNo)
                                                        ? string.Empty
                                                        : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE,
                                                            sXRefNo)));
                }

                if (iQtyPostedAsInvoiced < iQty && !bCreateReceiptandInvoice)
                {
                    throw new Exception(
                        string.Format(
                            XML_PO_CANNOT_INVOICE_MORE_ERROR,
                            iQtyPostedAsInvoiced.ToString(),
                            sItemNoLineNo,
                            string.IsNullOrEmpty(sXRefNo)
                                ? string.Empty
                                : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNo)));
                }
            }
            else if (sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE) //v8.9.65.0
            {
                // A warehouse receipt is bounded by the receivable quantity in every case; the
                // drop-shipment rule then blocks combined invoicing.
                if (iCostQty < iQty)
                    throw new Exception(string.Format(
                        XML_PO_CANNOT_RECEIVE_MORE_ERROR, iCostQty.ToString(), sItemNoLineNo, string.Empty));

                if ((obj[XML_PO_LINE_DROP_SHIPMENT] != null
                     && obj[XML_PO_LINE_DROP_SHIPMENT].ToString().ToLower() == "true")
                    && bCreateReceiptandInvoice)
                {
                    throw new Exception(XML_PO_LINE_INVOICE_DROP_SHIP_ERROR);
                }
            }
            else if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT)
            {
                // Same two transfer-receipt limits as in the status-aware variant.
                if (iQtyPostedAsShipped < iQty && bCreateReceiptandInvoice)
                {
                    throw new Exception(string.Format(
                                            XML_TRANFER_SHIP_ERROR,
                                            iQtyPostedAsShipped.ToString(),
                                            sItemNoLineNo
                                        ));
                }
                if (iCostQty < iQty && !bCreateReceiptandInvoice)
                {
                    throw new Exception(string.Format(
                           XML_PO_CANNOT_RECEIVE_MORE_ERROR, iCostQty.ToString(), sItemNoLineNo, string.Empty));
                }
            }
            else if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_SHIPMENT)
            {
                // A transfer shipment is checked only when bCreateReceiptandInvoice is set,
                // against the quantity still left to ship.
                if (iQtyPostedAsShipped < iQty && bCreateReceiptandInvoice)
                {
                    throw new Exception(string.Format(
                                            XML_TRANFER_SHIP_ERROR,
                                            iQtyPostedAsShipped.ToString(),
                                            sItemNoLineNo
                                        ));
                }
            }
        }

        #endregion Check Cost Qty

        #region Value mapping

        private string GetItemFormat(string sItemNo, string sLineNo)
        {
            string sItemNoLineNo = string.Empty;
            if (string.IsNullOrEmpty(sLineNo))
            {
                sItemNoLineNo = sItemNo;
            }
            else
            {
                sItemNoLineNo = sLineNo + "|" + sItemNo;
            }

            return sItemNoLineNo;
        }

        #endregion

        #region v8.4.0.41

        /// <summary>
        /// Rejects a shipped quantity that exceeds what the order line can still receive, computed
        /// as ordered minus received with no over-receipt allowance: 10 ordered and 8 received
        /// allow 2, so a quantity of 3 throws. The error names the order line's own lineNumber
        /// field and the item code.
        /// </summary>
        private void CheckASNOverShip(string sItemCode, string sItemNum, string sItemQty, JArray jaItemList,string sItemCrossRef) //v8.5.0.0 added sItemCrossRef
        {
            LogMethodStarted(_sCLASS_NAME, "CheckASNOverShip()");

            string sItemNoLineNo = GetItemFormat(sItemCode, sItemNum);

            decimal iQty = decimal.Parse(sItemQty);
            JObject obj = GetMatchedLine(jaItemList, sItemCode, sItemNum,false,false);

            decimal iPORcvdQty = decimal.Parse(obj[XML_PO_LINE_QTY_RECEIVED].ToString());
            decimal iCanReceive = decimal.Parse(obj["quantity"].ToString()) - iPORcvdQty;

            if (iCanReceive < iQty)
            {
                throw new Exception(string.Format(XML_PO_ERROR_ITEM_OVER_SHIP_MESSAGE,
                        obj["lineNumber"].ToString(), sItemCode,
                        string.IsNullOrEmpty(sItemCrossRef)
                            ? string.Empty
                            : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sItemCrossRef)));
            }

            LogMethodEnded(_sCLASS_NAME, "CheckASNOverShip()");
        }

        #region v8.9.65.1
        /// <summary>
        /// Over-ship check that honours the order line's over-receipt settings unless sOverShipment
        /// equals XML_PO_OVER_SHIP_AGAINST_ERROR. The lineNumber field is parsed as an integer
        /// before either branch, so a non-integer value throws in both modes.
        /// </summary>
        private void CheckASNOverShipV16(string sItemCode, string sItemNum, string sItemQty, JArray jaItemList,
            string sItemCrossRef, string sOrderNumber, string sOverShipment) //v8.5.0.0 added sItemCrossRef
        {
            LogMethodStarted(_sCLASS_NAME, "CheckASNOverShipV16()");

            string sItemNoLineNo = GetItemFormat(sItemCode, sItemNum);

            JObject obj = GetMatchedLine(jaItemList, sItemCode, sItemNum, false, false);


            decimal iQty = decimal.Parse(sItemQty);
            string sOverRcptCode = obj["overReceiptCode"].ToString();
            decimal iOverRcptQty = decimal.Parse(obj["overReceiptQuantity"].ToString());
            int iLineNo = int.Parse(obj["lineNumber"].ToString());
            decimal iPORcvdQty = decimal.Parse(obj[XML_PO_LINE_QTY_RECEIVED].ToString());
            // This mode ignores the over-receipt quantity and uses ordered minus received as the
            // limit.
            if (sOverShipment == XML_PO_OVER_SHIP_AGAINST_ERROR)
            {
                decimal iCostQty = decimal.Parse(obj["quantity"].ToString()) - iPORcvdQty;
                if (iCostQty < iQty)
                {
                    throw new Exception(string.Format(XML_PO_ERROR_ITEM_OVER_SHIP_MESSAGE,
                        obj["lineNumber"].ToString(), sItemCode,
                        string.IsNullOrEmpty(sItemCrossRef)
                            ? string.Empty
                            : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sItemCrossRef)));

                }
            }
            else
            {
                // Otherwise the over-receipt quantity is added whether or not a code is set: 10
                // ordered, 2 over-receipt and 3 received allow 9, so a quantity of 10 fails.
                decimal iCostQty = decimal.Parse(obj["quantity"].ToString()) + iOverRcptQty - iPORcvdQty;
                if (iCostQty < iQty)
                {
                    // The failure is worded by whether a code exists: a missing code is reported
                    // with the order number and parsed line number, a set code as exceeding the
                    // over-receipt quantity.
                    if (string.IsNullOrEmpty(sOverRcptCode))
                    {
                        throw new Exception("Over-Receipt Code must have a value in Purchase Line: Document Type=Order, Document No."
                            + "=" + sOrderNumber + ", Line No." + "=" + iLineNo + ". It cannot be zero or empty.");
                    }
                    else
                    {
                        throw new Exception(
                            string.Format("You cannot enter more than {0} in the Over-Receipt Quantity field."
                            , iOverRcptQty));
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, "CheckASNOverShipV16()");
        }
        #endregion

        #endregion

        #region Cost price and customers

        //Qty Lock change to override itemcost price logic to avoid cost price re-calculation
        //Added logic to capture native BC fiscal to country fields in Xml
        private void CheckItemCostPrice(XmlNode xmlLineNode, JArray jArrLineItem,
           string sDocumentType, bool bUsePartnerSetting, string sItemNo, string sLineNo, string sXRefNo = null, bool bIfNativeBCField=false) //v8.5.0.0 added sXRefNo
        {
            // Requires both the unit cost and the direct unit cost on the request line before
            // cost-price processing; bIfNativeBCField picks the native Business Central field
            // names instead of the extension names. The item label and optional cross-reference go
            // into the error when either value is missing or empty.
            LogMethodStarted(_sCLASS_NAME, "CheckItemCostPrice()");
            string sItemNoLineNo = GetItemFormat(sItemNo, sLineNo);

            string sUnitCost = string.Empty;
            string sDirectUnitCost = string.Empty;
            if (!bIfNativeBCField)
            {
                sUnitCost = GetNodeValue(xmlLineNode, XML_PO_LINE_UNIT_COST);
                sDirectUnitCost = GetNodeValue(xmlLineNode, "directUnitCost");
            }
            else
            {
                sUnitCost = GetNodeValue(xmlLineNode, XML_PO_LINE_UNIT_COST_NATIVE);
                sDirectUnitCost = GetNodeValue(xmlLineNode, "Direct_Unit_Cost");
            }

            if (string.IsNullOrEmpty(sUnitCost) || string.IsNullOrEmpty(sDirectUnitCost))
            {
                throw new Exception(string.Format(XML_PO_UNIT_COST_OR_DIRECT_UNIZT_COST_ERROR_MESSAGE, sItemNoLineNo,
                                    string.IsNullOrEmpty(sXRefNo)
                                        ? string.Empty
                                        : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sXRefNo)));
            }

            // The two cost strings are passed on unparsed, together with the node, order lines,
            // document type, partner flag, cross-reference and native flag.
            ProcessPurchaseCostPrice(xmlLineNode, jArrLineItem, sDocumentType, bUsePartnerSetting, sUnitCost, sDirectUnitCost, sXRefNo, bIfNativeBCField);

            LogMethodEnded(_sCLASS_NAME, "CheckItemCostPrice()");
        }
        //V11 Fixes - Need to enhance BC plugin to support Customer Default Dimensions for both Native and Extension Criteria
        private void CreateCustomer(ref XmlNode xmlRequest)
        {
            #region Read XML

            // Resolves the sell-to customer of a sales order request: if the number in
            // sellToCustomerNumber matches a customer's number field, the request is left as is;
            // otherwise, when configuration allows, a customer is found or created by the
            // configured criterion and its number replaces the one in the request.
            LogMethodStarted(_sCLASS_NAME, "CreateCustomer()");
            // The customer node is taken from a separate copy of the request, so reads in
            // ValidateCustomer run against the copy while its writes go through xmlRequest into
            // the caller's document.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlRequest.OuterXml);

            XmlNode xmlCustomerNode = xmlDoc.SelectSingleNode(string.Format("//{0}","Customer"));
            XmlNode xmlSalesOrderNode = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_SALESORDER));

            // The transaction type attribute must exist; a request without the transaction element
            // or its TransactionType attribute fails here, outside the logging try block.
            string sTxnType= xmlRequest.SelectSingleNode(String.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;


            // Stored in the shared _sOldCustomerID field before any rewrite of the request; a
            // missing element and an empty value both end in the same exception.
            _sOldCustomerID = xmlSalesOrderNode["sellToCustomerNumber"]?.InnerText;
            if (string.IsNullOrEmpty(_sOldCustomerID))
            {
                throw new Exception(MESSAGE_ERROR_SELLTOCUSTOMER_IS_EMPTY);
            }

            #endregion Read XML

            #region Check if SellTo Customer exist for this ExtSysName in PM

            try
            {
                string sSellToCustomerExistInPM = CheckCustomerExist(
                    ODATA_FILTER_1_EQUAL,
                    "number",
                    _sOldCustomerID,
                    null,
                    null,
                    "Customer");
            
            #endregion Check if SellTo Customer exist for this ExtSysName in PM

                // Only a number that matches no customer goes on to configuration and creation; a
                // found customer leaves the request unchanged.
                if (string.IsNullOrEmpty(sSellToCustomerExistInPM))
                {
                    // Partner-level settings are loaded for the incoming number and transaction
                    // type before any flag is read, and the partner-level flag is handed to the
                    // creation and criteria lookups as their third argument.
                    GetPartnerLevelConfigSettings(_sOldCustomerID, sTxnType);
                    var bValue = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);

                    //get the value of parameter with the flag of : EnableCustomerCreation
                    if (_oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ENABLECUSTOMERCREATION, false, bValue))
                    {
                        string sCutomerCritria = _oConfigSettings.GetValue(
                        FRAMEWORK_PARAM_CUSTOMER_CRITRIA, string.Empty, bValue);

                        // Creation needs a criterion; an empty setting stops here instead of
                        // falling back to one.
                        if (string.IsNullOrEmpty(sCutomerCritria))
                        {
                            throw new Exception(MESSAGE_CUSTOMER_CREATION_PLEASE_SELECT_CRITERIA);
                        }

                        ValidateCustomer(sCutomerCritria, xmlCustomerNode, xmlSalesOrderNode, ref xmlRequest);
                    }
                    else
                    {

                        // With creation disabled, an unknown customer number fails the request.
                        throw new Exception(string.Format(
                            MESSAGE_CUSTOMER_CREATION_CUSTOMER_NOT_EXIST_BY_CRITERIA, _sOldCustomerID));
                    }

                    LogMethodEnded(_sCLASS_NAME, "CreateCustomer()");
                }
            }
            catch(Exception e){
                // Errors raised inside the try block are traced and logged, then rethrown with a
                // bare throw so the caller gets the original exception and stack trace.
                LogTrace(String.Format(LOG_METHOD_ERROR_TRACE, e.ToString()));
                LogException(e);
                throw;
            }

        }

        #region v8.9.65.6 Customer Dimension Association

        /// <summary>
        /// Finds the customer by the configured criterion, creates or updates one through
        /// CreateOrUpdateCustomer when the search finds nothing, and writes the resulting number
        /// into the request's sellToCustomerNumber. A criterion matching none of the five branches
        /// searches nothing and leaves the request unchanged. Paths starting with // search the
        /// whole document that holds xmlCustomerNode, not only that node's children.
        /// </summary>
        private void ValidateCustomer(string sCustomerCriteria, XmlNode xmlCustomerNode,
            XmlNode xmlSalesOrderNode, ref XmlNode xmlRequest)
        {
            LogMethodStarted(_sCLASS_NAME, "ValidateCustomer()");
            string sCustomerExistInPM = string.Empty;
            string sFirstLastName = string.Empty;

            if (sCustomerCriteria == FRAMEWORK_PARAM_CUSTOMER_CRITRIA_CUSTOMER_NAME)
            {
                XmlNode xmlCustomerName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}", "Customer", "name"));
                string sCustomerName;

                if (xmlCustomerName != null)
                {
                    sCustomerName = xmlCustomerName.InnerText;
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_CUSTOMERNAME);
                }

                // Matches the search name field against the customer name in upper case, so "North
                // Shop" is searched as "NORTH SHOP".
                sCustomerExistInPM = CheckCustomerExist(ODATA_FILTER_1_EQUAL,
                    BSP_FIELD_SEARCH_NAME, sCustomerName.ToUpper(), null, null, "Customer");

                XmlNode xmlCustomerFirstName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                        XML_FIRST_NAME));

                XmlNode xmlCustomerLastName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_LAST_NAME));

                // A found number replaces sellToCustomerNumber; otherwise the new customer's
                // number takes its place, so both paths end with the same element rewritten.
                if (!string.IsNullOrEmpty(sCustomerExistInPM))
                {
                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
                else
                {
                    sCustomerExistInPM = CreateOrUpdateCustomer(sCustomerCriteria, xmlCustomerNode, sCustomerName);

                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                            sCustomerExistInPM;
                }
            }
            else if (sCustomerCriteria == FRAMEWORK_PARAM_CUSTOMER_CRITRIA_FIRSTNAME_LASTNAME)
            {
                XmlNode xmlCustomerFirstName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                        XML_FIRST_NAME));

                XmlNode xmlCustomerLastName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_LAST_NAME));

                if (xmlCustomerFirstName != null && xmlCustomerLastName != null)
                {
                    string sCustomerName1stname = xmlCustomerFirstName.InnerText;
                    string sCustomerNamelastname = xmlCustomerLastName.InnerText;

                    // First and last name are joined with one space and later upper-cased, so the
                    // search value has the form "FIRSTNAME LASTNAME".
                    sFirstLastName = string.Format("{0} {1}", sCustomerName1stname, sCustomerNamelastname);
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_FIRSTNAME_OR_LASTNAME);
                }
                
                sCustomerExistInPM = CheckCustomerExist(ODATA_FILTER_1_EQUAL, 
                    BSP_FIELD_SEARCH_NAME, sFirstLastName.ToUpper(), null, null, null);

                if (!string.IsNullOrEmpty(sCustomerExistInPM))
                {
                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
                else
                {
                    // The new customer is named after the Customer name element when present,
                    // otherwise after the joined first and last name.
                    XmlNode xmlCustomerName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}", "Customer", "name"));
                    string sCustomerName;

                    if (xmlCustomerName != null)
                    {
                        sCustomerName = xmlCustomerName.InnerText;
                    }
                    else
                    {
                        sCustomerName = sFirstLastName;
                    }

                    sCustomerExistInPM = CreateOrUpdateCustomer(sCustomerCriteria, xmlCustomerNode, sCustomerName);
                        
                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
            }
            else if (sCustomerCriteria == FRAMEWORK_PARAM_CUSTOMER_CRITRIA_FIRSTNAME_LASTNAME_EMAIL)
            {
                XmlNode xmlCustomerFirstName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                        XML_FIRST_NAME));

                XmlNode xmlCustomerLastName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_LAST_NAME));

                XmlNode xmlCustomerEmail =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_EMAIL));

                string sCustomerEmail = string.Empty;

                if (xmlCustomerFirstName != null && xmlCustomerLastName != null)
                {
                    string sCustomerName1stname = xmlCustomerFirstName.InnerText;
                    string sCustomerNamelastname = xmlCustomerLastName.InnerText;
                    sFirstLastName = string.Format("{0} {1}", sCustomerName1stname, sCustomerNamelastname);
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_FIRSTNAME_OR_LASTNAME);
                }

                if (xmlCustomerEmail != null)
                {
                    sCustomerEmail = xmlCustomerEmail.InnerText;
                    // The email field is wrapped in the OData toupper function and the value is
                    // upper-cased, so both sides of the email comparison use the same case,
                    // alongside the upper-cased joined name.
                    sCustomerExistInPM = CheckCustomerExist(ODATA_FILTER_2_EQUAL,
                        BSP_FIELD_SEARCH_NAME, sFirstLastName.ToUpper(), string.Format("toupper({0})", XML_EMAIL), 
                        sCustomerEmail.ToUpper(), null);
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_EMAIL);
                }

                if (!string.IsNullOrEmpty(sCustomerExistInPM))
                {
                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
                else
                {
                    XmlNode xmlCustomerName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}", "Customer", "name"));
                    string sCustomerName;

                    if (xmlCustomerName != null)
                    {
                        sCustomerName = xmlCustomerName.InnerText;
                    }
                    else
                    {
                        // Without a name element the new customer's name is the joined name
                        // followed by a space and the email text.
                        sCustomerName = string.Format("{0} {1}", sFirstLastName, sCustomerEmail);
                    }

                    sCustomerExistInPM = CreateOrUpdateCustomer(sCustomerCriteria, xmlCustomerNode, sCustomerName);

                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
            }
            else if (sCustomerCriteria == FRAMEWORK_PARAM_CUSTOMER_CRITRIA_FIRSTNAME_LASTNAME_PHONE)
            {
                XmlNode xmlCustomerFirstName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                        XML_FIRST_NAME));

                XmlNode xmlCustomerLastName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_LAST_NAME));

                XmlNode xmlCustomerPhone =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_PHONE_NO));

                string sCustomerPhone = string.Empty;

                if (xmlCustomerFirstName != null && xmlCustomerLastName != null)
                {
                    string sCustomerName1stname = xmlCustomerFirstName.InnerText;
                    string sCustomerNamelastname = xmlCustomerLastName.InnerText;
                    sFirstLastName = string.Format("{0} {1}", sCustomerName1stname, sCustomerNamelastname);
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_FIRSTNAME_OR_LASTNAME);
                }

                //Ticket No. 82358 - Added Insert or update criteria as Name and Phone Number
                if (xmlCustomerPhone != null)
                {
                    sCustomerPhone = xmlCustomerPhone.InnerText;
                    // The phone number is passed as given, without upper-casing, together with the
                    // upper-cased joined name.
                    sCustomerExistInPM = CheckCustomerExist(ODATA_FILTER_2_EQUAL,
                        BSP_FIELD_SEARCH_NAME, sFirstLastName.ToUpper(), XML_PHONE_NO, sCustomerPhone, null);
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_PHONE);
                }


                if (!string.IsNullOrEmpty(sCustomerExistInPM))
                {
                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
                else
                {
                    XmlNode xmlCustomerName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}", "Customer", "name"));
                    string sCustomerName;

                    if (xmlCustomerName != null)
                    {
                        sCustomerName = xmlCustomerName.InnerText;
                    }
                    else
                    {
                        // Fallback name is the joined name, a space and the phone text.
                        sCustomerName = string.Format("{0} {1}", sFirstLastName, sCustomerPhone);
                    }
                    sCustomerExistInPM = CreateOrUpdateCustomer(sCustomerCriteria, xmlCustomerNode, sCustomerName);

                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
            }
            else if (sCustomerCriteria == FRAMEWORK_PARAM_CUSTONER_CRITRIA_LASTNAME_EMAIL)
            {
                XmlNode xmlCustomerFirstName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                        XML_FIRST_NAME));

                XmlNode xmlCustomerLastName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_LAST_NAME));

                XmlNode xmlCustomerEmail =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}/{2}", "Customer", XML_CUSTOMER_CONTACT,
                     XML_EMAIL));

                string sCustomerEmail = string.Empty;
                string sCustomerNamelastname = string.Empty;

                // This criterion needs only the last name and email; the first name is not used in
                // the search.
                if (xmlCustomerLastName != null)
                {
                    sCustomerNamelastname = xmlCustomerLastName.InnerText;
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_LASTNAME);
                }

                if (xmlCustomerEmail != null && xmlCustomerLastName != null)
                {
                    sCustomerEmail = xmlCustomerEmail.InnerText;
                    sCustomerNamelastname = xmlCustomerLastName.InnerText;

                    // The email field, wrapped in toupper, and the search name are both compared
                    // against upper-cased values under the ODATA_FILTER_1_EQUAL_AND_1_ENDSWITH
                    // filter.
                    sCustomerExistInPM = CheckCustomerExist(ODATA_FILTER_1_EQUAL_AND_1_ENDSWITH,
                        string.Format("toupper({0})", XML_EMAIL), sCustomerEmail.ToUpper(), BSP_FIELD_SEARCH_NAME, 
                        sCustomerNamelastname.ToUpper(), null);
                }
                else
                {
                    throw new Exception(MESSAGE_MISSING_EMAIL_LASTNAME);
                }

                if (!string.IsNullOrEmpty(sCustomerExistInPM))
                {
                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
                else
                {
                    XmlNode xmlCustomerName =
                    xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}", "Customer", "name"));
                    string sCustomerName;

                    if (xmlCustomerName != null)
                    {
                        sCustomerName = xmlCustomerName.InnerText;
                    }
                    else
                    {
                        // Fallback name is the last name, a space and the email text.
                        sCustomerName = string.Format("{0} {1}", sCustomerNamelastname, sCustomerEmail);
                    }

                    sCustomerExistInPM = CreateOrUpdateCustomer(sCustomerCriteria, xmlCustomerNode, sCustomerName);

                    xmlRequest.SelectSingleNode(string.Format("//{0}/{1}", XML_SALESORDER, "sellToCustomerNumber")).InnerText =
                        sCustomerExistInPM;
                }
            }
            
            #region Code to set customer level dimensions
            //V11 Dimension Association
            //Cannot be set at partner level as number will not be known
            List<XmlNode> dimExtNodes = xmlCustomerNode.SelectNodes(string.Format("//{0}",
                "Dimension")).Cast<XmlNode>().ToList<XmlNode>();
            // Default dimensions are attached to the found or created number only when the
            // extension version check passes and at least one Dimension element exists;
            // //Dimension collects those elements from anywhere in the copied request, not only
            // under Customer.
            if(Extension.Validate(_vPRIVARAExtVersion,">=","8.9.0.66") && dimExtNodes.Any())
            {
                AssignCustomerDefaultDimension(sCustomerExistInPM,dimExtNodes);
            }
            #endregion

            LogMethodEnded(_sCLASS_NAME, "ValidateCustomer()");
        }




        #endregion

        #endregion
    }
}
