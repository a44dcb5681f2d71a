/*
 * Reads a business-system plugin's request parameters into instance fields, turns a
 * transaction-key fragment into per-type lists of document IDs, and provides the export entry
 * point and disconnect. ReadRequestParams walks the Parameters children once and writes shared
 * fields, keeping the transaction keys as raw XML. ParseTxnKeyToTxnIdAndTxnType later wraps that
 * XML with StringToXmlNode, strips dash suffixes with RemoveSuffix and fills the lists, querying
 * the HTTP endpoint for the vendor of each purchase order. The parser reads _HttpClient, _sBaseUrl
 * and _vPRIVARAExtVersion, so those must be set before it runs, and Disconnect disposes the
 * client, so it comes last.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text;
using System.Net;
using System.IO;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Fills the plugin's filter and option fields from the request's Parameters element. Names
        /// that match no case are ignored, and when a name repeats, the later element overwrites
        /// the earlier value. A helper that throws, or a failing Boolean.Parse, stops the loop, so
        /// parameters that come later in document order are never stored and their fields keep
        /// their previous values.
        /// </summary>
        private void ReadRequestParams(XmlNode xmlRequest)
        {
            // The // axis picks the first Parameters element anywhere in the request, in document
            // order; a request without one makes the next line throw a NullReferenceException.
            XmlNode oParamNode = xmlRequest.SelectSingleNode("//Parameters");
            // Only the first child's attribute decides whether the whole Parameters block is
            // handed to _oConfigSettings as outer XML; SelectSingleNode(".") returns the node
            // itself. This throws if Parameters has no child or that child lacks the attribute.
            if (oParamNode.SelectSingleNode(".").FirstChild.Attributes[BSP_FIELD_ITEM_TYPE_NATIVE].Value == "Configuration")
                _oConfigSettings.Add(oParamNode.OuterXml, string.Empty, string.Empty);

            // Every child node is expected to carry a Name attribute; a child without one throws
            // before the switch is reached.
            foreach (XmlNode xmlNodeParameter in oParamNode.ChildNodes)
            {
                // Str.WhiteSpace is removed from the name and the rest is uppercased, so the
                // switch ignores the case of the incoming name, and every case label must be an
                // uppercase string to ever match.
                string m_sName = xmlNodeParameter.Attributes["Name"].Value.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                // InnerText joins the text of all descendants, so a parameter holding nested
                // elements yields their concatenated text; the transaction-key case below keeps
                // the outer XML instead.
                string m_sValue = xmlNodeParameter.InnerText;

                // Values get one of three treatments: criteria and a few selectors lose
                // Str.WhiteSpace and are uppercased, most filter values are only uppercased, and
                // dates, UDF values and several free-form settings are stored exactly as given.
                switch (m_sName)
                {
                    case FRAMEWORK_PARAM_PARTNERVALUE:
                        _sPartnerValue = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_PARTNERTYPE:
                        _sPartnerType = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_MATCHNAME_CRITERIA:
                        _sMatchNameCriteria = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_MATCHNAME_VALUE:
                        _sMatchNameValue = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_MATCHNAME_RANGEFROM:
                        _sMatchNameRangeFrom = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_MATCHNAME_RANGETO:
                        _sMatchNameRangeTo = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPTONAME_CRITERIA:
                        _sShipToNameCriteria = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPTONAME_VALUE:
                        _sShipToNameValue = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPTONAME_RANGEFROM:
                        _sShipToNameRangeFrom = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPTONAME_RANGETO:
                        _sShipToNameRangeTo = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPTYPE:
                        _sShipTypeName = m_sValue.ToUpper();
                        break;
                    // This literal is compared with the normalised name, so it only works because
                    // it is written in uppercase.
                    case "ITEMTYPE":
                        _sItemType = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_TRANSACTIONKEY:
                        // This stores the whole parameter element, not its text, because the
                        // key parser needs the nested Value nodes along with their attributes.
                        // The import parses the keys once the extension version is known.
                        _sTransactionKeys = xmlNodeParameter.OuterXml;
                        break;
                    case DOCUMENTTYPE_TYPE:
                        _sDocumentType = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_DOCUMENTNUMBER_CRITERIA:
                        _sMatchDocumentCriteria = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_DOCUMENTNUMBER_RANGEFROM:
                        _sDocumentNumberFrom = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_DOCUMENTNUMBER_RANGETO:
                        _sDocumentNumberTo = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_DOCUMENTNUMBER_VALUE:
                        _sDocumentNumberValue = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_DOCUMENT_STARTDATE:
                        // Dates are stored as raw text; no format is checked while reading
                        // parameters.
                        _sDocumentStartDate = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_DOCUMENT_ENDDATE:
                        _sDocumentEndDate = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PARTNER_NAME_SELECTION_CRITERIA:
                        _sPartnerNameSelectionCriteria = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAMESELECTION_RANGETO:
                        _sPartnerNameSelectionTo = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAMESELECTION_RANGEFROM:
                        _sPartnerNameSelectionFrom = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAMESELECTION_VALUE:
                        _sPartnerNameSelectionValue = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_ORDERSTATUS:
                        _sOrderStatus = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPADDR_CRITERIA:
                        _sShipAddrCriteria = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPADDR_VALUE:
                        _sShipAddrValue = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIP_DATE_SELECTION:
                        _sShipDateSelection = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SHIPMENT_STARTDATE:
                        _sShipmentStartDate = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_SHIPMENT_ENDDATE:
                        _sShipmentEndDate = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PRICELIST_STARTDATE:
                        _sPriceListStartDate = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PRICELIST_ENDDATE:
                        _sPriceListEndDate = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_SHIPAGMTHD:
                        _sShipAgentOrMethodCode = m_sValue.ToUpper();
                        break;

                    case FRAMEWORK_ASN_TYPE:
                        _sASNType = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_UDF_NAME:
                        // _sUDFName loses Str.WhiteSpace but keeps its case, unlike the criteria
                        // fields, which are also uppercased.
                        _sUDFName = m_sValue.Replace(Str.WhiteSpace, string.Empty);
                        break;
                    case FRAMEWORK_PARAM_UDF_VALUE:
                        _sUDFValue = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_ITEM_TYPES:
                        _sItemTypes = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_LOCATION_CODE:
                        _sLocationCode = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_CUSTOMER_NO:
                        _sCustomerNO = m_sValue.ToUpper();
                        break;
                    case "CURRENCYCODE":
                        _sCurrencyCode = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_CREDENTIAL_TYPE:
                        _sCredentialType = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_ITEM_CATEGORY:
                        _sItemCategory = m_sValue.ToUpper();
                        break;    
                    case FRAMEWORK_PARAM_PRODUCT_POSTING_GROUP:
                        _sProdPostingGroup = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_WAREHOUSE_CLASS_CODE:
                        _sWarehouseClassCode = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_INVENTORY_POSTING_GROUP:
                        _sInvyPostingGroup = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_SUM_ACROSS_LOCATION:
                        _sSummasLoction = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PULL_ALL_FIELDS:
                        // Boolean.TryParse accepts true or false in any case, with surrounding
                        // white space; any other text, including an empty value, writes false
                        // through the out argument, even if an earlier parameter had set the field
                        // to true.
                        Boolean.TryParse(m_sValue, out _bPullAllFields);
                        break;
                    case FRAMEWORK_PARAM_INCLUDED_QUANTITY:
                        _sIncludeQuantity = m_sValue.Replace(Str.WhiteSpace, string.Empty).ToUpper();
                        break;
                    case FRAMEWORK_PARAM_3PL:
                        _s3PL = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_RESEND_REQUEST_TIME_PERIOD:
                        // The helper validates and stores the value itself: an empty value gives
                        // 3, and non-numeric text throws out of this loop.
                        GetResendRequestTimePeriod(m_sValue);
                        break;
                    case FRAMEWORK_PARAM_PULL_RECORD_EACH_TIME_UPPERCASE:
                        // The helper stores the value itself: an empty value gives 200, and
                        // non-numeric text throws out of this loop.
                        GetPullRecord(m_sValue);
                        break;
                    case FRAMEWORK_PARAM_PARTNER_NAME_FILTER_CRITERIA:
                        _sPartnerNameFilterCriteria = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAME_FILTER_RANGEFROM:
                        _sPartnerNameFilterRangeFrom = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAME_FILTER_RANGETO:
                        _sPartnerNameFilterRangeTo = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAME_FILTER_VALUE:
                        _sPartnerNameFilterValue = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAME_INVENTORY_TYPE:
                        _sInventoryType = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_PARTNERNAME_INTERVAL:
                        // GetCatalogInterval throws on anything Int32.TryParse rejects, including
                        // an empty value, so an empty interval parameter aborts parameter reading.
                        _iInterval = GetCatalogInterval(m_sValue);                        
                        break;
                    case FRAMEWORK_PARAM_3PL_FILTER_BASEDON:
                        _s3PLBasedOn = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_AUTHENTICATION_TYPE:
                        _sWindowsAuthType = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_TXN_SEARCH_FILTER_UDF_NAME:
                        _sTxnSearchFilterUDFName = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_TXN_SEARCH_FILTER_UDF_VALUE:
                        _sTxnSearchFilterUDFValue = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_REVISION_NUMBER:
                        _sRevisionNo = m_sValue.ToUpper();
                        break;
                    case FRAMEWORK_PARAM_PULL_ITEM_VARIANT_DETAILS:
                        Boolean.TryParse(m_sValue, out _bPullItemVariantDetails);
                        break;
                    case FRAMEWORK_PARAM_PULL_ITEM_TRANSLATION:
                        Boolean.TryParse(m_sValue, out _bPullItemTranslation);
                        break;
                    case FRAMEWORK_PARAM_PULL_ITEM_PRICE_LIST:
                        Boolean.TryParse(m_sValue, out _bPullItemPriceList);
                        break;
                    case FRAMEWORK_PARAM_IF_PULL_ITEM_XREF:
                    // Both labels write the same field, so if both appear, the one that comes
                    // later wins.
                    case FRAMEWORK_PARAM_IF_PULL_ITEM_XREF_UPPERCASE:
                        Boolean.TryParse(m_sValue, out _bIfPullItemXRef);
                        break;
                    case FRAMEWORK_PARAM_PULL_ITEM_XREF_FOR:
                    case FRAMEWORK_PARAM_PULL_ITEM_XREF_FOR_UPPERCASE:
                        _sPullItemXRefFor = m_sValue;                        
                        break;
                    case FRAMEWORK_PARAM_FILTER_LENGTH_LIMIT:
                        // A failed parse writes 0 into _iFilterLengthLimit through the out
                        // argument.
                        Int32.TryParse(m_sValue, out _iFilterLengthLimit);
                        break;
                    case FRAMEWORK_PARAM_OMIT_ZERO_INVOICE:
                        Boolean.TryParse(m_sValue, out _bIfOmitZeroInvoice);
                        break;
                    case FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_EMPTY:
                        // The ternary gives the same result as the plain TryParse: true only for a
                        // valid true, otherwise false.
                        _bCatalogNextEntryNoEmpty = Boolean.TryParse(m_sValue, out _bCatalogNextEntryNoEmpty) ? _bCatalogNextEntryNoEmpty : false;
                        break;
                    case FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_PREFIX_FLAG:
                        _bCatalogNextEntryNoPrefix = Boolean.TryParse(m_sValue, out _bCatalogNextEntryNoPrefix) ? _bCatalogNextEntryNoPrefix : false;
                        break;
                    case FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_PREFIX:
                        _sCatalogNextEntryNoPrefix = m_sValue;
                        break;
                    case FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_NEXT_DOCUMENT_NUM:
                        // Non-numeric or out-of-range text gives 0; "42" gives 42.
                        _iCatalogNextEntryNo = Int32.TryParse(m_sValue, out _iCatalogNextEntryNo) ? _iCatalogNextEntryNo : 0;
                        break;
                    case FRAMEWORK_PARAM_ENABLE_API_FOR_IMPORT_UPPERCASE:
                        // Boolean.Parse, unlike the TryParse cases above, throws FormatException
                        // for empty or non-boolean text, which ends parameter reading for every
                        // later element.
                        _bIfEnableApiForImport = Boolean.Parse(m_sValue);
                        break;
                    case FRAMEWORK_PARAM_INCLUDE_RESULT_WITH_SENT_STATUS:
                        _bIncludeResultWithSentStatus = Boolean.Parse(m_sValue);
                        break;
                    case FRAMEWORK_PARAM_IMPORT_CONSO_VAT_AMOUNT_LINES_UPPERCASE:
                        _bConsolidateVatAmountLines = Boolean.Parse(m_sValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Converts the interval text to an int. Any text Int32.TryParse rejects, including an
        /// empty value or a number beyond Int32 range, raises an exception whose message asks the
        /// user for an integer. Example: "7" returns 7, "7.5" throws.
        /// </summary>
        private int GetCatalogInterval(string sParameterValue)
        {
            Int32 sInterval = 0;
            if (!Int32.TryParse(sParameterValue, out sInterval))
                throw new Exception("Error: Please enter an integer in the 'Pull Items that have changed within the last X day(s)' textbox.");

            return sInterval;
        }
        /// <summary>
        /// Sets _iPullRecordEachTime from the parameter text: empty gives 200, text that parses
        /// after trimming is stored as is (" 50 " gives 50), and anything else throws. A throw
        /// skips LogMethodEnded, so the log shows a start without an end.
        /// </summary>
        private void GetPullRecord(string sParameterValue)
        {
            string methodName = "GetPullRecord()";
            LogMethodStarted(_sCLASS_NAME, methodName);
            if (string.IsNullOrEmpty(sParameterValue))
            {
                // 200 applies only when the parameter is present but empty; if the parameter is
                // absent, this method never runs and the field keeps whatever it held.
                _iPullRecordEachTime = 200;
            }                
            else
            {
                int iPullRecordEachTime;
                if (Int32.TryParse(sParameterValue.Trim(), out iPullRecordEachTime))
                    _iPullRecordEachTime = iPullRecordEachTime;
                else
                {
                    throw new Exception("Error: Pull Record Each Time should be integer.");
                }
            }
                

            LogMethodEnded(_sCLASS_NAME, methodName);
        }

        /// <summary>
        /// Follows the same pattern as GetPullRecord, with 3 as the empty-value default for
        /// _iResendRequestTimePeriod. No range is checked, so "-1" is stored as -1.
        /// </summary>
        private void GetResendRequestTimePeriod(string sParameterValue)
        {
            string methodName = "GetResendRequestTimePeriod()";
            LogMethodStarted(_sCLASS_NAME, methodName);
            if (string.IsNullOrEmpty(sParameterValue))
                _iResendRequestTimePeriod = 3;
            else
            {
                int iResendRequestTimePeriod = 0;
                if (Int32.TryParse(sParameterValue.Trim(), out iResendRequestTimePeriod))
                    _iResendRequestTimePeriod = iResendRequestTimePeriod;
                else
                {
                    throw new Exception("Error: Resend Request Time Period should be integer.");
                }
            }
            LogMethodEnded(_sCLASS_NAME, methodName);
        }
        /// <summary>
        /// Turns the transaction-key XML kept by ReadRequestParams into one list of document IDs
        /// per transaction type. Each Value element is routed by the text of its first attribute,
        /// and its ID is derived by stripping dash-separated suffixes with RemoveSuffix. Any
        /// exception is logged and rethrown, and in that case LogMethodEnded does not run.
        /// </summary>
        private void ParseTxnKeyToTxnIdAndTxnType(string sTransactionKeys)
        {
            string methodName = "ParseTxnKeyToTxnIdAndType()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            // Every list is replaced with a new empty one, so IDs from an earlier call never carry
            // over, and types absent from the keys end up as empty lists rather than null.
            _lstSalesInvoiceTxnId = new List<string>();
            _lstSalesCreditMemoTxnId = new List<string>();
            _lstPostedSalesInvoiceTxnId = new List<string>();
            _lstPostedSalesCreditMemoTxnId = new List<string>();
            _lstASNFromPostedSalesShipmentTxnId = new List<string>();
            _lstPOAckFromSalesOrderTxnId = new List<string>();
            _lstPOAckFromSalesQuoteTxnId = new List<string>();
            _lstWSOFromSalesOrderTxnId = new List<string>();
            _lstWSOFromWarehouseShipmentTxnId = new List<string>();
            _lstWSOFromWarehouseShipmentTOTxnId = new List<string>();            
            _lstWSOFromTransferOrderTxnId = new List<string>();
            _lstPurchaseOrderTxnId = new List<string>();
            _lstPurchaseOrderChangeTxnId = new List<string>();
            _lstTransferOrderTxnId = new List<string>();
            _lstTransferOrderFromPurchaseOrderTxnId = new List<string>();
            _lstSalesReturnOrderTxnId = new List<string>();
            _lstTransferShipmentTxnId = new List<string>();
            _lstInventoryReportTxnId = new List<string>();
            _lstItemCatalogTxnId = new List<string>();
            _lstTransportBookFromSalesOrderTxnId = new List<string>();
            _lstTransportBookFromWhseShipTxnId = new List<string>();
            _lstTransportBookFromWhseReceiptTxnId = new List<string>();
            _lstWhseReceiptFromPurchaseTxnId = new List<string>();
            _lstWhseReceiptFromTransferTxnId = new List<string>();


            // txnId is scratch space shared across cases; each case that reads it assigns it
            // first, so no value leaks from one Value element to the next.
            string txnId = string.Empty;

            try
            {
                // The Values wrapper lets the fragment parse as one document even if it holds
                // several top-level elements. An empty string returns null, and the next line then
                // throws a NullReferenceException, which the catch logs and rethrows.
                XmlNode itemNode = StringToXmlNode(sTransactionKeys, "Values");

                // //Value selects every Value element at any depth, not only direct children, in
                // document order.
                XmlNodeList ndListTxnKeys = itemNode.SelectNodes(string.Format("//{0}", "Value"));

                foreach (XmlNode ndTxnKey in ndListTxnKeys)
                {
                    // The first attribute is used whatever its name, so attribute order in the key
                    // XML matters; a Value with no attributes throws here.
                    switch (ndTxnKey.Attributes[0].Value)
                    {
                        case "Purchase Order Acknowledgement":
                            // One suffix is always removed; a second is removed only if what is
                            // left still contains the acknowledgement suffix. With an ID shaped
                            // A-B-C, the first call gives A-B, and the second gives A only when
                            // A-B contains that suffix.
                            txnId = RemoveSuffix(ndTxnKey.InnerXml);
                            if (txnId.Contains(TransactionSuffix.PURCHASEORDERACKNOWLEDGEMENT))
                                txnId = RemoveSuffix(txnId);
                            _lstPOAckFromSalesOrderTxnId.Add(txnId);
                            break;
                        case TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE:
                            txnId = RemoveSuffix(ndTxnKey.InnerXml);
                            if (txnId.Contains(TransactionSuffix.PURCHASEORDERACKNOWLEDGEMENT))
                                txnId = RemoveSuffix(txnId);
                            _lstPOAckFromSalesQuoteTxnId.Add(txnId);
                            break;
                        // These types carry one suffix, so a single RemoveSuffix gives the ID;
                        // duplicates are added as often as they appear.
                        case "Invoice":
                            _lstSalesInvoiceTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case "Credit Memo":
                            _lstSalesCreditMemoTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case "Posted Invoice":
                            _lstPostedSalesInvoiceTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case "Posted Credit Memo":
                            _lstPostedSalesCreditMemoTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case TRANSACTION_WAREHOUSE_SHIPPING_ORDER:
                            _lstWSOFromSalesOrderTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case "Advance Ship Notice":
                            _lstASNFromPostedSalesShipmentTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        // Both purchase order labels share the vendor lookup below. A new order
                        // has one suffix removed. A change has suffixes stripped for as long as
                        // the change suffix is still present, so with X as that suffix, A-X-X
                        // reduces to A.
                        case TRANSACTION_PURCHASE_ORDER:
                        case "Purchase Order Change":
                            txnId = RemoveSuffix(ndTxnKey.InnerXml);
                            if(ndTxnKey.Attributes[0].Value == TRANSACTION_PURCHASE_ORDER)
                            {
                                _lstPurchaseOrderTxnId.Add(txnId);
                            }
                            else
                            {
                                while (txnId.Contains(TransactionSuffix.PURCHASEORDERCHANGE))
                                    txnId = RemoveSuffix(txnId);
                                _lstPurchaseOrderChangeTxnId.Add(txnId);
                            }
                            // Blocks on .Result to fetch buyFromVendorNumber for the stripped
                            // number, filtering on documentType 'Order' even for a change.
                            // CheckResponseAnyException inspects the raw response text before it
                            // is parsed.
                            var prchOrderReq = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, string.Format(REQUEST_URL_COMMON, _sBaseUrl, 
                                XML_PO_HEADER_REQUEST_URL, string.Format("?$select=buyFromVendorNumber&$filter=documentType eq 'Order' and number eq '{0}'", txnId)), false).Result;
                            CheckResponseAnyException(prchOrderReq);

                            // Only the first match is read. When the value array is empty, First
                            // is null and reading buyFromVendorNumber throws, so the whole parse
                            // fails.
                            JArray prchOrderRes = JObject.Parse(prchOrderReq)["value"] as JArray;
                            string vendorNum = ((JObject)prchOrderRes.First)["buyFromVendorNumber"].ToString();

                            // Loads the vendor's partner-level settings under the purchase order
                            // type, for changes too, then reads POWHS3PL with the partner-level
                            // flag passed through; both settings default to false.
                            GetPartnerLevelConfigSettings(vendorNum, TRANSACTION_PURCHASE_ORDER);
                            Boolean m_PartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);                            
                            Boolean pullPO3PLTransfOrder = _oConfigSettings.GetBoolValue("POWHS3PL", false, m_PartnerLevel);
                            // When set, the order is also queued once in the transfer-order list.
                            // That ID has exactly one suffix removed even for a change, so it can
                            // differ from the ID added to the change list above.
                            if (pullPO3PLTransfOrder)
                            {
                                if (!_lstTransferOrderFromPurchaseOrderTxnId.Contains(RemoveSuffix(ndTxnKey.InnerXml)))
                                    _lstTransferOrderFromPurchaseOrderTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            }
                            break;

                        // Inventory Report and catalog keys add a fixed marker instead of an ID,
                        // once per Value element.
                        case "Inventory Report":
                            _lstInventoryReportTxnId.Add("Inventory Report");
                            break;
                        // Transfer orders are deduplicated, unlike most other types, so repeated
                        // keys for one order yield one entry.
                        case "Transfer Order":
                            if (!_lstTransferOrderTxnId.Contains(RemoveSuffix(ndTxnKey.InnerXml)))
                                _lstTransferOrderTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case TRANSACTION_PURCHASE_ORDER_WHS_SPL:
                            _lstTransferOrderFromPurchaseOrderTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case TRANSACTION_SALES_RETURN_ORDER:
                            _lstSalesReturnOrderTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case "Transfer Shipment":
                            _lstTransferShipmentTxnId.Add(RemoveSuffix(ndTxnKey.InnerXml));
                            break;
                        case TRANSACTION_CATALOG:
                            _lstItemCatalogTxnId.Add(TRANSACTION_CATALOG);
                            break;
                        case "Warehouse Order - Shipment":
                            if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                            {
                                txnId = ndTxnKey.InnerXml;
                                while (txnId.Contains(TransactionSuffix.WAREHOUSESHIPMENT))
                                    txnId = RemoveSuffix(txnId);
                                _lstWSOFromWarehouseShipmentTxnId.Add(txnId);
                            }
                            else
                                _lstWSOFromWarehouseShipmentTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerXml)));
                            break;
                        case "Transfer Order - Warehouse Shipment":
                            if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                            {
                                txnId = ndTxnKey.InnerXml;
                                while (txnId.Contains(TransactionSuffix.WAREHOUSESHIPMENT))
                                    txnId = RemoveSuffix(txnId);
                                _lstWSOFromWarehouseShipmentTOTxnId.Add(txnId);
                            }
                            else
                                _lstWSOFromWarehouseShipmentTOTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerXml)));
                            break;
                        // Always strips exactly two suffixes, with no version check.
                        case TRANSACTION_TRANSFER_ORDER_SHIPMENT:
                            _lstWSOFromTransferOrderTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerXml)));
                            break;
                        // One Value can feed several transport booking lists. On newer versions
                        // the three checks run in sequence on the same txnId, so each later check
                        // sees the ID already stripped by the earlier loops. On older versions
                        // each check tests the unstripped key and adds it with two suffixes
                        // removed.
                        case TRANSACTION_TRANSPORT_BOOKING:
                            txnId = ndTxnKey.InnerXml;
                            if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                            {
                                if (txnId.Contains(TransactionSuffix.SALESORDER))
                                {
                                    while (txnId.Contains(TransactionSuffix.SALESORDER))
                                        txnId = RemoveSuffix(txnId);

                                    _lstTransportBookFromSalesOrderTxnId.Add(txnId);
                                }
                                if (txnId.Contains(TransactionSuffix.WAREHOUSESHIPMENT))
                                {
                                    while (txnId.Contains(TransactionSuffix.WAREHOUSESHIPMENT))
                                        txnId = RemoveSuffix(txnId);

                                    _lstTransportBookFromWhseShipTxnId.Add(txnId);
                                }
                                if (txnId.Contains(TransactionSuffix.WAREHOUSE_RECEIPT))
                                {
                                    while (txnId.Contains(TransactionSuffix.WAREHOUSE_RECEIPT))
                                        txnId = RemoveSuffix(txnId);

                                    _lstTransportBookFromWhseReceiptTxnId.Add(txnId);
                                }
                            }
                            else
                            {
                                if (txnId.Contains(TransactionSuffix.SALESORDER))
                                    _lstTransportBookFromSalesOrderTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerXml)));
                                if (txnId.Contains(TransactionSuffix.WAREHOUSESHIPMENT))
                                    _lstTransportBookFromWhseShipTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerXml)));
                                if (txnId.Contains(TransactionSuffix.WAREHOUSE_RECEIPT))
                                    _lstTransportBookFromWhseReceiptTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerText)));
                            }
                            break;
                        // Uses the same version split as the warehouse shipment cases, keyed on
                        // the purchase order suffix.
                        case TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER:
                            if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                            {
                                txnId = ndTxnKey.InnerXml;
                                while (txnId.Contains(TransactionSuffix.PURCHASEORDER))
                                    txnId = RemoveSuffix(txnId);
                                _lstWhseReceiptFromPurchaseTxnId.Add(txnId);
                            }
                            else
                                _lstWhseReceiptFromPurchaseTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerXml)));
                            break;
                        // Uses the same version split again, keyed on the transfer order suffix.
                        case TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                            if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                            {
                                txnId = ndTxnKey.InnerXml;
                                while (txnId.Contains(TransactionSuffix.TRANSFERORDER))
                                    txnId = RemoveSuffix(txnId);
                                _lstWhseReceiptFromTransferTxnId.Add(txnId);
                            }
                            else
                                _lstWhseReceiptFromTransferTxnId.Add(RemoveSuffix(RemoveSuffix(ndTxnKey.InnerXml)));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the logged exception with its original stack trace.
                LogException(ex);
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, methodName);
        }

        /// <summary>
        /// Drops the last dash and everything after it: A-B-C gives A-B. An ID with no dash makes
        /// LastIndexOf return -1 and Substring throw ArgumentOutOfRangeException, so every string
        /// passed in needs at least one dash.
        /// </summary>
        private string RemoveSuffix(string sId)
        {
            return sId.Substring(0, sId.LastIndexOf('-'));
        }
        /// <summary>
        /// Builds an XmlNode from a fragment by writing it raw into a UTF-8 stream, wrapped in an
        /// element named sRootElementName when that name is not empty, loading the stream into a
        /// new XmlDocument and returning its root element. Empty input returns null. With an empty
        /// root name, the fragment must already have a single root, or Load throws XmlException.
        /// </summary>
        private XmlNode StringToXmlNode(string sInputString, string sRootElementName)
        {
            if (sInputString == string.Empty)
                return null;

            //the input string could be malformed and therefore we need to construct a proper xml by wrapping
            //the input with rootelementname
            MemoryStream memStream = new MemoryStream();

            //XmlTextWriter object used to write the xmldocument
            XmlTextWriter xmlWriter = new XmlTextWriter(memStream, Encoding.UTF8);
            XmlDocument xmlDoc = null;

            //ensure that any open objects are closed

            try
            {
                xmlWriter.Formatting = System.Xml.Formatting.Indented;
                
                if (sRootElementName != string.Empty)
                    xmlWriter.WriteStartElement(sRootElementName);
                
                // WriteRaw copies the text without escaping or checking, so well-formedness is
                // tested only when XmlDocument.Load reads the stream.
                xmlWriter.WriteRaw(sInputString); //write out the contents of the string

                if (sRootElementName != string.Empty)
                    xmlWriter.WriteEndElement();

                xmlWriter.Flush();
                // The stream must be rewound after Flush; otherwise Load would start reading at
                // the end and find no content.
                memStream.Position = 0;
                xmlDoc = new XmlDocument();
                xmlDoc.Load(memStream);
            }
            finally
            {

                // Closing the writer also closes memStream, which the loaded document no longer
                // needs.
                if (xmlWriter != null)
                    xmlWriter.Close();

            }
            // If Load throws, the exception leaves the method before this line, so it runs only
            // after a successful load.
            return xmlDoc.DocumentElement;

        }

        /// <summary>
        /// Closes the Http EndPoint.
        /// </summary>
        public override void Disconnect()
        {
            string methodName = "Disconnect";
            LogMethodStarted(_sCLASS_NAME, methodName);

            // After disposal the same HttpClient cannot send again; any later request through
            // _HttpClient throws ObjectDisposedException, so this must be the last use of the
            // client.
            _HttpClient.Dispose();

            LogMethodEnded(_sCLASS_NAME, methodName);
        }

        /// <summary>
        /// Extracts the required information from the Endpoint.
        /// </summary>
        /// <param name="xmlRequest">An XmlNode instance representing the request to the Business System Plugin to return information.</param>
        /// <returns>An XmlNode instance representing the result of the export request.</returns>

        public override XmlNode ExportTransactions(XmlNode xmlRequest)
        {
            string methodName = "ExportTransactions()";
            LogMethodStarted(_sCLASS_NAME, methodName);
            // EncryptContent works on a clone, so only the logged copy has its password parameter
            // encrypted; DoExportTxns receives the original xmlRequest.
            XmlNode NodeRequest = EncryptContent(FRAMEWORK_PARAM_PASSWORD, xmlRequest,"Export");
            XmlNode xmlResponse = null;
            _XmlRequest = xmlRequest;

            LogTrace(string.Format(REQUEST_STRING, methodName, NodeRequest.OuterXml));

            try
            {
                DoExportTxns(xmlRequest);

                xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList);
            }
            catch
            {
                // Any exception from DoExportTxns is swallowed here and not logged. The response
                // is built just as on success, from whatever _ResponseStatusList holds at that
                // point, so the caller gets a response instead of an exception.
                xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList);

            }

            
            LogTrace(string.Format(RESPONSE_STRING, methodName, xmlResponse.OuterXml));

            LogMethodEnded(_sCLASS_NAME, methodName);

            return xmlResponse;
        }

        /// <summary>
        /// Returns a deep copy of the request in which every parameter whose Name equals sContent
        /// has its text replaced by EncryptDecrypt.Encrypt of that text. Export requests are
        /// searched in a Parameters element nested inside another Parameters; other types use the
        /// first Parameters anywhere. When none is found, the copy is returned unchanged.
        /// </summary>
        private XmlNode EncryptContent(string sContent, XmlNode xmlRequest,string Type)
        {
            XmlNode ClonedNode = (XmlNode)xmlRequest.Clone();

            XmlNode xmlData = null;
            if (Type == "Export")
            {
                 xmlData = ClonedNode.SelectSingleNode("//Parameters//Parameters");
            }
            else
            {
                xmlData = ClonedNode.SelectSingleNode("//Parameters");
            }
            if (xmlData != null)
            {
                foreach (XmlNode node in xmlData)
                {
                    // The match is exact and case-sensitive, unlike ReadRequestParams, which
                    // strips and uppercases names; a child without a Name attribute throws here.
                    if (node.Attributes["Name"].Value == sContent)
                    {
                        node.InnerText = EncryptDecrypt.Encrypt(node.InnerText);
                    }
                }
            }
            return ClonedNode;
        }
    }
}
