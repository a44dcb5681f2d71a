/*
 * Imports transaction documents from the back end and builds the filter text and consolidation
 * data used along the way. Semicolon-separated parameters become OData `$filter` clauses;
 * SplitFilterParam can check each value against a JSON list of address codes first, and
 * MergeFilter then joins the clauses. DoImportTxnDocument picks the warehouse-document path or
 * QueryImportTxnData. QueryImportTxnData fills shared XML collections with headers, packs, lines,
 * lots, UDFs, comments and VAT lines, and adds one TxnHeader per document to the caller's list.
 * Many extra queries depend on fields holding the extension version, the BC version and the
 * region.
 */
#region "Using"

using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Pub.Log;
using System.Xml.XPath;
using System.Collections.Generic;
using Obdalia.Int.Platform.BSPPlugin;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Dynamic;
using Newtonsoft.Json.Linq;

#endregion
namespace Obdalia.Int.Platform.BSPDynamics365BC

{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        private string MergeFilter(List<string> lFilterlist)
        {
            // Counts clauses already appended, so only the first clause is added without a leading
            // " and ".
            int iCount = 0;
            string sQuery = string.Empty;

            // An empty list returns an empty string, so the caller's query then carries no filter
            // at all.
            if (lFilterlist.Count > 0)
            {
                sQuery = "?$filter=";
                foreach (string sFilter in lFilterlist)
                {
                    if (iCount == 0)
                    {
                        sQuery = string.Format("{0}{1}", sQuery, sFilter);
                        iCount++;
                    }
                    else
                    {
                        // Example: ["(A eq 'x')", "(B eq 'y')"] becomes "?$filter=(A eq 'x') and
                        // (B eq 'y')".
                        sQuery = string.Format("{0} and {1}", sQuery, sFilter);
                        iCount++;
                    }
                }
            }

            return sQuery;
        }

        /// <summary>
        /// Get Location From the back-end
        /// </summary>
        /// <param name="jverify"></param>
        /// <returns></returns>
        private JArray GetInventoryLocation(JArray jverify)
        {
            List<string> lFilterList = new List<string>();
            string sQuery = string.Empty;

            // Values come from _sLocationCode split on ';', and each is checked against jverify
            // unless jverify is null. An unknown code throws before any query is sent.
            SplitFilterParam(_sLocationCode, ';', BSP_FIELD_ADDRESS_CODE, lFilterList, jverify);

            sQuery = MergeFilter(lFilterList);

            // With an empty _sLocationCode, sQuery is empty and the TRCLocationCode query runs
            // unfiltered.
            return GetReturnJArray(sQuery, "TRCLocationCode");
        }
        /// <summary>
        /// Split parameter by char 
        /// </summary>
        /// <param name="sParameter"></param>
        /// <param name="cSpliter"></param>
        /// <param name="sFilteringField"></param>
        /// <param name="lstFilter"></param>
        private void SplitFilterParam(string sParameter, char cSpliter, string sFilteringField, List<string> lstFilter, JArray Jverify)
        {
            string sFilter = string.Empty;
            string[] sParaSplit;
            int iCount = 0;

            if (!string.IsNullOrEmpty(sParameter))
            {
                // Example: "A; B" with field Code becomes "(Code eq 'A' or Code eq 'B')" after the
                // bracket wrap below, because each piece is trimmed before it is written.
                sParaSplit = sParameter.Split(cSpliter);
                foreach (string sPara in sParaSplit)
                {
                    // Empty and whitespace-only pieces are skipped, so "A;;B;" yields the same
                    // clause as "A;B".
                    if (!string.IsNullOrEmpty(sPara) && !string.IsNullOrWhiteSpace(sPara))
                    {
                        // The field name is compared in upper case, so any casing of "type" skips
                        // verification.
                        if ((sFilteringField.ToUpper() != "TYPE") && Jverify != null)
                        {
                            // Verification runs before the value is added, so a throw leaves
                            // lstFilter unchanged by this call.
                            VerifyFilterParam(sPara, sFilteringField, Jverify);
                        }

                        if (iCount == 0)
                        {
                            // The trimmed value goes through ToURLString before it is placed
                            // inside the quotes.
                            sFilter = string.Format("{0} eq '{1}'", sFilteringField, sPara.TrimStart().TrimEnd().ToURLString());
                            iCount++;
                        }
                        else
                        {
                            sFilter = string.Format("{0} or {1} eq '{2}'", sFilter, sFilteringField, sPara.TrimStart().TrimEnd().ToURLString());
                            iCount++;
                        }
                    }
                }
            }
            // Check sFilter is null or empty
            if (!string.IsNullOrEmpty(sFilter))
            {
                // Wrap sFilter with brackets
                sFilter = string.Format("({0})", sFilter);
                // Add to list
                lstFilter.Add(sFilter);
            }
        }
        /// <summary>
        /// Verify filter parameters with JSon object
        /// </summary>
        /// <param name="paramater"></param>
        /// <param name="equalField"></param>
        private void VerifyFilterParam(string paramater, string equalField, JArray Jverify)
        {
            string _sFUNC_NAME = "verifyFilterParamater()";
            LogMethodStarted(_sCLASS_NAME, _sFUNC_NAME);

            List<string> lfiltarData = new List<string>();

            // Each token must carry a BSP_FIELD_ADDRESS_CODE property, whatever equalField is. A
            // missing property makes the indexer return null and ToString then fails.
            foreach (JToken jByLocationCode in Jverify)
            {
                lfiltarData.Add(jByLocationCode[BSP_FIELD_ADDRESS_CODE].ToString());
            }
            //data not match in JSON, should be addressing error
            if (!lfiltarData.Contains(paramater.ToUpper().TrimStart().TrimEnd()))
            {
                if (equalField == BSP_FIELD_ADDRESS_CODE)
                {
                    // The message shows the PO location code name instead of the back-end field
                    // name. It also shows the parameter as it was passed in, untrimmed.
                    equalField = XML_PO_LOCATION_CODE;
                }
                // LogMethodEnded is not reached when this throws.
                throw new Exception(string.Format("{0} in {1} is not valid.", paramater, equalField));
            }

            LogMethodEnded(_sCLASS_NAME, _sFUNC_NAME);
            return;
        }

