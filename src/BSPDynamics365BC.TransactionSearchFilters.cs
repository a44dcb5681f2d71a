/*
 * Builds the filter clauses for a transaction search query and picks the name suffix for the
 * search response. Each Get…Filter method reads one group of search settings held in instance
 * fields, such as partner, dates, document number, status, revision or user-defined field. It
 * looks at the transaction type, and sometimes the import object type, to choose the field name
 * and decide whether the filter applies. It then appends zero or more clause strings to the
 * caller's list. No method clears the list, so the order the caller invokes them in is the order
 * the clauses appear. GetTxnSearchResponseSuffix works the same way from the transaction type but
 * returns a string instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;
using System.Transactions;
using Obdalia.Int.Pub.Log;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Web;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Adds a partner-name clause on the vendor or customer name field. The transfer,
        /// warehouse-shipment, warehouse-receipt and transport-booking types listed below get no
        /// clause at all. The criteria text has its whitespace removed and is upper-cased before
        /// matching, so "Starts With" and "startswith" both reach the STARTSWITH case.
        /// </summary>
        private void GetFilterByPartnerNameFilter(string sTxnType, List<string> lstFilter)
        {
            string fieldName = string.Empty;
            if (sTxnType != TRANSACTION_PURCHASE_ORDER_WHS_SPL && sTxnType != "Transfer Order" && sTxnType != "Transfer Shipment" &&
                sTxnType != "Warehouse Order - Shipment" && sTxnType != "Transfer Order - Warehouse Shipment" && sTxnType != TRANSACTION_TRANSPORT_BOOKING &&
                sTxnType != TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER && sTxnType != TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER && sTxnType != TRANSACTION_TRANSFER_ORDER_SHIPMENT)
            {
                // Purchase Order and Purchase Order Change filter on the vendor side; every other
                // type that got past the exclusion list filters on the customer side.
                if (sTxnType == TRANSACTION_PURCHASE_ORDER || sTxnType == "Purchase Order Change")
                {
                    fieldName = "buyFromVendorName";
                }
                else
                {
                    fieldName = "sellToCustomerName";
                }
                // An empty criteria adds nothing. So does a criteria that matches none of the four
                // cases, because the switch has no default.
                if (string.IsNullOrEmpty(_sPartnerNameFilterCriteria) == false)
                {
                    switch (_sPartnerNameFilterCriteria.Replace(Str.WhiteSpace, string.Empty).ToUpper())
                    {
                        case "STARTSWITH":
                            lstFilter.Add(string.Format("startswith({0},'{1}') ", fieldName, _sPartnerNameFilterValue.ToURLString()));
                            break;
                        case "ENDSWITH":
                            lstFilter.Add(string.Format("endswith({0},'{1}') ", fieldName, _sPartnerNameFilterValue.ToURLString()));
                            break;
                        case "CONTAINS":
                            lstFilter.Add(string.Format("contains({0},'{1}') ", fieldName, _sPartnerNameFilterValue.ToURLString()));
                            break;
                        // Either bound may be left empty to give an open-ended range. For example,
                        // only a From value of "M" yields the single clause "<field> ge 'M'", with
                        // no upper bound.
                        case "RANGE":
                            if (string.IsNullOrEmpty(_sPartnerNameFilterRangeFrom) == false)
                            {
                                lstFilter.Add(string.Format("{0} ge '{1}'", fieldName, _sPartnerNameFilterRangeFrom.ToURLString()));
                            }
                            if (string.IsNullOrEmpty(_sPartnerNameFilterRangeTo) == false)
                            {
                                lstFilter.Add(string.Format("{0} le '{1}'", fieldName, _sPartnerNameFilterRangeTo.ToURLString()));
                            }
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// Adds a shipment-date clause chosen by _sShipDateSelection. Dates are written as unquoted
        /// yyyy-MM-dd literals, and all relative dates are computed from the local DateTime.Today.
        /// </summary>
        private void GetShipmentDateFilter(ImportTxnInfo objImportTxnInfo, List<string> lstFilter)
        {
            string fieldName;
            // These types get no shipment-date clause.
            if (objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_WHS_SPL || objImportTxnInfo.TransactionType == "Transfer Order"
                || objImportTxnInfo.TransactionType == "Transfer Shipment" || objImportTxnInfo.TransactionType == TRANSACTION_TRANSFER_ORDER_SHIPMENT)
            {
                return;
            }
            else if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER
                || (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT))
            {
                fieldName = FIELD_PRIVARA_SHIPMENT_DATE;
            }
            else
            {
                fieldName = FIELD_SHIPMENT_DATE;
            }
            string sToday;
            string sNextDay;
            string sStartDateOfWeek;
            string sEndDateOfWeek;
            string d7DaysPriorToToday;

            sToday = DateTime.Today.ToString("yyyy-MM-dd");
            sNextDay = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            // DayOfWeek counts from Sunday as 0, so the week runs Sunday to Saturday. On a
            // Wednesday (3), the start is today minus 3 days and the end is today plus 3 days.
            sStartDateOfWeek = DateTime.Today.AddDays(0 - Convert.ToInt32(DateTime.Today.DayOfWeek)).ToString("yyyy-MM-dd");
            sEndDateOfWeek = DateTime.Today.AddDays(6 - Convert.ToInt32(DateTime.Today.DayOfWeek)).ToString("yyyy-MM-dd");
            // Paired with an exclusive "lt today" bound below, this covers the seven days before
            // today and leaves today out.
            d7DaysPriorToToday = DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
            switch (_sShipDateSelection)
            {
                case "TODAY":
                    lstFilter.Add(string.Format("{0} eq {1}", fieldName, sToday));
                    break;
                case "TOMORROW":
                    lstFilter.Add(string.Format("{0} eq {1}", fieldName, sNextDay));
                    break;
                case "TODAYANDTOMORROW":
                    // Both bounds are inclusive, so the clause matches exactly today and tomorrow.
                    lstFilter.Add(string.Format("{0} ge {1} and {0} le {2}", fieldName, sToday, sNextDay));
                    break;
                case "THISWEEK":
                    lstFilter.Add(string.Format("{0} ge {1} and {0} le {2}", fieldName, sStartDateOfWeek, sEndDateOfWeek));
                    break;
                // Each bound is optional. Convert.ToDateTime parses the stored text with the
                // current culture and throws if it is not a valid date; the result is reformatted
                // to yyyy-MM-dd.
                case "RANGE":
                    if (string.IsNullOrEmpty(_sShipmentStartDate) == false)
                    { lstFilter.Add(string.Format("{0} ge {1}", fieldName, Convert.ToDateTime(_sShipmentStartDate).ToString("yyyy-MM-dd"))); }
                    if (string.IsNullOrEmpty(_sShipmentEndDate) == false)
                    { lstFilter.Add(string.Format("{0} le {1}", fieldName, Convert.ToDateTime(_sShipmentEndDate).ToString("yyyy-MM-dd"))); }
                    break;
                case DATE_7_DAYS_PRIOR_TO_TODAY:
                    lstFilter.Add(string.Format("{0} ge {1} and {0} lt {2}", fieldName, d7DaysPriorToToday, sToday));
                    break;
                // An empty or unrecognised selection adds no clause.
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds a TRCRevision equality clause, but only when the extension version is high enough
        /// for the transaction type. The outer check is the lowest of the thresholds below, so
        /// older versions skip the type test entirely.
        /// </summary>
        private void GetRevisionNoFilter(string sTxnType, List<string> lstFilter, string sObjectType)
        {
            if (this._vPRIVARAExtVersion.Validate(">=", "8.5.2.51"))
            {
                if ((sTxnType == "Purchase Order Change" && this._vPRIVARAExtVersion.Validate(">=", "8.5.2.51")) ||
                    (sTxnType == "Purchase Order Acknowledgement" && this._vPRIVARAExtVersion.Validate(">=", "8.6.0.14")) ||
                    (sTxnType == TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE && this._vPRIVARAExtVersion.Validate(">=", "8.6.0.69")) ||
                    ((sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ORDER || sTxnType == TRANSACTION_SALES_RETURN_ORDER 
                    || (sTxnType == TRANSACTION_TRANSPORT_BOOKING && sObjectType == XML_SALESORDER)) && this._vPRIVARAExtVersion.Validate(">=", "8.8.0.69")) ||
                    ((sTxnType == "Warehouse Order - Shipment" || sTxnType == "Transfer Order - Warehouse Shipment"
                    || (sTxnType == TRANSACTION_TRANSPORT_BOOKING && sObjectType == "Warehouse Order - Shipment") 
                    || (sTxnType == TRANSACTION_TRANSPORT_BOOKING && sObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT) 
                    || sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER ) && this._vPRIVARAExtVersion.Validate(">=", "8.9.0.14")))
                {
                    string sTRCRevision = string.Empty;
                    // "ALL" means no revision restriction. Any other value, including an empty
                    // one, is compared as a quoted string. Unlike the name filters, the value is
                    // not passed through ToURLString.
                    if (_sRevisionNo != "ALL") { sTRCRevision = string.Format("{0} eq '{1}' ", "TRCRevision", _sRevisionNo); }
                    if (string.IsNullOrEmpty(sTRCRevision) == false) { lstFilter.Add(sTRCRevision); }

                }
            }

        }

        /// <summary>
        /// Adds a document-type equality clause for the sales and purchase document types that
        /// share one list. Transfer, warehouse and transport-booking types return early because
        /// they have no such clause.
        /// </summary>
        private void GetDocTypeFilter(string sTxnType, List<string> lstFilter)
        {
            string sDocTypeFilter = string.Empty;
            if (sTxnType == TRANSACTION_PURCHASE_ORDER_WHS_SPL || sTxnType == "Transfer Order" || sTxnType == "Transfer Shipment" ||
                sTxnType == "Warehouse Order - Shipment" || sTxnType == "Transfer Order - Warehouse Shipment" || sTxnType == TRANSACTION_TRANSPORT_BOOKING || 
                sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER)
            {
                return;
            }
            else if (sTxnType == "Purchase Order Acknowledgement" || sTxnType.Equals(TRANSACTION_WAREHOUSE_SHIPPING_ORDER)
                    || sTxnType == TRANSACTION_PURCHASE_ORDER || sTxnType == "Purchase Order Change")
            {
                sDocTypeFilter = string.Format("{0} eq '{1}' ", XML_DOCUMENT_TYPE, "Order");
            }
            // This test is a separate if, not an else-if, so the quote type sets its own value
            // even though it follows the "Order" branch.
            if (sTxnType == TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE)
            {
                sDocTypeFilter = string.Format("{0} eq '{1}' ", XML_DOCUMENT_TYPE, XML_SALES_QUOTE_TYPE);
            }

            // Invoice, Credit Memo and sales return order each map to their own document type. A
            // type that matches none of the branches leaves the string empty, and nothing is
            // added.
            if (sTxnType == "Invoice")
            {
                sDocTypeFilter = string.Format("{0} eq '{1}' ", XML_DOCUMENT_TYPE, "Invoice");
            }
            else if (sTxnType == "Credit Memo")
            {
                sDocTypeFilter = string.Format("{0} eq '{1}' ", XML_DOCUMENT_TYPE, "Credit Memo");
            }
            else if (sTxnType == TRANSACTION_SALES_RETURN_ORDER)
            {
                sDocTypeFilter = string.Format("{0} eq '{1}' ", XML_DOCUMENT_TYPE, DOCTYPE_RETURN_ORDER);
            }
            if (string.IsNullOrEmpty(sDocTypeFilter) == false)
            {
                lstFilter.Add(sDocTypeFilter);
            }
        }

        /// <summary>
        /// Adds document-number clauses chosen by _sMatchDocumentCriteria, which is matched exactly
        /// as stored with no upper-casing. A criteria matching none of the cases adds nothing.
        /// </summary>
        private void GetDocNoFilter(ImportTxnInfo objImportTxnInfo,List<string> lstFilter)
        {
            string documentNumber;
            if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER
                || (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT))
            { //Filtering on field 'No' since when transaction Warehouse receipt and object type warehouse receipt fields like number, documentNumber asre not editable
                documentNumber = "No";
            }
            else
            {
                documentNumber = "number";
            }

            switch (_sMatchDocumentCriteria)
            {
                case "STARTSWITH":
                    lstFilter.Add(string.Format("startswith({0},'{1}') ", documentNumber, _sDocumentNumberValue.ToURLString()));
                    break;
                case "ENDSWITH":
                    lstFilter.Add(string.Format("endswith({0},'{1}') ", documentNumber, _sDocumentNumberValue.ToURLString()));
                    break;
                // As with the partner range, either bound may be empty, and each non-empty bound
                // becomes its own inclusive clause.
                case "RANGE":
                    if (string.IsNullOrEmpty(_sDocumentNumberFrom) == false)
                    {
                        lstFilter.Add(string.Format("{0} ge '{1}'", documentNumber, _sDocumentNumberFrom.ToURLString()));
                    }
                    if (string.IsNullOrEmpty(_sDocumentNumberTo) == false)
                    {
                        lstFilter.Add(string.Format("{0} le '{1}'", documentNumber, _sDocumentNumberTo.ToURLString()));
                    }
                    break;
                case "CONTAINS":
                    lstFilter.Add(string.Format("contains({0},'{1}') ", documentNumber, _sDocumentNumberValue.ToURLString()));
                    break;
            }
        }


        /// <summary>
        /// Adds document-date bounds on a date field chosen by transaction type and, for transport
        /// booking, by object type. Both bounds are optional and inclusive; each is parsed with
        /// Convert.ToDateTime and written as yyyy-MM-dd.
        /// </summary>
        private void GetDateFilter(ImportTxnInfo objImportTxnInfo, List<string> lstFilter)
        {
            string documentDate = string.Empty;
            switch (objImportTxnInfo.TransactionType)
            {
                case "Transfer Shipment":
                    return; //Date is not applicable since we are not retrieving data from BC
                case TRANSACTION_PURCHASE_ORDER:
                case TRANSACTION_PURCHASE_ORDER_WHS_SPL:
                case "Purchase Order Change":
                    documentDate = XML_PO_DATE;
                    break;
                case TRANSACTION_TRANSFER_ORDER_SHIPMENT:
                case "Warehouse Order - Shipment":
                case "Transfer Order - Warehouse Shipment":
                case "Transfer Order":
                    documentDate = XML_POSTING_DATE;
                    break;
                // Transport booking picks the date field from the object being booked: sales
                // orders use the sales document date, warehouse shipments use the posting date,
                // and warehouse receipts use the native posting date.
                case TRANSACTION_TRANSPORT_BOOKING:
                    if (objImportTxnInfo.ObjectType == XML_SALESORDER)
                    { documentDate = XML_SALESDOCUMENT_DATE; }
                    else if (objImportTxnInfo.ObjectType == "Warehouse Order - Shipment")
                    { documentDate = XML_POSTING_DATE; }
                    else if (objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                    {
                        documentDate = XML_POSTING_DATE_NATIVE;
                    }
                    break;
                case TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER: //Filter based on PO Date not applicable since field 'Posting Date' is only configured in TRC BC
                case TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                    documentDate = XML_POSTING_DATE_NATIVE;
                    break;
                // Any type not named above, such as Invoice or Credit Memo, falls back to the
                // sales document date.
                default:
                    documentDate = XML_SALESDOCUMENT_DATE;
                    break;
            }
            if (!string.IsNullOrEmpty(_sDocumentStartDate))
            {
                lstFilter.Add(string.Format("{0} ge {1}", documentDate, Convert.ToDateTime(_sDocumentStartDate).ToString("yyyy-MM-dd")));
            }
            if (!string.IsNullOrEmpty(_sDocumentEndDate))
            {
                lstFilter.Add(string.Format("{0} le {1}", documentDate, Convert.ToDateTime(_sDocumentEndDate).ToString("yyyy-MM-dd")));
            }
        }

        /// <summary>
        /// Adds one parenthesised clause that matches a user-defined or extension field against one
        /// or more values separated by semicolons. It applies only when both the field name and the
        /// value are set, and some types also require a minimum extension version.
        /// </summary>
        private void GetUDFAndUDFValueFilter(string sTxnType, List<string> lstFilter, string sObjectType)
        {
            string sProcessedUDFName;
            string sFilter = string.Empty;
            switch (sTxnType)
            {
                case "Transfer Order":
                case "Transfer Shipment":
                case TRANSACTION_TRANSFER_ORDER_SHIPMENT:
                    if (this._vPRIVARAExtVersion.Validate("<=", "8.10.0.134"))
                    {
                        return;
                    }
                    break;
                case "Warehouse Order - Shipment":
                case "Transfer Order - Warehouse Shipment":
                case TRANSACTION_TRANSPORT_BOOKING:
                case TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER:
                case TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                    if (this._vPRIVARAExtVersion.Validate("<", "8.9.0.14"))
                    {
                        return;
                    }
                    break;
            }
            if (string.IsNullOrEmpty(_sTxnSearchFilterUDFName) == false && string.IsNullOrEmpty(_sTxnSearchFilterUDFValue) == false)
            {
                sProcessedUDFName = string.Empty;
                // The name is upper-cased, then "TRC", "TC" and whitespace are removed. For
                // example, "trc PO Number" becomes "PONUMBER", which maps to TRCPONumber, and "TRC
                // UDF3" becomes "UDF3".
                switch (_sTxnSearchFilterUDFName.ToUpper().Replace("TRC", string.Empty).Replace("TC", string.Empty).Replace(Str.WhiteSpace, string.Empty))
                {
                    case "UDF1":
                    case "UDF2":
                    case "UDF3":
                    case "UDF4":
                    case "UDF5":
                    case "UDF6":
                    case "UDF7":
                    case "UDF8":
                    case "UDF9":
                    case "UDF10":
                        // The UDF1 to UDF10 names are used in their normalised upper-case form,
                        // without any prefix.
                        sProcessedUDFName = _sTxnSearchFilterUDFName.ToUpper().Replace("TRC", string.Empty).Replace("TC", string.Empty).Replace(Str.WhiteSpace, string.Empty);
                        break;
                    case FRAMEWORK_ASN_TYPE:
                        sProcessedUDFName = "ASNType";
                        break;
                    case "PONUMBER":
                        sProcessedUDFName = "TRCPONumber";
                        break;
                    case "STORECODE":
                        sProcessedUDFName = "TRCStoreCode";
                        break;
                    case "3PL":
                        sProcessedUDFName = FIELD_PRIVARA_3PL;
                        break;
                    case "SHIPTOTYPE":
                        sProcessedUDFName = "ShipToType";
                        break;
                    case "DISTRIBUTIONCENTERCODE":
                        sProcessedUDFName = "TRCDistributionCenterCode";
                        break;
                    case "DEPARTMENTNUMBER":
                        sProcessedUDFName = "TRCDepartmentNumber";
                        break;
                    case "BILLOFLADING":
                        sProcessedUDFName = "TRCBillofLading";
                        break;
                    case "CARRIERPRO":
                        sProcessedUDFName = "TRCCarrierPro";
                        break;
                    case "TRAILERNUMBER":
                        sProcessedUDFName = "TRCTrailerNumber";
                        break;
                    case "DATE1":
                        sProcessedUDFName = "Date1";
                        break;
                    case "DATE2":
                        sProcessedUDFName = "Date2";
                        break;
                    case "DATE3":
                        sProcessedUDFName = "Date3";
                        break;
                    case "DATE4":
                        sProcessedUDFName = "Date4";
                        break;
                    case "DATE5":
                        sProcessedUDFName = "Date5";
                        break;
                }
                // A name that normalises to none of the known cases throws immediately, rather
                // than sending a query without the field filter.
                if (string.IsNullOrEmpty(sProcessedUDFName) == true)
                {
                    throw new Exception("Error: Cannot Find the UDF Field Named as '" + _sTxnSearchFilterUDFName + "' !");
                }

                //If Shipment/Receipt need the prefix added in UDF Name for filetering
                if(this._vPRIVARAExtVersion.Validate(">=", "8.9.0.14"))
                {
                    if (sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER
                    || (sTxnType == TRANSACTION_TRANSPORT_BOOKING && sObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT))
                    {
                        sProcessedUDFName = "TRC" + sProcessedUDFName;
                    }
                }
                //Get the UDF Value to Filter on Query
                List<string> lstUDFValues = _sTxnSearchFilterUDFValue.Trim().Split(new char[]{ ';' }).Where(value => !string.IsNullOrEmpty(value.Trim())).Select(value => value.Trim()).Distinct().ToList();
                if (string.IsNullOrEmpty(sProcessedUDFName) == false && lstUDFValues != null && lstUDFValues.Count() > 0)
                {
                    //Frame the XML Filter Query for BC to use for filtering the UDF Name and Values 
                    lstUDFValues.ForEach(value =>
                    {
                        if (string.IsNullOrEmpty(sFilter) == false)
                        {
                            sFilter = sFilter + " or ";
                        }
                        // Each value contributes three eq terms: as given, upper-cased and
                        // lower-cased. Successive values are joined with " or ". So two values
                        // produce six terms inside one pair of parentheses, which keeps the whole
                        // clause a single unit beside the other filters.
                        sFilter = sFilter + sProcessedUDFName + " eq '" + value.ToURLString() + "' or " + sProcessedUDFName + " eq '" + value.ToURLString().ToUpper() + "' or " + sProcessedUDFName + " eq '" + value.ToURLString().ToLower() + "'";                    
                    });
                    lstFilter.Add("(" + sFilter + ")");
                }
            }
        }

        /// <summary>
        /// Adds a partner-number clause on the vendor or customer number field, with the same type
        /// exclusions as the partner-name filter. The criteria here only has its whitespace removed
        /// and is not upper-cased, so it must already be in upper case to match a case.
        /// </summary>
        private void GetFilterByPartnerNameSelection(string sTxnType, List<string> lstFilter)
        {
            string filterByPartner = string.Empty;
            string fieldName = string.Empty;
            if (sTxnType != TRANSACTION_PURCHASE_ORDER_WHS_SPL && sTxnType != "Transfer Order"
                && sTxnType != "Transfer Shipment" && sTxnType != "Warehouse Order - Shipment" && sTxnType != "Transfer Order - Warehouse Shipment"
                && sTxnType != TRANSACTION_TRANSPORT_BOOKING && sTxnType != TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER &&
                sTxnType != TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER && sTxnType != TRANSACTION_TRANSFER_ORDER_SHIPMENT)
            {
                if (sTxnType == TRANSACTION_PURCHASE_ORDER || sTxnType == "Purchase Order Change")
                {
                    fieldName = "buyFromVendorNumber";
                }
                else
                {
                    fieldName = "sellToCustomerNumber";
                }

                switch (_sPartnerNameSelectionCriteria.Replace(Str.WhiteSpace, string.Empty))
                {
                    case "STARTSWITH":
                        {
                            lstFilter.Add(string.Format("startswith({0},'{1}') ", fieldName, _sPartnerNameSelectionValue.ToURLString()));
                            break;
                        }
                    case "ENDSWITH":
                        {
                            lstFilter.Add(string.Format("endswith({0},'{1}') ", fieldName, _sPartnerNameSelectionValue.ToURLString()));
                            break;
                        }
                    case "CONTAINS":
                        {
                            //Multiple participants separated by ';' are matched exactly
                            if (_sPartnerNameSelectionValue.Contains(";"))
                            {
                                filterByPartner = FormUpRequestFilter(_sPartnerNameSelectionValue.Split(new char[] { ';' }).Where(partner => !string.IsNullOrEmpty(partner.Trim())).Select(partner => partner.Trim()).ToList(), null, "eq", fieldName, false);
                                lstFilter.Add(filterByPartner);
                            }
                            else
                            {
                                lstFilter.Add(string.Format("contains({0},'{1}') ", fieldName, _sPartnerNameSelectionValue.ToURLString()));
                                break;
                            }
                            break;
                        }
                    // Range bounds work as in the other range filters: each non-empty bound adds
                    // its own inclusive clause.
                    case "RANGE":
                        {
                            if (string.IsNullOrEmpty(_sPartnerNameSelectionFrom) == false)
                            {
                                lstFilter.Add(string.Format("{0} ge '{1}'", fieldName, _sPartnerNameSelectionFrom.ToURLString()));
                            }
                            if (string.IsNullOrEmpty(_sPartnerNameSelectionTo) == false)
                            {
                                lstFilter.Add(string.Format("{0} le '{1}' ", fieldName, _sPartnerNameSelectionTo.ToURLString()));
                            }
                            break;
                        }
                    default:
                        {
                            filterByPartner = string.Empty; break;
                        }
                }
            }
        }

        /// <summary>
        /// Adds one status clause. The status setting is stored as "TYPE:STATUS", both parts in
        /// upper case. The type part picks how the status is expressed, and a later matching branch
        /// overwrites an earlier one. The setting must contain a colon; otherwise indexing the
        /// second part throws.
        /// </summary>
        private void GetStatusFilter(ImportTxnInfo objImportTxnInfo, List<string> lstFilter)
        {
            string sTxnType = string.Empty;
            string status = string.Empty;
            if (objImportTxnInfo.TransactionType == "Transfer Shipment")
            {
                return; //STATUS Filter is not Applicable for Trasnfer Shipment
            }
            string StatusFilter = string.Empty;
            if (string.IsNullOrEmpty(_sOrderStatus) == false)
            {
                // Only the first two colon-separated parts are used. They are compared with
                // upper-cased constants, so "SALES ORDER:OPEN" gives type "SALES ORDER" and status
                // "OPEN".
                sTxnType = _sOrderStatus.Split(new char[] { ':' })[0];
                status = _sOrderStatus.Split(new char[] { ':' })[1];

                // These types filter the status field directly, using the upper-case status text
                // as it was stored.
                if (sTxnType == "Purchase Order Acknowledgement".ToUpper() || sTxnType == TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE.ToUpper()
                    || sTxnType == TRANSACTION_SALESORDER.ToUpper() || sTxnType == "Invoice".ToUpper()
                    || sTxnType == "Credit Memo".ToUpper() || sTxnType == TRANSACTION_PURCHASE_ORDER.ToUpper()
                    || sTxnType == "Purchase Order Change".ToUpper()
                    || sTxnType == "Warehouse Order - Shipment".ToUpper() || sTxnType == "Transfer Order - Warehouse Shipment".ToUpper()
                    || sTxnType == TRANSACTION_TRANSFER_ORDER_SHIPMENT.ToUpper()
                    || sTxnType == TRANSACTION_SALES_RETURN_ORDER.ToUpper())
                {
                    StatusFilter = string.Format("{0} eq '{1}'", XML_STATUS, status);
                }
                if (sTxnType == TRANSACTION_TRANSPORT_BOOKING.ToUpper())
                {
                    // Filter for status of Warehouse Receipt and differe from status for Warehouse Shipment and Sales Order
                    if (objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                    {
                        // Warehouse receipt status is held in Document_Status, where Open is an
                        // empty value. Released is expressed as anything non-empty that is neither
                        // partially nor completely received. Any other status is matched
                        // literally.
                        if (status == XML_STATUS_OPEN.ToUpper())
                        {
                            StatusFilter = "Document_Status eq ''";
                        }
                        else if (status == XML_STATUS_RELEASED.ToUpper())
                        {
                            StatusFilter = "Document_Status ne '' and Document_Status ne 'Partially Received' and Document_Status ne 'Completely Received'";
                        }
                        else
                        {
                            StatusFilter = "Document_Status eq '" + status + "'";
                        }
                    }
                    else
                    {
                        // For other transport-booking objects, a Partially Received selection is
                        // expressed as any status other than Open or Released.
                        if (status == "Partially Received".ToUpper())
                        {
                            StatusFilter = "status ne 'Open' and status ne 'Released'";
                        }
                        else
                        {
                            StatusFilter = "status eq '" + status + "'";
                        }
                    }
                }
                if (sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER.ToUpper() || sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER.ToUpper())
                {
                    // Warehouse receipt searches treat Open as an empty Document_Status and match
                    // every other status literally.
                    if (status == XML_STATUS_OPEN.ToUpper()) // For TRC_EXT_Import_Warehouse_ReceiptList, Open status filter is 'Document_Status' = empty
                    {
                        StatusFilter = "Document_Status eq ''";
                    }
                    else
                    {
                        StatusFilter = "Document_Status eq '" + status + "'";
                    }
                }
                if (sTxnType == "Posted Credit Memo".ToUpper())
                {
                    //To handle filter on 'Open' and 'Paid'status for Post credit memo transaction
                    if (status == STANDALONEINVOICE_OPEN)
                    {
                        StatusFilter = "paid eq false";
                    }
                    else if (status == "PAID")
                    {
                        StatusFilter = "paid eq true";
                    }
                }
                // Posted invoices filter only the open case, as closed eq false. Any other status
                // adds nothing.
                if (sTxnType == "Posted Invoice".ToUpper() && status == STANDALONEINVOICE_OPEN)
                {
                    StatusFilter = string.Format("{0} eq {1} ", "closed", "false");
                }
            }
            // For these two types the status is always forced to Released, overriding whatever the
            // status setting produced above, including when it was empty.
            if (objImportTxnInfo.TransactionType == "Transfer Order" || objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_WHS_SPL)
            {
                StatusFilter = string.Format("{0} eq '{1}' ", XML_STATUS, XML_STATUS_RELEASED);
            }
            if (string.IsNullOrEmpty(StatusFilter) == false) { lstFilter.Add(StatusFilter); }

        }

        /// <summary>
        /// Returns the suffix for the search response's name from the transaction type, building
        /// compound suffixes for the shipment, receipt and booking types. A type with no case
        /// returns an empty string.
        /// </summary>
        private string GetTxnSearchResponseSuffix(ImportTxnInfo objImportTxnInfo)
        {
            string returnSuffix = string.Empty;
            switch (objImportTxnInfo.TransactionType)
            {
                case "Invoice":
                    returnSuffix = TransactionSuffix.INVOICE;
                    break;
                case "Purchase Order Acknowledgement":
                case TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE:
                    returnSuffix = TransactionSuffix.PURCHASEORDERACKNOWLEDGEMENT;
                    break;
                case "Credit Memo":
                    returnSuffix = TransactionSuffix.CREDITMEMO;
                    break;
                case "Posted Invoice":
                    returnSuffix = TransactionSuffix.POSTEDINVOICE;
                    break;
                case "Posted Credit Memo":
                    returnSuffix = TransactionSuffix.POSTCREDITMEMO;
                    break;
                case TRANSACTION_WAREHOUSE_SHIPPING_ORDER:
                    returnSuffix = TransactionSuffix.WAREHOUSESHIPPINGORDER;
                    break;
                case "Advance Ship Notice":
                    returnSuffix = TransactionSuffix.ASN;
                    break;
                case TRANSACTION_PURCHASE_ORDER:
                    returnSuffix = TransactionSuffix.PURCHASEORDER;
                    break;
                case TRANSACTION_PURCHASE_ORDER_WHS_SPL:
                    returnSuffix = TransactionSuffix.PURCHASEORDERWSH;
                    break;
                case "Transfer Order":
                    returnSuffix = TransactionSuffix.TRANSFERORDER;
                    break;
                case TRANSACTION_SALES_RETURN_ORDER:
                    returnSuffix = TransactionSuffix.SALESRETURNORDER;
                    break;
                case "Transfer Shipment":
                    returnSuffix = TransactionSuffix.TRANSFERSHIPMENT;
                    break;
                case "Warehouse Order - Shipment":
                case "Transfer Order - Warehouse Shipment":
                    // Both shipment types share one compound suffix, made of the
                    // warehouse-shipment part followed by the warehouse-shipping-order part.
                    returnSuffix = TransactionSuffix.WAREHOUSESHIPMENT + TransactionSuffix.WAREHOUSESHIPPINGORDER;
                    break;
                case TRANSACTION_TRANSFER_ORDER_SHIPMENT:
                    returnSuffix = TransactionSuffix.TRANSFERORDER + TransactionSuffix.WAREHOUSESHIPPINGORDER;
                    break;
                case "Purchase Order Change":
                    returnSuffix = TransactionSuffix.PURCHASEORDERCHANGE;
                    break;
                case TRANSACTION_TRANSPORT_BOOKING:
                    // The object-specific part comes first and the transport-booking part is
                    // always appended. An object type outside the three listed gives the
                    // transport-booking suffix alone.
                    if (objImportTxnInfo.ObjectType == XML_SALESORDER)
                    { returnSuffix = returnSuffix + TransactionSuffix.SALESORDER; }
                    else if (objImportTxnInfo.ObjectType == "Warehouse Order - Shipment")
                    { returnSuffix = returnSuffix + TransactionSuffix.WAREHOUSESHIPMENT; }
                    else if (objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                    { returnSuffix = returnSuffix + TransactionSuffix.WAREHOUSE_RECEIPT; }
                    returnSuffix = returnSuffix + TransactionSuffix.TRANSPORTBOOKING;
                    break;
                case TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER:
                    returnSuffix = TransactionSuffix.PURCHASEORDER + TransactionSuffix.WAREHOUSE_RECEIPT;
                    break;
                case TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                    returnSuffix = TransactionSuffix.TRANSFERORDER + TransactionSuffix.WAREHOUSE_RECEIPT;
                    break;
            }
            return returnSuffix;
        }
    }
}
