/*
 * Posts an advance ship notice from an XML request against an existing Business Central purchase
 * order, then creates a purchase receipt and, depending on settings, sales and purchase invoices.
 * CreateASN drives the flow. It reads the Order, Item, lot and pack nodes, checks them against the
 * order lines fetched by API or OData, and patches the purchase header, any linked sales order
 * headers and the purchase lines. It then posts the receipt and handles packages for the posted
 * sales shipments the receipt reports. CheckDropShipment groups drop-shipment lines by sales
 * order, and CreateSalesInvoice consumes that grouping. ProcessOrderDropShipment copies lots onto
 * the linked sales lines, CheckLineNumber fills in missing line numbers, and ValidateLot checks
 * lot and serial nodes before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    #region BC Methods
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region  ASN

        /// <summary>
        /// The request must contain a transaction node with a TransactionType attribute; without it
        /// the read at the start of this method throws a NullReferenceException before any logging
        /// of progress or any server call.
        /// </summary>
        private void CreateASN(XmlNode xmlRequest)
        {
            const string sMETHOD_NAME = "CreateASN()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            string sPartnerId = string.Empty;
            string sPurchaseType = xmlRequest.SelectSingleNode($"//{XML_TRANSACTION}").Attributes["TransactionType"].Value;
            XmlNode xmlHeadNode = null;
            string sPurchaseDocNo = string.Empty;
            JToken jPODocument = null;
            JObject joPurchaseHeaderJsonObj = new JObject();
            bool bDropShipment = false;

            // Maps "LN|" plus a sales order line number to that line's description; it is cleared
            // and refilled for each posted sales shipment and handed to ProcessPackage.
            Dictionary<string, string> dicSourceRefLineDescrition = new Dictionary<string, string>();

            try
            {
                xmlHeadNode = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, "Order"));

                // Lists are materialised with ToList so that the detail list can later be replaced
                // by its summed version and the pack list can be cleared and rebuilt.
                List<XmlNode> xmlDetailList = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();
                List<XmlNode> xmlLotList = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT)).Cast<XmlNode>().ToList();
                List<XmlNode> xmlPackList = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_PACK)).Cast<XmlNode>().ToList();

                sPartnerId = GetNodeValue(xmlHeadNode, "buyFromVendorNumber");
                // An ASN with no Item nodes is rejected here, before any settings are loaded or
                // any server call is made.
                if (xmlDetailList.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }

                // Loads the settings for this vendor and transaction type; the three GetBoolValue
                // reads that follow depend on what it loads, so it must run first.
                GetPartnerLevelConfigSettings(sPartnerId, sPurchaseType);

                bool bIfPartnerEnabled = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);

                bool bCreateSalesInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_CREATE_SALES_INVOICE_DURING_ASN_EXPORT, false, bIfPartnerEnabled);

                bool bCreatePostedInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_RECEIPT_AND_INVOICE, false, bIfPartnerEnabled);

                sPurchaseDocNo = GetNodeValue(xmlHeadNode, "number");

                GetNodeValue(xmlHeadNode, XML_PO_VENDOR_SHIPMENT_NUMBER);
                string sModifyPurchaseHeaderUrl = string.Format(XML_PO_UPDATE_PURCHASE_HEADER_URL, sPurchaseDocNo.ToURLString());
                string sWebServiceURl = string.Format(_bIfUseAPI ? WEBSERVICE_API_PURCHASE_LINES_FILTER_WITH_BASE_SELECT:WEBSERVICE_ODATA_PURCHASE_ORDER_LINE_FILTER_AND_SELECT_BASE_FIELD, sPurchaseDocNo.ToURLString());
                sWebServiceURl += _vBCVersion.Validate(">=", "16") ? _vPRIVARAExtVersion.Validate(">=", "8.5.2.51") ? WEBSERVICE_PURCHASE_ORDER_LINE_NEW_OVER_RECEIPT_FIELD: WEBSERVICE_PURCHASE_ORDER_LINE_PREVIOUS_OVER_RECEIPT_FIELD : string.Empty;
                sWebServiceURl += _vBCVersion.Validate(">=", "17") && _vPRIVARAExtVersion.Validate(">=", "8.6.0.69") ? WEBSERVICE_PURCHASE_ORDER_LINE_SELECT_ITEM_REFERENCE_NO : string.Empty;

                if (_vPRIVARAExtVersion.Validate("<", "8.8.0.52"))
                {
                    sWebServiceURl += ",crossReferenceNumber";
                }

                // CheckOrderMatched fills jPODocument through the ref argument; its status is kept
                // in a class field rather than a local, and its etag is used later for the header
                // update.
                CheckOrderMatched(sPurchaseDocNo, sPurchaseType, ref jPODocument, "PRIVARAPurchaseOrderDoc");
                _sPurchaseOrderStatus = jPODocument[XML_STATUS].ToString();

                // The vendor in the ASN must equal the order's buy-from vendor exactly; the
                // comparison is ordinal and case-sensitive.
                if (sPartnerId != jPODocument["buyFromVendorNumber"].ToString())
                {
                    throw new Exception(XML_ERROR_VENDOR_NUMBER_ASN_PO);
                }

                // This first read of the lines is used only for validation; the over-receipt
                // processing runs under the same version condition that added the new over-receipt
                // field to the query.
                JArray joReceiptLineFilterSelectArr = _bIfUseAPI ? GetReturnJArrayByAPI(sWebServiceURl): GetReturnJArray(string.Empty, sWebServiceURl);
                if (_vBCVersion.Validate(">=", "16") && _vPRIVARAExtVersion.Validate(">=", "8.5.2.51"))
                {
                    ProcessOverReceiptFields(ref joReceiptLineFilterSelectArr);
                }

                //match cross reference
                if (_vPRIVARAExtVersion.Validate(">=", "8.5.0.33"))
                {
                    CheckItemCrossRef(xmlDetailList, BSP_FIELD_VENDOR, sPartnerId, sPurchaseType, sPurchaseDocNo, joReceiptLineFilterSelectArr);
                }

                // SOI keeps the lines as sent and adds a duplicate check on the XML alone. The
                // four other ASN types skip that check, but sum their lines and validate pack
                // quantities. Any other transaction type gets none of these checks and still
                // continues to the header update.
                switch (sPurchaseType)
                {
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOI:
                        CheckDuplicateItemWithoutLineNum(xmlDetailList);
                        CheckDuplicateItemWithoutLineNumIn855(xmlDetailList, joReceiptLineFilterSelectArr, sPurchaseDocNo);
                        ValidateLine_810P_856_944_945TO(xmlDetailList, joReceiptLineFilterSelectArr, sPurchaseType, bIfPartnerEnabled, sPurchaseDocNo);
                        // Runs after line validation and before any summing or keying, so that
                        // every detail node carries a lineNumber element by the time later steps
                        // match on it.
                        CheckLineNumber(xmlDetailList, joReceiptLineFilterSelectArr);
                        if (xmlLotList.Count > 0)
                        {
                            UpdateQtyPerUOMNode(xmlDetailList, joReceiptLineFilterSelectArr, sPurchaseType);
                            ValidateLot(xmlLotList, xmlDetailList);
                        }
                        break;
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI:
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI:
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP:
                    case TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP:
                        CheckDuplicateItemWithoutLineNumIn855(xmlDetailList, joReceiptLineFilterSelectArr, sPurchaseDocNo);
                        ValidateLine_810P_856_944_945TO(xmlDetailList, joReceiptLineFilterSelectArr, sPurchaseType, bIfPartnerEnabled, sPurchaseDocNo);
                        CheckLineNumber(xmlDetailList, joReceiptLineFilterSelectArr);

                        // From here on, xmlDetailList holds the summed lines, so lot checks,
                        // purchase line updates and package matching all see totals rather than
                        // the individual lines that were sent.
                        xmlDetailList = Sum945OrASNLineByKey(xmlDetailList, false, true);

                        ValidatePackQty(sPurchaseType, xmlDetailList, "quantity");

                        // Lot checks for these types run after summing, so lot quantities are
                        // compared with the merged line quantities.
                        if (xmlLotList.Count > 0)
                        {
                            UpdateQtyPerUOMNode(xmlDetailList, joReceiptLineFilterSelectArr, sPurchaseType);
                            ValidateLot(xmlLotList, xmlDetailList);
                        }
                        break;
                }

                // The header JSON built here is also the source of the document and posting dates
                // that CreateSalesInvoice receives later.
                PreparePurchaseHeaderJson(xmlHeadNode, joPurchaseHeaderJsonObj, sPurchaseType);

                UpdateOrder(joPurchaseHeaderJsonObj, sModifyPurchaseHeaderUrl, jPODocument[XML_PO_ODATA_ETAG].ToString());

                // The lines are read again after the header update, so that the later line updates
                // and drop-shipment handling work on data read after that change rather than
                // before it.
                joReceiptLineFilterSelectArr = _bIfUseAPI ? GetReturnJArrayByAPI(sWebServiceURl) : GetReturnJArray(string.Empty, sWebServiceURl);
                if (_vBCVersion.Validate(">=", "16") && _vPRIVARAExtVersion.Validate(">=", "8.5.2.51"))
                {
                    ProcessOverReceiptFields(ref joReceiptLineFilterSelectArr);
                }

                // joTransferLineArr holds the lines of the second read and is what the sales order
                // lookups, drop-shipment grouping and lot copying use.
                JArray joTransferLineArr = new JArray();
                joTransferLineArr.Merge(joReceiptLineFilterSelectArr);

                // Each distinct, non-empty sales order number on the purchase lines is visited
                // once. Its sales order header is patched with the ASN type, and orders for which
                // CheckSOExisted returns null are skipped.
                foreach (string sdrop in joTransferLineArr.Where(x => ((JObject)x).ContainsKey(XML_PO_LINE_SALES_ORDER_NUMBER) && !string.IsNullOrEmpty(x[XML_PO_LINE_SALES_ORDER_NUMBER].ToString())).Select(y => y[XML_PO_LINE_SALES_ORDER_NUMBER].ToString()).Distinct().ToList())
                {
                    JToken jSOHeader = CheckSOExisted(sdrop, false, true);
                    if (jSOHeader != null)
                    {
                        JObject SOJHeader = new JObject();
                        AddASNType(sPurchaseType, SOJHeader);
                        var sModifySalesHeaderUrl = "PRIVARASalesDocument" + string.Format("(documentType='Order',number='{0}')", sdrop.ToURLString());
                        UpdateOrder(SOJHeader, sModifySalesHeaderUrl, jSOHeader[XML_PO_ODATA_ETAG].ToString());
                    }
                }

                UpdateLineForPO(xmlDetailList, sPurchaseType, joReceiptLineFilterSelectArr, sPurchaseDocNo, bIfPartnerEnabled);

                // Returns the drop-shipment lines grouped by sales order number and sets
                // bDropShipment only when at least one such line exists.
                Dictionary<string, List<Dictionary<int, XmlNode>>> dropShipmentList = CheckDropShipment(xmlDetailList, ref bDropShipment, joTransferLineArr);

                // Drop-shipment lots go to the sales orders first; the purchase lots are processed
                // afterwards from the original lot nodes, which ProcessOrderDropShipment does not
                // alter because it works on clones.
                if (xmlLotList.Count > 0)
                {
                    ProcessOrderDropShipment(joTransferLineArr, xmlLotList, sPurchaseDocNo, xmlDetailList);
                    ProcessPurchaseLotSerial(xmlLotList, sPurchaseDocNo, xmlDetailList);
                }

                // The receipt request carries only the purchase document number; the response
                // supplies the receipt number and, for drop shipments, the posted sales shipment
                // numbers.
                JObject joPurchaseReceiptJson = new JObject();
                joPurchaseReceiptJson[XML_PO_PURCHASE_DOC_NO] = sPurchaseDocNo;
                string sPurchaseReceiptUrl = XML_CREATE_RECEIPT_URL;
                JObject joPurchaseReceiptObj = CreatePurchaseDoc(joPurchaseReceiptJson, sPurchaseReceiptUrl);

                WriteDocWarningMessage(_WarningMessageList, sPurchaseType, sPurchaseDocNo.ToString(), sPurchaseDocNo.ToString());

                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_PURCHASE_RECEIPT, joPurchaseReceiptObj["number"].ToString(), joPurchaseReceiptObj["number"].ToString()));

                // The sales shipment handling below runs only when the receipt response names at
                // least one posted sales shipment.
                if (joPurchaseReceiptObj[XML_POSTED_SALES_SHIPMENT_NO] != null && !string.IsNullOrEmpty(joPurchaseReceiptObj[XML_POSTED_SALES_SHIPMENT_NO].ToString()))
                {
                    // For SOPI and SOTPI the packs are top-level nodes, so each package item is
                    // stamped with the sales order number and line number of its detail line.
                    // Every package item must match a detail line, or xmlDetailTemp is null and
                    // the next statement throws.
                    if (sPurchaseType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI || sPurchaseType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI)
                    {
                        foreach (XmlNode node in xmlPackList)
                        {
                            foreach (XmlNode xmlItemNode in node.SelectNodes($"descendant::Item"))
                            {
                                // A package item is matched to a detail line by item number and
                                // line number, the key the detail lines were merged by, so an item
                                // split over several packages finds its merged line.
                                var xmlDetailTemp = xmlDetailList.FirstOrDefault(x => x[XML_PO_ITEM_NO].InnerText == xmlItemNode[XML_PO_ITEM_NO].InnerText &&
                                                                                        GetNodeValue(x, "lineNumber") == GetNodeValue(xmlItemNode, "lineNumber"));
                                CreateChildNode(xmlItemNode, XML_PO_LINE_SALES_ORDER_NUMBER, xmlDetailTemp[XML_PO_LINE_SALES_ORDER_NUMBER].InnerText);
                                CreateChildNode(xmlItemNode, XML_PO_LINE_SALES_ORDER_LINE_NUMBER, xmlDetailTemp[XML_PO_LINE_SALES_ORDER_LINE_NUMBER].InnerText);
                            }
                        }
                    }
                    else if (sPurchaseType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP || sPurchaseType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
                    {
                        xmlPackList.Clear();
                        foreach (XmlNode node in xmlDetailList)
                        {
                            var childNodes = node.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_PACK)).Cast<XmlNode>().ToList();
                            xmlPackList.AddRange(childNodes);
                        }
                    }

                    // The shipment numbers arrive as one semicolon-separated string; for example
                    // "A;B;A;" splits into A, B, A and an empty entry, and removing empties and
                    // duplicates leaves A and B.
                    foreach (var sPostedSalesShipmentNo in joPurchaseReceiptObj[XML_POSTED_SALES_SHIPMENT_NO].ToString().Trim().Split(';').Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList())
                    {
                        dicSourceRefLineDescrition.Clear();
                        // SOI shipments get no package processing; only their status line is
                        // added.
                        if (sPurchaseType != TRANSACTION_ADVANCE_SHIP_NOTICE_SOI)
                        {
                            var sNo = string.Empty;
                            var sFilter = "?$filter=number eq '" + sPostedSalesShipmentNo + "'";
                            var jSalesShipmentHeader = GetReturnJTokenByEntry(sFilter, "PRIVARAShipment");
                            sNo = jSalesShipmentHeader["orderNo"].ToString();
                            // Only detail lines belonging to this shipment's sales order are
                            // collected. Two merged lines with the same sales line number would
                            // make Dictionary.Add throw an ArgumentException.
                            foreach (var node in xmlDetailList.Where(x => x[XML_PO_LINE_SALES_ORDER_NUMBER].InnerText == sNo))
                            {
                                dicSourceRefLineDescrition.Add(string.Concat("LN|", node[XML_PO_LINE_SALES_ORDER_LINE_NUMBER].InnerText), node["description"].InnerText);
                            }
                            ProcessPackage(xmlPackList, sPostedSalesShipmentNo, sPurchaseType, dicSourceRefLineDescrition, sNo, "quantity");
                        }
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_SALES_SHIPMENT, sPostedSalesShipmentNo, sPostedSalesShipmentNo));
                    }

                    // Sales invoices are created only when a drop-shipment line exists, the
                    // setting is on and shipments were posted. The dates come from the header JSON
                    // and are passed as null when absent.
                    if (bDropShipment & bCreateSalesInvoice)
                    {
                        CreateSalesInvoice(dropShipmentList, xmlHeadNode, joPurchaseHeaderJsonObj[XML_SALESDOCUMENT_DATE]?.ToString(), joPurchaseHeaderJsonObj[XML_POSTING_DATE]?.ToString());
                    }
                }

                //Create Invoice Part
                if (bCreatePostedInvoice)
                {
                    JObject joPurchaseInvoiceJson = new JObject();
                    joPurchaseInvoiceJson[XML_PO_PURCHASE_DOC_NO] = sPurchaseDocNo;
                    string sPurchaseInvoiceUrl = XML_CREATE_INVOICE_URL;
                    JObject joPurchaseInvoiceObj = CreatePurchaseDoc(joPurchaseInvoiceJson, sPurchaseInvoiceUrl);
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_PURCHASE_INVOICE, joPurchaseInvoiceObj["number"].ToString(), joPurchaseInvoiceObj["number"].ToString()));
                }

            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, so the method-ended log entry is written
                // only when the whole flow succeeds.
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// For each sales order in the grouping, this method updates the header dates if any are
        /// given and sets the quantity to invoice on each drop-shipment line. It then passes the
        /// order's lines that are not in the export to UpdateLineNotInExport and creates and
        /// reports a posted sales invoice.
        /// </summary>
        private void CreateSalesInvoice(Dictionary<string, List<Dictionary<int, XmlNode>>> dropShipmentList, XmlNode xHeader, string sDocumentDate, string sPostingDate)
        {
            const string sMethodName = "CreateSalesInvoice()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            try
            {
                foreach (var sdropShipment in dropShipmentList.Keys)
                {
                    // First() throws an InvalidOperationException when no sales order with this
                    // number is returned; the returned header supplies the etag for the date
                    // update.
                    var completeJEtag = GetReturnJArray(string.Empty, string.Format("PRIVARASalesDocument?$filter=documentType eq 'Order' and number eq '{0}'&$select=number", sdropShipment.ToURLString())).First();
                    string sModifyHeaderUrl = "PRIVARASalesDocument" + string.Format("(documentType='Order',number='{0}')", sdropShipment.ToURLString());
                    JObject jDocJsonObj = new JObject();
                    JArray jITemArr = new JArray();
                    if (!string.IsNullOrEmpty(sDocumentDate))
                    {
                        jDocJsonObj[XML_SALESDOCUMENT_DATE] = sDocumentDate;
                    }

                    if (!string.IsNullOrEmpty(sPostingDate))
                    {
                        jDocJsonObj[XML_POSTING_DATE] = sPostingDate;
                    }

                    // The header is patched only when at least one date is present, so no update
                    // call is made when both are empty.
                    if (!string.IsNullOrEmpty(sDocumentDate) || !string.IsNullOrEmpty(sPostingDate))
                    {
                        UpdateOrder(jDocJsonObj, sModifyHeaderUrl, completeJEtag[XML_PO_ODATA_ETAG].ToString());
                    }     
                   
                    if (_bIfUseAPI)
                    {
                        jITemArr = GetReturnJArrayByAPI("salesOrderLines?$filter=documentNumber eq '" + sdropShipment + "' and documentType eq 'Order'");
                    }
                    else
                    {
                       jITemArr = GetReturnJArray(string.Empty, string.Format(XML_PO_SALES_ORDER_LINE_URL, sdropShipment));
                    }
                    List<XmlNode> sxmlLineNode = new List<XmlNode>();
                    List<ChildBatchRequest> childBatchArr = new List<ChildBatchRequest>();

                    // Each entry is a single-pair dictionary whose key is the sales order line
                    // number and whose value is the cloned detail node, so First() reads that one
                    // pair.
                    foreach (var item in dropShipmentList[sdropShipment])
                    {
                        JObject jDataAttributes = new JObject();
                        // The detail quantity is parsed with the current culture; text that is not
                        // a decimal throws a FormatException and stops the invoice for this and
                        // all later sales orders.
                        jDataAttributes[FIELD_QTY_TO_INVOICE] = decimal.Parse(item.Values.First()["quantity"].InnerText);
                        var sSalesOrderNumberTemp = item.Values.First()["number"].InnerText;
                        var iSalesOrderLineNumber = item.Keys.First();
                        JObject matchedToken = GetMatchedLine(jITemArr, sSalesOrderNumberTemp, iSalesOrderLineNumber.ToString(), false, false);

                        if (_bIfUseAPI)
                        {
                            childBatchArr.Add(new ChildBatchRequest(jDataAttributes, string.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, sdropShipment.ToURLString(), iSalesOrderLineNumber), matchedToken[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                        }
                        else
                        {
                            UpdateOrder(jDataAttributes, string.Format(XML_PO_UPDATE_SALES_ORDER_LINE_URL, sdropShipment.ToURLString(), iSalesOrderLineNumber), matchedToken[XML_PO_ODATA_ETAG].ToString());
                        }
                        sxmlLineNode.Add(item.Values.First());
                    }
                    
                    // In API mode the line updates are queued and sent in one batch after all
                    // lines are prepared; in OData mode each line was already updated inside the
                    // loop.
                    if (_bIfUseAPI)
                    {
                        BatchRequest(childBatchArr, true);
                    }

                    // Sales order lines that no exported drop-shipment node covers are found and
                    // updated under the same "Sales Invoice" label before the invoice is created.
                    var jItemArrInRunSo = FindItemNotInTxnExport(jITemArr, sxmlLineNode, "Sales Invoice");

                    UpdateLineNotInExport(jItemArrInRunSo, sdropShipment, "Sales Invoice");

                    JObject joPostedCreateSalesInvoice = new JObject();
                    joPostedCreateSalesInvoice[XML_PO_SALES_ORDER_NUMBER] = sdropShipment;
                    string sPurchaseInvoiceUrl = XML_PO_CREATE_SALES_INVOICE_URL;
                    JObject joPurchaseInvoiceObj = CreatePurchaseDoc(joPostedCreateSalesInvoice, sPurchaseInvoiceUrl);

                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_PO_POSTED_SALES_INVOICE, joPurchaseInvoiceObj[XML_PO_POSTED_SALES_INVOICE_NUMBER].ToString(), joPurchaseInvoiceObj[XML_PO_POSTED_SALES_INVOICE_NUMBER].ToString()));
                }
            }
            catch
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        private Dictionary<string, List<Dictionary<int, XmlNode>>> CheckDropShipment(List<XmlNode> xmlDetailsList, ref bool bDropShipment, JArray jItemArr)
        {
            const string sMETHODNAME = "CheckDropShipment()";
            LogMethodStarted(_sCLASS_NAME, sMETHODNAME);
            Dictionary<string, List<Dictionary<int, XmlNode>>> dropShipmentList = new Dictionary<string, List<Dictionary<int, XmlNode>>>();
            foreach (var xmlDetailTemp in xmlDetailsList)
            {
                var sDocumentNumber = xmlDetailTemp["number"].InnerText;
                var sLineNumber = xmlDetailTemp["lineNumber"].InnerText;

                var jItemTemp = GetMatchedLine(jItemArr, sDocumentNumber, sLineNumber, false, false);

                if (jItemTemp[XML_PO_LINE_DROP_SHIPMENT] != null && jItemTemp[XML_PO_LINE_DROP_SHIPMENT].ToString().ToLower() == "true")
                {
                    // The detail node is cloned, so the sales order children added below do not
                    // change the request node that other steps still read.
                    XmlNode tempNode = xmlDetailTemp.Clone();
                    Dictionary<int, XmlNode> keyValuePairs = new Dictionary<int, XmlNode>();
                    List<Dictionary<int, XmlNode>> dictionaries = new List<Dictionary<int, XmlNode>>();
                    // The flag is only ever set to true here, so it stays as the caller
                    // initialised it when no line is a drop shipment.
                    bDropShipment = true;
                    var sSalesOrderNumber = jItemTemp[XML_PO_LINE_SALES_ORDER_NUMBER].ToString();
                    var sSalesOrderLineNumber = jItemTemp[XML_PO_LINE_SALES_ORDER_LINE_NUMBER].ToString();

                    CreateChildNode(tempNode, XML_PO_LINE_SALES_ORDER_NUMBER, sSalesOrderNumber);
                    CreateChildNode(tempNode, XML_PO_LINE_SALES_ORDER_LINE_NUMBER, sSalesOrderLineNumber);
                    // int.Parse throws a FormatException if the sales order line number is not an
                    // integer.
                    keyValuePairs.Add(int.Parse(sSalesOrderLineNumber), tempNode);
                    dictionaries.Add(keyValuePairs);
                    if (dropShipmentList.ContainsKey(sSalesOrderNumber) == true)
                    {
                        dropShipmentList[sSalesOrderNumber].Add(keyValuePairs);
                    }
                    else
                    {
                        dropShipmentList.Add(sSalesOrderNumber, dictionaries);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHODNAME);
            return dropShipmentList;
        }

        /// <summary>
        /// Clears lot and serial data on the order first. Then, for each drop-shipment detail line,
        /// it clones the lots whose sourceRefNo equals that line's number and retargets the clones
        /// to the linked sales line. It clears that sales line's lot data and writes the clones to
        /// the sales order.
        /// </summary>
        private void ProcessOrderDropShipment(JArray ItemArr, List<XmlNode> xmlLotList, string sOrderNumber, List<XmlNode> xmlDetailsList)
        {
            const string sMETHODNAME = "ProcessOrderDropShipment()";
            LogMethodStarted(_sCLASS_NAME, sMETHODNAME);
            ClearLotSerialOnTO(sOrderNumber, xmlDetailsList);
            foreach (var item in xmlDetailsList)
            {
                var sDocumentNumber = item["number"].InnerText;
                var sItemNumber = item["lineNumber"].InnerText;
                JObject joMatchedLineItem = GetMatchedLine(ItemArr, sDocumentNumber, sItemNumber, false, false);

                // Lots are matched on the detail line's lineNumber value and cloned, so rewriting
                // sourceRefNo below leaves the original lots pointing at the purchase line for the
                // purchase lot processing that follows.
                var xmlLotListTemp = xmlLotList.Where(e => e[FIELD_SOURCE_REF_NO].InnerText == sItemNumber).Select(e => e.Clone()).ToList();
                if (joMatchedLineItem[XML_PO_LINE_DROP_SHIPMENT] != null && joMatchedLineItem[XML_PO_LINE_DROP_SHIPMENT].ToString().ToLower() == "true")
                {
                    var sSalesOrderNumber = joMatchedLineItem[XML_PO_LINE_SALES_ORDER_NUMBER].ToString();
                    var sSalesOrderLineNumber = joMatchedLineItem[XML_PO_LINE_SALES_ORDER_LINE_NUMBER].ToString();
                    if (xmlLotListTemp.Count > 0)
                    {
                        xmlLotListTemp.ForEach(e =>
                        {
                            e[FIELD_SOURCE_REF_NO].InnerText = sSalesOrderLineNumber;
                        });
                        ClearLotSerialSO(sSalesOrderNumber, sSalesOrderLineNumber);
                        ProcessLotSerial(xmlLotListTemp, sSalesOrderNumber, xmlDetailsList, null, true);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHODNAME);
        }

        /// <summary>
        /// Only detail nodes without a lineNumber element are touched. Each is matched to an order
        /// line from its document number and whatever GetNodeValue returns for the missing element,
        /// and the matched line's number is appended as a new lineNumber child.
        /// </summary>
        private void CheckLineNumber(List<XmlNode> xmlDetailsList, JArray ja)
        {
            const string sMethodName = "CheckLineNumber()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            if (xmlDetailsList.Where(x => x["lineNumber"] == null).ToList().Count > 0)
            {
                foreach (var xmlDetail in xmlDetailsList)
                {
                    if (xmlDetail["lineNumber"] == null)
                    {
                        var sDocumentNumber = GetNodeValue(xmlDetail, "number");
                        var sLineNumber = GetNodeValue(xmlDetail, "lineNumber");
                        JObject jLineTracking = GetMatchedLine(ja, sDocumentNumber, sLineNumber, false, false);
                        XmlNode lineNumberNode = xmlDetail.OwnerDocument.CreateElement("lineNumber");
                        lineNumberNode.InnerText = jLineTracking["lineNumber"].ToString();
                        // The new element is appended at the end of the node; lookups by element
                        // name still find it regardless of its position.
                        xmlDetail.AppendChild(lineNumberNode);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Checks lots in order: duplicates, then lot quantities against the lines, then each lot's
        /// own fields. CreateASN passes no transaction type, so there only the serial-or-lot,
        /// sourceRefNo and serial quantity rules apply.
        /// </summary>
        private void ValidateLot(List<XmlNode> lstLotNode, List<XmlNode> lstLineNode, string sTxnType = null, Dictionary<string, JToken> dicItemNoWithTrackingCode = null)
        {
            const string sMethodName = "ValidateLot()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            CheckLotDup(lstLotNode);
            CheckIfLotQtyExceed(lstLotNode, lstLineNode, "quantity");
            foreach (var lot in lstLotNode)
            {
                if (lot[XML_SERIALNO] == null && lot[XML_LOTNO] == null)
                {
                    throw new Exception("Please provide Serial No. or Lot No.!");
                }
                if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT || sTxnType == TXN_POST_TRANSFER_ORDER_TO_SHIPMENT)
                {
                    if (lot["itemNo"] == null)
                    {
                        throw new Exception("Item No. is required!");
                    }
                    if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT)
                    {
                        if (string.IsNullOrEmpty(lot["quantity"]?.InnerText))
                        {
                            throw new Exception("Quantity is required!");
                        }
                    }
                    // The tracking dictionary must be supplied and must contain every lot's item
                    // number for transfer types; otherwise the indexer throws a
                    // NullReferenceException or a KeyNotFoundException instead of the validation
                    // message.
                    if (lot[XML_SERIALNO] == null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()] != null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()]["snTransferTracking"].ToString().ToUpper().Trim() == XML_FIELD_VALUE)
                    {
                        throw new Exception(XML_TRANFER_PROVIDE_SERIAL_NUMBER);
                    }
                    if (lot[XML_LOTNO] == null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()] != null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()]["lotTransferTracking"].ToString().ToUpper().Trim() == XML_FIELD_VALUE)
                    {
                        throw new Exception(XML_TRANFER_PROVIDE_LOT_NUMBER);
                    }
                }
                if (sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE)
                {
                    if (lot["itemNo"] == null)
                    {
                        throw new Exception("Item No. is required!");
                    }
                    if (lot[XML_SERIALNO] == null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()] != null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()]["snPurchaseInboundTracking"].ToString().ToUpper().Trim() == XML_FIELD_VALUE)
                    {
                        throw new Exception(XML_TRANFER_PROVIDE_SERIAL_NUMBER);
                    }
                    if (lot[XML_LOTNO] == null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()] != null && dicItemNoWithTrackingCode[lot["itemNo"].InnerText.Trim()]["lotPurchaseInboundTracking"].ToString().ToUpper().Trim() == XML_FIELD_VALUE)
                    {
                        throw new Exception(XML_TRANFER_PROVIDE_LOT_NUMBER);
                    }
                }
                if (lot[FIELD_SOURCE_REF_NO] == null)
                {
                    throw new Exception("Please provide sourceRefNo.");
                }
                // A missing quantity counts as one and the sign is ignored, so with a serial
                // number -1, 0 and 1 pass while 2 or -2 fails.
                decimal qty = lot["quantity"] == null ? decimal.One : Math.Abs(decimal.Parse(lot["quantity"].InnerText));
                if (lot[XML_SERIALNO] != null && qty > decimal.One)
                {
                    throw new Exception("Quantity should be -1,0,1 when serial number provided.");
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #endregion
    }
    #endregion
}
