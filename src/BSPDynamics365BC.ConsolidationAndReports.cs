/*
 * Turns queried sales documents into import XML for three kinds of output: consolidated
 * transactions, zero-amount invoice and credit memo checks, and inventory or item catalog reports.
 * For consolidation, WriteConsoTxnDataXml first calls SumConsoTxnData. That call folds the
 * amounts, line quantities and lot elements of each group's member documents into the group head,
 * and drops members that are not heads. WriteConsoTxnDataXml then writes one transaction per head,
 * followed by a ConsolidatedTransactions summary. CheckZeroAmountTxn runs ProcessZeroAmountTxn
 * over four id lists, removing zero-amount ids and optionally writing error transactions.
 * DoInventoryReport and DoItemCatalog build filter expressions, and WriteTxnDataXml846 wraps their
 * result. The status list, _dicResponseData and the running _iResponseIndex are shared between
 * these writers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Media;

using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.PropertyMgr;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Transactions;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC:BSPBasePlugin
    {
        /// <summary>
        /// Both XElement arguments are changed in place. Written head transactions and their lines
        /// are removed, so only elements outside any consolidation are left for the caller. Every
        /// transaction needs a "number" child and every line a "documentNumber" child, or the Value
        /// reads throw.
        /// </summary>
        private void WriteConsoTxnDataXml(XmlTextWriter xmlWriter, XElement xTransactionsEle, XElement xLinesEle, ImportTxnInfo objImportTxnInfo, List<TxnHeader> lstConsolidateTxnHeader)
        {
            string strMethodName = "WriteConsoTxnDataXml()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);
            string sTxnType = objImportTxnInfo.TransactionType;
            // The suffix from GetTxnSuffix is appended to each document number to form the
            // transaction key. The same key is used in the written XML, the status entry and
            // _dicResponseData, so all three stay aligned.
            string sTxnSuffix = GetTxnSuffix(objImportTxnInfo, string.Empty);

            //引用查询结果，把合单记录的相关字段累加起来，并删除查询结果集中的非合单头、非合单行记录
            SumConsoTxnData(xTransactionsEle, xLinesEle, lstConsolidateTxnHeader);

            // Heads are identified by DocNo and matched against each transaction's "number"
            // element. Members of a group are matched further down by DocNoBeforeConsolidate
            // instead.
            List<string> lstConsolidateHeadDocNo = lstConsolidateTxnHeader.Where(txnHeader => txnHeader.IsConsolidateHead).Select(txnHeader => txnHeader.DocNo).ToList()/*合单文件明细集中，为合单头的单证号码集合*/;

            //把合单头的数据项在XML中组织起来
            xTransactionsEle.Elements().Where(xTransactionEle => lstConsolidateHeadDocNo.Contains(xTransactionEle.Element("number").Value))
                .ToList().ForEach(xTransactionEle => /*处理每一个合单头*/
                {
                    string sConsolidateHeadDocNo = xTransactionEle.Element("number").Value;
                    // Members of this group are the entries whose ConsolidateHeadDocNo equals the
                    // head's number. Their DocNoBeforeConsolidate values are the keys that line
                    // elements carry in "documentNumber".
                    List<string> lstDocNoInCurrentConsolidate = lstConsolidateTxnHeader.Where(txnHeader => txnHeader.ConsolidateHeadDocNo == sConsolidateHeadDocNo)
                                                                    .Select(txnHeader => txnHeader.DocNoBeforeConsolidate).ToList()/*合单文件中关于当前合单头的所有单证号码*/;
                    // ToList takes a snapshot, so the Remove calls below do not disturb the
                    // iteration. By now SumConsoTxnData has already reduced same-numbered lines to
                    // one per number.
                    List<XElement> lstLineEleInCurrentConsolidate = xLinesEle.Elements().Where(xLineEle => lstDocNoInCurrentConsolidate.Contains(xLineEle.Element("documentNumber").Value))
                                                                    .ToList()/*合单文件中关于当前合单头的所有行记录*/;

                    //创建合单头底下节点
                    XElement xHeader = new XElement(XML_TRANSACTION, new XAttribute(XML_TRANSACTION_KEY, sConsolidateHeadDocNo + sTxnSuffix), new XAttribute(XML_TRANSACTION_ID, sConsolidateHeadDocNo),
                        new XElement(sTxnType.Replace(Str.WhiteSpace, string.Empty),
                            new XElement(sTxnType.Replace(Str.WhiteSpace, string.Empty),
                                new XElement(XML_HEADER, xTransactionEle.Elements()),
                                new XElement(XML_PURCHASE_ORDER_LINES, lstLineEleInCurrentConsolidate.Select(xLineEle => new XElement(XML_PO_LINE, xLineEle.Elements()))))));

                    //提取合单头数据，存入XML中
                    xHeader.WriteTo(xmlWriter);

                    //删除已经写到XML里的合单头单证和行单证数据
                    xTransactionEle.Remove();
                    // Removing written lines keeps them from being written again when the caller
                    // handles the remaining, unconsolidated elements.
                    lstLineEleInCurrentConsolidate.ForEach(xLineEle => xLineEle.Remove());

                    //把成功消息记录下来
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_TRANSACTION_SUCCESSFUL
                                                                , TransactionMode.Import, sTxnType, sConsolidateHeadDocNo + sTxnSuffix, sConsolidateHeadDocNo, string.Empty));
                    // Dictionary.Add throws on a repeated key, so the index must advance after
                    // every entry. ProcessZeroAmountTxn shares this counter. Example: starting at
                    // 0 with two heads, keys 0 and 1 are used and the index ends at 2.
                    _dicResponseData.Add(_iResponseIndex, sConsolidateHeadDocNo + sTxnSuffix);
                    _iResponseIndex++;
                }
                );

            //生成合单文档信息
            XElement xConsoTxnsEle = new XElement("ConsolidatedTransactions");
            // This pass reads the TxnHeader list rather than the XML. A head is therefore listed
            // here even if no transaction element for it was found above.
            lstConsolidateTxnHeader.Where(txnHeader => txnHeader.IsConsolidateHead).ToList()/*合单头记录*/
                .ForEach(txnHeader => /*从被合单文档中提取信息，然后合并到合单数据节点中*/
                {
                    List<string> lstDocNoAfterCcolidateCurrentHead = lstConsolidateTxnHeader.Where(txnHeaderInCurrentConsolidate => txnHeaderInCurrentConsolidate.ConsolidateHeadDocNo == txnHeader.DocNo)
                                                                .Select(txnHeaderInCurrentConsolidate => txnHeaderInCurrentConsolidate.DocNoBeforeConsolidate).ToList();

                    // Only groups with more than one member are described. Example: head "A" with
                    // members "A" and "B" yields a transaction keyed "A"+suffix holding two
                    // ConsolidatedTransaction children, for "A" and "B". A head that stands alone
                    // adds nothing here.
                    if (lstDocNoAfterCcolidateCurrentHead.Count() > 1)
                    {
                        XElement xConsoTxnsEle2 = new XElement(XML_TRANSACTION, new XAttribute(XML_TRANSACTION_KEY, txnHeader.DocNo + sTxnSuffix)
                                                        ,lstDocNoAfterCcolidateCurrentHead
                                                            .Select(sDocNoInCurrentConsolidate => new XElement("ConsolidatedTransaction", new XElement(XML_TRANSACTION_KEY, sDocNoInCurrentConsolidate + sTxnSuffix),
                                                                                                        new XElement(XML_TRANSACTION_ID, sDocNoInCurrentConsolidate)))
                                                                                );
                        xConsoTxnsEle.Add(xConsoTxnsEle2);
                    }
                }
                );
            // The summary element is written after all head transactions, even when no group
            // qualified and it is empty.
            xConsoTxnsEle.WriteTo(xmlWriter);

            LogMethodEnded(_sCLASS_NAME, strMethodName);
        }

        /// <summary>
        /// Sums each group into its head transaction, then deletes member transactions that are not
        /// heads. Member lines are left in place for WriteConsoTxnDataXml to select and remove.
        /// Decimal.Parse throws if a summed field holds text that is not a number.
        /// </summary>
        private void SumConsoTxnData(XElement xTransactionsEle, XElement xLinesEle, List<TxnHeader> lstConsolidateTxnHeader)
        {
            string strMethodName = "SumConsoTxnData()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            // Every DocNo in the list is used at the end to remove member transactions. Heads are
            // excluded from that removal so the caller can still find them.
            List<string> lstConsolidateDocNo = lstConsolidateTxnHeader.Select(txnHeader => txnHeader.DocNo).ToList()/*合单文件中的单证号码*/;
            List<string> lstConsolidateHeadDocNo = lstConsolidateTxnHeader.Where(txnHeader => txnHeader.IsConsolidateHead).Select(txnHeader => txnHeader.DocNo).ToList()/*合单文件中，为合单头的单证号码集合*/;
            // Header fields listed here must exist on the head transaction, because
            // Element(...).Value is assigned without a null check.
            List<string> lstHeaderFieldNeedSum = new List<string>() { FIELD_AMOUNT, FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE } /*需要把被合单的金额相加的文档头字段*/;
            // A line field is summed only when the first line with a given number carries it. The
            // check inside the loop skips absent fields.
            List<string> lstLineFieldNeedSum = new List<string>() { "quantity", FIELD_QTY_TO_SHIP, FIELD_QTY_TO_INVOICE, FIELD_LINE_DISCOUNT_AMOUNT, FIELD_AMOUNT, FIELD_AMOUNT_INCLUDING_VAT_LOWERCASE
                                                                    , FIELD_INV_DISCOUNT_AMOUNT, FIELD_VAT_BASE_AMOUNT, FIELD_LINE_AMOUNT, FIELD_QUANTITY_BASE, FIELD_OUTSTANDING_QTY_BASE
                                                                    , FIELD_QTY_TO_INVOICE_BASE, FIELD_QTY_TO_SHIP_BASE, FIELD_QTY_SHIPPED_NOT_INVOICED_BASE, FIELD_QTY_SHIPPED_BASE
                                                                    , FIELD_QTY_INVOICED_BASE, FIELD_RESERVED_QTY_BASE } /*需要把被合单的数量相加的文档行字段*/;

            //把合单头的数据项在XML中组织起来
            xTransactionsEle.Elements().Where(xTransactionEle => lstConsolidateHeadDocNo.Contains(xTransactionEle.Element("number").Value))
                .ToList().ForEach(xTransactionEle => /*处理每一个合单头*/
                {
                    // The head is located in the XML by "number", while its members come from
                    // ConsolidateHeadDocNo matches in the TxnHeader list.
                    string sConsolidateHeadDocNo = xTransactionEle.Element("number").Value;
                    List<string> lstDocNoInCurrentConsolidate = lstConsolidateTxnHeader.Where(txnHeader => txnHeader.ConsolidateHeadDocNo == sConsolidateHeadDocNo)
                                                                    .Select(txnHeader => txnHeader.DocNoBeforeConsolidate).ToList()/*合单文件中关于当前合单头的所有单证号码*/;

                    // A single-member group is left untouched. Otherwise each listed header field
                    // becomes the sum over all transactions whose number is in the member list,
                    // including the head if listed. Example: members "A" with amount 10 and "B"
                    // with amount 5 set the head's amount to 15. DefaultIfEmpty(0) gives 0 when no
                    // member transaction is present.
                    if (lstDocNoInCurrentConsolidate.Count() > 1)
                    {
                        //加总合单头的金额
                        lstHeaderFieldNeedSum.ForEach(sFieldName => xTransactionEle.Element(sFieldName).Value =
                                                                    xTransactionsEle.Elements().Where(xTransactionEleInConsolidate => lstDocNoInCurrentConsolidate.Contains(xTransactionEleInConsolidate.Element("number").Value))
                                                                        .Select(xTransactionEleInConsolidate => xTransactionEleInConsolidate.Element(sFieldName).Value).Select(sFieldValue => Decimal.Parse(sFieldValue)).DefaultIfEmpty(0).Sum().ToString());

                        //合并行记录
                        List<string> lstLineNumberProcessed = new List<string>();
                        // Lines are grouped by their "number" value across the group's documents,
                        // in document order. The first line with a given number receives the sums.
                        // Example: "A" has number "X" with quantity 2 and "B" has "X" with
                        // quantity 3. The first "X" line gets quantity 5 and the second is
                        // removed.
                        xLinesEle.Elements().Where(xLineEle => lstDocNoInCurrentConsolidate.Contains(xLineEle.Element("documentNumber").Value))
                            .ToList().ForEach(xLineEle =>
                            {
                                // The duplicate is removed only after the first line has been
                                // processed. The summing and lot queries for that first line read
                                // the live xLinesEle, so they still see this element and include
                                // its values.
                                if (lstLineNumberProcessed.Contains(xLineEle.Element("number").Value))
                                {
                                    //重复的行记录，只会写进第一个记录，所以，这里删除掉重复的元素
                                    xLineEle.Remove();
                                    return;
                                }

                                lstLineFieldNeedSum.ForEach(sFieldName => /*汇总需要合并计算的字段的值*/
                                {
                                    if (xLineEle.Element(sFieldName) == null)
                                        return;

                                    // The sum runs over every line in the group with the same
                                    // "number", the current line included. Reassigning the current
                                    // line's value therefore does not count it twice.
                                    xLineEle.Element(sFieldName).Value = xLinesEle.Elements().Where(xLineEleInConsolidate => lstDocNoInCurrentConsolidate.Contains(xLineEleInConsolidate.Element("documentNumber").Value)
                                                                                                    && xLineEleInConsolidate.Element("number").Value == xLineEle.Element("number").Value)
                                                                                    .Select(xLineEleInConsolidate => xLineEleInConsolidate.Element(sFieldName).Value).Select(sFieldValue => Decimal.Parse(sFieldValue)).DefaultIfEmpty(0).Sum().ToString();
                                }
                                    );

                                /*汇总Lot信息*/
                                if (xLineEle.Element(XML_PO_LOT) != null)
                                {
                                    // Lots are gathered from other same-numbered lines in the
                                    // group that have lots of their own. The current line is
                                    // excluded by matching both documentNumber and lineNumber.
                                    // This only happens when the current line already has a lot
                                    // element. The query is lazy, so it is evaluated at Any() and
                                    // again at Add.
                                    IEnumerable<IEnumerable<XElement>> enmLotEleInConsolidate =
                                    xLinesEle.Elements().Where(xLineEleInConsolidate =>
                                    {
                                        return lstDocNoInCurrentConsolidate.Contains(xLineEleInConsolidate.Element("documentNumber")?.Value)
                                            && xLineEleInConsolidate.Element("number")?.Value == xLineEle.Element("number")?.Value
                                            && xLineEleInConsolidate.Element(XML_PO_LOT) != null
                                            && !(xLineEleInConsolidate.Element("documentNumber")?.Value == xLineEle.Element("documentNumber")?.Value
                                                && xLineEleInConsolidate.Element("lineNumber")?.Value == xLineEle.Element("lineNumber")?.Value);
                                    })
                                    .Select(xLotEleInConsolidate => xLotEleInConsolidate.Elements(XML_PO_LOT));

                                    // Add flattens the nested sequences, appending the other
                                    // lines' lot elements under the current line before those
                                    // lines are removed as duplicates.
                                    if (enmLotEleInConsolidate != null && enmLotEleInConsolidate.Any())
                                    {
                                        xLineEle.Add(enmLotEleInConsolidate);
                                    }
                                }

                                // Recording the number here makes later lines with the same number
                                // take the removal branch. The list is created per head, so
                                // numbers are only compared within one group.
                                string sLineNumber = xLineEle.Element("number").Value;
                                lstLineNumberProcessed.Add(sLineNumber);
                            }

                        );
                    }
                }
                );

            //删除被合单的单据
            xTransactionsEle.Elements().Where(xTransactionEle => lstConsolidateDocNo.Contains(xTransactionEle.Element("number").Value) && !lstConsolidateHeadDocNo.Contains(xTransactionEle.Element("number").Value))
                .ToList().ForEach(xTransactionEle => xTransactionEle.Remove()
                );

            LogMethodEnded(_sCLASS_NAME, strMethodName);
        }

        /// <summary>
        /// Each of the four class-level id lists is queried and checked only when it is non-empty.
        /// ProcessZeroAmountTxn removes ids from the list passed in, so the class fields lose their
        /// zero-amount ids. This order also sets the order of any error transactions written.
        /// </summary>
        private void CheckZeroAmountTxn(XmlTextWriter xmlWriter)
        {
            string strMethodName = "CheckZeroAmountTxn()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);
            if (_lstSalesInvoiceTxnId.Any())
            {
                ImportTxnInfo objConsoInvoiceTxnInfo = new ImportTxnInfo("Invoice", "Invoice", WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT, "Invoice", WEBSERVICE_API_SALES_ORDER_HEADERS);
                var xmlDocs = QueryMasterData(objConsoInvoiceTxnInfo, _lstSalesInvoiceTxnId);
                ProcessZeroAmountTxn(objConsoInvoiceTxnInfo, xmlDocs, _lstSalesInvoiceTxnId, xmlWriter);
            }
            if (_lstSalesCreditMemoTxnId.Any())
            {
                ImportTxnInfo objSalesCRMoTxnInfo = new ImportTxnInfo("Credit Memo", XML_CREDITMEMO, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT, "Credit Memo", WEBSERVICE_API_SALES_ORDER_HEADERS);
                var xmlDocs = QueryMasterData(objSalesCRMoTxnInfo, _lstSalesCreditMemoTxnId);
                ProcessZeroAmountTxn(objSalesCRMoTxnInfo, xmlDocs, _lstSalesCreditMemoTxnId, xmlWriter);
            }
            if (_lstPostedSalesInvoiceTxnId.Any())
            {
                ImportTxnInfo objSalesInvoicePostedTxnInfo = new ImportTxnInfo("Posted Invoice", "Posted Invoice", WEBSERVICE_POSTEDINVOICE, "Posted Invoice", WEBSERVICE_API_POSTED_INVOICE);
                var xmlDocs = QueryMasterData(objSalesInvoicePostedTxnInfo, _lstPostedSalesInvoiceTxnId);
                ProcessZeroAmountTxn(objSalesInvoicePostedTxnInfo, xmlDocs, _lstPostedSalesInvoiceTxnId, xmlWriter);
            }
            if (_lstPostedSalesCreditMemoTxnId.Any())
            {
                ImportTxnInfo objSalesCrMoPostedTxnInfo = new ImportTxnInfo("Posted Credit Memo", "Posted Credit Memo", WEBSERVICE_ODATA_PRIVARA_POSTED_CREDIT_MEMO, "Posted Credit Memo", WEBSERVICE_API_POSTED_CREDIT_MEMO);
                var xmlDocs = QueryMasterData(objSalesCrMoPostedTxnInfo, _lstPostedSalesCreditMemoTxnId);
                ProcessZeroAmountTxn(objSalesCrMoPostedTxnInfo, xmlDocs, _lstPostedSalesCreditMemoTxnId, xmlWriter);
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);

        }

        /// <summary>
        /// Each brief document must have descendant number, sellToCustomerNumber and amount nodes,
        /// or InnerText is read on null. An amount that fails decimal.TryParse is treated as 0 and
        /// so counts as a zero-amount document.
        /// </summary>
        private void ProcessZeroAmountTxn(ImportTxnInfo txnInfo, List<XmlDocument> lstBriefDoc, List<string> lstTxnIds, XmlTextWriter xmlWriter)
        {
            string strMethodName = "ProcessZeroAmountTxn()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            string sOmitZeroAmountConfig = string.Empty;
            Dictionary<string, string> dicPartnerOmitZeroAmountTextCollection = new Dictionary<string, string> { };

            string sTxnSuffix = GetTxnSuffix(txnInfo, string.Empty);

            foreach (XmlDocument xmlDoc in lstBriefDoc)
            {
                string sTxnNum = xmlDoc.SelectSingleNode("descendant::number").InnerText;
                string sSoldToCustomerNo = xmlDoc.SelectSingleNode("descendant::sellToCustomerNumber").InnerText;
                decimal cDecmAmt;
                decimal dcmTotalAmt = decimal.TryParse(xmlDoc.SelectSingleNode("descendant::amount").InnerText, out cDecmAmt) ? cDecmAmt : 0;
                if (dicPartnerOmitZeroAmountTextCollection.Keys.Contains(sSoldToCustomerNo))
                {
                    sOmitZeroAmountConfig = dicPartnerOmitZeroAmountTextCollection[sSoldToCustomerNo];
                }
                else
                {
                    // The setting is resolved per sold-to customer and transaction type through
                    // _oConfigSettings. The partner-level flag is read first and passed on to the
                    // lookup.
                    GetPartnerLevelConfigSettings(sSoldToCustomerNo, txnInfo.TransactionType);
                    bool bPartnerLevelEnabled = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                    sOmitZeroAmountConfig = _oConfigSettings.GetValue(FRAMEWORK_PARAM_OMIT_ZERO_INV_CR, string.Empty, bPartnerLevelEnabled);
                }
                // Any non-empty setting drops a zero-amount document from lstTxnIds. Only the
                // exact, case-sensitive value "Error" also reports it. Example: setting "Error"
                // with invoice "INV1" at amount 0 removes "INV1" and writes an empty transaction
                // keyed "INV1"+suffix. It also records "Error: The amount of Invoice 'INV1' is 0."
                // Negative or positive amounts are kept.
                if (!string.IsNullOrEmpty(sOmitZeroAmountConfig) && dcmTotalAmt == 0)
                {
                    bool bError = sOmitZeroAmountConfig == "Error";
                    lstTxnIds.Remove(sTxnNum);
                    if (bError)
                    {
                        xmlWriter.WriteStartElement(XML_TRANSACTION);
                        xmlWriter.WriteAttributeString(XML_TRANSACTION_KEY, sTxnNum + sTxnSuffix);
                        xmlWriter.WriteAttributeString(XML_TRANSACTION_ID, sTxnNum);
                        xmlWriter.WriteEndElement();
                        // This uses the same running index as WriteConsoTxnDataXml, so the
                        // response keys stay unique across both writers.
                        _dicResponseData.Add(_iResponseIndex, sTxnNum + sTxnSuffix);
                        _iResponseIndex++;

                        string sErrorMsg = string.Format("Error: The amount of {0} '{1}' is 0.", txnInfo.TransactionType, sTxnNum);
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, sErrorMsg, TransactionMode.Import, txnInfo.TransactionType, sTxnNum + sTxnSuffix, sTxnNum, string.Empty));
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
        }

        /// <summary>
        /// The whole report element goes into a single transaction with key "0" and an empty id.
        /// The status type is the catalog type when _sInventoryType equals TRANSACTION_CATALOG,
        /// otherwise "Inventory Report". Nothing is added to _dicResponseData.
        /// </summary>
        private void WriteTxnDataXml846(XmlTextWriter xmlWriter, XElement xHeaders)
        {
            string strMethodName = "WriteTxnDataXml846";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            xmlWriter.WriteStartElement(XML_TRANSACTION);
            xmlWriter.WriteAttributeString(XML_TRANSACTION_KEY, "0");
            xmlWriter.WriteAttributeString(XML_TRANSACTION_ID, string.Empty);
            xHeaders.WriteTo(xmlWriter);
            xmlWriter.WriteEndElement();
            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_TRANSACTION_SUCCESSFUL,
                                                        TransactionMode.Import, _sInventoryType == TRANSACTION_CATALOG ? TRANSACTION_CATALOG : "Inventory Report",
                                                            "0", "0", string.Empty));

            LogMethodEnded(_sCLASS_NAME, strMethodName);
        }

        /// <summary>
        /// xHeaders is replaced by an empty Inventory element before the try block. Because it is
        /// passed by ref, the caller keeps that empty element if the query throws.
        /// </summary>
        private void DoInventoryReport(ref XElement xHeaders)
        {
            string strMethodName = "DoInventoryReport()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);
            xHeaders = new XElement("Inventory");
            string InventoryReport = string.Empty;
            string InventoryReportWebService = string.Empty;
            try
            {
                string filterItems = string.Empty;
                List<string> filterList = new List<string>();
                // The same JArray is handed to every SplitFilterParam call and to the query, so
                // all filter steps work against one object.
                JArray _filterObject = GetReturnJArray(null, "TRCFilterVerify");

                // Item Type || syntax filter
                SplitFilterParam(_sItemTypes, '|', BSP_FIELD_ITEM_TYPE, filterList, _filterObject);

                //(Item Cateogry && Warehouse Class Code ;)syntax filter

                SplitFilterParam(_sItemCategory, ';', "itemCategoryCode", filterList, _filterObject);
                // Item types are split on '|' and the remaining four settings on ';'. Each call
                // appends its expressions to filterList, and MergeFilter combines them after the
                // interval bounds are added.
                SplitFilterParam(_sWarehouseClassCode, ';', "warehouseClassCode", filterList, _filterObject);
                SplitFilterParam(_sInvyPostingGroup, ';', "inventoryPostingGroup", filterList, _filterObject);
                SplitFilterParam(_sProdPostingGroup, ';', "genProdPostingGroup", filterList, _filterObject);

                GetIntevalFilter(filterList);

                filterItems = MergeFilter(filterList);
                // _bPullAllFields picks the base item endpoints instead of the standard ones. Both
                // the endpoint constant and its API counterpart change together.
                if (_bPullAllFields)
                {
                    InventoryReport = WEBSERVICE_INVENTORY_ITEM_BASE;
                    InventoryReportWebService = WEBSERVICE_API_INVENTORY_ITEM_BASE;
                }
                else
                {
                    InventoryReport = WEBSERVICE_INVENTORY_ITEM;
                    InventoryReportWebService = WEBSERVICE_API_INVENTORY_ITEM;
                }
                // On success the query result replaces the empty placeholder.
                xHeaders = QueryInventoryReport(filterItems, _filterObject, InventoryReport, InventoryReportWebService);
            }
            catch (Exception ex)
            {
                // The error status is recorded before rethrowing, so the failure appears in the
                // response list while the caller still receives the exception. A bare throw keeps
                // the original stack trace.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.Message, TransactionMode.Import, "Inventory Report", "0", "0", string.Empty));
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
        }
        /// <summary>
        /// This follows the same filter and endpoint steps as DoInventoryReport, so a filter change
        /// must be made in both. It differs in the root element name, in calling QueryItemCatalog,
        /// and in recording no error status on failure.
        /// </summary>
        private void DoItemCatalog(ref XElement xHeaders)
        {
            string strMethodName = "DoItemCatalog()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);
            xHeaders = new XElement(TRANSACTION_CATALOG);
            string InventoryReport = string.Empty;
            string InventoryReportWebService = string.Empty;
            try
            {
                string filterItems = string.Empty;
                List<string> filterList = new List<string>();
                JArray _FilterObject = GetReturnJArray(null, "TRCFilterVerify");

                // Item Type || syntax filter
                SplitFilterParam(_sItemTypes, '|', BSP_FIELD_ITEM_TYPE, filterList, _FilterObject);

                //(Item Cateogry && Warehouse Class Code ;)syntax filter

                SplitFilterParam(_sItemCategory, ';', "itemCategoryCode", filterList, _FilterObject);
                SplitFilterParam(_sWarehouseClassCode, ';', "warehouseClassCode", filterList, _FilterObject);
                SplitFilterParam(_sInvyPostingGroup, ';', "inventoryPostingGroup", filterList, _FilterObject);
                SplitFilterParam(_sProdPostingGroup, ';', "genProdPostingGroup", filterList, _FilterObject);

                GetIntevalFilter(filterList);

                filterItems = MergeFilter(filterList);
                if (_bPullAllFields)
                {
                    InventoryReport = WEBSERVICE_INVENTORY_ITEM_BASE;
                    InventoryReportWebService = WEBSERVICE_API_INVENTORY_ITEM_BASE;
                }
                else
                {
                    InventoryReport = WEBSERVICE_INVENTORY_ITEM;
                    InventoryReportWebService = WEBSERVICE_API_INVENTORY_ITEM;
                }
                xHeaders = QueryItemCatalog(filterItems, _FilterObject, InventoryReport, InventoryReportWebService);
            }
            catch (Exception)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
        }

        /// <summary>
        /// With _iInterval at 0, no date filter is added. Otherwise two bounds restrict
        /// lastDateTimeModified to the last _iInterval days. Example: 7 gives a range from seven
        /// days before UtcNow up to UtcNow. A negative value places the lower bound after the
        /// upper.
        /// </summary>
        private void GetIntevalFilter(List<string> filterList)
        {
            if (_iInterval != 0)
            {
                //現在時刻：UTC形式+時間帯を考慮しない（現在時刻より後の日付も存在するため、上下に多く取得するようにしている）
                DateTimeOffset ModifiedTo = DateTimeOffset.UtcNow;
                // The interval is negated as an int and then parsed to double for AddDays, giving
                // a start point that many whole days back.
                DateTimeOffset ModifiedForm = ModifiedTo.AddDays(double.Parse((_iInterval * -1).ToString()));

                // Both bounds use the same UTC timestamp format with milliseconds. The value is
                // UTC, which matches the trailing Z.
                filterList.Add(string.Format("(lastDateTimeModified ge {0})", ModifiedForm.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")));
                filterList.Add(string.Format("(lastDateTimeModified le {0})", ModifiedTo.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")));
            }
        }
    }
}
