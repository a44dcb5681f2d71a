/*
 * Posts a transfer-order receipt from an inbound request, and can also post the shipment in the
 * same run. CreatePostedTransferReceipt checks the request header against the source transfer
 * order and fetches its lines. FormatXmlRequest spreads each request line's quantity over the
 * source lines with the same item number, using GetAvailableQty for the running total and
 * GetCloneNode to make one line copy per source line, with its lots attached. The method then
 * updates the order header and lines, calls the create-shipment and/or create-receipt endpoints,
 * and adds their numbers to _ResponseStatusList. When the receipt follows an existing shipment,
 * CheckLotSerialMatchShipped and ProcessMatchedLotSerial require the request's lots and serials to
 * match the shipped ones exactly.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Linq;
using System.Transactions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Obdalia.Int.Pub.Log;
using BSPPlugin = Obdalia.Int.Platform.BSPPlugin;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin
    {        
        /// <summary>
        /// Stops before any write unless the order is released, the request's to-code is present
        /// and matches the order, and any from-code given also matches. The recurring condition
        /// (bCreateShipmentAndReceipt || DirectTransfer) &amp;&amp; !bBasedOnTransferShip means
        /// this run posts the shipment as well. In that case, quantities are measured against what
        /// is still unshipped rather than against what was shipped but not yet received.
        /// </summary>
        private void CreatePostedTransferReceipt(System.Xml.XmlNode xmlRequest, JToken jSourceHeader, string sTxnType,
        string sNo, bool bBasedOnTransferShip, string sTransferShipNo = null)
        {
            string _sCMETHOD = "CreatePostedTransferReceipt()";
            LogMethodStarted(_sCLASS_NAME, _sCMETHOD);

            try
            {
                JObject JTransferReceiptHead = new JObject();
                JObject JTransferShipHead = new JObject();
                Dictionary<string, JToken> dictItemTrackingCode = new Dictionary<string, JToken>();
                string sUpdateSourceHeaderLink;
                List<string> lstWLcation = new List<string>();

                XmlNode XMLToHeader = xmlRequest.SelectSingleNode($"descendant::{XML_TRANSFER_FIELD_TOHEADER}");
                // This status check runs before any update call, so a non-released order leaves
                // the order untouched.
                if (jSourceHeader[XML_STATUS].ToString().Trim() != XML_STATUS_RELEASED)
                {
                    throw new Exception(string.Format(XML_TRANSFER_ORDER_STATUS_ERROR, sNo));
                }
                _sOrderStatus = jSourceHeader[XML_STATUS].ToString();
                string sFromCode = GetNodeValue(XMLToHeader, XML_TRANSFER_FROM_CODE);
                if (!string.IsNullOrEmpty(sFromCode))
                {
                    if (sFromCode != jSourceHeader[XML_TRANSFER_FROM_CODE].ToString())
                    { 
                        throw new Exception("Error: Transfer from Code is different between 944 and TO.");
                    }
                    lstWLcation.Add(Str.ToURLString(sFromCode));
                }

                string sToCode = GetNodeValue(XMLToHeader, XML_TRANSFER_TO_CODE);
                if (string.IsNullOrEmpty(sToCode))
                {
                    throw new Exception(string.Format(XML_TRANSFER_TO_CODE_ERROR, sNo));
                }
                if (sToCode != jSourceHeader[XML_TRANSFER_TO_CODE].ToString())
                {
                    throw new Exception("Error: Transfer to Code is different between 944 and TO.");
                }
                lstWLcation.Add(Str.ToURLString(sToCode));
                // Called with the to-location code and transaction type before the two flags below
                // are read from _oConfigSettings.
                GetPartnerLevelConfigSettings(sToCode, sTxnType);
                bool bBCPartnerLevelConfig = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                // The partner-level flag is passed as the third argument, so it controls how this
                // setting is looked up.
                bool bCreateShipmentAndReceipt = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_SHIPMENT_AND_RECEIPT, false, bBCPartnerLevelConfig);
                // bool.Parse throws on any value other than a true/false text, so a missing or odd
                // field stops the posting here.
                bool DirectTransfer = bool.Parse(jSourceHeader[XML_TRANSFER_FIELD_DIRECT_TRANSFER].ToString());


                //get OData to avaiable part
                string sLineFilter = _bIfUseAPI ? string.Format(WEBSERVICE_API_TRANSFER_ORDER_LINE_SELECT, Str.ToURLString(sNo), 0) : string.Format(WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_LINE_SELECT, Str.ToURLString(sNo), 0);
                // _bIfUseAPI picks the source of the order lines: the API endpoint or the OData
                // endpoint. Each later re-read of the lines uses the same choice.
                JArray jArrOrderTransferLines = _bIfUseAPI ? GetReturnJArrayByAPI(sLineFilter) : GetReturnJArray(string.Empty, sLineFilter);
                // From here on, the line and lot checks and updates work on the split request
                // built by FormatXmlRequest, not on the raw one. Each split line already carries a
                // source lineNumber.
                XmlNode XmlTransferRequest = FormatXmlRequest(xmlRequest, jArrOrderTransferLines, sNo, (bCreateShipmentAndReceipt || DirectTransfer) && !bBasedOnTransferShip, TXN_POST_TRANSFER_ORDER_TO_RECEIPT);
                List<XmlNode> XMLToLines = XmlTransferRequest.SelectNodes($"descendant::{XML_TRANSFER_FIELD_TOLINE}").Cast<XmlNode>().ToList();
                List<XmlNode> XMLToLots = XmlTransferRequest.SelectNodes($"descendant::{XML_TRANSFER_FIELD_TOLOT}").Cast<XmlNode>().ToList();
                ValidateLine_810P_856_944_945TO(XMLToLines, jArrOrderTransferLines, TXN_POST_TRANSFER_ORDER_TO_RECEIPT, (bCreateShipmentAndReceipt || DirectTransfer) && !bBasedOnTransferShip, sNo);
                // Not all the items have Lot. If no Lot is in 944, don't check.
                if (XMLToLots.Count != 0)
                {
                    // Quantity-per-UOM and item tracking codes are only needed for the lot check,
                    // so they are skipped when the request carries no lots.
                    UpdateQtyPerUOMNode(XMLToLines, jArrOrderTransferLines, TXN_POST_TRANSFER_ORDER_TO_RECEIPT);
                    dictItemTrackingCode = GetItemTrackingCode(jArrOrderTransferLines);
                    ValidateLot(XMLToLots, XMLToLines, TXN_POST_TRANSFER_ORDER_TO_RECEIPT, dictItemTrackingCode);
                }
                // Receiving against a named shipment adds two checks: items must match the
                // shipment's lines, and lots or serials must match what was shipped.
                if (bBasedOnTransferShip)
                {
                    string sShipmentlinefilters = $"{WEBSERVICE_TO_TRANSFER_SHIPMENT}?$filter=documentNumber eq '{Str.ToURLString(sTransferShipNo)}'&$select=lineNo,number,quantity,documentNumber";
                    JArray jArrOrderShipmentLines = GetReturnJArray(string.Empty, sShipmentlinefilters);
                    CheckItemMatchShipment(XMLToLines, jArrOrderShipmentLines, sTransferShipNo);
                    CheckLotSerialMatchShipped(XMLToLots, sTransferShipNo);
                }
                // Prepare source header Json with explicitly header actions (delete, add and updatekeyactions).              
                PreparePurchaseHeaderJson(XMLToHeader, JTransferReceiptHead, TXN_POST_TRANSFER_ORDER_TO_RECEIPT);
                JTransferReceiptHead["number"] = sNo;
                sUpdateSourceHeaderLink = string.Format(WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_UPDATE, Str.ToURLString(sNo));
                // The header update uses the etag read with jSourceHeader, so it depends on the
                // header not having changed since it was fetched.
                UpdateOrder(JTransferReceiptHead, sUpdateSourceHeaderLink, jSourceHeader[XML_PO_ODATA_ETAG].ToString());
                
                // The lines are read again after the header write, so the line updates work from
                // the order as it stands after that change.
                jArrOrderTransferLines = _bIfUseAPI ? GetReturnJArrayByAPI(sLineFilter) : GetReturnJArray(string.Empty, sLineFilter);
                //Update lines.
                UpdateLineFor944_945TO(XMLToLines, TXN_POST_TRANSFER_ORDER_TO_RECEIPT, jArrOrderTransferLines, sNo, (bCreateShipmentAndReceipt || DirectTransfer) && !bBasedOnTransferShip, false);
                //Update LotSerial
                if (XMLToLots.Count != 0)
                {
                    ProcessLotSerial944_945TO(XMLToLots, sNo, XMLToLines, (bCreateShipmentAndReceipt || DirectTransfer) && !bBasedOnTransferShip);
                }
                JObject parameters = new JObject();
                parameters[XML_TRANSFER_DOC_NUMBER] = sNo;
                string sCreateTransferShipLink = WEBSERVICE_ODATA_PRIVARA_CREATE_TRANSFER_SHIP;
                string sCreateTransferReceiptLink = WEBSERVICE_ODATA_PRIVARA_CREATE_TRANSFER_RECEIPT;
                // When both documents are posted, the order is fixed: create the shipment, re-read
                // the lines, adjust them with UpdateTransferLineAfterShip, then create the
                // receipt.
                if ((bCreateShipmentAndReceipt || DirectTransfer) && !bBasedOnTransferShip)
                {
                    JTransferShipHead = CreatePurchaseDoc(parameters, sCreateTransferShipLink);
                    JArray jArrOrderTransferLines2 = _bIfUseAPI ? GetReturnJArrayByAPI(sLineFilter) : GetReturnJArray(string.Empty, sLineFilter);
                    UpdateTransferLineAfterShip(XMLToHeader, XMLToLines, TXN_POST_TRANSFER_ORDER_TO_RECEIPT, jArrOrderTransferLines2, sNo, bBCPartnerLevelConfig, bCreateShipmentAndReceipt || DirectTransfer);

                    JTransferReceiptHead = CreatePurchaseDoc(parameters, sCreateTransferReceiptLink);
                    // Both posted document numbers are recorded, and each number is used as both
                    // the key and the value of its status.
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_TRANSFER_POSTED_TRANSFER_SHIPMENT, JTransferShipHead["number"].ToString(), JTransferShipHead["number"].ToString()));
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_TRANSFER_POSTED_TRANSFER_RECEIPT, JTransferReceiptHead["number"].ToString(), JTransferReceiptHead["number"].ToString()));
                }
                else
                {
                    JTransferReceiptHead = CreatePurchaseDoc(parameters, sCreateTransferReceiptLink);
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_TRANSFER_POSTED_TRANSFER_RECEIPT, JTransferReceiptHead["number"].ToString(), JTransferReceiptHead["number"].ToString()));
                }
                WriteDocWarningMessage(_WarningMessageList, sTxnType, sNo.ToString(), sNo.ToString());
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace. LogMethodEnded below is only reached
                // when no exception occurs.
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, _sCMETHOD);

        }
 

        
        /// <summary>
        /// Returns a new XML_PURCHASE_ORDER_LINES root holding one copy of a request line for each
        /// matched source line used. A transaction type that no case handles returns an empty root.
        /// Each case throws if an item has no source line, or if the requested quantity is more
        /// than the source lines can take.
        /// </summary>
        private XmlNode FormatXmlRequest(XmlNode xmlRequest, JArray jArrSourceLine, string sDocumentNo, bool bCreateShipmentAndReceipt, string sTxnType)
        {
            // Create new request
            XElement xNewRequest = new XElement(XML_PURCHASE_ORDER_LINES);
            List<XmlNode> XmlItem = new List<XmlNode>();
            List<XmlNode> lstLot = new List<XmlNode>();
            switch (sTxnType)
            {
                // Shipment case: the quantity comes from FIELD_QTY_TO_SHIP, and the amount each
                // source line can take is quantity − quantityShipped.
                case TXN_POST_TRANSFER_ORDER_TO_SHIPMENT:
                    XmlItem = xmlRequest.SelectNodes($"descendant::Item").Cast<XmlNode>().ToList();
                    lstLot = xmlRequest.SelectNodes($"descendant::{XML_PO_LOT}").Cast<XmlNode>().ToList();
                    XmlItem = FormatLineNode(XmlItem, XML_PO_LOT);
                    foreach (XmlNode xmlLine in XmlItem)
                    {
                        string sItemNo = xmlLine["number"].InnerText;
                        decimal dQtyInXML = decimal.Parse(xmlLine[FIELD_QTY_TO_SHIP].InnerText);
                        decimal dLineAvailableQty = 0;
                        // Every source line with the same item number is matched, in array order,
                        // so one request line can be split across several order lines.
                        List<JToken> jMatchedLineList = jArrSourceLine.Select(line => new { line, itemNo = line["number"].ToString() })
                            .Where(d => d.itemNo == sItemNo)
                            .Select(d => d.line).ToList();
                        if (jMatchedLineList.Count > 0)
                        { 
                            foreach(JToken jMatchedLine in jMatchedLineList)
                            {
                                decimal dQtyLineInSource = decimal.Parse(jMatchedLine["quantity"].ToString());
                                decimal dQtyProcessed = decimal.Parse(jMatchedLine["quantityShipped"].ToString());
                                decimal dQtyAvailableToShip = dQtyLineInSource - dQtyProcessed;
                                // For example, a request of 10 against available amounts of 4 and
                                // then 8 works like this. The first line leaves 10−4=6 (≥0), so a
                                // copy with 4 is added. The second line gives 6−8=−2; dQtyInXML
                                // becomes −2, so the copy gets −2+8=6 and the loop stops. A source
                                // line with nothing available still gets a copy with quantity 0.
                                if (GetAvailableQty(ref dQtyInXML, dQtyAvailableToShip, 0, true, ref dLineAvailableQty) >= 0)
                                {
                                    xNewRequest.Add(GetCloneNode(xmlLine, dQtyAvailableToShip, jMatchedLine, sItemNo, lstLot).ToXElement());
                                    continue;
                                }
                                else
                                {
                                    xNewRequest.Add(GetCloneNode(xmlLine, dQtyInXML + dQtyAvailableToShip, jMatchedLine, sItemNo, lstLot).ToXElement());
                                    dQtyInXML = 0;
                                    break;                                   
                                }
                            }
                        }
                        else
                        {
                           throw new Exception($"Error: Item {sItemNo} doesn't exist in Transfer Order {sDocumentNo}!");    
                        }
                        // A positive remainder means every matched line was filled and some
                        // request quantity was left over. dLineAvailableQty then holds the total
                        // that could have been taken.
                        if (dQtyInXML > 0)
                        {
                            throw new Exception($"Error: You cannot ship more than {dLineAvailableQty} units for Item {sItemNo}!");
                        }
                    }
                    break;
                // Receipt case. When this run also ships, each source line can take quantity −
                // quantityShipped. Otherwise it can take quantityShipped − the received quantity,
                // so only goods already shipped can be received.
                case TXN_POST_TRANSFER_ORDER_TO_RECEIPT:
                    XmlItem = xmlRequest.SelectNodes($"descendant::{XML_TRANSFER_FIELD_TOLINE}").Cast<XmlNode>().ToList();
                    lstLot = xmlRequest.SelectNodes($"descendant::{XML_TRANSFER_FIELD_TOLOT}").Cast<XmlNode>().ToList();
                    XmlItem = FormatLineNode(XmlItem, XML_TRANSFER_FIELD_TOLOT);
                    foreach (XmlNode xmlLine in XmlItem)
                    {
                        string sItemNo = xmlLine["number"].InnerText;
                        decimal dQtyInXML = decimal.Parse(xmlLine["quantity"].InnerText);
                        decimal dLineAvailableQty = 0;
                        List<JToken> jMatchedLineList = jArrSourceLine.Select(line => new { line, itemNo = line["number"].ToString() })
                            .Where(d => d.itemNo == sItemNo)
                            .Select(d => d.line).ToList();
                        if (jMatchedLineList.Count > 0)
                        {
                            foreach (JToken jMatchedLine in jMatchedLineList)
                            {
                                decimal dQtyLineInSource = decimal.Parse(jMatchedLine["quantity"].ToString());
                                decimal dQtyLineReceivedInSource = decimal.Parse(jMatchedLine[XML_PO_LINE_QTY_RECEIVED].ToString());
                                decimal dQtyProcessed = decimal.Parse(jMatchedLine["quantityShipped"].ToString());
                                decimal dQtyAvailableToShip = dQtyLineInSource - dQtyProcessed;
                                decimal dQtyAvailableToReceive = dQtyProcessed - dQtyLineReceivedInSource;
                                // The flag is passed through so GetAvailableQty subtracts the same
                                // availability that the copy's quantity is built from.
                                if (GetAvailableQty(ref dQtyInXML, dQtyAvailableToShip, dQtyAvailableToReceive, bCreateShipmentAndReceipt, ref dLineAvailableQty) >= 0)
                                {
                                    xNewRequest.Add(GetCloneNode(xmlLine, bCreateShipmentAndReceipt ? dQtyAvailableToShip : dQtyAvailableToReceive, jMatchedLine, sItemNo, lstLot).ToXElement());                                    
                                    continue;
                                }
                                else
                                {
                                    xNewRequest.Add(GetCloneNode(xmlLine, dQtyInXML + (bCreateShipmentAndReceipt ? dQtyAvailableToShip : dQtyAvailableToReceive), jMatchedLine, sItemNo, lstLot).ToXElement());
                                    dQtyInXML = 0;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            throw new Exception($"Error: Item {sItemNo} doesn't exist in Transfer Order {sDocumentNo}");
                        }
                        if (dQtyInXML > 0)
                        {
                            throw new Exception($"Error: You cannot receive or ship quantity more than {dLineAvailableQty} for Item {sItemNo}.");
                        }
                    }
                    break;
                // Receipt-advice case. On version 16 or later, an over-receipt allowance is added
                // to a line's capacity, but only when the remaining request quantity is more than
                // that line's own quantity.
                case XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE:
                    XmlItem = xmlRequest.SelectNodes($"descendant::{XML_944_PO_LINE}").Cast<XmlNode>().ToList();
                    lstLot = xmlRequest.SelectNodes($"descendant::{XML_944_PO_LOT}").Cast<XmlNode>().ToList();
                    XmlItem = FormatLineNode(XmlItem, XML_944_PO_LOT);
                    foreach (XmlNode line in XmlItem)                
                    {
                        string sItemCode = line["number"].InnerText;
                        string strOverReceiptCode = string.Empty;
                        decimal dQtyInXML = decimal.Parse(line["quantity"].InnerText);
                        decimal dLineOverReceiptQuantity = 0;
                        decimal dLineAvailableQty = 0;
                        List<JToken> jMatchedLineList = jArrSourceLine.Select(j => new { j, lineCode = j["number"].ToString() })
                            .Where(d => d.lineCode.Equals(sItemCode))
                            .Select(d => d.j).ToList();
                        if (jMatchedLineList.Count > 0)
                        {
                            // The two branches differ only in the over-receipt allowance. Both
                            // subtract capacity directly instead of calling GetAvailableQty.
                            if (Extension.Validate(_vBCVersion, ">=", "16"))
                            {
                                foreach (JToken jMatchedLine in jMatchedLineList)
                                {
                                    decimal dOverReceiptQuantity = 0;
                                    decimal dQtyLineInSource = decimal.Parse(jMatchedLine["quantity"].ToString());
                                    decimal dQtyLineReceivedInSource = decimal.Parse(jMatchedLine[XML_PO_LINE_QTY_RECEIVED].ToString());
                                    strOverReceiptCode = jMatchedLine["overReceiptCode"].ToString();
                                    dLineOverReceiptQuantity = decimal.Parse(jMatchedLine["overReceiptQuantity"].ToString());
                                    dOverReceiptQuantity = dQtyInXML > dQtyLineInSource ? dLineOverReceiptQuantity : 0;

                                    // For example, take quantity 10, received 0,
                                    // overReceiptQuantity 2 and a request of 12. Since 12 > 10,
                                    // capacity is 12 and one copy of 12 is made. With a request of
                                    // 13, a copy of 12 is made, 1 is left over, and the
                                    // over-receipt errors below are raised.
                                    var AvailableQtyToReceive = dQtyLineInSource + dOverReceiptQuantity - dQtyLineReceivedInSource;
                                    dLineAvailableQty += AvailableQtyToReceive;
                                    if (dQtyInXML >= AvailableQtyToReceive)
                                    {
                                        dQtyInXML -= AvailableQtyToReceive;
                                        xNewRequest.Add(GetCloneNode(line, AvailableQtyToReceive, jMatchedLine, sItemCode, lstLot).ToXElement());
                                        continue;
                                    }
                                    else
                                    {
                                        xNewRequest.Add(GetCloneNode(line, dQtyInXML, jMatchedLine, sItemCode, lstLot).ToXElement());
                                        dQtyInXML = 0;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                foreach (JToken jMatchedLine in jMatchedLineList)
                                {
                                    decimal dQtyLineInSource = decimal.Parse(jMatchedLine["quantity"].ToString());
                                    decimal dQtyLineReceivedInSource = decimal.Parse(jMatchedLine[XML_PO_LINE_QTY_RECEIVED].ToString());

                                    var AvailableQtyToReceive = dQtyLineInSource - dQtyLineReceivedInSource;
                                    dLineAvailableQty += AvailableQtyToReceive;
                                    if (dQtyInXML >= AvailableQtyToReceive)
                                    {
                                        dQtyInXML -= AvailableQtyToReceive;
                                        xNewRequest.Add(GetCloneNode(line, AvailableQtyToReceive, jMatchedLine, sItemCode, lstLot).ToXElement());
                                        continue;
                                    }
                                    else
                                    {
                                        xNewRequest.Add(GetCloneNode(line, dQtyInXML, jMatchedLine, sItemCode, lstLot).ToXElement());
                                        dQtyInXML = 0;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new Exception($"Error: Item {sItemCode} doesn't exist in Purchase Order {sDocumentNo}");
                        }

                        // On older versions any leftover quantity is an error. Newer versions
                        // raise the over-receipt messages below instead.
                        if (dQtyInXML > 0 && Extension.Validate(_vBCVersion, "<", "16"))
                        {
                            throw new Exception($"Error: You cannot receive quantity more than {dLineAvailableQty} for Item {sItemCode}.");
                        }

                        if (dQtyInXML > 0 && Extension.Validate(_vBCVersion, ">=", "16"))
                        {
                            // The missing over-receipt code is reported first; otherwise the
                            // leftover exceeded the allowed over-receipt quantity.
                            if (string.IsNullOrEmpty(strOverReceiptCode))
                            {
                                throw new Exception($"Error: Over-Receipt Code must have a value in Purchase Line: Document Type=Order, Document No.={sDocumentNo}, Item No.={sItemCode}. It cannot be zero or empty.");
                            }
                            throw new Exception($"Error: You cannot enter more than {dLineOverReceiptQuantity.ToString("0.#####")} in the Over-Receipt Quantity field.");
                        }
                    }
                    break;
            }
            return xNewRequest.ToXmlNode();
        }
        /// <summary>
        /// Clones the request line, gives it dQty and the source lineNumber, then moves in lots for
        /// the same item until dQty is used up. lstLotNode is shared by every copy made from one
        /// request, and the "Processed" marker stops a lot that was already moved from being given
        /// to a later copy.
        /// </summary>
        private XmlNode GetCloneNode(XmlNode xmlLineNode, decimal dQty, JToken jMatchedLine, string sItemNo, List<XmlNode> lstLotNode)
        {
            XmlNode XmlLine = xmlLineNode.Clone();
            // Receipt requests carry "quantity" and shipment requests carry FIELD_QTY_TO_SHIP, so
            // whichever is present gets the copy's amount.
            if (XmlLine["quantity"] != null)
            {
                XmlLine["quantity"].InnerText = dQty.ToString();
            } else
            {
                XmlLine[FIELD_QTY_TO_SHIP].InnerText = dQty.ToString();
            }
            CreateChildNode(XmlLine, "lineNumber", jMatchedLine["lineNumber"].ToString());
            if (lstLotNode.Count > 0)
            {
                // This check covers the whole lot list on every call: one lot without an itemNo
                // fails the request even if it belongs to another item.
                if (lstLotNode.Exists(xmlLotNode => string.IsNullOrEmpty(xmlLotNode["itemNo"]?.InnerText)))
                {
                    throw new Exception($"Error: itemNo cannot be empty when lotNo or serialNo is passed!");
                }
                List<XmlNode> lstLot = lstLotNode.Where(e => e["itemNo"].InnerText == sItemNo).ToList();
                decimal dQuantityLeft = dQty;
                foreach (XmlNode xLot in lstLot)
                {
                    // Lots with no quantity, or with neither a lot number nor a serial number, are
                    // skipped and never attached.
                    if (xLot["quantity"] != null)
                    {

                        if (xLot[XML_LOTNO] != null || xLot[XML_SERIALNO] != null)
                        {
                            decimal dQuantityInLot = decimal.Parse(xLot["quantity"].InnerText);
                            // A lot that fits is moved whole. For example, with 5 left, a lot of 3
                            // is moved and 2 remain for the next lot.
                            if (dQuantityLeft - dQuantityInLot >= 0)
                            {
                                if (xLot["Processed"]?.InnerText != "true")
                                {
                                    dQuantityLeft -= dQuantityInLot;
                                    CreateChildNode(xLot, FIELD_SOURCE_REF_NO, jMatchedLine["lineNumber"].ToString());
                                    CreateChildNode(xLot, "Processed", "true");
                                    // AppendChild moves the lot node out of its old place in the
                                    // request, while lstLotNode still refers to it. That is why it
                                    // is marked Processed just above.
                                    XmlLine.AppendChild(xLot);
                                    continue;
                                }
                            }
                            // Splits a lot that is larger than what is left. For example, with 5
                            // left and a lot of 8, the original keeps 3 for the next copy, a clone
                            // of 5 goes on this line, and the line is then full. A lot already
                            // given to an earlier copy is not split again.
                            if (dQuantityLeft < dQuantityInLot && dQuantityLeft != 0 && xLot["Processed"]?.InnerText != "true")
                            {
                                xLot["quantity"].InnerText = (decimal.Parse(xLot["quantity"].InnerText) - dQuantityLeft).ToString();
                                XmlNode xNewLot = xLot.Clone();
                                xNewLot["quantity"].InnerText = dQuantityLeft.ToString();
                                CreateChildNode(xNewLot, FIELD_SOURCE_REF_NO, jMatchedLine["lineNumber"].ToString());
                                XmlLine.AppendChild(xNewLot);
                                break;
                            }
                        }
                    } 
                }
            }           
            return XmlLine;
        }
        /// <summary>
        /// Subtracts the chosen availability (ship or receive, picked by the flag) from the running
        /// request quantity and adds it to dLineAvailableQty for error messages. The return value
        /// is the remainder: zero or more means this source line is filled and the rest moves on;
        /// below zero means this line takes what was left. Because dQtyInExport also goes negative
        /// in that case, callers add the availability back to get the copy's quantity.
        /// </summary>
        private decimal GetAvailableQty(ref decimal dQtyInExport, decimal dQtyAvailableToShip, decimal dQtyAvailableToReceive, bool bCreateShipmentAndReceipt, ref decimal dLineAvailableQty)
        {
            decimal dQuantityLeftOfLine_X = 0;
            if (bCreateShipmentAndReceipt)
            {
                // same as dQuantityLeftOfLine_X in order export, use the original code.
                dQuantityLeftOfLine_X = dQtyInExport - dQtyAvailableToShip;
                dLineAvailableQty += dQtyAvailableToShip;
                dQtyInExport -= dQtyAvailableToShip;
            }
            else
            {
                dQuantityLeftOfLine_X = dQtyInExport - dQtyAvailableToReceive;
                dLineAvailableQty += dQtyAvailableToReceive;
                dQtyInExport -= dQtyAvailableToReceive;
            }
            return dQuantityLeftOfLine_X;
        }
        /// <summary>
        /// Reads the lot/serial records whose sourceID is the shipment number. It keeps only those
        /// with a positive quantity and a lot or serial number, and requires the request's lots to
        /// match them exactly.
        /// </summary>
        private void CheckLotSerialMatchShipped(List<XmlNode> xLots, string sDocNumber)
        {
            string _sCMETHOD = "CheckLotSerialMatchShipped()";
            LogMethodStarted(_sCLASS_NAME, _sCMETHOD);
            // No limit for serial qty is 1, so just qty is enough to filter no match lot.
            string sLotfilter = "?$select=sourceRefNo,sourceID,serialNo,lotNo,quantity&$filter=sourceID eq '{0}' ";
            JArray jArr = GetReturnJArray(string.Format(sLotfilter, Str.ToURLString(sDocNumber)), WEBSERVICE_ODATA_PRIVARA_INVOICED_LOT_SERIAL);

            ProcessMatchedLotSerial(xLots, jArr.Where(e => decimal.Parse(((JObject)e)["quantity"].ToString()) > 0).ToList().Where(e => !string.IsNullOrEmpty(((JObject)e)[XML_SERIALNO].ToString()) || !string.IsNullOrEmpty(((JObject)e)[XML_LOTNO].ToString())).ToList(), sDocNumber);
            LogMethodEnded(_sCLASS_NAME, _sCMETHOD);
        }

        /// <summary>
        /// Requires a one-to-one match between request lots and shipped records. A matched record
        /// is removed so it can't match twice, and any record left at the end is an error. An empty
        /// request lot list only passes when nothing lot-tracked was shipped.
        /// </summary>
        private void ProcessMatchedLotSerial(List<XmlNode>xLots, List<JToken> LotSerialArr, string sDocNumber)
        {
            string _sCMETHOD = "ProcessMatchedLotSerial()";
            LogMethodStarted(_sCLASS_NAME, _sCMETHOD);
            if (xLots.Count == 0 && LotSerialArr.Count != 0)
            {
                throw new Exception($"Error: Lot/Serial # exist in Shipment {sDocNumber} but don't provide in 944.");
            }
            foreach (XmlNode xLot in xLots)
            {
                string sLotNo = GetNodeValue(xLot, XML_LOTNO);
                string sSerialNo = GetNodeValue(xLot, XML_SERIALNO);
                string sLineNo = GetNodeValue(xLot, FIELD_SOURCE_REF_NO);
                string sShipmentNo = GetNodeValue(xLot, FIELD_SOURCEID);
                string sItemNo = GetNodeValue(xLot, "itemNo");
                decimal dQty = decimal.Parse(GetNodeValue(xLot, "quantity"));
                // The match uses lot number, serial number, source line number and shipment
                // number. The line number is the FIELD_SOURCE_REF_NO that GetCloneNode wrote onto
                // each lot.
                JObject jMatchedLotSerial = GetMatchedLotSerial(LotSerialArr, sLotNo, sSerialNo, sLineNo, sShipmentNo);
                if (jMatchedLotSerial == null)
                {
                    throw new Exception($"Error: Lot/Serial # does not match that was shipped for Item {sItemNo} in Shipment {sDocNumber}.");
                }
                //In case that shiping quantity is negative for serialNo/lotNo on complete shipment, need to covert it to positive.
                if (dQty != Math.Abs(decimal.Parse(((JObject)jMatchedLotSerial)["quantity"].ToString())))
                {
                    throw new Exception($"Error: Lot/Serial # quantity does not match that was shipped for Item {sItemNo} in Shipment {sDocNumber}.");
                }
                // Removing from the list also changes the caller's list, so a shipped record can
                // satisfy only one request lot.
                LotSerialArr.Remove(jMatchedLotSerial);
            }

            if (LotSerialArr.Count>0)
            { 
                // The error names the line number of the first unmatched shipped record only.
                throw new Exception($"Error: Lot/Serial # exist in Line Number {LotSerialArr.First()[FIELD_SOURCE_REF_NO].ToString()} of Shipment {sDocNumber} but don't provide in 944.");
            }
            LogMethodEnded(_sCLASS_NAME, _sCMETHOD);
        }
    }
}