        #region WarehouseReceipt 

        /// <summary>
        /// Returns customer → transaction type → one string array per distinct
        /// ConsolidateHeadDocNo, each holding the DocNoBeforeConsolidate values in that group.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string[]>>> GetConsolidateDocNoByCustomer(List<TxnHeader> lstConsolidateTxnHeader)
        {
            string _sFUNC_NAME = "GetConsolidateDocNoByCustomer()";
            LogMethodStarted(_sCLASS_NAME, _sFUNC_NAME);

            Dictionary<string, Dictionary<string, List<string[]>>> dictDocNoList = new Dictionary<string, Dictionary<string, List<string[]>>>();
            Dictionary<string, List<string[]>> dictConsolidateNoList = null;
            string[] sDocNoList = null;

            // Transaction types are collected across all customers, so every customer gets every
            // type as a key. A combination with no headers maps to an empty list.
            List<string> lstTxnType = lstConsolidateTxnHeader.Select(lstTxnHeader => lstTxnHeader.TxnType).Distinct().ToList();
            List<string> lstCustomer = lstConsolidateTxnHeader.Select(lstTxnHeader => lstTxnHeader.CustVendCode).Distinct().ToList();
            foreach (string sCustomerNo in lstCustomer.ToList())
            {
                dictConsolidateNoList = new Dictionary<string, List<string[]>>();
                foreach (string sTxnType in lstTxnType)
                {
                    List<string[]> lstDocNoList = new List<string[]>();
                    // Example: headers (C1,T1,H1,D1), (C1,T1,H1,D2) and (C2,T1,H2,D3) give C1 → T1
                    // → [[D1,D2]] and C2 → T1 → [[D3]].
                    List<string> lstConsolidateNoList = lstConsolidateTxnHeader.Where(txnHeader => txnHeader.CustVendCode == sCustomerNo && txnHeader.TxnType == sTxnType)
                        .Select(txnHeader => txnHeader.ConsolidateHeadDocNo).Distinct().ToList();
                    foreach (string sDocNo in lstConsolidateNoList)
                    {
                        List<string> lstDocNo = new List<string>();
                        foreach (TxnHeader txnHeader in lstConsolidateTxnHeader.ToList().Where(txnHeader => txnHeader.CustVendCode == sCustomerNo && txnHeader.TxnType == sTxnType && txnHeader.ConsolidateHeadDocNo == sDocNo))
                        {
                            lstDocNo.Add(txnHeader.DocNoBeforeConsolidate);
                        }
                        sDocNoList = lstDocNo.ToArray();
                        lstDocNoList.Add(sDocNoList);
                    }
                    dictConsolidateNoList.Add(sTxnType,lstDocNoList);
                }
                // Keys come from Distinct, so Add cannot hit a duplicate here. A null customer
                // code would still make Dictionary.Add throw.
                dictDocNoList.Add(sCustomerNo, dictConsolidateNoList);
            }

            LogMethodEnded(_sCLASS_NAME, _sFUNC_NAME);
            return dictDocNoList;
        }

