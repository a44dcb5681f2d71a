/*
 * Builds the XML response for an import request by turning each non-empty list of queued document
 * numbers into transaction elements written to one XmlTextWriter.
 * WriteImportTransactionResponseData first reads the extension version. If _sTransactionKeys is
 * set, it parses those keys into the per-type lists, then visits the lists in a fixed order and
 * pairs each with an ImportTxnInfo built from type names and service names.
 * WriteImportTxnsResponseData fetches the data as XElements, through DoImportTxnDocument or, in
 * pull mode, the inventory and catalog routines, and routes it to a writer chosen by ObjectType
 * and TransactionType. The two warehouse receipt writers shown here emit one Transaction element
 * per document, keyed by number plus suffix and optional revision, and record each one in
 * _ResponseStatusList and _dicResponseData under the shared _iResponseIndex.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;
using Obdalia.Int.Pub;
using static Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Each block below runs only when its list holds at least one entry, so keys that fill no
        /// list produce no transaction elements. The order of the blocks fixes the order of the
        /// transaction groups in the output stream.
        /// </summary>
        private void WriteImportTransactionResponseData(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {

            string sSrcMethodName = "WriteImportTransactionResponseData()";
            LogMethodStarted(_sCLASS_NAME, sSrcMethodName);

            // From extension version 8.9.0.14 on, keys carry a revision: the version is read
            // before the keys are parsed into the document lists.
            GetExtensionVersion();
            if (!string.IsNullOrEmpty(_sTransactionKeys))
                ParseTxnKeyToTxnIdAndTxnType(_sTransactionKeys);

            // Runs after the keys are parsed and before any group is handled, so anything it
            // writes to xmlWriter comes ahead of every transaction element.
            CheckZeroAmountTxn(xmlWriter);

            if (_lstPOAckFromSalesOrderTxnId.Any())
            {
                // Purchase order acknowledgements come from two sources, sales orders here with
                // document type "Order" and sales quotes below with XML_SALES_QUOTE_TYPE. Both
                // read through the same sales document service and API.
                ImportTxnInfo objImportPOAcknowledgementOrderInfo = new ImportTxnInfo("Purchase Order Acknowledgement", XML_SALESORDER, "PRIVARASalesDocument", "Order", WEBSERVICE_API_SALES_ORDER_HEADERS);
                WriteImportTxnsResponseData(xmlWriter, _lstPOAckFromSalesOrderTxnId, objImportPOAcknowledgementOrderInfo);
            }

            if (_lstPOAckFromSalesQuoteTxnId.Any())
            {
                ImportTxnInfo objImportPOAcknowledgementQuoteInfo = new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE, XML_SALESORDER, "PRIVARASalesDocument", XML_SALES_QUOTE_TYPE, WEBSERVICE_API_SALES_ORDER_HEADERS);
                WriteImportTxnsResponseData(xmlWriter, _lstPOAckFromSalesQuoteTxnId, objImportPOAcknowledgementQuoteInfo);
            }

            if (_lstSalesInvoiceTxnId.Any())
            {
                ImportTxnInfo objSalesInvoiceInfo = new ImportTxnInfo("Invoice", "Invoice", "PRIVARASalesDocument", "Invoice", WEBSERVICE_API_SALES_ORDER_HEADERS);
                WriteImportTxnsResponseData(xmlWriter, _lstSalesInvoiceTxnId, objSalesInvoiceInfo);
            }
            if (_lstSalesCreditMemoTxnId.Any())
            {
                ImportTxnInfo objSalesCreditMemoInfo = new ImportTxnInfo("Credit Memo", XML_CREDITMEMO, "PRIVARASalesDocument", "Credit Memo", WEBSERVICE_API_SALES_ORDER_HEADERS);
                WriteImportTxnsResponseData(xmlWriter, _lstSalesCreditMemoTxnId, objSalesCreditMemoInfo);
            }
            if (_lstPostedSalesInvoiceTxnId.Any())
            {
                // Posted invoices and posted credit memos use their own services and APIs instead
                // of PRIVARASalesDocument and the sales order headers API.
                ImportTxnInfo objPostedSalesInvoiceInfo = new ImportTxnInfo("Posted Invoice", "Posted Invoice", WEBSERVICE_POSTEDINVOICE, "Posted Invoice", WEBSERVICE_API_POSTED_INVOICE);
                WriteImportTxnsResponseData(xmlWriter, _lstPostedSalesInvoiceTxnId, objPostedSalesInvoiceInfo);
            }

            if (_lstPostedSalesCreditMemoTxnId.Any())
            {
                ImportTxnInfo objPostedSalesCreditMemoInfo = new ImportTxnInfo("Posted Credit Memo", "Posted Credit Memo", WEBSERVICE_ODATA_PRIVARA_POSTED_CREDIT_MEMO, "Posted Credit Memo", WEBSERVICE_API_POSTED_CREDIT_MEMO);
                WriteImportTxnsResponseData(xmlWriter, _lstPostedSalesCreditMemoTxnId, objPostedSalesCreditMemoInfo);
            }

            if (_lstWSOFromSalesOrderTxnId.Any())
            {
                ImportTxnInfo objImportWhseShipOrderInfo = new ImportTxnInfo(TRANSACTION_WAREHOUSE_SHIPPING_ORDER, XML_SALESORDER, "PRIVARASalesDocument", "Order", WEBSERVICE_API_SALES_ORDER_HEADERS);
                WriteImportTxnsResponseData(xmlWriter, _lstWSOFromSalesOrderTxnId, objImportWhseShipOrderInfo);
            }

            if (_lstASNFromPostedSalesShipmentTxnId.Any())
            {
                ImportTxnInfo objASNFromPostedSalesShipmentInfo = new ImportTxnInfo("Advance Ship Notice", "Advance Ship Notice", "PRIVARAShipment", "Shipment", WEBSERVICE_API_SALES_SHIPMENT);
                WriteImportTxnsResponseData(xmlWriter, _lstASNFromPostedSalesShipmentTxnId, objASNFromPostedSalesShipmentInfo);
            }
            if (_lstPurchaseOrderTxnId.Any())
            {
                ImportTxnInfo objOUPurchaseOrderInfo = new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER, "PurchaseOrder", "PRIVARAPurchaseOrderDoc", string.Empty, WEBSERVICE_API_PURCHASE_ORDER);
                WriteImportTxnsResponseData(xmlWriter, _lstPurchaseOrderTxnId, objOUPurchaseOrderInfo);
            }
            if (_lstPurchaseOrderChangeTxnId.Any())
            {
                ImportTxnInfo objOUPurchaseOrderChangeInfo = new ImportTxnInfo("Purchase Order Change", "Purchase Order Change", "PRIVARAPurchaseOrderDoc", string.Empty, WEBSERVICE_API_PURCHASE_ORDER);
                WriteImportTxnsResponseData(xmlWriter, _lstPurchaseOrderChangeTxnId, objOUPurchaseOrderChangeInfo);
            }
            if (_lstInventoryReportTxnId.Any())
            {
                // The inventory report and the item catalog both pass WEBSERVICE_INVENTROY_REPORT,
                // an empty fourth value and a null API name. In pull mode their data comes from
                // DoInventoryReport or DoItemCatalog instead of DoImportTxnDocument.
                ImportTxnInfo objOUInventoryReportInfo = new ImportTxnInfo("Inventory Report", "Inventory Report", WEBSERVICE_INVENTROY_REPORT, string.Empty, null);
                WriteImportTxnsResponseData(xmlWriter, _lstInventoryReportTxnId, objOUInventoryReportInfo);
            }
            if (_lstTransferOrderTxnId.Any())
            {
                ImportTxnInfo objOUTransferOrderInfo = new ImportTxnInfo("Transfer Order", "Transfer Order", "PRIVARATransferOrder", string.Empty, WEBSERVICE_API_TRANSFER_ORDER_HEADER);
                WriteImportTxnsResponseData(xmlWriter, _lstTransferOrderTxnId, objOUTransferOrderInfo);
            }
            if (_lstTransferOrderFromPurchaseOrderTxnId.Any())
            {
                ImportTxnInfo objOUTransferOrderPOInfo = new ImportTxnInfo(TRANSACTION_PURCHASE_ORDER_WHS_SPL, XML_TRANSFER_ORDER_PO, WEBSERVICE_PO_TRANSFER_ORDER, string.Empty, WEBSERVICE_API_PO_TRANSFER_ORDER);
                WriteImportTxnsResponseData(xmlWriter, _lstTransferOrderFromPurchaseOrderTxnId, objOUTransferOrderPOInfo);
            }
            if (_lstSalesReturnOrderTxnId.Any())
            {
                ImportTxnInfo objOUSalesReturnOrderInfo = new ImportTxnInfo(TRANSACTION_SALES_RETURN_ORDER, DOCTYPE_RETURN_ORDER, "PRIVARASalesDocument", DOCTYPE_RETURN_ORDER, WEBSERVICE_API_SALES_ORDER_HEADERS);
                WriteImportTxnsResponseData(xmlWriter, _lstSalesReturnOrderTxnId, objOUSalesReturnOrderInfo);
            }
            if (_lstTransferShipmentTxnId.Any())
            {
                ImportTxnInfo objOUTransferShipmentInfo = new ImportTxnInfo("Transfer Shipment", "Transfer Shipment", XML_TRANSFER_SHIPMENT_HEADER_URL, string.Empty, WEBSERVICE_API_TRANSFER_SHIPMENT);
                WriteImportTxnsResponseData(xmlWriter, _lstTransferShipmentTxnId, objOUTransferShipmentInfo);
            }

            if (_lstItemCatalogTxnId.Any())
            {
                ImportTxnInfo objOUItemCatalogInfo = new ImportTxnInfo(TRANSACTION_CATALOG, TRANSACTION_CATALOG, WEBSERVICE_INVENTROY_REPORT, string.Empty, null);
                WriteImportTxnsResponseData(xmlWriter, _lstItemCatalogTxnId, objOUItemCatalogInfo);
            }

            if (_lstWSOFromWarehouseShipmentTxnId.Any())
            {
                ImportTxnInfo objImportWhseShip940Info = new ImportTxnInfo(TRANSACTION_WAREHOUSE_SHIPPING_ORDER, "Warehouse Order - Shipment", "PRIVARASalesDocument", "Warehouse Order - Shipment", WEBSERVICE_API_SALES_ORDER_HEADERS);
                // GetDocsFromWarehouseShipment turns the shipment numbers into ImportTxnWhseShip
                // records. Each record's RelatedSalesOrderNo list is imported as its own group, so
                // every shipment leads to one call to WriteImportTxnsResponseData.
                IEnumerable<ImportTxnWhseShip> importTxnWhseShips = GetDocsFromWarehouseShipment(_lstWSOFromWarehouseShipmentTxnId);
                foreach (ImportTxnWhseShip importTxnWhseShip in importTxnWhseShips)
                {
                    // One ImportTxnInfo instance is reused for all shipments. These assignments
                    // overwrite its shipment fields before each call, so each call carries the
                    // current shipment's number, status and location.
                    objImportWhseShip940Info.WhseShipNo = importTxnWhseShip.WhseShipNo;
                    objImportWhseShip940Info.WhseShipStatus = importTxnWhseShip.Status;
                    objImportWhseShip940Info.WhseShipLocationCode = importTxnWhseShip.LocationCode;
                    // The list passed here is the shipment's related sales order numbers, not the
                    // shipment numbers held in the field list.
                    WriteImportTxnsResponseData(xmlWriter, importTxnWhseShip.RelatedSalesOrderNo, objImportWhseShip940Info);
                }
            }


            if (_lstWSOFromWarehouseShipmentTOTxnId.Any())
            {
                ImportTxnInfo objTransferOrderWhseShip940Info = new ImportTxnInfo(TRANSACTION_WAREHOUSE_SHIPPING_ORDER, "Transfer Order - Warehouse Shipment", "PRIVARATransferOrder", "Transfer Order - Warehouse Shipment", WEBSERVICE_API_TRANSFER_ORDER_HEADER);
                IEnumerable<ImportTxnWhseShip> importTxnWhseShips = GetDocsFromWarehouseShipment(_lstWSOFromWarehouseShipmentTOTxnId);
                foreach (ImportTxnWhseShip importTxnWhseShip in importTxnWhseShips)
                {
                    objTransferOrderWhseShip940Info.WhseShipNo = importTxnWhseShip.WhseShipNo;
                    objTransferOrderWhseShip940Info.WhseShipStatus = importTxnWhseShip.Status;
                    objTransferOrderWhseShip940Info.WhseShipLocationCode = importTxnWhseShip.LocationCode;

                    WriteImportTxnsResponseData(xmlWriter, importTxnWhseShip.RelatedSalesOrderNo, objTransferOrderWhseShip940Info);
                }
            }

            if (_lstWSOFromTransferOrderTxnId.Any())
            {
                ImportTxnInfo objTransferOrderShipmentInfo = new ImportTxnInfo(TRANSACTION_TRANSFER_ORDER_SHIPMENT, "Transfer Order", "PRIVARATransferOrder", string.Empty, WEBSERVICE_API_TRANSFER_ORDER_HEADER);
                WriteImportTxnsResponseData(xmlWriter, _lstWSOFromTransferOrderTxnId, objTransferOrderShipmentInfo);
            }
            if (_lstTransportBookFromSalesOrderTxnId.Any())
            {
                ImportTxnInfo objTransBookingFromSalesOrderInfo = new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, XML_SALESORDER, "PRIVARASalesDocument", "Order", WEBSERVICE_API_SALES_ORDER_HEADERS);
                WriteImportTxnsResponseData(xmlWriter, _lstTransportBookFromSalesOrderTxnId, objTransBookingFromSalesOrderInfo);
            }

            if (_lstTransportBookFromWhseShipTxnId.Any())
            {
                // Object type "Warehouse Order - Shipment" with document type "Order" is expanded
                // per shipment like the 940 blocks above, but it is tagged with
                // TRANSACTION_TRANSPORT_BOOKING.
                ImportTxnInfo objTransBookingFromWhseShipInfo = new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, "Warehouse Order - Shipment", "PRIVARASalesDocument", "Order", WEBSERVICE_API_SALES_ORDER_HEADERS);
                IEnumerable<ImportTxnWhseShip> importTxnWhseShips = GetDocsFromWarehouseShipment(_lstTransportBookFromWhseShipTxnId);
                foreach (ImportTxnWhseShip importTxnWhseShip in importTxnWhseShips)
                {
                    objTransBookingFromWhseShipInfo.WhseShipNo = importTxnWhseShip.WhseShipNo;
                    objTransBookingFromWhseShipInfo.WhseShipStatus = importTxnWhseShip.Status;
                    objTransBookingFromWhseShipInfo.WhseShipLocationCode = importTxnWhseShip.LocationCode;
                    // Of the three shipment loops, only this one copies the shipping agent code
                    // onto the shared ImportTxnInfo.
                    objTransBookingFromWhseShipInfo.WhseShipShippingAgentCode = importTxnWhseShip.ShippingAgentCode;
                    WriteImportTxnsResponseData(xmlWriter, importTxnWhseShip.RelatedSalesOrderNo, objTransBookingFromWhseShipInfo);
                }
            }

            if (_lstTransportBookFromWhseReceiptTxnId.Any())
            {
                // TRANSACTION_TRANSPORT_BOOKING together with IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT
                // is the pair that WriteImportTxnsResponseData checks to choose
                // WriteTxnDataXmlTransportBookWhseRcpt.
                ImportTxnInfo objTransBookingFromWhseRcptInfo = new ImportTxnInfo(TRANSACTION_TRANSPORT_BOOKING, IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, string.Empty, null);
                WriteImportTxnsResponseData(xmlWriter, _lstTransportBookFromWhseReceiptTxnId, objTransBookingFromWhseRcptInfo);
            }

            if (_lstWhseReceiptFromPurchaseTxnId.Any())
            {   
                // These receipt blocks pass null as the second value.
                // TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER and
                // TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER are the constants that
                // WriteImportTxnsResponseData checks to choose WriteTxnDataXmlWhseReceipt943.
                ImportTxnInfo objWhseReceiptFromPurchaseInfo = new ImportTxnInfo(TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER, null, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, string.Empty, null);
                WriteImportTxnsResponseData(xmlWriter, _lstWhseReceiptFromPurchaseTxnId, objWhseReceiptFromPurchaseInfo);
            }

            if (_lstWhseReceiptFromTransferTxnId.Any())
            {
                ImportTxnInfo objWhseReceiptFromTransferInfo = new ImportTxnInfo(TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER, null, WEBSERVICE_ODATA_WAREHOUSE_RECEIPT, string.Empty, null);
                WriteImportTxnsResponseData(xmlWriter, _lstWhseReceiptFromTransferTxnId, objWhseReceiptFromTransferInfo);
            }


            LogMethodEnded(_sCLASS_NAME, sSrcMethodName);
        }
        //wrote this method to call the DoImportTxnDocument
        private void WriteImportTxnsResponseData(XmlTextWriter xmlWriter, List<string> lstDocNo, ImportTxnInfo objImportTxnInfo)
        {
            string sSrcMethodName = "WriteImportTxnsResponseData()";
            LogMethodStarted(_sCLASS_NAME, sSrcMethodName);

            // These start null and are filled through ref by the fetch calls. A value still null
            // afterwards means that part was not produced, and the checks below then skip the
            // document writers.
            XElement xTransactionsEle = null;
            XElement xLinesEle = null;
            XElement xCommentsEle = null;
            List<TxnHeader> lstTxnHeaders = new List<TxnHeader>();
            GetExtensionVersion();
            // An empty list skips fetching entirely, so all three elements stay null and nothing
            // is written for this group.
            if (lstDocNo.Any())
            {
                // This path fills the header list and the three elements. objImportTxnInfo is
                // passed by ref, so the routing below reads whatever instance DoImportTxnDocument
                // leaves in the parameter.
                if (ProcessingMode != ImportProcessingMode.PullFromTravis)
                     DoImportTxnDocument(lstDocNo, lstTxnHeaders, ref objImportTxnInfo, ref xLinesEle, ref xTransactionsEle, ref xCommentsEle);

                else
                {
                    // The cap is written back to the field, so it stays in force for later calls.
                    // For example, 7500 becomes 5000, while 3000 is left as is.
                    if (_iPullRecordEachTime > 5000) //dynamics365 record limit is 5000
                        _iPullRecordEachTime = 5000;

                    // Pull mode fills only xLinesEle. xCommentsEle is never passed here, so it
                    // stays null, the combined branch below is skipped and the 846 writer runs
                    // instead. An _sInventoryType matching neither value leaves xLinesEle null and
                    // writes nothing.
                    if (this._sInventoryType == "Inventory Report")
                        DoInventoryReport(ref xLinesEle);
                    else if (this._sInventoryType == TRANSACTION_CATALOG)
                        DoItemCatalog(ref xLinesEle);
                }
            }

            // The document writers need both lines and comments. Outside pull mode, a fetch that
            // leaves either one null writes nothing, because the 846 branch below also requires
            // pull mode.
            if ((xLinesEle != null) && (xCommentsEle != null))
            {
                // Every header falls into exactly one of the two lists, split on IsInConsolidate.
                List<TxnHeader> lstConsals = lstTxnHeaders.Where(txnHeader => txnHeader.IsInConsolidate).ToList();
                List<TxnHeader> lstNonConsals = lstTxnHeaders.Where(txnHeader => !txnHeader.IsInConsolidate).ToList();

                if (objImportTxnInfo.ObjectType == "Advance Ship Notice")
                {
                    if (lstConsals.Count != 0) //the consolidated ones
                    {
                        // The result is keyed first by the value the loop calls customerNo, then
                        // by transaction type, and each entry holds string arrays of document
                        // number parts. Each array becomes one WriteTxnDataXmlASN call.
                        Dictionary<string, Dictionary<string, List<string[]>>> dic = GetConsolidateDocNoByCustomer(lstConsals);

                        foreach (var customerNo in dic.Keys)
                        {
                            foreach (var transactionType in dic[customerNo].Keys)
                            {
                                foreach (var docNoParts in dic[customerNo][transactionType])
                                {
                                    WriteTxnDataXmlASN(xmlWriter, xLinesEle, xTransactionsEle, xCommentsEle, transactionType, docNoParts);
                                }
                            }
                        }
                    }
                    if (lstNonConsals.Count != 0)
                    {
                        foreach (TxnHeader txnHeader in lstNonConsals)
                        {
                            // A non-consolidated ASN is sent as a one-element array with its own
                            // TxnType, the same shape as a consolidated part list of length one.
                            string[] docNoPartsTwo = new string[] { txnHeader.DocNo };
                            WriteTxnDataXmlASN(xmlWriter, xLinesEle, xTransactionsEle, xCommentsEle, txnHeader.TxnType, docNoPartsTwo);
                        }
                    }
                }
                else if (objImportTxnInfo.ObjectType == "Warehouse Order - Shipment" || objImportTxnInfo.ObjectType == "Transfer Order - Warehouse Shipment")
                {
                    // Both warehouse shipment object types share the 940 writer, which receives
                    // objImportTxnInfo carrying the shipment fields that the caller's loop set.
                    WriteTxnDataXmlWhseShip940(xmlWriter, xLinesEle, xCommentsEle, objImportTxnInfo);
                }

                else if (objImportTxnInfo.TransactionType == "Invoice" || objImportTxnInfo.TransactionType == "Posted Invoice")
                {
                    // Invoices and posted invoices write the consolidated group first and then
                    // call WriteTxnDataXml, so the consolidated output comes before the regular
                    // output in the stream.
                    if (lstConsals.Any())
                    {
                        //Write consolidated data
                        WriteConsoTxnDataXml(xmlWriter, xLinesEle, xCommentsEle, objImportTxnInfo, lstConsals);
                    }

                    WriteTxnDataXml(xmlWriter, xLinesEle, xCommentsEle, objImportTxnInfo);
                }
                else if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER)
                {
                    // The 943 writer's first XElement parameter, named xTransactionsEle, receives
                    // xLinesEle here, and its second receives xCommentsEle. It iterates the
                    // children of the first.
                    WriteTxnDataXmlWhseReceipt943(xmlWriter, xLinesEle, xCommentsEle, objImportTxnInfo);
                }
                else if (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                {
                    // The argument order is the same as for the 943 writer: the element it
                    // iterates is the one passed as xLinesEle.
                    WriteTxnDataXmlTransportBookWhseRcpt(xmlWriter, xLinesEle, xCommentsEle, objImportTxnInfo);
                }
                else
                {
                    // Every pair not matched above, including purchase orders, credit memos and
                    // transfer orders, goes to the generic writer.
                    WriteTxnDataXml(xmlWriter, xLinesEle, xCommentsEle, objImportTxnInfo);
                }

                // Runs after the per-document ASN output and even when lstConsals is empty,
                // passing the ASN suffix for the consolidated nodes.
                if (objImportTxnInfo.ObjectType == "Advance Ship Notice")  //For writing consolidated nodes.
                {
                    string txnSuffix = TransactionSuffix.ASN;
                    WriteConsoTxnNodeXml(xmlWriter, lstConsals, txnSuffix);
                }
            }
            else if ((xLinesEle != null) && (ProcessingMode == ImportProcessingMode.PullFromTravis))
                WriteTxnDataXml846(xmlWriter, xLinesEle);
            LogMethodEnded(_sCLASS_NAME, sSrcMethodName);
        }

        /// <summary>
        /// Writes one warehouse receipt Transaction for each child of xTransactionsEle. Each child
        /// must hold a Header with No, a Location, Comments and Orders. Each order needs a Header
        /// and the purchase order lines element, and each line needs its PO line and Lots children.
        /// Element returns null for a missing name, and the .Elements() or .Value that follows then
        /// throws.
        /// </summary>
        private void WriteTxnDataXmlWhseReceipt943(XmlTextWriter xmlWriter, XElement xTransactionsEle, XElement xLinesEle, ImportTxnInfo objImportTxnInfo)
        {
            string sSrcMethodName = "WriteTxnDataXmlWhseReceipt943()";
            LogMethodStarted(_sCLASS_NAME, sSrcMethodName);

            // GetTxnSuffix receives an empty second argument, and its result is used only when the
            // version check below passes.
            string txnSuffix = GetTxnSuffix(objImportTxnInfo, "");
            // Removing hyphens and the Str.WhiteSpace value lets the transaction type text serve
            // as the name of the two nested wrapper elements.
            string txnType = objImportTxnInfo.TransactionType.Replace("-", string.Empty).Replace(Str.WhiteSpace, string.Empty);

            string txnSuffixNew = String.Empty;
            xTransactionsEle.Elements().ToList().ForEach(xTransactionEle =>
            {
                // Header/No is both the transaction id and the start of the transaction key.
                string txnId = xTransactionEle.Element(XML_HEADER).Element("No").Value;

                //Revision support
                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                {
                    // A blank or absent TRCRevision keeps the plain suffix. Otherwise the
                    // revision is appended after a hyphen, e.g. suffix "-943" with revision "2"
                    // gives key "No-943-2".
                    if (string.IsNullOrEmpty(xTransactionEle.Element(XML_HEADER).Element("TRCRevision")?.Value.Trim()))
                        txnSuffixNew = txnSuffix;
                    else
                        txnSuffixNew = txnSuffix + "-" + xTransactionEle.Element(XML_HEADER).Element("TRCRevision")?.Value.Trim();
                }

                // The result is a Transaction element with key and id, holding the type element
                // twice nested. Inside are the header fields, a Location, one Comment per comment
                // child and one Order per order child. Each Order holds its header fields and one
                // PO line per line, each line with its fields and one lot element per lot.
                XElement xTransactionEle943 = new XElement(XML_TRANSACTION,
                                    new XAttribute(XML_TRANSACTION_KEY, txnId + txnSuffixNew),
                                    new XAttribute(XML_TRANSACTION_ID, txnId),

                                    new XElement(txnType,
                                    new XElement(txnType,
                                                xTransactionEle.Element(XML_HEADER).Elements(),
                                                new XElement("Location", xTransactionEle.Element("Location").Elements()),

                                                //Handling of "Comment"
                                                xTransactionEle.Element(XML_COMMENTS).Elements().Select(xCommentEle => new XElement("Comment", xCommentEle.Elements())),

                                                //Handling of "Orders"
                                                xTransactionEle.Element("Orders").Elements().Select(xOrderEle =>
                                                    new XElement("Order",
                                                            xOrderEle.Element(XML_HEADER).Elements(),

                                                            //Handling of lines
                                                            xOrderEle.Element(XML_PURCHASE_ORDER_LINES).Elements().Select(xLineEle =>
                                                                    new XElement(XML_PO_LINE, xLineEle.Element(XML_PO_LINE).Elements(),
                                                                            xLineEle.Element("Lots").Elements().Select(xLotEle => new XElement(XML_PO_LOT, xLotEle.Elements())))))
                                ))));

                // Written directly to the shared writer, so transactions appear in the order of
                // xTransactionsEle's children.
                xTransactionEle943.WriteTo(xmlWriter);

                // Each written transaction is reported as an Info success under its key and id. A
                // throw while building stops the ForEach, leaving earlier transactions already
                // written and recorded.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_TRANSACTION_SUCCESSFUL,
                                                                TransactionMode.Import, objImportTxnInfo.TransactionType, txnId + txnSuffixNew, txnId, String.Empty));

                // Post-increment stores the key at the current _iResponseIndex and then advances
                // it. For example, index 7 receives this key and 8 is left for the next write by
                // any writer sharing the counter.
                _dicResponseData.Add(_iResponseIndex++, txnId + txnSuffixNew);
            });

            LogMethodEnded(_sCLASS_NAME, sSrcMethodName);
        }

        /// <summary>
        /// Same shape as the 943 writer, but it wraps the receipt in an element named from
        /// ObjectType. Ahead of that element it puts the shipping agent code and the receipt
        /// number. The header must contain the PRIVARA shipping agent code field, or .Value
        /// throws.
        /// </summary>
        private void WriteTxnDataXmlTransportBookWhseRcpt(XmlTextWriter xmlWriter, XElement xTransactionsEle, XElement xLinesEle, ImportTxnInfo objImportTxnInfo)
        {
            string sSrcMethodName = "WriteTxnDataXmlTransportBookWhseRcpt()";
            LogMethodStarted(_sCLASS_NAME, sSrcMethodName);

            // The suffix and element name are derived exactly as in the 943 writer, from the same
            // TransactionType.
            string txnSuffix = GetTxnSuffix(objImportTxnInfo, "");
            string txnType = objImportTxnInfo.TransactionType.Replace("-", string.Empty).Replace(Str.WhiteSpace, string.Empty);

            string txnSuffixNew = String.Empty;
            xTransactionsEle.Elements().ToList().ForEach(xTransactionEle =>
            {
                string txnId = xTransactionEle.Element(XML_HEADER).Element("No").Value;

                //Revision support
                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                {
                    // A missing TRCRevision makes the ?. chain return null, and the plain suffix
                    // is kept. A revision such as "1" is appended after a hyphen.
                    if (string.IsNullOrEmpty(xTransactionEle.Element(XML_HEADER).Element("TRCRevision")?.Value.Trim()))
                        txnSuffixNew = txnSuffix;
                    else
                        txnSuffixNew = txnSuffix + "-" + xTransactionEle.Element(XML_HEADER).Element("TRCRevision")?.Value.Trim();
                }

                // The innermost element name comes from ObjectType with hyphens and whitespace
                // removed, so ObjectType must be non-null. The routing reaches this method only
                // when ObjectType equals IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT. The receipt number
                // is written twice, once in its own element and again among the copied header
                // fields.
                XElement xTransactionEle943 = new XElement(XML_TRANSACTION,
                                    new XAttribute(XML_TRANSACTION_KEY, txnId + txnSuffixNew),
                                    new XAttribute(XML_TRANSACTION_ID, txnId),

                                    new XElement(txnType,
                                        new XElement(txnType,
                                            new XElement(FIELD_SHIPPING_AGENT_CODE, xTransactionEle.Element(XML_HEADER).Element(FIELD_PRIVARA_SHIPPING_AGENT_CODE).Value),
                                            new XElement(XML_WHSE_RECEIPT_NUMBER, xTransactionEle.Element(XML_HEADER).Element("No").Value),
                                            new XElement(objImportTxnInfo.ObjectType.Replace("-", string.Empty) .Replace(Str.WhiteSpace, string.Empty),
                                                xTransactionEle.Element(XML_HEADER).Elements(),
                                                new XElement("Location", xTransactionEle.Element("Location").Elements()),

                                                //Handling of "Comment"
                                                xTransactionEle.Element(XML_COMMENTS).Elements().Select(xCommentEle => new XElement("Comment", xCommentEle.Elements())),

                                                //Handling of "Orders"
                                                xTransactionEle.Element("Orders").Elements().Select(xOrderEle =>
                                                    new XElement("Order",
                                                            xOrderEle.Element(XML_HEADER).Elements(),

                                                            //Handling of lines
                                                            xOrderEle.Element(XML_PURCHASE_ORDER_LINES).Elements().Select(xLineEle =>
                                                                    new XElement(XML_PO_LINE, xLineEle.Element(XML_PO_LINE).Elements(),
                                                                            xLineEle.Element("Lots").Elements().Select(xLotEle => new XElement(XML_PO_LOT, xLotEle.Elements()))))))))));

                // Each transaction goes to the shared writer as soon as it is built, in the order
                // of the source children.
                xTransactionEle943.WriteTo(xmlWriter);

                // The success status uses TransactionType, so these entries read as transport
                // bookings and not as warehouse receipts.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_TRANSACTION_SUCCESSFUL,
                                                                TransactionMode.Import, objImportTxnInfo.TransactionType, txnId + txnSuffixNew, txnId, String.Empty));

                // This shares the _iResponseIndex counter with every other writer, so indexes keep
                // rising across all groups written in one response.
                _dicResponseData.Add(_iResponseIndex++, txnId + txnSuffixNew);
            });

            LogMethodEnded(_sCLASS_NAME, sSrcMethodName);
        }
    }
}
