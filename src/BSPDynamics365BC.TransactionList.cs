/*
 * Builds the transaction-list XML for a Business Central connection and resolves the
 * company-specific API base address. GetTransactionList passes WriteTransaction as a callback to
 * WriteFrameworkResponseXml. WriteTransaction picks one or more ImportTxnInfo entries from the
 * requested document type and the extension version, then handles each entry in turn: it builds an
 * OData filter string from the Get…Filter helpers, appends an expand clause, fetches a JArray and
 * writes it as XML. State flows through instance fields such as _sDocumentType, _sOrderStatus,
 * _s3PL and _vPRIVARAExtVersion, and success or error entries are added to _ResponseStatusList.
 * CheckResponseAnyException turns error-shaped response text into exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using System.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Serialization;
using System.Net.Http.Formatting;
using System.Web;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Finds the company by name through the beta companies API and stores an API base URL
        /// built from the first match's id in _sBaseAPIURL. The base address is _sBaseUrl cut just
        /// before REQUEST_URL_ODATAV4, and the match is case-insensitive because both strings are
        /// upper-cased. For example, if the marker starts at index 25, sBaseAddress is the first 25
        /// characters of _sBaseUrl.
        /// </summary>
        private void GetCompanyIDForAPI()
        {
            const string METHOD_NAME = "GetCompanyIDForAPI()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            // If the marker is absent, IndexOf returns -1 and the Substring call below throws
            // ArgumentOutOfRangeException.
            int index = _sBaseUrl.ToUpper().IndexOf(REQUEST_URL_ODATAV4.ToUpper());
            var sBaseAddress = _sBaseUrl.Substring(0, index);
            // Single quotes are doubled so the name stays inside the OData string literal, so A'B
            // Ltd becomes A''B Ltd. A null name formats as an empty literal.
            var sGetCompanyIdWebService = string.Format("{0}api/beta/companies?$filter= name eq '{1}'", sBaseAddress, _sBCCompanyName?.Replace("'", "''"));
            // The field is replaced with a client for the base address. Clearing Accept first
            // leaves JSON as the only accepted type on this client.
            _HttpAPIClient = GetHttpClient(sBaseAddress);
            _HttpAPIClient.DefaultRequestHeaders.Accept.Clear();
            _HttpAPIClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(REQUEST_HEADER_APPLICATION_JSON));
            // .Result blocks until the asynchronous send finishes. The response is handled as
            // text, so the call to CheckResponseAnyException is bound at runtime through dynamic.
            dynamic jsonResponse = SendRequest(_HttpAPIClient, null, REQUEST_METHOD_GET, sGetCompanyIdWebService).Result;
            // Error-shaped responses throw here, before any JSON parsing.
            CheckResponseAnyException(jsonResponse);
            if (jsonResponse == "ServiceUnavailable")
            {
                throw new Exception("Please enable API Services in Business Central Administration/OData Services and restart the Dynamics 365 Business Central Server instance.");
            }
            // Expects an OData collection body whose matches sit in the "value" array.
            JObject objResp = JObject.Parse(jsonResponse);

            JArray jCompanies = objResp["value"] as JArray;
            // When no company matches, the array is empty and _sBaseAPIURL keeps whatever value it
            // had before.
            if (jCompanies.Count > 0)
            {
                // Only the first match is used. Its id goes into the companies(...) key segment of
                // the custom API path.
                _sBaseAPIURL = string.Format("{0}api/AllaDex/PRIVARA/v1.0/companies({1})/", sBaseAddress, jCompanies[0]["id"]);
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Entry point for a transaction-list request. It keeps the request in _XmlRequest, lets
        /// WriteFrameworkResponseXml drive WriteTransaction together with _ResponseStatusList, and
        /// logs both the request and the response XML.
        /// </summary>
        public override XmlNode GetTransactionList(XmlNode xmlRequest)
        {
            const string METHOD_NAME = "GetTransactionList()";

            LogTrace(string.Format(REQUEST_STRING, METHOD_NAME, ReqParamToString(xmlRequest)));
            _XmlRequest = xmlRequest;
            XmlNode response;
            try
            {
                response =
               WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList,
                   WriteTransaction);
            }
            catch (Exception ex)
            {
                // The exception is logged here and then passed on to the caller, so failures are
                // both recorded and surfaced.
                LogException(ex);
                throw ex;
            }
            LogTrace(string.Format(RESPONSE_STRING, METHOD_NAME, response.OuterXml));
            return response;
        }
        /// <summary>
        /// Writes the XML_TRANSACTIONS element for one request. It decides which transaction kinds
        /// to query, queries each one, and records a single success or error status in
        /// _ResponseStatusList.
        /// </summary>
        private void WriteTransaction(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            const string METHOD_NAME = "WriteTransaction()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            string sExpand;
            string sOrderType = string.Empty;
            List<ImportTxnInfo> lstImportTxn = new List<ImportTxnInfo>();
            try
            {
                // The processing mode decides between the normal document search and the single
                // inventory-report entry written in status-only mode.
                ProcessingMode = GetProcessingMode(xmlRequest);

                // Must run before the switch, which reads _sDocumentType. Extension version checks
                // below also depend on GetExtensionVersion having run first.
                ReadRequestParams(xmlRequest);
                GetExtensionVersion();
                if (!ProcessingMode.Equals(ImportProcessingMode.StatusOnly))
                {
                    // The document type is upper-cased, so only case labels written in upper case
                    // can match it.
                    switch (_sDocumentType.ToUpper())
                    {
                        case DOCUMENTTYPE_PURCHASE_ORDER_ACKNOWLEDGEMENT:
                            {
                                // Each ImportTxnInfo added in this switch becomes one query in the
                                // loop further down. This entry reads the sales document list, the
                                // same service the sales-order case uses.
                                lstImportTxn.Add(new ImportTxnInfo("Purchase Order Acknowledgement", XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Order", string.Empty));
                                break;
                            }
                        case DOCUMENTTYPE_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE:
                            {
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE, XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, XML_SALES_QUOTE_TYPE, string.Empty));
                                break;
                            }
                        case DOCUMENTTYPE_INVOICE:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Invoice", "Invoice", WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Invoice", string.Empty));
                                break;
                            }
                        case DOCUMENTTYPE_CREDITMEMO:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Credit Memo", XML_CREDITMEMO, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Credit Memo", string.Empty));
                                break;
                            }
                        case DOCUMENTTYPE_POSTED_INVOICE:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Posted Invoice", "Posted Invoice", WEBSERVICE_ODATA_PRIVARA_POSTED_INV_LIST, string.Empty, null));
                                break;
                            }
                        case DOCUMENTTYPE_POSTED_CREDITMEMO:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Posted Credit Memo", "Posted Credit Memo", WEBSERVICE_ODATA_PRIVARA_POSTED_CREDIT_MEMO_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_SALES_ORDER:
                            {
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_WAREHOUSE_SHIPPING_ORDER, XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Order", string.Empty));
                                break;
                            }
                        case DOCUMENTTYPE_ASN:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Advance Ship Notice", "Advance Ship Notice", WEBSERVICE_ODATA_PRIVARA_SHIP_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_PURCHASE_ORDER:
                            {
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER, "PurchaseOrder", WEBSERVICE_PURCHASE_ORDER_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_PURCHASE_ORDER_CHANGE:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Purchase Order Change", XML_PURCHASE_ORDER_CHANGE, WEBSERVICE_PURCHASE_ORDER_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_TRANSFER_ORDER:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Transfer Order", "Transfer Order", WEBSERVICE_ODATA_TRANSFER_ORDER_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_PUCHASE_ORDER_WHS_3PL:
                            {
                                if (Extension.Validate(_vPRIVARAExtVersion, ">", "8.7.0.32"))
                                {
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_WHS_SPL, XML_TRANSFER_ORDER_PO, WEBSERVICE_PURCHASE_ORDER_WHS_LIST_NEW, null, null));
                                }
                                else
                                {
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_WHS_SPL, XML_TRANSFER_ORDER_PO, WEBSERVICE_PURCHASE_ORDER_WHS_LIST, null, null));
                                }
                                break;
                            }
                        case DOCUMENTTYPE_SALES_RETURN_ORDER:
                            {
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_SALES_RETURN_ORDER, DOCTYPE_RETURN_ORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, DOCTYPE_RETURN_ORDER, string.Empty));
                                break;
                            }
                        case DOCUMENTTYPE_TRANSFER_SHIPMENT:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Transfer Shipment", "Transfer Shipment", XML_TRANSFER_SHIPMENT_URL, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_WAREHOUSE_SHIPMENT:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Warehouse Order - Shipment", "Warehouse Order - Shipment", WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_WAREHOUSE_SHIPMENT_TO:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Transfer Order - Warehouse Shipment", "Transfer Order - Warehouse Shipment", WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_TRANSFER_ORDER_SHIPMENT:
                            {
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSFER_ORDER_SHIPMENT, "Transfer Order", WEBSERVICE_ODATA_TRANSFER_ORDER_LIST, null, null));
                                break;
                            }
                        case DOCUMENTTYPE_TRANSPORT_BOOKING:
                            {
                                // Transport booking queries several sources under the same
                                // transaction type, so its filter helpers tell them apart by
                                // object type.
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, "Warehouse Order - Shipment", WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST, null, null));
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, null, null));
                                if (Extension.Validate(_vPRIVARAExtVersion, ">", "8.8.0.52"))
                                {
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, null, null));
                                }
                                break;
                            }
                        case DOCUMENT_TYPE_WAREHOUSE_RECEIPT_PURCHASE_ORDER:
                            {
                                // The object type is null here. These warehouse-receipt
                                // transactions are recognised by transaction type alone in
                                // Get3PLFilter and GetTxnSearchExpand.
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER, null, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, null, null));
                                break;
                            }
                        case DOCUMENT_TYPE_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                            {
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER, null, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, null, null));
                                break;
                            }
                        // Any document type not matched above queries every kind the extension
                        // version supports, in the order they are added.
                        default:
                            {
                                lstImportTxn.Add(new ImportTxnInfo("Purchase Order Acknowledgement", XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Order", string.Empty));
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE, XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, XML_SALES_QUOTE_TYPE, string.Empty));
                                lstImportTxn.Add(new ImportTxnInfo("Invoice", "Invoice", WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Invoice", string.Empty));
                                lstImportTxn.Add(new ImportTxnInfo("Credit Memo", XML_CREDITMEMO, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Credit Memo", string.Empty));
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_SALES_RETURN_ORDER, DOCTYPE_RETURN_ORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, DOCTYPE_RETURN_ORDER, string.Empty));
                                lstImportTxn.Add(new ImportTxnInfo("Posted Invoice", "Posted Invoice", WEBSERVICE_ODATA_PRIVARA_POSTED_INV_LIST, null, null));
                                lstImportTxn.Add(new ImportTxnInfo("Posted Credit Memo", "Posted Credit Memo", WEBSERVICE_ODATA_PRIVARA_POSTED_CREDIT_MEMO_LIST, null, null));
                                lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_WAREHOUSE_SHIPPING_ORDER, XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, "Order", string.Empty));
                                lstImportTxn.Add(new ImportTxnInfo("Advance Ship Notice", "Advance Ship Notice", WEBSERVICE_ODATA_PRIVARA_SHIP_LIST, null, null));
                                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.0.17"))
                                {
                                    if (Extension.Validate(_vPRIVARAExtVersion, ">", "8.7.0.32"))
                                    {
                                        lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_WHS_SPL, XML_TRANSFER_ORDER_PO, WEBSERVICE_PURCHASE_ORDER_WHS_LIST_NEW, null, null));
                                        lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER, "PurchaseOrder", WEBSERVICE_PURCHASE_ORDER_LIST, null, null));
                                        lstImportTxn.Add(new ImportTxnInfo("Purchase Order Change", XML_PURCHASE_ORDER_CHANGE, WEBSERVICE_PURCHASE_ORDER_LIST, null, null));
                                    }
                                    else
                                    {
                                        lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_WHS_SPL, XML_TRANSFER_ORDER_PO, WEBSERVICE_PURCHASE_ORDER_WHS_LIST, null, null));
                                        // In this older-version branch, purchase order and
                                        // purchase order change read from the WHS list. The
                                        // single-type cases above always use
                                        // WEBSERVICE_PURCHASE_ORDER_LIST for them.
                                        lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER, "PurchaseOrder", WEBSERVICE_PURCHASE_ORDER_WHS_LIST, null, null));
                                        lstImportTxn.Add(new ImportTxnInfo("Purchase Order Change", XML_PURCHASE_ORDER_CHANGE, WEBSERVICE_PURCHASE_ORDER_WHS_LIST, null, null));
                                    }
                                    lstImportTxn.Add(new ImportTxnInfo("Transfer Order", "Transfer Order", WEBSERVICE_ODATA_TRANSFER_ORDER_LIST, null, null));
                                    lstImportTxn.Add(new ImportTxnInfo("Transfer Shipment", "Transfer Shipment", XML_TRANSFER_SHIPMENT_URL, null, null));
                                }
                                else
                                {
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER, "PurchaseOrder", WEBSERVICE_PURCHASE_ORDER_LIST, null, null));
                                }
                                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.51"))
                                {
                                    lstImportTxn.Add(new ImportTxnInfo("Warehouse Order - Shipment", "Warehouse Order - Shipment", WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST, null, null));
                                }
                                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.6.0.96"))
                                {
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSFER_ORDER_SHIPMENT, "Transfer Order", WEBSERVICE_ODATA_TRANSFER_ORDER_LIST, null, null));
                                }
                                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.7.0.0"))
                                {
                                    lstImportTxn.Add(new ImportTxnInfo("Transfer Order - Warehouse Shipment", "Transfer Order - Warehouse Shipment", WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST, null, null));
                                }
                                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.7.0.59"))
                                {
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, "Warehouse Order - Shipment", WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST, null, null));
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, XML_SALESORDER, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST, null, null));
                                }
                                if (Extension.Validate(_vPRIVARAExtVersion, ">", "8.8.0.52"))
                                {
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER, null, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, null, null));
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER, null, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, null, null));
                                    lstImportTxn.Add(new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, null, null));
                                }

                                break;
                            }
                    }
                }
                else
                {
                    // Status-only mode produces one inventory-report entry, which is written
                    // without any web-service query.
                    lstImportTxn.Add(new ImportTxnInfo("Inventory Report", "Inventory Report", WEBSERVICE_INVENTROY_REPORT, null, null));
                }


                // One outer element wraps every entry. Inventory reports write a further
                // XML_TRANSACTIONS element nested inside it.
                xmlWriter.WriteStartElement(XML_TRANSACTIONS);
                foreach (var objImportTxnInfo in lstImportTxn)
                {
                    // Inventory reports are recognised by object type, not by transaction type.
                    if (objImportTxnInfo.ObjectType != "Inventory Report")
                    {
                        // _sOrderStatus carries the transaction type before its first colon. For
                        // example, "INVOICE:Open" gives "INVOICE". When it is empty, sOrderType
                        // stays empty for every pass of the loop.
                        if (!string.IsNullOrEmpty(_sOrderStatus))
                        {
                            sOrderType = _sOrderStatus.Split(':')[0];
                        }
                        // Sales-order entries carry TRANSACTION_WAREHOUSE_SHIPPING_ORDER as their
                        // transaction type, so the sales-order prefix is mapped to that name
                        // before comparing.
                        if (sOrderType == TRANSACTION_SALESORDER.ToUpper())
                        {
                            sOrderType = TRANSACTION_WAREHOUSE_SHIPPING_ORDER.ToUpper();
                        }
                        // An entry is queried only when its upper-cased transaction type equals
                        // the prefix, or when no order status was given. With prefix "INVOICE", an
                        // "Invoice" entry runs but "Posted Invoice" does not, because the prefix
                        // must equal the whole name.
                        if (sOrderType == objImportTxnInfo.TransactionType.ToUpper()||
                            string.IsNullOrEmpty(_sOrderStatus))
                        {
                            // The filter is built first, then the expand is appended to the same
                            // string by ref, then the data is fetched and written. The returned
                            // expand value is not used.
                            sExpand = GetTxnSearchFilter(objImportTxnInfo);
                            GetTxnSearchExpand(objImportTxnInfo, ref sExpand);
                            JArray jTxnList = GetReturnJArray(sExpand, objImportTxnInfo.WebServiceName);
                            WriteTxnSearchXml(jTxnList, xmlWriter, objImportTxnInfo);
                        }
                    }
                    else
                    {
                        WriteInventoryReport(xmlWriter, objImportTxnInfo);
                    }
                }
                xmlWriter.WriteEndElement();
                // The success status is added only after every entry has been written. On failure
                // the catch block adds an error status instead.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful,
                    MESSAGE_ITEM_SYNC_SUCCESSFUL, TransactionMode.List, ""));
                LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists. The bare throw keeps
                // the original stack trace for GetTransactionList to log.
                if (ex.InnerException != null)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.InnerException.Message,
                        TransactionMode.List, ""));
                }
                else
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.Message, TransactionMode.List,
                        ""));
                }
                throw;
            }
        }
        /// <summary>
        /// Throws when the response text looks like a failure, and returns normally otherwise. The
        /// checks are plain substring tests applied in order. A body mentioning the extension-info
        /// service or either lot/serial marker is exempt from all later checks, even if it contains
        /// error text.
        /// </summary>
        private void CheckResponseAnyException(String sResponse)
        {
            if (sResponse.Contains(WEBSERVICE_ODATA_PRIVARA_GET_EXTENSION_INFO) || 
                sResponse.Contains(XML_CREATE_SALES_LOT_SERIAL) || 
                sResponse.Contains(XML_CREATE_PURCHASE_LOT_SERIAL))
            {
                return;
            }
            // OData error bodies contain an "error" object. Its two parts are joined with a
            // newline to form the exception message, and a missing part contributes an empty
            // string.
            if (sResponse.Contains("\"error\":"))
            {
                JObject objResp = JObject.Parse(sResponse);
                throw new Exception(objResp[FIELD_ERROR][BSP_FIELD_ADDRESS_CODE]?.ToString() + "\n" + objResp[FIELD_ERROR]["message"]?.ToString());
            }
            // Any response containing these exception type names or the status names
            // "Unauthorized", "ServiceUnavailable" or "RequestUriTooLong" throws, wherever the
            // text appears in the body.
            if (sResponse.Contains("System.Net.Http.HttpRequestException") ||
            sResponse.Contains("System.Net.WebException") || sResponse.Contains(HttpStatusCode.Unauthorized.ToString()) ||
            sResponse.Contains(HttpStatusCode.ServiceUnavailable.ToString()) ||
            sResponse.Contains(HttpStatusCode.RequestUriTooLong.ToString()))
            {
                // The whole response text becomes the exception message.
                throw new Exception(sResponse.ToString());
            }
            if(sResponse.Contains("An invalid request URI was provided"))
            {
                throw new Exception(sResponse.ToString());
            }
        }

        /// <summary>
        /// Function to Write Inventory Report
        /// </summary>
        /// <param name="xmlWriter"></param>
        private void WriteInventoryReport(XmlTextWriter xmlWriter, ImportTxnInfo txn)
        {
            // Writes one placeholder transaction rather than real data: key 0, empty id, today's
            // date, amount 0 and customer "ALL". _sInventoryType replaces the entry's transaction
            // type when it is set.
            xmlWriter.WriteStartElement(XML_TRANSACTIONS);
            xmlWriter.WriteElementString("TransactionType",
                string.IsNullOrEmpty(_sInventoryType) ? txn.TransactionType : _sInventoryType);
            xmlWriter.WriteElementString(XML_TRANSACTION_KEY, "0");
            xmlWriter.WriteElementString(XML_TRANSACTION_ID, string.Empty);
            // In a .NET custom format, '/' is the current culture's date separator. Day 5 of month
            // 3 gives 3/5/ followed by the four-digit year under the invariant culture, but
            // another separator under other cultures.
            xmlWriter.WriteElementString(XML_TRANSACTION_DATE, DateTime.Now.ToString("M/d/yyyy"));
            xmlWriter.WriteElementString(XML_TRANSACTION_AMOUNT, "0");
            xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, "ALL");
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Return Filter string for getting record from Native API for TxnSearch
        /// </summary>
        private string GetTxnSearchFilter(ImportTxnInfo objImportTxnInfo)
        {
            // Each helper below may append clauses to lstFilter, and the call order sets the
            // clause order in the final string.
            const string METHOD_NAME = "GetTxnSearchFilter()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            string sExpand = string.Empty;
            var lstFilter = new List<string>();
            string sTransactionType = objImportTxnInfo.TransactionType;
            string sObjectType = objImportTxnInfo.ObjectType;
            GetDocNoFilter(objImportTxnInfo, lstFilter);
            GetDateFilter(objImportTxnInfo, lstFilter);
            GetFilterByPartnerNameSelection(sTransactionType, lstFilter);
            GetFilterByPartnerNameFilter(sTransactionType, lstFilter);
            GetStatusFilter(objImportTxnInfo, lstFilter);
            GetDocTypeFilter(sTransactionType, lstFilter);
            GetShipmentDateFilter(objImportTxnInfo, lstFilter);
            GetUDFAndUDFValueFilter(sTransactionType, lstFilter, sObjectType);
            GetRevisionNoFilter(sTransactionType, lstFilter, sObjectType);
            Get3PLFilter(objImportTxnInfo, lstFilter);
            GetTransportBookingDefaultFilter(objImportTxnInfo, lstFilter);
            GetOmit0AmountFilter(objImportTxnInfo, lstFilter);
            if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.119") && !_bIncludeResultWithSentStatus)
            {
                GetTransactionStatusFilter(objImportTxnInfo, lstFilter);
            }
            // Clauses are joined with " and ". For example, ["amount ne 0", "TRCINVIfSent eq
            // false"] gives "?$filter=amount ne 0 and TRCINVIfSent eq false". An empty list
            // returns an empty string, which means no query string.
            if (lstFilter.Count() > 0)
            {
                sExpand = "?$filter=" + string.Join(" and ", lstFilter);
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return sExpand;
        }
        /// <summary>
        /// Function to GetTxnSearchExpand
        /// </summary>
        private string GetTxnSearchExpand(ImportTxnInfo objImportTxnInfo, ref string sFilter)
        {
            // Adds an OData $expand to the query string passed by ref, and returns only the expand
            // text.
            const string METHOD_NAME = "GetTxnSearchExpand()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            string sExpand = string.Empty;
            string sTransactionType = objImportTxnInfo.TransactionType;

            // Only the two warehouse-receipt transaction types get an expand. It pulls
            // Source_Document from the first receipt line of each receipt.
            if (sTransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER ||
              sTransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER)
            {
                sExpand = "WarehouseReceiptWhseReceiptLines($top=1;$select=Source_Document)";
            }

            if (!string.IsNullOrEmpty(sExpand))
            {
                // The expand starts the query string with '?' when there is no filter, otherwise
                // it follows with '&'. For example, "?$filter=x" becomes
                // "?$filter=x&$expand=WarehouseReceiptWhseReceiptLines(...)".
                sFilter = string.IsNullOrEmpty(sFilter) ? sFilter += "?$expand=" + sExpand : sFilter += "&$expand=" + sExpand;
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return sExpand;
        }
        /// <summary>
        /// This function is used to filter transaction if Amount is zero depending upon configuration.
        /// </summary>
        private void GetOmit0AmountFilter(ImportTxnInfo objImportTxnInfo, List<string> lstFilter)
        {
            // Only the four invoice and credit-memo transaction types can be filtered by amount.
            if (objImportTxnInfo.TransactionType == "Invoice" || objImportTxnInfo.TransactionType == "Posted Invoice" ||
                objImportTxnInfo.TransactionType == "Credit Memo" || objImportTxnInfo.TransactionType == "Posted Credit Memo")
            {
                if (_bIfOmitZeroInvoice)
                {
                    // Added only when _bIfOmitZeroInvoice is set, so zero-amount documents are
                    // left out of the result.
                    lstFilter.Add("amount ne 0");
                }
            }
        }
        private void GetTransactionStatusFilter(ImportTxnInfo objImportTxnInfo, List<string> lstFilter)
        {
            var sSearchFilter = string.Empty;
            // Maps each transaction type to its sent-flag field. Types not listed here, such as
            // credit memos, transfer orders or transport bookings, get no sent filter.
            switch (objImportTxnInfo.TransactionType)
            {
                case "Purchase Order Acknowledgement":
                    sSearchFilter = "TRCPOACKIfSent eq false";
                    break;
                case TRANSACTION_WAREHOUSE_SHIPPING_ORDER:
                    sSearchFilter = "TRCWSOIfSent eq false";
                    break;
                case "Advance Ship Notice":
                    sSearchFilter = "TRCASNIfSent eq false";
                    break;
                case TRANSACTION_PURCHASE_ORDER:
                    sSearchFilter = "TRCPOIfSent eq false";
                    break;
                case TRANSACTION_PURCHASE_ORDER_WHS_SPL:
                    sSearchFilter = "TRCPOWHS3PLIfSent eq false";
                    break;
                case "Invoice":
                    sSearchFilter = "TRCINVIfSent eq false";
                    break;
                case "Posted Invoice":
                    sSearchFilter = "TRCPINVIfSent eq false";
                    break;
            }
            if (!string.IsNullOrEmpty(sSearchFilter))
            {
                lstFilter.Add(sSearchFilter);
            }
        }
        private void GetTransportBookingDefaultFilter(ImportTxnInfo objImportTxnInfo, List<string> lstFilter)
        {
            if (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING)
            {
                // Transport bookings require a non-empty shipping agent code. Warehouse-receipt
                // sources name that field differently from the other sources.
                var sDefaultFilter = objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT ?
                    "PRIVARAShippingAgentCode ne ''" : "shipmentAgentCode ne ''";
                // Narrows by source kind. For a sales-order object the clause becomes
                // "shipmentAgentCode ne '' and documentType eq 'Order'". The whole string is added
                // as one list item, which is safe because GetTxnSearchFilter joins every clause
                // with "and".
                if (objImportTxnInfo.ObjectType == XML_SALESORDER)
                    sDefaultFilter += " and documentType eq 'Order'";
                else if (objImportTxnInfo.ObjectType == "Warehouse Order - Shipment")
                    sDefaultFilter += " and sourceDocument eq 'Sales Order'";
                lstFilter.Add(sDefaultFilter);
            }

        }
        private void Get3PLFilter(ImportTxnInfo objImportTxnInfo, List<string> lstFilter)
        {
            var sTransactionType = objImportTxnInfo.TransactionType;
            // FIELD_PRIVARA_3PL is the default field, used by every type that no case below
            // changes.
            string sLocationCode = FIELD_PRIVARA_3PL;
            // Picks the location-style field the 3PL filter is applied to. Purchase order and
            // purchase order change return without adding any 3PL clause.
            switch (sTransactionType)
            {
                case TRANSACTION_PURCHASE_ORDER:
                case "Purchase Order Change":
                    return;
                case TRANSACTION_PURCHASE_ORDER_WHS_SPL:
                case "Transfer Order":
                case "Transfer Shipment":
                    sLocationCode = XML_TRANSFER_TO_CODE;
                    break;
                case "Warehouse Order - Shipment":
                case "Transfer Order - Warehouse Shipment":
                    sLocationCode = XML_PO_LOCATION_CODE;
                    break;
                case TRANSACTION_TRANSFER_ORDER_SHIPMENT:
                    sLocationCode = XML_TRANSFER_FROM_CODE;
                    break;
                case TRANSACTION_TRANSPORT_BOOKING:
                    // Warehouse-receipt sources use the native location code. The other
                    // transport-booking sources use the header location field.
                    if (objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                    {
                        sLocationCode = FIELD_LOCATION_CODE_NATIVE;
                    }
                    else
                    {
                        sLocationCode = XML_PO_LOCATION_CODE;
                    }
                    break;
                case TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER:
                case TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                    sLocationCode = FIELD_LOCATION_CODE_NATIVE;
                    break;
                case TRANSACTION_WAREHOUSE_SHIPPING_ORDER:
                case TRANSACTION_SALES_RETURN_ORDER:
                    // For warehouse shipping orders and sales return orders, _s3PLBasedOn can
                    // switch the field. A value other than the two listed keeps the default.
                    if (!string.IsNullOrEmpty(_s3PLBasedOn))
                    {
                        switch (_s3PLBasedOn)
                        {
                            case "TC 3PL":
                                sLocationCode = FIELD_PRIVARA_3PL;
                                break;
                            case "Header Location Code":
                                sLocationCode = XML_PO_LOCATION_CODE;
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }
            // Hands the semicolon-separated _s3PL value, the chosen field and lstFilter to
            // SplitFilterParam.
            SplitFilterParam(_s3PL, ';', sLocationCode, lstFilter, null);
        }
    }
}
