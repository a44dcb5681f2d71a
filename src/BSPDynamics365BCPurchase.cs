/*
 * Creates and posts purchase documents on a remote service from XML header and line nodes, and
 * undoes its own remote changes when a step fails. CreatePurchaseInvoice validates the lines,
 * creates a standalone invoice header, adds its lines, can check the total and release the
 * invoice, and deletes the header if anything throws. PostPurchaseOrderToInvoice updates an
 * existing order from the XML, posts a receipt when allowed and then an invoice. On failure it
 * deletes the lines it inserted and can call RollBackPurchaseOrder, which writes back the header
 * and line values read before the update. Shared fields steer every path: _bIfUseAPI picks batched
 * API requests over one OData request per line, _sPurchaseOrderStatus decides whether a released
 * order must be reopened before edits and released afterwards, and results are appended to
 * _ResponseStatusList and _WarningMessageList.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Xml;
    using Newtonsoft.Json.Linq;
    using Obdalia.Int.Platform.BSPPlugin;

    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region PO
        /// <summary>
        /// Every remote write comes after the duplicate, cross-reference and item code checks, so a
        /// line with an empty "number" fails before any invoice exists. Any exception after the
        /// header is created goes to the catch block, which deletes that header and rethrows.
        /// </summary>
        public void CreatePurchaseInvoice(XmlNode xmlHeaderNode, List<XmlNode> lstLineNode, string sVendorName, string sLineRequestUrl, string sTxnType, string sHeaderRequestUrl, string sVendorInvoiceNo, string sCheckDuplicateUrl, bool bDuplicateInvoiceCheck, bool bUsePartnerSetting, string sExportStandaloneInvoice, string sInvoiceTotalValidation, string sMaxTolerance, string sToleranceGLAccount)
        {
            const string METHOD_NAME = "CreatePurchaseInvoice()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            JObject jLineJsonObj = new JObject();
            Task<string> httpResponseVendor = null;
            string sInvoiceNo;
            string sDocTypeNo = string.Empty;
            // Line numbers start at 10000 and grow by 10000 per XML line, so three lines get
            // 10000, 20000 and 30000. The value left after the loop, 40000 in that case, is what
            // ValidateInvoiceTotalAmount receives.
            int iLineNoCount = 10000;
            // Stays empty until the header is created, and the catch block deletes a document only
            // when it is non-empty. A failure during validation therefore deletes nothing.
            sInvoiceNo = string.Empty;
            try
            {
                // Checks the vendor invoice number twice: against documents of the current
                // transaction type, then against posted purchase invoices.
                if (bDuplicateInvoiceCheck)
                {
                    CheckDuplicatedInv(sVendorInvoiceNo, sCheckDuplicateUrl, sTxnType, sVendorName);
                    CheckDuplicatedInv(sVendorInvoiceNo, XML_CHECK_POSTED_DUPLICATE_URL, XML_POSTED_PURCHASE_INVOICE, sVendorName);
                }

                if (Extension.Validate(_vPRIVARAExtVersion,">=","8.5.0.33"))
                {
                    CheckItemCrossRef(lstLineNode, BSP_FIELD_VENDOR, sVendorName, sTxnType);
                }

                foreach (XmlNode lineNode in lstLineNode)
                {
                    if (string.IsNullOrEmpty(GetNodeValue(lineNode, "number")))
                    {
                        throw new Exception(XML_PO_ITEM_CODE_CANNOT_BE_EMPTY);
                    }
                }

                // The item lookup result for all lines goes into the line validation that follows,
                // before the header JSON is built.
                var dctAllTxnItemJArr = SearchTxnLineItemFromBC(lstLineNode);
                ValidateLine_860_855_810C_812(xmlHeaderNode, lstLineNode, dctAllTxnItemJArr, sTxnType, bUsePartnerSetting);
                PreparePurchaseHeaderJson(xmlHeaderNode, jLineJsonObj, sTxnType);
                // The month and day are joined without zero padding, so single-digit values appear
                // as one digit.
                var sDate = DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Day.ToString();
                // The document date and posting date fall back to today only when the header
                // mapping left them null or empty.
                if (string.IsNullOrEmpty(jLineJsonObj[XML_SALESDOCUMENT_DATE]?.ToString()))
                {

                    jLineJsonObj[XML_SALESDOCUMENT_DATE] = sDate;

                }
                if (string.IsNullOrEmpty(jLineJsonObj[XML_POSTING_DATE]?.ToString()))
                {

                    jLineJsonObj[XML_POSTING_DATE] = sDate;
                }
                // The created header supplies the invoice number used on every line and in the
                // release request. It also supplies the document type, which the catch block needs
                // to build the delete key.
                JObject jCreateInvoice = CreatePurchaseDoc(jLineJsonObj, sHeaderRequestUrl, "Invoice");

                sInvoiceNo = jCreateInvoice["number"].ToString();
                string sID = jCreateInvoice["id"].ToString();
                sDocTypeNo = jCreateInvoice[XML_DOCUMENT_TYPE].ToString();
                List<ChildBatchRequest> lLWithLinePatchchRequest = new List<ChildBatchRequest>();

                foreach (XmlNode lineNodeLine in lstLineNode)
                {
                    JObject jLine = new JObject();
                    // SetItemType runs before PrepareLineJson and puts the line type, document
                    // number and document type on the line.
                    SetItemType(jLine, lineNodeLine, sTxnType, sInvoiceNo, false);

                    PrepareLineJson(lineNodeLine, jLine, sTxnType, null);
                    jLine["lineNumber"] = iLineNoCount;
                    // In API mode the lines are collected and sent in one batch after the loop. In
                    // OData mode each line is posted immediately.
                    if (_bIfUseAPI)
                    {
                        // The unit cost field is set to the parsed directUnitCost only when the
                        // line has an item type and a cross-reference number; otherwise it is 0.
                        // decimal.Parse throws on a non-numeric value, and the catch block then
                        // deletes the header.
                        if (jLine[BSP_FIELD_ITEM_TYPE] == null)
                        {
                            jLine[XML_PRIVARA_EDI_UNIT_COST] = 0;
                        }
                        else if (jLine[XML_CROSS_REFERENCE_NUMBER] != null)
                        {
                            jLine[XML_PRIVARA_EDI_UNIT_COST] = decimal.Parse(GetNodeValue(lineNodeLine, "directUnitCost").ToString());
                        }
                        else
                        {
                            jLine[XML_PRIVARA_EDI_UNIT_COST] = 0;
                        }
                        lLWithLinePatchchRequest.Add(new ChildBatchRequest(jLine, "purchaseOrderLines", null, REQUEST_METHOD_POST));
                    }
                    else
                    {
                        CreatePurchaseDoc(jLine, sLineRequestUrl, "Invoice");
                    }
                    iLineNoCount += 10000;
                }

                if (_bIfUseAPI)
                {
                    // Sends all queued lines in one batch. Nothing is sent in API mode until every
                    // line has been built without error.
                    BatchRequest(lLWithLinePatchchRequest, true);
                }

                if (!string.IsNullOrEmpty(sInvoiceTotalValidation) && sInvoiceTotalValidation == MATCH_INVOICE_TO_INVOICE_TOTAL && Extension.Validate(_vPRIVARAExtVersion,">=", "8.12.0.49"))
                {
                    List<int> lstInsertedLine = new List<int>();
                    string sAmountIncludingVAT = GetNodeValue(xmlHeaderNode, FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE);
                    bool bIfNativeError = false;
                    ValidateInvoiceTotalAmount(sInvoiceNo, sAmountIncludingVAT, sMaxTolerance, sToleranceGLAccount, sLineRequestUrl, true, iLineNoCount, ref lstInsertedLine, ref lstLineNode, ref bIfNativeError);
                }
                
                // Releases the invoice when the export setting is empty or its upper-cased value
                // equals the released constant. Any other value leaves the invoice unreleased.
                if (string.IsNullOrEmpty(sExportStandaloneInvoice) || sExportStandaloneInvoice.ToUpper() == STANDALONEINVOICE_RELEASED)
                {
                    JObject jReleasRequestJson = new JObject();
                    string sReleaseRequestURL = XML_RELEASE_PURCHASE_DOCUMENT_URL;
                    jReleasRequestJson[XML_PO_PURCHASE_DOC_NO] = sInvoiceNo;
                    CreatePurchaseDoc(jReleasRequestJson, sReleaseRequestURL, null);
                }
                // Warnings and the OK status are recorded only after all remote steps have
                // succeeded.
                WriteDocWarningMessage(_WarningMessageList, sTxnType, sInvoiceNo.ToString(), sInvoiceNo.ToString());
                _ResponseStatusList.Add(new ResponseStatus(BSPDynamics365BC.StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sTxnType, sInvoiceNo.ToString(), sInvoiceNo.ToString(), ""));
            }
            catch (Exception ex)
            {
                LogException(ex);
                //Delete Invoice
                if (!string.IsNullOrEmpty(sInvoiceNo))
                {
                    // The delete key combines the document type read from the created header with
                    // the URL-encoded invoice number.
                    string sDeleteRequest = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, "PRIVARAPurchaseOrderDoc", "documentType='" + sDocTypeNo + "', number='" + Str.ToURLString(sInvoiceNo) + "'");
                    httpResponseVendor = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sDeleteRequest, false);
                    httpResponseVendor.GetAwaiter().GetResult();
                }
                // A bare throw rethrows the original exception, so callers see the first failure
                // and not the cleanup.
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// bIfNativeBCField switches the output field names for item type, document number and
        /// document type between two naming styles. When bCreditMemo is true, the item type is read
        /// from the XML node under the native name.
        /// </summary>
        private void SetItemType(JObject jLine, XmlNode xmlLineNode, string sTxnType, string sDocumentNo, bool bIfNativeBCField = false, bool bCreditMemo=false)
        {
            const string METHOD_CAEATEPOINVOICELINE = "SetItemType()";
            LogMethodStarted(_sCLASS_NAME, METHOD_CAEATEPOINVOICELINE);
            string sItemTypeField = (bIfNativeBCField ? BSP_FIELD_ITEM_TYPE_NATIVE : BSP_FIELD_ITEM_TYPE );
            string sDocNoField = (bIfNativeBCField ? "Document_No" : "documentNumber");
            string sDocTypeField = (bIfNativeBCField ? XML_DOCUMENT_TYPE_NATIVE : XML_DOCUMENT_TYPE);

            string sItemType = GetNodeValue(xmlLineNode, (bCreditMemo? BSP_FIELD_ITEM_TYPE_NATIVE: BSP_FIELD_ITEM_TYPE));
            // A line without an item type defaults to "Item". For example, an empty type node
            // produces the value "Item" in the chosen type field.
            if (string.IsNullOrEmpty(sItemType))
            {
                jLine[sItemTypeField] = "Item";
            }
            else
            {
                jLine[sItemTypeField] = sItemType;
            }
            jLine[sDocNoField] = sDocumentNo;
            // The invoice and order cases always write the non-native document type field, while
            // the credit memo case uses the field picked by bIfNativeBCField. Any other
            // transaction type leaves the document type unset.
            switch (sTxnType)
            {
                case XML_PURCHASE_INVOICE:
                    jLine[XML_DOCUMENT_TYPE] = "Invoice";
                    break;

                case "Purchase Order Acknowledgement":
                case "Purchase Order Change":
                case XML_POSTED_PURCHASE_INVOICE:
                    jLine[XML_DOCUMENT_TYPE] = "Order";
                    break;

                case XML_PURCHASE_CREDIT_MEMO:
                    jLine[sDocTypeField] = "Credit Memo";
                    break;
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_CAEATEPOINVOICELINE);
        }

        

        /// <summary>
        /// Works on an existing order sNo: it applies header and line values from the XML, adds
        /// lines not yet on the order if allowed, then posts a receipt when needed and finally an
        /// invoice.
        /// </summary>
        public void PostPurchaseOrderToInvoice(XmlNode xmlHeaderNode, List<XmlNode> lstLineNode, List<XmlNode> lstLotNode, string sNo, string sTxnType,
            string sHeaderUpdateUrl, string sLineDetailUrl, JToken jExistedHeader, string sVendorInvoiceNo, string sCheckDuplicateUrl, bool bUsePartnerSetting,
            bool bCreateReceiptAndInvoice, string sVendorNo, string sInvoiceTotalValidation, string sInvoiceAmount, string sMaxTolerance, string sToleranceGLAccount)
        {
            const string METHOD_NAME = "PostPurchaseOrderToInvoice()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            JObject jCreateInvoiceHeaderJsonObj = new JObject(), jCreatedReceiptHeaderJsonObj, jCreatedInvoiceHeaderJsonObj;
            JArray jArrLineDetailJsonObj;
            // Holds the order lines as read before any header or line update. It drives
            // drop-shipment detection and the completely-received check.
            JArray jArrOriginExistedLine = new JArray();
            // Holds the pre-update line snapshot that RollBackPurchaseOrder restores when invoice
            // total validation fails.
            JArray jInvoiceTotal = new JArray();
            List<XmlNode> lstAdditionalLineNode = new List<XmlNode>();
            // Line numbers added to the order during this call, so the catch block can delete them
            // again.
            List<int> lstInsertedLine = new List<int>();
            Dictionary<string, List<Dictionary<int, XmlNode>>> dctSONoAndxmlLineNode = new Dictionary<string, List<Dictionary<int, XmlNode>>>();
            // bIfDuplicatedInvoice is true only while ValidateInvoiceTotalAmount runs, so a
            // rollback happens only for failures inside that call. bIfQtyToReceivexZero records
            // that the catch block reopened the order, so the order is released again afterwards.
            bool bOriginalIfHasDropshipment = false, bIfDuplicatedInvoice = false, bIfInvoiceCreated = false, bIfQtyToReceivexZero = false;
            int iLineNoCount = 0;

            try
            {
                CheckDuplicatedInv(sVendorInvoiceNo, sCheckDuplicateUrl, sTxnType, sVendorNo);

                // Line details come from the API endpoint or the OData endpoint, depending on
                // _bIfUseAPI. The same choice repeats at every later refresh.
                jArrLineDetailJsonObj = _bIfUseAPI ? GetReturnJArrayByAPI(sLineDetailUrl) : GetReturnJArray("", sLineDetailUrl);

                if (!string.IsNullOrEmpty(sInvoiceTotalValidation) && sInvoiceTotalValidation == MATCH_INVOICE_TO_INVOICE_TOTAL &&  Extension.Validate(_vPRIVARAExtVersion,">=","8.12.0.49"))
                {
                    // The snapshot is taken before anything is changed, so it can serve as the
                    // rollback source.
                    jInvoiceTotal = _bIfUseAPI ? GetReturnJArrayByAPI(string.Format(XML_PO_UPDATE_API_PURCHASE_HEADER_URL, sNo)) : GetReturnJArray("", string.Format(XML_PO_UPDATE_PURCHASE_LINES_URL, sNo));
                }

                // Fills lstAdditionalLineNode by ref with XML lines that need to be added to the
                // order.
                bool bIfAdditionalNonItem = CheckAdditionalNonItemLine(lstLineNode, sNo, jArrLineDetailJsonObj, ref lstAdditionalLineNode);

                if (bIfAdditionalNonItem)
                {
                    // A released order must be reopened before lines can be added. jExistedHeader
                    // is then re-read by ref so its status and ETag match the reopened order.
                    if (_sPurchaseOrderStatus == XML_STATUS_RELEASED & bCreateReceiptAndInvoice)
                    {
                        JObject jReOpenJson = new JObject();
                        string sReOpenRequestURL = XML_PO_RE_OPEN_REQUEST_URL;
                        jReOpenJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                        CreatePurchaseDoc(jReOpenJson, sReOpenRequestURL);
                        CheckOrderMatched(sNo, sTxnType, ref jExistedHeader, "PRIVARAPurchaseOrderDoc");
                    }
                    // Adding lines is refused unless creating the receipt and invoice is enabled.
                    if (!bCreateReceiptAndInvoice)
                    {
                        throw new Exception(MESSAGE_ERROR_ENABLE_CREATE_RECEIPT_AND_INVOICE_FOR_ADDITIONAL_NON_ITEM);
                    }
                }

                // Re-read because the reopen may have changed the lines.
                jArrLineDetailJsonObj = _bIfUseAPI ? GetReturnJArrayByAPI(sLineDetailUrl) : GetReturnJArray("", sLineDetailUrl);
                if (Extension.Validate(_vPRIVARAExtVersion,">=","8.5.2.51"))
                {
                    ProcessOverReceiptFields(ref jArrLineDetailJsonObj);
                }
                if (Extension.Validate(_vPRIVARAExtVersion,">=", "8.5.0.33"))
                {
                    CheckItemCrossRef(lstLineNode, BSP_FIELD_VENDOR, sVendorNo, sTxnType, sNo, jArrLineDetailJsonObj);
                }

                // New lines are added only while the order is Open, which the reopen above ensures
                // for a released order. iLineNoCount and lstInsertedLine are updated by ref for
                // later total validation and cleanup.
                if (bIfAdditionalNonItem && ((jExistedHeader[XML_STATUS]).ToString() == XML_STATUS_OPEN))
                {
                    if (bCreateReceiptAndInvoice)
                    {
                        ProcessAdditionalNonItemLineIn810(lstAdditionalLineNode, sNo, jArrLineDetailJsonObj, ref lstInsertedLine, ref iLineNoCount);
                        // Releases the order again to restore its status. The lines and header are
                        // then re-read so the ETag used by UpdateOrder below is current.
                        if (_sPurchaseOrderStatus == XML_STATUS_RELEASED)
                        {
                            JObject jReleaseJson = new JObject();
                            string sReleaseRequestURL = XML_RELEASE_PURCHASE_DOCUMENT_URL;
                            jReleaseJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                            CreatePurchaseDoc(jReleaseJson, sReleaseRequestURL);
                        }
                        jArrLineDetailJsonObj = _bIfUseAPI ? GetReturnJArrayByAPI(sLineDetailUrl) : GetReturnJArray("", sLineDetailUrl);
                        CheckOrderMatched(sNo, sTxnType, ref jExistedHeader, "PRIVARAPurchaseOrderDoc");
                    }
                    else
                    {
                        throw new Exception(MESSAGE_ERROR_ENABLE_CREATE_RECEIPT_AND_INVOICE_FOR_ADDITIONAL_NON_ITEM);
                    }
                }

                    // All line checks run before the order header or lines are modified. The
                    // lot-related steps run only when lot nodes exist.
                    CheckDuplicateItemWithoutLineNum(lstLineNode);
                    CheckDuplicateItemWithoutLineNumIn855(lstLineNode, jArrLineDetailJsonObj, sNo);
                    ValidateLine_810P_856_944_945TO(lstLineNode, jArrLineDetailJsonObj, sTxnType, bUsePartnerSetting, sNo);
                    CheckLineNumber(lstLineNode, jArrLineDetailJsonObj);
                    if (lstLotNode.Count > 0)
                    {
                        UpdateQtyPerUOMNode(lstLineNode, jArrLineDetailJsonObj, sTxnType);
                        ValidateLot(lstLotNode, lstLineNode, null, null);
                    }

                bool bIfExportSalesInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_SALES_INVOICE_DURING_INVOICE_EXPORT, false, bUsePartnerSetting);

                jArrOriginExistedLine.Merge(jArrLineDetailJsonObj);
                // Returns the XML lines grouped under string keys and sets
                // bOriginalIfHasDropshipment by ref, based on the pre-update snapshot.
                dctSONoAndxmlLineNode = CheckDropShipment(lstLineNode, ref bOriginalIfHasDropshipment, jArrOriginExistedLine);

                PreparePurchaseHeaderJson(xmlHeaderNode, jCreateInvoiceHeaderJsonObj, sTxnType);

                // The header is patched with the ETag from jExistedHeader, which is why that
                // header is refreshed after each reopen or release above.
                UpdateOrder(jCreateInvoiceHeaderJsonObj, sHeaderUpdateUrl, (jExistedHeader[XML_PO_ODATA_ETAG]).ToString());

                // Re-read so UpdateLineForPO sees the lines as they are after the header update.
                jArrLineDetailJsonObj = _bIfUseAPI ? GetReturnJArrayByAPI(sLineDetailUrl) : GetReturnJArray("", sLineDetailUrl);
                
                UpdateLineForPO(lstLineNode, sTxnType, jArrLineDetailJsonObj, sNo, bUsePartnerSetting, bCreateReceiptAndInvoice);

                if (!string.IsNullOrEmpty(sInvoiceTotalValidation) && sInvoiceTotalValidation == MATCH_INVOICE_TO_INVOICE_TOTAL && Extension.Validate(_vPRIVARAExtVersion,">=", "8.12.0.49"))
                {
                    // The flag is set just before and cleared just after validation. If validation
                    // throws, the flag stays true and the catch block rolls back. Later failures
                    // leave it false.
                    bIfDuplicatedInvoice = true;
                    ValidateInvoiceTotalAmount(sNo, sInvoiceAmount, sMaxTolerance, sToleranceGLAccount, sLineDetailUrl, false, iLineNoCount, ref lstInsertedLine, ref lstLineNode, ref bIfInvoiceCreated);
                    bIfDuplicatedInvoice = false;
                }

                // The same JSON, holding only the order number, serves as the request for the
                // receipt and for the invoice.
                JObject jCreateReceiptJsonObj = new JObject();
                jCreateReceiptJsonObj[XML_PO_PURCHASE_DOC_NO] = sNo;
                if (lstLotNode.Count > 0)
                {
                    ProcessOrderDropShipment(jArrOriginExistedLine, lstLotNode, sNo, lstLineNode);
                    ProcessPurchaseLotSerial(lstLotNode, sNo, lstLineNode);
                }

                // True when every snapshot line with a non-blank item type has completelyReceived
                // set to true. Lines with a blank type are ignored, so two received item lines
                // plus one untyped line give true and no receipt is posted.
                bool bCreateInvoiceFromCompletelyReceived = jArrOriginExistedLine.Where(jLine => !string.IsNullOrEmpty(jLine[BSP_FIELD_ITEM_TYPE].ToString().Trim()) && !bool.Parse(jLine[XML_COMPLETETY_RECEIVED].ToString())).Count() == 0;
                if (bCreateReceiptAndInvoice && !bCreateInvoiceFromCompletelyReceived)
                {
                    jCreatedReceiptHeaderJsonObj = CreatePurchaseDoc(jCreateReceiptJsonObj, XML_CREATE_RECEIPT_URL);
                    _ResponseStatusList.Add(
                        new ResponseStatus(BSPDynamics365BC.StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_PURCHASE_RECEIPT, jCreatedReceiptHeaderJsonObj["number"].ToString(), jCreatedReceiptHeaderJsonObj["number"].ToString(), ""));
                    // The receipt can report several shipment numbers separated by ';'. For
                    // example, "S1;S2;S1;" yields statuses for S1 and S2 only, because empty parts
                    // and duplicates are dropped.
                    if (jCreatedReceiptHeaderJsonObj[XML_POSTED_SALES_SHIPMENT_NO] != null && !string.IsNullOrEmpty(jCreatedReceiptHeaderJsonObj[XML_POSTED_SALES_SHIPMENT_NO].ToString()))
                    {
                        foreach (var sNo2 in jCreatedReceiptHeaderJsonObj[XML_POSTED_SALES_SHIPMENT_NO].ToString().Trim().Split(';').Where(e => !string.IsNullOrEmpty(e)).Distinct().ToList())
                        {
                            _ResponseStatusList.Add(
                        new ResponseStatus(BSPDynamics365BC.StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_POSTED_SALES_SHIPMENT, sNo2, sNo2, ""));
                        }
                        // In this branch, sales invoices for drop-shipped lines are created only
                        // when shipment numbers were returned. They use the document and posting
                        // dates from the header JSON.
                        if (bOriginalIfHasDropshipment && bIfExportSalesInvoice)
                        {
                            CreateSalesInvoice(dctSONoAndxmlLineNode, xmlHeaderNode, jCreateInvoiceHeaderJsonObj?[XML_SALESDOCUMENT_DATE]?.ToString(), jCreateInvoiceHeaderJsonObj?[XML_POSTING_DATE]?.ToString());
                        }
                    }

                    jArrLineDetailJsonObj = _bIfUseAPI ? GetReturnJArrayByAPI(sLineDetailUrl) : GetReturnJArray("", sLineDetailUrl);
                    UpdateLineAfterPostReceipt(xmlHeaderNode, lstLineNode, sTxnType, jArrLineDetailJsonObj, sNo, bUsePartnerSetting, bCreateReceiptAndInvoice);
                }
                else
                {
                    if (bOriginalIfHasDropshipment && bIfExportSalesInvoice)
                    {
                        CreateSalesInvoice(dctSONoAndxmlLineNode, xmlHeaderNode, jCreateInvoiceHeaderJsonObj?[XML_SALESDOCUMENT_DATE]?.ToString(), jCreateInvoiceHeaderJsonObj?[XML_POSTING_DATE]?.ToString());
                    }
                    // ValidateInvoiceTotalAmount may set bIfInvoiceCreated by ref. A receipt is
                    // posted here only in that case.
                    if (bIfInvoiceCreated)
                    {
                        jCreatedReceiptHeaderJsonObj = CreatePurchaseDoc(jCreateReceiptJsonObj, XML_CREATE_RECEIPT_URL, null);
                    }
                    // Lines are re-read after any receipt so UpdateLineAfterPostReceipt works on
                    // the current quantities.
                    jArrLineDetailJsonObj = _bIfUseAPI ? GetReturnJArrayByAPI(sLineDetailUrl) : GetReturnJArray("", sLineDetailUrl);
                    UpdateLineAfterPostReceipt(xmlHeaderNode, lstLineNode, sTxnType, jArrLineDetailJsonObj, sNo, bUsePartnerSetting, bCreateReceiptAndInvoice);
                }

                // The invoice is posted last, and its number is recorded as the status of the
                // transaction.
                jCreatedInvoiceHeaderJsonObj = CreatePurchaseDoc(jCreateReceiptJsonObj, XML_CREATE_INVOICE_URL, null);
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sTxnType, jCreatedInvoiceHeaderJsonObj["number"].ToString(), jCreatedInvoiceHeaderJsonObj["number"].ToString(), ""));
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Before deleting inserted lines, a released order is reopened. The flag records
                // this so the order is released again below, or so RollBackPurchaseOrder skips a
                // second reopen.
                if (lstInsertedLine.Count() > 0)
                {
                    if (_sPurchaseOrderStatus == XML_STATUS_RELEASED)
                    {
                        JObject jReOpenJson = new JObject();
                        string sReOpenRequestURL = XML_PO_RE_OPEN_REQUEST_URL;
                        jReOpenJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                        CreatePurchaseDoc(jReOpenJson, sReOpenRequestURL);
                        bIfQtyToReceivexZero = true;
                    }

                    lstInsertedLine.ForEach(lineNo =>
                    {

                        // Each inserted line is addressed by document type Order, the order number
                        // and its line number. Every delete response is checked.
                        string sUpdateLineURL = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, WEBSERVICE_ODATA_PURCHASE_LINES, "documentType='Order',documentNumber='" + sNo + "',lineNumber=" + lineNo);
                        Task<string> httpLineResponse = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sUpdateLineURL, false);
                        CheckResponseAnyException(httpLineResponse.GetAwaiter().GetResult());
                    });
                }

                // A rollback happens only when the failure occurred inside invoice total
                // validation, with the same setting and version conditions used to start it.
                if (((!string.IsNullOrEmpty(sInvoiceTotalValidation) && sInvoiceTotalValidation == MATCH_INVOICE_TO_INVOICE_TOTAL) )
                     && bIfDuplicatedInvoice && Extension.Validate(_vPRIVARAExtVersion,">=", "8.12.0.49"))
                {
                    LogTrace("Update Purchase Order: Rollback");
                    RollBackPurchaseOrder(sNo, sHeaderUpdateUrl, sLineDetailUrl, jExistedHeader,
                        jCreateInvoiceHeaderJsonObj, jInvoiceTotal, bCreateReceiptAndInvoice, ref bIfQtyToReceivexZero);

                }
                else if (bIfQtyToReceivexZero)
                {
                    JObject jReleaseJson = new JObject();
                    string sReleaseRequestURL = XML_RELEASE_PURCHASE_DOCUMENT_URL;
                    jReleaseJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                    CreatePurchaseDoc(jReleaseJson, sReleaseRequestURL);
                }
                throw;
            }
            // Warnings are written only when the whole post succeeded, since the catch block
            // always rethrows.
            WriteDocWarningMessage(_WarningMessageList, sTxnType, sNo.ToString(), sNo.ToString());

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Restores the order header fields that jUpdatingHeader changed to the values in
        /// jExistedHeader, and restores line values from jArrOriginExistedLine. When bReOpenOnce is
        /// true the caller has already reopened the order, so the reopen is skipped. It is reset to
        /// false after the release at the end.
        /// </summary>
        private void RollBackPurchaseOrder(string sNo, string sHeaderUpdateUrl, string sLineDetailUrl, JToken jExistedHeader,
            JObject jUpdatingHeader, JArray jArrOriginExistedLine, bool bCreateReceiptAndInvoice,ref bool bReOpenOnce)
        {
            const string METHOD_NAME = "RollBackPurchaseOrder()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            List<ChildBatchRequest> lUpdateOrderLineReq = new List<ChildBatchRequest>();

            // Key fields in the first list are always sent back with their original values. Fields
            // in the second list (ETag, cost and amount fields) are never sent. All other fields
            // are sent only when the current value differs from the original.
            List<string> lstPatchLineJsonNotIncludeProp = new List<string> { BSP_FIELD_ITEM_TYPE, "documentNumber", XML_DOCUMENT_TYPE, "lineNumber", "number"},
                lstPatchLineJsonDiffPropName = new List<string> { XML_PO_ODATA_ETAG, XML_PO_LINE_UNIT_COST, FIELD_AMOUNT, FIELD_AMOUNT_INCLUDING_VAT_LOWERCASE, "outstandingAmount",
                    "outstandingAmountLcy", FIELD_VAT_BASE_AMOUNT, FIELD_LINE_AMOUNT, "outstandingAmtExVatLcy" };

            if (_sPurchaseOrderStatus == XML_STATUS_RELEASED && !bReOpenOnce)
            {
                JObject jReOpenJson = new JObject();
                string sReOpenRequestURL = XML_PO_RE_OPEN_REQUEST_URL;
                jReOpenJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                CreatePurchaseDoc(jReOpenJson, sReOpenRequestURL);
            }

            string sODataIdURL = string.Format(XML_WAREHOUSE_ORDER_MATCH_FILTER, Str.ToURLString(sNo));

            // The header is read again so the patch uses its current ETag rather than the one from
            // before the failed update.
            JToken jReturnHeader = GetReturnJTokenByEntry(sODataIdURL, "PRIVARAPurchaseOrderDoc");
            var jExistedHeaderTemp = jExistedHeader as JObject;
            // Only the header fields that the failed update wrote are sent back, with their values
            // from before the update.
            JObject jRollBackHeader = KeepSameNamePropAsNewJObj(jExistedHeaderTemp, jUpdatingHeader);
            UpdateOrder(jRollBackHeader, sHeaderUpdateUrl, (jReturnHeader[XML_PO_ODATA_ETAG]).ToString());

            // The quantity fields kept out of the patch depend on the mode: quantity to invoice
            // when a receipt and invoice are created, quantity to receive otherwise.
            if (bCreateReceiptAndInvoice)
            {
                lstPatchLineJsonDiffPropName.Add(FIELD_QTY_TO_INVOICE_BASE);
                lstPatchLineJsonDiffPropName.Add(FIELD_QTY_TO_INVOICE);
            }
            else
            {
                lstPatchLineJsonDiffPropName.Add("qtyToReceiveBase");
                lstPatchLineJsonDiffPropName.Add(XML_TRANSFER_QTY_TO_RECEIVE);
            }
            JArray jArrRealLineDetailJsonObj = _bIfUseAPI ? GetReturnJArrayByAPI(string.Format(XML_PO_UPDATE_API_PURCHASE_HEADER_URL, sNo)) : GetReturnJArray("", string.Format(XML_PO_UPDATE_PURCHASE_LINES_URL, sNo));
            foreach (JToken jOriginLine in jArrOriginExistedLine)
            {
                // Each original line is matched to its current version by item number and line
                // number.
                JObject jRealLineJObj = GetMatchedLine(jArrRealLineDetailJsonObj, jOriginLine["number"].ToString(), jOriginLine["lineNumber"].ToString(), false, false);

                JObject jRollBackLineNew = new JObject();
                foreach (JProperty jAttr in jRealLineJObj.Properties())
                {
                    if (!lstPatchLineJsonNotIncludeProp.Contains((jAttr as JProperty).Name) && !lstPatchLineJsonDiffPropName.Contains((jAttr as JProperty).Name))
                    {
                        // For example, a current quantity of 5 against an original 3 puts 3 in the
                        // patch, while equal values leave the field out.
                        if (jRealLineJObj[jAttr.Name].ToString() != jOriginLine[jAttr.Name].ToString())
                        {
                            jRollBackLineNew[(jAttr as JProperty).Name] = jOriginLine[jAttr.Name];
                        }
                    }
                    else if (!lstPatchLineJsonDiffPropName.Contains((jAttr as JProperty).Name))
                    {
                        jRollBackLineNew[(jAttr as JProperty).Name] = jOriginLine[jAttr.Name];
                    }
                }

                // The line update address differs between API and OData mode. Both use the
                // URL-encoded order number and the integer line number.
                string sUpdateLineRequestURL = _bIfUseAPI? string.Format(WEBSERVICE_API_PURCHASE_ORDER_LINE_UPDATE, Str.ToURLString(sNo), Convert.ToInt32(jOriginLine["lineNumber"].ToString())) : string.Format(XML_PO_UPDATE_PURCHASE_LINE_URL, Str.ToURLString(sNo), Convert.ToInt32(jOriginLine["lineNumber"].ToString()));
                if (_bIfUseAPI)
                {
                    // In API mode each line patch carries that line's current ETag and is queued
                    // for one batch. In OData mode lines are updated one by one.
                    lUpdateOrderLineReq.Add(new ChildBatchRequest(jRollBackLineNew, sUpdateLineRequestURL, jRealLineJObj[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH, null));
                }
                else
                {
                    UpdateOrder(jRollBackLineNew, sUpdateLineRequestURL, jRealLineJObj[XML_PO_ODATA_ETAG].ToString());
                }
            }
            if (_bIfUseAPI)
            {
                BatchRequest(lUpdateOrderLineReq, true);
            }
            // Returns a released order to Released after the line restore.
            if (_sPurchaseOrderStatus == XML_STATUS_RELEASED)
            {
                JObject jReleaseJson = new JObject();
                string sReleaseRequestURL = XML_RELEASE_PURCHASE_DOCUMENT_URL;
                jReleaseJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                CreatePurchaseDoc(jReleaseJson, sReleaseRequestURL);
                bReOpenOnce = false;
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);

        }

        /// <summary>
        /// Builds a new object holding the properties of jSrc whose names also appear in
        /// jPropNameTemp, with jSrc's values. For example, jSrc {a:1,b:2,c:3} and jPropNameTemp
        /// {a:9,c:0} give {a:1,c:3}, and a name present only in jPropNameTemp is left out.
        /// </summary>
        private JObject KeepSameNamePropAsNewJObj(JObject jSrc, JObject jPropNameTemp)
        {
            var lstPropName = jPropNameTemp.Properties().Select(jProp => jProp.Name);
            return new JObject(jSrc.Children<JProperty>().Where(jProp => lstPropName.Contains(jProp.Name)));
        }

        #endregion PO
    }
}