        /// <summary>
        /// Create consolidate elements
        /// </summary>
        /// <param name="xmlWriter"></param>
        private void WriteConsoTxnNodeXml(XmlWriter xmlWriter, List<TxnHeader> lstConsolidateTxnHeader, string sPrefix = null)
        {
            string _sFUNC_NAME = "WriteConsoTxnNodeXml()";
            LogMethodStarted(_sCLASS_NAME, _sFUNC_NAME);

            // The wrapper element is written whenever the list is non-empty, even if no group
            // below qualifies, so it can end up empty.
            if (lstConsolidateTxnHeader.Count > 0)
            {
                xmlWriter.WriteStartElement("ConsolidatedTransactions");
                foreach (string sConsoKey in lstConsolidateTxnHeader.Select(hdr1 => hdr1.ConsolidateHeadDocNo).Distinct().ToList())
                {
                    List<TxnHeader> lstTxnHeader2 = lstConsolidateTxnHeader.Where(hdr2 => hdr2.ConsolidateHeadDocNo == sConsoKey).ToList();
                    // Only groups of two or more headers are written. A single header under a
                    // consolidation number gets no Transaction element.
                    if (lstTxnHeader2.Count >= 2)
                    {
                        xmlWriter.WriteStartElement(XML_TRANSACTION);
                        // Concatenating a null sPrefix adds nothing, so keys stay unsuffixed when
                        // no prefix is given.
                        xmlWriter.WriteAttributeString(XML_TRANSACTION_KEY, sConsoKey + sPrefix);
                        foreach (TxnHeader objTxnHeader in lstTxnHeader2)
                        {
                            xmlWriter.WriteStartElement("ConsolidatedTransaction");
                            // Each child keeps its pre-consolidation number as its key and DocNo
                            // as its id, with the same suffix as the parent key.
                            xmlWriter.WriteElementString(XML_TRANSACTION_KEY, objTxnHeader.DocNoBeforeConsolidate + sPrefix);
                            xmlWriter.WriteElementString(XML_TRANSACTION_ID, objTxnHeader.DocNo);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteEndElement();
            }

            LogMethodEnded(_sCLASS_NAME, _sFUNC_NAME);
        }

        #endregion

        #region Import Data

        private void DoImportTxnDocument(List<string> lstDocNo, List<TxnHeader> lstTxnHeader, ref ImportTxnInfo objImportTxnInfo, ref XElement xTransactionsEle, ref XElement xPackagesEle, ref XElement xLinesEle)
        {
            string _sFUNC_NAME = "DoImportTxnDocument()";
            LogMethodStarted(_sCLASS_NAME, _sFUNC_NAME);

            // The three ref elements are replaced with fresh ones, so anything the caller passed
            // in through them is dropped.
            xTransactionsEle = new XElement(XML_TRANSACTIONS);
            xPackagesEle = new XElement("Packages");
            xLinesEle = new XElement("lines");
            // Warehouse receipts for purchase or transfer orders, and transport bookings whose
            // object type is a warehouse receipt, use the warehouse-document query. Every other
            // type uses QueryImportTxnData.
            if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER
                || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER
                || (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING
                    && objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT))
            {
                QueryImportTxnDataWhseDoc(lstDocNo, lstTxnHeader, ref objImportTxnInfo, ref xTransactionsEle, ref xPackagesEle, ref xLinesEle);
            }
            else
            {
                QueryImportTxnData(lstDocNo, lstTxnHeader, ref objImportTxnInfo, ref xTransactionsEle, ref xPackagesEle, ref xLinesEle);
            }

            // Filters the whole lstTxnHeader, including entries the caller supplied, not just
            // those added by this import.
            List<TxnHeader> lConsoHeaders = lstTxnHeader.Where(objTxnHeader => !(string.IsNullOrEmpty(objTxnHeader.ConsolidateBy))).ToList();
            if (lConsoHeaders.Any())
            {
                GetTxnHeaderNeedConsolidate(lConsoHeaders);
            }

            LogMethodEnded(_sCLASS_NAME, _sFUNC_NAME);
        }

        private void QueryImportTxnData(List<string> lstDocNo, List<TxnHeader> lstTxnHeader, ref ImportTxnInfo objImportTxnInfo, ref XElement xTransactionsEle, ref XElement xPackagesEle, ref XElement xLinesEle)
        {
            string _sFUNC_NAME = "QueryImportTxnData()";
            LogMethodStarted(_sCLASS_NAME, _sFUNC_NAME);

            // Each XmlDocument returned by QueryMasterData is treated as one document and yields
            // one transaction element and one TxnHeader.
            foreach (XmlDocument objXmlDocument in QueryMasterData(objImportTxnInfo, lstDocNo))
            {
                try
                {
                    XElement xTransaction = null;
                    List<string> lstPackId = new List<string>();
                    // SelectSingleNode returns null when no number node exists, so such a document
                    // throws here.
                    string sDocumentNo = objXmlDocument.SelectSingleNode("descendant::number").InnerText;

                    // QueryHeaderData assigns xTransaction through ref. It is added to the
                    // collection before the TxnHeader is built from it.
                    QueryHeaderData(lstDocNo, ref xTransaction, objXmlDocument, objImportTxnInfo);
                    xTransactionsEle.Add(xTransaction);
                    TxnHeader objTxnHeader = InitImportTxnHeaderObj(xTransaction, ref objImportTxnInfo);

                    if (objImportTxnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI
                        || objImportTxnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI
                        || objImportTxnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP
                        || objImportTxnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
                    {
                        // Pack data is pulled only for the four ASN types. lstPackId is new for
                        // each document.
                        QueryPackData(sDocumentNo, ref xPackagesEle, ref lstPackId);
                    }

                    // Lines from all documents accumulate in the one xLinesEle, so the later steps
                    // that take xLinesEle receive lines of earlier documents as well.
                    QueryLineData(sDocumentNo, objTxnHeader, objImportTxnInfo, ref xLinesEle);

                    // The setting defaults to false, so linked sales-order UDFs are added only
                    // when PullSOHeaderUDF is configured true.
                    bool bPullSOHeaderUDF = _oConfigSettings.GetBoolValue("PullSOHeaderUDF", false);
                    if ((objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER || objImportTxnInfo.TransactionType == "Purchase Order Change") && bPullSOHeaderUDF)
                    {
                        string sLinkedSONum = GetLinkedSONum(sDocumentNo, xLinesEle);
                        // The UDF element is added only when a linked sales order number is found.
                        if (!String.IsNullOrEmpty(sLinkedSONum))
                        {
                            XElement xHeaderUDF = new XElement(XML_HEADER_UDF);
                            GetHeaderUDF(xHeaderUDF, "TRCSalesDocument", sLinkedSONum);
                            xTransaction.Add(xHeaderUDF);
                        }
                    }

                    // The _vPRIVARAExtVersion checks here and below gate each extra query, so when the
                    // version is older that data is simply not pulled.
                    if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.0.75"))
                    {
                        if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_SHIPPING_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_SALES_RETURN_ORDER)
                        {
                            QuerySalesOrderComment(xTransaction, xLinesEle, sDocumentNo, objImportTxnInfo.DocumentType);
                        }
                    }

                    // The lot branches form an else-if chain, so at most one lot query runs per
                    // document and the first matching type wins.
                    if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_SHIPPING_ORDER
                        || objImportTxnInfo.TransactionType == "Warehouse Order - Shipment" ||
                        objImportTxnInfo.TransactionType == "Transfer Order - Warehouse Shipment" ||
                        objImportTxnInfo.TransactionType == TRANSACTION_SALES_RETURN_ORDER ||
                        objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING)
                    {
                        QueryLotData(xLinesEle, sDocumentNo, false, null, objImportTxnInfo.TransactionType, objImportTxnInfo.WhseShipNo);
                    }
                    else if (objImportTxnInfo.TransactionType.StartsWith("Advance Ship Notice"))
                    {
                        QueryLotSerialForAsn(xPackagesEle, xLinesEle, sDocumentNo);
                    }
                    else if (objImportTxnInfo.TransactionType == "Transfer Order" ||
                        objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_WHS_SPL ||
                        objImportTxnInfo.TransactionType == TRANSACTION_TRANSFER_ORDER_SHIPMENT)
                    {
                        // Reads the same number node as sDocumentNo, so sOrderNo holds the same
                        // value.
                        string sOrderNo = objXmlDocument.SelectSingleNode("descendant::number").InnerText;
                        QueryLotData(xLinesEle, sOrderNo, false, null, objImportTxnInfo.TransactionType, "");
                    }
                    else if (objImportTxnInfo.TransactionType == "Transfer Shipment")
                    {
                        string sOrderNo = objXmlDocument.SelectSingleNode("descendant::number").InnerText;
                        // Passes true with sDocumentNo as a second argument; both arguments carry
                        // the same number read from the document.
                        QueryLotData(xLinesEle, sOrderNo, true, sDocumentNo, objImportTxnInfo.TransactionType, "");
                    }
                    else if (objImportTxnInfo.TransactionType == "Invoice" && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.0.75") &&
                        Extension.Validate(_vBCVersion, ">=", "17"))
                    {
                        QueryLotData(xLinesEle, sDocumentNo, false, null, objImportTxnInfo.TransactionType, objImportTxnInfo.WhseShipNo);
                    }
                    else if (objImportTxnInfo.TransactionType == "Posted Invoice" && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.123") &&
                        Extension.Validate(_vBCVersion, ">=", "17"))
                    {
                        string sPostedDocNO = objXmlDocument.SelectSingleNode("descendant::number").InnerText;
                        QueryDocLotsForPostedInvoice(xLinesEle, sPostedDocNO);
                    }

                    if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.6.0.93") && objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING
                        && objImportTxnInfo.ObjectType == XML_SALESORDER)
                    {
                        QueryLocationCard(xTransaction, objImportTxnInfo);
                    }

                    if (Extension.Validate(_vPRIVARAExtVersion, ">", "8.9.0.112") && _sBCRegion == BCRegion.Europe)
                    {
                        if (objImportTxnInfo.TransactionType == "Invoice" ||
                            objImportTxnInfo.TransactionType == "Posted Invoice" ||
                            objImportTxnInfo.TransactionType == "Credit Memo" ||
                            objImportTxnInfo.TransactionType == "Posted Credit Memo")
                        {
                            QueryVATAmountLines(xTransaction, objImportTxnInfo, sDocumentNo);
                        }
                    }

                    // The header is added only after every query for the document succeeds, so a
                    // failing document adds nothing.
                    lstTxnHeader.Add(objTxnHeader);
                }
                catch (Exception)
                {
                    // Rethrowing ends the whole loop. Headers and elements from earlier documents
                    // stay in the collections.
                    throw;
                }
            }

            // Runs once after all documents and works on the whole transaction collection rather
            // than on a single transaction.
            if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.6.0.93"))
            {
                // && binds tighter than ||, so this reads: shipment document type, or transfer
                // shipment document type, or a transport booking whose object type is a warehouse
                // shipment.
                if (objImportTxnInfo.DocumentType == "Warehouse Order - Shipment" ||
                    objImportTxnInfo.DocumentType == "Transfer Order - Warehouse Shipment" ||
                    objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING
                    && objImportTxnInfo.ObjectType == "Warehouse Order - Shipment")
                {
                    QueryLocationCard(xTransactionsEle, objImportTxnInfo);
                    // Takes the full lstDocNo list, so source lines for all requested shipments
                    // are added to the shared lines element.
                    QueryWhseShipSourceLine(xLinesEle, lstDocNo, objImportTxnInfo);
                    QueryWhseShipComment(xTransactionsEle, objImportTxnInfo);
                }
            }

            LogMethodEnded(_sCLASS_NAME, _sFUNC_NAME);
        }
        #endregion
    }
}
