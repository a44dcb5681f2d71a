/*
 * Posts a warehouse stock transfer receipt advice to Business Central. The request is matched to a
 * purchase order first, and otherwise to a transfer order or transfer shipment. The transfer cases
 * are handed to the transfer receipt routines. The purchase order case validates the order, its
 * vendor and the invoice settings, then loads the order lines with version-dependent fields and
 * aligns the request lines to them. It then updates the header and lines, records lots, and posts
 * a receipt and optionally an invoice, adding one response status per posted document. Shared
 * instance state links the steps: _oConfigSettings must be loaded by GetPartnerLevelConfigSettings
 * before its flags are read, and results accumulate in _ResponseStatusList and
 * _WarningMessageList.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// A request needs a PO number, a transfer number, or both. The PO number is tried first.
        /// The transfer number is used only when no purchase order matched, and that branch returns
        /// before any purchase order step. For example, with an empty PO number and a transfer
        /// number: the PO lookup is skipped, the transfer order lookup runs, and if that finds
        /// nothing the shipment lookup runs.
        /// </summary>
        private void ProcessWarehouseStockTransferReceiptAdvice(XmlNode xmlRequest)
        {
            string sMethodName = @"ProcessWarehouseStockTransferReceiptAdvice()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            JToken jSourceOrder = null;
            JObject jPurchaseHeaderPayload = new JObject();
            JObject jRetVal = new JObject();
            JObject jRetValInv = new JObject();
            string sTxnType = XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE;
            string sOrderODataUrl = "PRIVARAPurchaseOrderDoc";
            string sCheckPostedDuplicateURL = XML_CHECK_POSTED_DUPLICATE_URL;
            string sPORefNo = String.Empty;
            string sTransferRefNo = String.Empty;
            try
            {
                // Both headers are searched for anywhere in the request, and either may be absent,
                // which leaves its reference number empty.
                XmlNode xHead = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_PO_HEADER));
                XmlNode xTOHead = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_TRANSFER_FIELD_TOHEADER));

                if (xHead != null)
                {
                    sPORefNo = GetNodeValue(xHead, "number");
                }

                if (xTOHead != null)
                {
                    sTransferRefNo = GetNodeValue(xTOHead, "number");
                }

                if (string.IsNullOrEmpty(sPORefNo) && string.IsNullOrEmpty(sTransferRefNo))
                {
                    throw new Exception(@"Error: Please provide purchase order number or transfer order number.");
                }

                if (!String.IsNullOrEmpty(sPORefNo))
                {
                    // CheckOrderMatched fills jSourceOrder through ref, and the null checks below
                    // treat a still-null value as no matching order.
                    CheckOrderMatched(sPORefNo, sTxnType, ref jSourceOrder, sOrderODataUrl);
                }

                // Reached with a PO number that matched nothing and no transfer number to fall
                // back on.
                if (jSourceOrder == null && String.IsNullOrEmpty(sTransferRefNo))
                {
                    throw new Exception("Error: Order " + sPORefNo + " does not exist in Dynamics 365 BC.");
                }

                if (jSourceOrder == null && !String.IsNullOrEmpty(sTransferRefNo))
                {
                    // The transfer number is tried as a transfer order first; if none matches, it
                    // is tried as a transfer shipment number, and the shipment record is passed on
                    // so its transfer order can be looked up.
                    CheckOrderMatched(sTransferRefNo, TXN_POST_TRANSFER_ORDER_TO_RECEIPT, ref jSourceOrder, @"PRIVARATransferOrder");

                    if (jSourceOrder == null)
                    {
                        CheckOrderMatched(sTransferRefNo, @"Transfer Shipment", ref jSourceOrder, XML_TRANSFER_SHIPMENT_HEADER_URL);
                        CreatePostedTransferReceiptBasedOnShipment(xmlRequest, jSourceOrder, sTxnType, sTransferRefNo);
                    }
                    else
                    {
                        CreatePostedTransferReceipt(xmlRequest, jSourceOrder, sTxnType, sTransferRefNo, false);
                    }

                    return;
                }

                // These lists come from the original request and are replaced below when the
                // request has to be reformatted against the order lines.
                List<XmlNode> xmllstLineNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_944_PO_LINE)).Cast<XmlNode>().ToList();
                List<XmlNode> xmllstLotNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_944_PO_LOT)).Cast<XmlNode>().ToList();

                //validation
                if (jSourceOrder[XML_STATUS].ToString() != XML_STATUS_RELEASED)
                    throw new Exception(string.Format(XML_WAREHOUSE_ERROR_PO_STATUS, sPORefNo));
                // xHead is non-null here, because getting past the transfer branch requires a
                // purchase order match, and that needs a PO number read from xHead.
                var sVenNo = GetNodeValue(xHead, "buyFromVendorNumber");
                if (string.IsNullOrEmpty(sVenNo))
                    throw new Exception(string.Format(XML_WAREHOUSE_ERROR_FOR_VENDOR_NUMBER, sPORefNo));

                // _sPurchaseOrderStatus is instance state, so it is visible to the later helper
                // calls on this path.
                _sPurchaseOrderStatus = XML_STATUS_RELEASED;

                if (sVenNo != jSourceOrder["buyFromVendorNumber"].ToString())
                {
                    throw new Exception(@"Error: Vendor Number is different between 944 and PO.");
                }

                // Must run before the _oConfigSettings reads below; the partner-level flag then
                // decides whether the create-invoice setting is read at partner level.
                GetPartnerLevelConfigSettings(sVenNo, sTxnType);
                bool bPartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                bool bCreateInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_RECEIPT_AND_INVOICE, false, bPartnerLevel);
                string sInvoiceNo = GetNodeValue(xHead, XML_PO_INVOICE_NUMBER);
                // The purchase setup is read only to get the first record's
                // XML_FIELD_EXTEND_DOCUMENT_MANDATORY value; First() throws if the service returns
                // no setup record.
                string sURL = _sBaseUrl + @"/PRIVARAPurPaySetUp";
                string sResult = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sURL).Result;
                CheckResponseAnyException(sResult);
                string sOption = JObject.Parse(sResult)["value"].Cast<JToken>().First()[XML_FIELD_EXTEND_DOCUMENT_MANDATORY].ToString();
                // Invoice checks apply only when invoicing. A missing invoice number is rejected
                // only when the trimmed, upper-cased option equals XML_FIELD_VALUE. A supplied
                // number is checked against posted documents for this vendor.
                if (bCreateInvoice)
                {
                    if (string.IsNullOrEmpty(sInvoiceNo) && sOption.Trim().ToUpper().Equals(XML_FIELD_VALUE))
                        throw new Exception(string.Format(XML_WAREHOUSE_ERROR_VENDOR_INVOICE_NUMBER, sPORefNo));
                    if (!string.IsNullOrEmpty(sInvoiceNo))
                    {
                        CheckDuplicatedInv(sInvoiceNo, sCheckPostedDuplicateURL, sTxnType, sVenNo);
                    }
                }

                var sLineFilter = string.Format(_bIfUseAPI ? WEBSERVICE_API_PURCHASE_LINES_FILTER_WITH_BASE_SELECT : WEBSERVICE_ODATA_PURCHASE_ORDER_LINE_FILTER_AND_SELECT_BASE_FIELD,
                                                                     Str.ToURLString(sPORefNo));
                sLineFilter += Extension.Validate(_vBCVersion, ">=", "16") ? 
                    (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.51") ? WEBSERVICE_PURCHASE_ORDER_LINE_NEW_OVER_RECEIPT_FIELD : WEBSERVICE_PURCHASE_ORDER_LINE_PREVIOUS_OVER_RECEIPT_FIELD)
                            : string.Empty;
				if (Extension.Validate(_vPRIVARAExtVersion, "<", "8.8.0.52"))
                {
                    sLineFilter += ",crossReferenceNumber";
                }
                var jNewLinesPayload = _bIfUseAPI ? GetReturnJArrayByAPI(sLineFilter) : GetReturnJArray(String.Empty, sLineFilter);
                // Uses the same condition that selected the new over-receipt fields, so
                // ProcessOverReceiptFields runs only when those fields were requested.
                if (Extension.Validate(_vBCVersion, ">=", "16") && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.51"))
                    { ProcessOverReceiptFields(ref jNewLinesPayload); }

                // When no request line carries a lineNumber, the request is reformatted against
                // the order lines, and both node lists are re-read from the formatted result.
                if (xmllstLineNode.Where(xmlLineNode => !string.IsNullOrEmpty(GetNodeValue(xmlLineNode, "lineNumber"))).Count() == 0)
                {
                    XmlNode xFormated = FormatXmlRequest(xmlRequest, jNewLinesPayload, sPORefNo, bCreateInvoice, XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE);
                    xmllstLineNode = xFormated.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_944_PO_LINE)).Cast<XmlNode>().ToList();
                    xmllstLotNode = xFormated.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_944_PO_LOT)).Cast<XmlNode>().ToList();
                }

                if (xmllstLineNode.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }

                // Validation runs before any write to the order, so a failure here leaves the
                // order unchanged.
                ValidateLine_810P_856_944_945TO(xmllstLineNode, jNewLinesPayload, sTxnType, bPartnerLevel, sPORefNo);

                // Lot quantities need the quantity per unit of measure, so it is attached to lines
                // and lots only when lots exist.
                if (xmllstLotNode.Count != 0)
                {
                    UpdateQtyPerUOMNode(xmllstLineNode, jNewLinesPayload, sTxnType);
                }
                // The header update sends the ETag read with the source order at the start.
                PreparePurchaseHeaderJson(xHead, jPurchaseHeaderPayload, sTxnType);
                string sUpdateUrl = string.Format(XML_PO_UPDATE_PURCHASE_HEADER_URL, Str.ToURLString(sPORefNo));
                UpdateOrder(jPurchaseHeaderPayload, sUpdateUrl, jSourceOrder[XML_PO_ODATA_ETAG].ToString());

                // Lines are re-read after the header update. A second array is filled from them
                // before UpdateLineForPO runs, and that second array is what the drop shipment
                // step receives.
                JArray jLinePayloadAfterUpdate = _bIfUseAPI ? GetReturnJArrayByAPI(sLineFilter) : GetReturnJArray(string.Empty, sLineFilter);
                JArray jLinePayloadBeforeUpdate = new JArray();
                jLinePayloadBeforeUpdate.Merge(jLinePayloadAfterUpdate);
                UpdateLineForPO(xmllstLineNode, sTxnType, jLinePayloadAfterUpdate, sPORefNo, bPartnerLevel, bCreateInvoice);

                if (xmllstLotNode.Count != 0)
                {
                    ProcessOrderDropShipment(jLinePayloadBeforeUpdate, xmllstLotNode, sPORefNo, xmllstLineNode);
                    ProcessPurchaseLotSerial(xmllstLotNode, sPORefNo, xmllstLineNode, sTxnType);
                }

                // The posting request carries only the purchase document number.
                JObject jPostRes = new JObject();
                jPostRes[XML_PO_PURCHASE_DOC_NO] = sPORefNo;
                string sURLtmp = XML_CREATE_RECEIPT_URL;
                string sURLtmp2 = XML_CREATE_INVOICE_URL;
                // With invoicing, the receipt is posted first. The lines are then re-read and
                // updated against their post-receipt state, and only then is the invoice posted.
                // Each posted document's number fills both identifier fields of its response
                // status.
                if (bCreateInvoice)
                {
                    jRetVal = CreatePurchaseDoc(jPostRes, sURLtmp);
                    var jLinesPayloadAfterReceipt = _bIfUseAPI ? GetReturnJArrayByAPI(sLineFilter) : GetReturnJArray(String.Empty, sLineFilter);
                    UpdateLineAfterPostReceipt(xHead, xmllstLineNode, sTxnType, jLinesPayloadAfterReceipt, sPORefNo, bPartnerLevel, bCreateInvoice);
                    jRetValInv = CreatePurchaseDoc(jPostRes, sURLtmp2);

                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_PURCHASE_RECEIPT, jRetVal["number"].ToString(), jRetVal["number"].ToString(), ""));
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_PURCHASE_INVOICE, jRetValInv["number"].ToString(), jRetValInv["number"].ToString(), ""));
                }
                else
                {
                    jRetVal = CreatePurchaseDoc(jPostRes, sURLtmp);
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_PURCHASE_RECEIPT, jRetVal["number"].ToString(), jRetVal["number"].ToString(), ""));
                }
                // Warnings are written only after posting has succeeded.
                WriteDocWarningMessage(_WarningMessageList, sTxnType, sPORefNo.ToString(), sPORefNo.ToString());

                LogMethodEnded(_sCLASS_NAME, sMethodName);
            }
            catch (Exception ex)
            {
                // The bare rethrow keeps the original stack trace; LogMethodEnded is not reached
                // on failure.
                throw;
            }
        }

        /// <summary>
        /// For each order line, the first non-empty over-receipt code is used, in this order: the
        /// line's own code, then the item, vendor and default codes. The quantity is the matching
        /// percent divided by 100 times the line quantity. Example: no line code, item percent "10"
        /// and quantity "50" give code = item code and overReceiptQuantity = 5. Lines with no code
        /// anywhere are left as they are.
        /// </summary>
        private void ProcessOverReceiptFields(ref JArray jArrSourceLine)
        {
            string sMethodName = "ProcessOverReceiptFields()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            try
            {
                //I) Get OR codes and value from Item, Vendor or Default OR 
                if (jArrSourceLine.Count() > 0)
                {
                    // ToList holds the same line tokens, so the assignments below change the lines
                    // inside the caller's array.
                    jArrSourceLine.ToList().ForEach(sourceLine =>
                    {
                        // A line with its own code keeps that code; only its quantity is computed,
                        // from the line-level percent.
                        if (!String.IsNullOrEmpty(sourceLine["overReceiptCode"].Value<string>()))
                        {
                            sourceLine["overReceiptQuantity"] = decimal.Parse(sourceLine["PRIVARALineOverReceiptPercent"].Value<string>()) / 100 * decimal.Parse(sourceLine["quantity"].Value<string>());
                        }
                        else if (!String.IsNullOrEmpty(sourceLine["PRIVARAItemOverReceiptCode"].Value<string>()))
                        {
                            sourceLine["overReceiptCode"] = sourceLine["PRIVARAItemOverReceiptCode"].Value<string>();
                            sourceLine["overReceiptQuantity"] = decimal.Parse(sourceLine["PRIVARAItemOverReceiptPercent"].Value<string>()) / 100 * decimal.Parse(sourceLine["quantity"].Value<string>());
                        }
                        else if (!String.IsNullOrEmpty(sourceLine["PRIVARAVendorOverReceiptCode"].Value<string>()))
                        {
                            sourceLine["overReceiptCode"] = sourceLine["PRIVARAVendorOverReceiptCode"].Value<string>();
                            sourceLine["overReceiptQuantity"] = decimal.Parse(sourceLine["PRIVARAVendorOverReceiptPercent"].Value<string>()) / 100 * decimal.Parse(sourceLine["quantity"].Value<string>());
                        }
                        else if (!String.IsNullOrEmpty(sourceLine["PRIVARADefaultOverReceiptCode"].Value<string>()))
                        {
                            sourceLine["overReceiptCode"] = sourceLine["PRIVARADefaultOverReceiptCode"].Value<string>();
                            sourceLine["overReceiptQuantity"] = decimal.Parse(sourceLine["PRIVARADefaultOverReceiptPercent"].Value<string>()) / 100 * decimal.Parse(sourceLine["quantity"].Value<string>());
                        }
                    });
                }
            }
            catch(Exception e)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Merges request lines that share an item number into the first node seen for that item,
        /// summing their quantities. Every line first loses its lot children, lineNumber and
        /// documentNumber. The nodes are changed in place in their document. Example: item A with
        /// quantities 3 and 2 becomes one node with quantity 5.
        /// </summary>
        List<XmlNode> FormatLineNode(List<XmlNode> lstLineNode, string sLotNodeName)
        {
            var dicCombinedLine = new Dictionary<string, XmlNode>();
            var sLineItemNumber = string.Empty;
            var sLineQty = string.Empty;

            foreach (var xLineNode in lstLineNode)
            {
                sLineItemNumber = GetNodeValue(xLineNode, "number");
                sLineQty = GetNodeValue(xLineNode, "quantity");

                // Lines without a quantity element fall back to the quantity-to-ship element.
                if (string.IsNullOrEmpty(sLineQty))
                {
                    sLineQty = GetNodeValue(xLineNode, FIELD_QTY_TO_SHIP);
                }

                if (string.IsNullOrEmpty(sLineItemNumber))
                {
                    throw new Exception(XML_PO_ITEM_CODE_CANNOT_BE_EMPTY);
                }

                if (string.IsNullOrEmpty(sLineQty))
                {
                    throw new Exception(string.Format(XML_PO_PLEASE_ENTER_ITEM_QUANTITY, sLineItemNumber, string.Empty));
                }

                // Lot children are detached from every line, including lines later merged into an
                // earlier one.
                var arrLotNodeToRomove = xLineNode.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, sLotNodeName))?.Cast<XmlNode>().ToList();
                foreach (var xLineToRemove in arrLotNodeToRomove)
                {
                    xLineNode.RemoveChild(xLineToRemove);
                }

                if (xLineNode["lineNumber"] != null)
                {
                    xLineNode.RemoveChild(xLineNode["lineNumber"]);
                }

                if (xLineNode["documentNumber"] != null)
                {
                    xLineNode.RemoveChild(xLineNode["documentNumber"]);
                }

                // Which element is summed depends on whether the node already kept for this item
                // has a quantity element or only a quantity-to-ship element.
                if (dicCombinedLine.ContainsKey(sLineItemNumber))
                {
                    decimal dLineQty = 0;

                    // Combine lines with pattern 810s, 856s
                    if (dicCombinedLine[sLineItemNumber]["quantity"] == null)
                    {
                        dLineQty = decimal.Parse(dicCombinedLine[sLineItemNumber][FIELD_QTY_TO_SHIP].InnerText) + decimal.Parse(xLineNode[FIELD_QTY_TO_SHIP].InnerText);
                        // The sum is written back using the decimal's default string form.
                        dicCombinedLine[sLineItemNumber][FIELD_QTY_TO_SHIP].InnerText = dLineQty + "";
                    }
                    // Combine lines with pattern 944, 945TOs
                    else
                    {
                        dLineQty = decimal.Parse(dicCombinedLine[sLineItemNumber]["quantity"].InnerText) + decimal.Parse(xLineNode["quantity"].InnerText);
                        dicCombinedLine[sLineItemNumber]["quantity"].InnerText = dLineQty + "";
                    }
                }
                else
                {
                    dicCombinedLine[sLineItemNumber] = xLineNode;
                }
            }

            return dicCombinedLine.Values.ToList();
        }

        /// <summary>
        /// A transfer shipment is turned into its transfer order through transferOrderNo. The
        /// receipt is posted against that order's number, with the flag set and the shipment number
        /// passed along. First() throws if no transfer order has that number.
        /// </summary>
        void CreatePostedTransferReceiptBasedOnShipment(XmlNode xmlRequest, JToken jSourceOrder, string sTxnType, string sTransferShipNo)
        {
            var sMethodName = @"CreatePostedTransferReceiptBasedOnShipment()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            try
            {
                string sTransferNo = jSourceOrder["transferOrderNo"].ToString();
                var sFilter = String.Format(@"PRIVARATransferOrder?$filter=number eq '{0}'", Str.ToURLString(sTransferNo));
                jSourceOrder = GetReturnJArray(String.Empty, sFilter).First();

                CreatePostedTransferReceipt(xmlRequest, jSourceOrder, sTxnType, sTransferNo, true, sTransferShipNo);
            }
            catch
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Each request line must match a shipment line by item and line number with exactly the
        /// same quantity. Each matched line is removed from jShipmentLineArr, so no shipment line
        /// can be matched twice, and the caller's array shrinks. Afterwards, any remaining shipment
        /// line with a non-zero quantity fails the check. Example: shipment A(5), B(0) and request
        /// A 5 passes, because B's quantity is zero.
        /// </summary>
        void CheckItemMatchShipment(List<XmlNode> xLines, JArray jShipmentLineArr, string sTransferShipmentNo)
        {
            string sMethodName = @"CheckItemMatchShipment()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            foreach (XmlNode xLine in xLines)
            {
                string sItemNo = xLine["number"].InnerText;
                string sLineNumber = xLine["lineNumber"].InnerText;
                // The request quantity must parse as a decimal, and the comparison below requires
                // an exact match, not a tolerance.
                decimal dRecQty = decimal.Parse(xLine["quantity"].InnerText);

                JObject jMatchedShipLine = GetMatchedLine(jShipmentLineArr, sItemNo, sLineNumber, true, false);

                if (jMatchedShipLine == null)
                {
                    throw new Exception(string.Format(@"Error: Item {0} does not existing in Shipment {1}.", sItemNo, sTransferShipmentNo));                    
                }

                if (dRecQty != decimal.Parse(jMatchedShipLine["quantity"].ToString()))
                {
                    throw new Exception(string.Format(@"Error: Item {0} quantity does not match that was shipped in Shipment {1}.", sItemNo, sTransferShipmentNo));
                }

                jMatchedShipLine.Remove();
            }

            if (jShipmentLineArr.Count > 0)
            {
                // Only leftover lines with a non-zero quantity trigger the error, but the message
                // lists every leftover item number, including zero-quantity ones.
                var jsArr = jShipmentLineArr.Where(e => (decimal.Parse((e["quantity"].ToString())) != 0)).Select(e => e).ToList();
                if (jsArr.Count > 0)
                {
                    var arrMissItem = jShipmentLineArr.Select(e => e["number"].ToString()).Distinct().ToArray();
                    throw new Exception(string.Format(@"Error: Items {0} exist in Shipment {1} but don't provide in 944.", string.Join("|", arrMissItem), sTransferShipmentNo));
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Each request line gets a quantity-per-unit-of-measure element copied from its matching
        /// order line. That value is then added to the lot nodes whose itemNo matches the line's
        /// item number and whose sourceRefNo matches its lineNumber. The lot element name depends
        /// on the transaction type: POLot, TOLot or Lot; for other types no lots are touched.
        /// </summary>
        private void UpdateQtyPerUOMNode(List<XmlNode> lstLineNode, JArray jArrSourceLine, string sTxnType)
        {
            var sMethodName = "UpdateQtyPerUOMNode()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            foreach (XmlNode xNode in lstLineNode)
            {
                string sLineItemNum = GetNodeValue(xNode, "number");
                string sLineItemSeqNum = GetNodeValue(xNode, "lineNumber");
                JObject jPOLine = GetMatchedLine(jArrSourceLine, sLineItemNum, sLineItemSeqNum, false);

                // The element is appended to every line, whatever the transaction type, before the
                // lots are looked up.
                XmlNode node = xNode.OwnerDocument.CreateElement(FIELD_QTY_PER_UOM);
                node.InnerText = jPOLine[FIELD_QTY_PER_UOM].ToString();
                xNode.AppendChild(node);

                XmlNodeList lstPOLotNode = null;

                if ((sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE))
                {

                    // The item number is quoted by Str.ToXMLPathString, while the line number is
                    // placed directly between single quotes.
                    lstPOLotNode = xNode.OwnerDocument.SelectNodes("descendant::POLot[itemNo= " + Str.ToXMLPathString(sLineItemNum) + " and sourceRefNo='" + sLineItemSeqNum + "']");
                }
                if ((sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT))
                {

                    lstPOLotNode = xNode.OwnerDocument.SelectNodes("descendant::TOLot[itemNo= " + Str.ToXMLPathString(sLineItemNum) + " and sourceRefNo='" + sLineItemSeqNum + "']");
                }

                // Any transaction type beginning with "Advance Ship Notice" uses the plain Lot
                // element.
                if (sTxnType == XML_POSTED_PURCHASE_INVOICE || sTxnType.StartsWith("Advance Ship Notice") || sTxnType == TXN_POST_TRANSFER_ORDER_TO_SHIPMENT)
                {
                    lstPOLotNode = xNode.OwnerDocument.SelectNodes("descendant::Lot[itemNo= " + Str.ToXMLPathString(sLineItemNum) + " and sourceRefNo='" + sLineItemSeqNum + "']");
                }

                if (lstPOLotNode != null)
                {
                    foreach (XmlNode xLotNode in lstPOLotNode)
                    {
                        // The value must parse as a decimal; fractional quantities per unit are
                        // accepted.
                        if (decimal.Parse(xNode[FIELD_QTY_PER_UOM].InnerText) > 0)
                            CreateChildNode(xLotNode, FIELD_QTY_PER_UOM, xNode[FIELD_QTY_PER_UOM].InnerText);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
    }
}
