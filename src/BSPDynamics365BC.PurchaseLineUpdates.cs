/*
 * Brings purchase-order lines in the remote ERP into line with an incoming trading document. It
 * checks the invoice total against the order and books any difference within tolerance to a
 * GL-account line, appends lines the order lacks, and patches quantity fields on matched lines.
 * Every write goes one of two ways, chosen by _bIfUseAPI: collected into ChildBatchRequest lists
 * and sent by BatchRequest after the loop, or sent one at a time through CreatePurchaseDoc and
 * UpdateOrder. New lines are numbered 10000 above the highest existing lineNumber, which
 * GetMaxLineNo finds, and the numbers added are handed back in lstBackupAdditionalLineNo.
 * FormUpRequestFilter builds the OR'd $filter strings used to look items up in length-limited
 * chunks.
 */
#region NameSpace Reference 

using System;
using System.Data;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using System.Dynamic;
using System.Net.Http;
using System.Net.Mail;
using System.Web.Compilation;
using System.Collections;
using System.Collections.Generic;


using Obdalia.Int.Pub.Log;

using Obdalia.Int.Platform.BSPPlugin;

using Obdalia.Int.Platform.PropertyMgr;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

#endregion


namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region 855 ValidateInvoiceTotalAmount

        /// <summary>
        /// For 855 Purchase order
        /// Validate matching on Invoicing Total Amount Including VAT between Purchase order and Invoice 
        /// If mismatch found it will update/Create the tolerance GL account Item in Purchase order and reopen the order 
        /// </summary>
        /// <param name="sNo"></param> - Purchase Order No
        /// <param name="sInvoiceAmount"></param> - Invoice Document Amount Including VAT
        /// <param name="sMaxTolerance"></param> - Maxtimum Amount Toleratated on Invoicing Total Amount Including VAT
        /// mismatch on Invoicing Total Amount Including VAT
        /// <param name="sToleranceGLAccount"></param> - Tolerance GL Account No configured in RenameThisTolerance: Balancing Account function Parameter
        /// <param name="sLineDetailUrl"></param> - URL to retrieved existing line item detail
        /// <param name="bStandaloneInvoice"></param> - Flag to indicate if this is document is from standalone invoice or 850 Purchase order
        /// <param name="iMaxLineNUM"></param> - Maximum Line Number of Purchase Order
        /// <param name="lstBackupAdditionalLineNo"></param> - Backup Purchase Order Line List
        /// <param name="lstLineNode"></param> - Backup Purcahse Order Line List
        /// <param name="bAddTolerance"></param> - Flag to indicate if tolerance is added
        private void ValidateInvoiceTotalAmount(string sNo, string sInvoiceAmount, string sMaxTolerance, string sToleranceGLAccount, string sLineDetailUrl, bool bStandaloneInvoice, int iMaxLineNUM, ref List<int> lstBackupAdditionalLineNo, ref List<XmlNode> lstLineNode, ref bool bAddTolerance)
        {
            string sMethodName = "ValidateInvoiceTotalAmount()";
            // method started.
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Holds the order statistics record in the 850 path; a null result there means no
            // comparison is made at all.
            JToken oValue = null;
            
            // A total that fails to parse becomes 0, so a blank invoice amount is compared as zero
            // against the order amount.
            decimal decInvoiceAmount = (decimal.TryParse(sInvoiceAmount, out decInvoiceAmount)) ? decInvoiceAmount : 0; // Invoicing Total Amount Inclusive of VAT specified in 855
            decimal decPOAmount = 0m; // Invoicing Total Amount Inclusive of VAT in Purchase Order
            decimal decTolerence = 0m; // Maximum tolerated amount configured in TradingPartner

            // If sMaxTolerance is blank or not numeric, decTolerence stays 0, which turns any
            // mismatch into the exception below rather than a tolerance line.
            decimal.TryParse(sMaxTolerance, out decTolerence);  // set to maxtolerence amount

            // Field keys shared by the balancing-line JSON built in both branches.
            string strItem = BSP_FIELD_ITEM_TYPE;
            string strDocNo = "documentNumber";
            string strDocType = XML_DOCUMENT_TYPE;
            string sRelFilter;
            decimal decCompare;

            // for standalone 
            if (bStandaloneInvoice)
            {
                // request standalone invoice info 
                sRelFilter = string.Format(XML_PURCHASE_DOCUMENT_MATCH_FILTER, "Invoice", Str.ToURLString(sNo));
                // get Invoicing data
                decimal.TryParse(this.GetReturnJTokenByEntry(sRelFilter, XML_PO_HEADER_REQUEST_URL)[FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE].ToString(), out decPOAmount);


                // In the standalone path decPOAmount comes from the header matched on document
                // type Invoice and sNo; a value that does not parse leaves it at 0.
                this.LogTrace(String.Format("Invoicing Total Amount Including VAT : {0}", decPOAmount.ToString()));

                // if Invoicing Total Amount Including VAT specified in 855 does not match with Invoicing Total Amount Including VAT in PO, and tolerated amount is not zero then
                if (decInvoiceAmount != decPOAmount && decTolerence != 0m)
                {
                    decCompare = decimal.Zero;
                    // Worked example: invoice 1050 against order 1000 gives decCompare 50, and
                    // with tolerance 100 the check passes and 50 becomes the line's unit cost.
                    // Invoice 900 against 1000 with tolerance 50 gives -100, whose absolute value
                    // exceeds 50, so the method throws.
                    decCompare = decInvoiceAmount - decPOAmount;
                    
                    // if mittached amount is still more then tolerated amount, then aboure to create the Invoice
                    if (Math.Abs(decCompare) > Math.Abs(decTolerence))
                    {
                        // Both sides are compared as absolute values, so a tolerance entered as
                        // -100 behaves as 100 and a shortfall is judged the same way as an excess.
                        throw new Exception(string.Format(MSG_ERROR_AMOUNT_INCLUDING_VAT_NOT_MATCH_INVOICE_TOTAL, decInvoiceAmount.ToString(), decPOAmount.ToString(), sNo));
                    }

                    // as Tolerance GLAccount not defined, throw the error
                    if (string.IsNullOrEmpty(sToleranceGLAccount))
                    {
                        // The GL account is checked only after the amount test, so an
                        // out-of-tolerance mismatch is reported as such even when no account is
                        // configured.
                        throw new Exception(MESSAGE_ERROR_TOLERANCE_GLACCOUNT_IS_EMPTY);
                    }

                    // for adding line item to Invoice request 
                    List<ChildBatchRequest> lstChild = new List<ChildBatchRequest>();
                    // The balancing line is sent with document type Invoice against the standalone
                    // invoice numbered sNo.
                    JObject jTmpLine = new JObject();

                    // A GL-account line of quantity 1 whose unit cost is the signed difference, so
                    // the cost is negative when the invoice is below the order.
                    jTmpLine[strItem] = XML_ITEM_TYPE_GLACCOUNT;
                    jTmpLine[strDocNo] = sNo;
                    jTmpLine[strDocType] = "Invoice";
                    // Here the line number is used exactly as passed in; the order path below adds
                    // 10000 first.
                    jTmpLine["lineNumber"] = iMaxLineNUM;
                    jTmpLine["number"] = sToleranceGLAccount;
                    jTmpLine["quantity"] = 1;
                    jTmpLine[XML_PO_LINE_QTY_TO_RECEIVE] = 1;
                    jTmpLine[FIELD_QTY_TO_INVOICE] = 1;
                    // 20200623 - assigned as decimal to jtoken.
					jTmpLine["directUnitCost"] = decCompare; 
                    
                    // With the API flag the single line goes out as a one-item batch POST;
                    // otherwise it is created directly against the purchase lines service as an
                    // Invoice document.
                    if(_bIfUseAPI)
                    {
                        lstChild.Add(new ChildBatchRequest(jTmpLine, "purchaseOrderLines", null, REQUEST_METHOD_POST));
                        BatchRequest(lstChild, true);
                    }
                    else
                    {
                        this.CreatePurchaseDoc(jTmpLine, WEBSERVICE_ODATA_PURCHASE_LINES, "Invoice");
                    }
                }
                else if (decInvoiceAmount != decPOAmount && decTolerence == 0m)
                {
                    // With no tolerance configured, any difference at all, even 0.01, is rejected.
                    throw new Exception(string.Format(MSG_ERROR_AMOUNT_INCLUDING_VAT_NOT_MATCH_INVOICE_TOTAL, decInvoiceAmount.ToString(), decPOAmount.ToString(), sNo));
                }
            }
            else // for 850 
            {
                // get purchase order detail
                string sFilter = string.Format(XML_PURCHASE_STATISTICS_MATCH_FILTER, Str.ToURLString(sNo));
                // The order path reads the amount from the order statistics record; if no record
                // comes back, the method simply ends.
                oValue = GetReturnJTokenByEntry(sFilter, WEBSERVICE_ODATA_PURCHASE_ORDER_STATISTICS);

                if (oValue != null)
                {
                    // get Invoicing data
                    decimal.TryParse(oValue[FIELD_AMOUNT_INCLUDING_VAT_INVOICING].ToString(), out decPOAmount);

                    LogTrace(String.Format("Invoicing Total Amount Including VAT : {0}", decPOAmount.ToString()));

                    // if Invoicing Total Amount Including VAT specified in 855 does not match with Invoicing Total Amount Including VAT in PO
                    if (decInvoiceAmount != decPOAmount && decTolerence != 0m)
                    {
                        decCompare = decimal.Zero;
                        decCompare = decInvoiceAmount - decPOAmount;
                        // if mittached amount is still more then tolerated amount, then aboure to create the Invoice
                        if (Math.Abs(decCompare) > Math.Abs(decTolerence))
                        {
                            throw new Exception(string.Format(MSG_ERROR_AMOUNT_INCLUDING_VAT_NOT_MATCH_INVOICE_TOTAL, decInvoiceAmount.ToString(), decPOAmount.ToString(), sNo));
                        }

                        // as Tolerance GLAccount not defined, throw the error
                        if (string.IsNullOrEmpty(sToleranceGLAccount))
                        {
                            throw new Exception(MESSAGE_ERROR_TOLERANCE_GLACCOUNT_IS_EMPTY);
                        }

                        // for add tolerated item
                        List<ChildBatchRequest> lstChild = new List<ChildBatchRequest>();
                        JObject jTmpLine = new JObject();

                        XmlNode toleraceLineNode;

                        // reopen the released PO before changing it
                        if (_sPurchaseOrderStatus == XML_STATUS_RELEASED)
                        {
                            // A released order is reopened first so the new line can be inserted;
                            // the release request further down puts it back after the insert.
                            JObject opJson = new JObject();
                            string strReOpen = XML_PO_RE_OPEN_REQUEST_URL;
                            opJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                            CreatePurchaseDoc(opJson, strReOpen);
                        }

                        //add line item to PO
                        if (iMaxLineNUM == 0)
                        {
                            JArray jArrOrgPOLine;
                            if (!_bIfUseAPI)
                            {
                                // When the caller supplies no maximum line number, the order's
                                // lines are read from sLineDetailUrl by the non-API or API path
                                // and the highest lineNumber is taken; an order with no lines
                                // gives 0.
                                jArrOrgPOLine = GetReturnJArray(string.Empty, sLineDetailUrl);
                            }
                            else
                            {
                                jArrOrgPOLine = GetReturnJArrayByAPI(sLineDetailUrl);
                            }

                            iMaxLineNUM = GetMaxLineNo(jArrOrgPOLine);
                        }

                        iMaxLineNUM += 10000;

                        jTmpLine[strItem] = XML_ITEM_TYPE_GLACCOUNT;
                        jTmpLine[strDocNo] = sNo;
                        jTmpLine[strDocType] = "Order";
                        jTmpLine["lineNumber"] = iMaxLineNUM;
                        jTmpLine["number"] = sToleranceGLAccount;
                        jTmpLine["quantity"] = 1;
                        jTmpLine[XML_PO_LINE_QTY_TO_RECEIVE] = 1;
                        // 20200623 - assigned as decimal to jtoken.
                        jTmpLine["directUnitCost"] = decCompare;

                        // using XmlNode for converting Json to Invoice document line insertion 
                        toleraceLineNode = JsonConvert.DeserializeXmlNode(jTmpLine.ToString(), "Item").DocumentElement;

                        // The JSON line is turned into an XML element named Item and added to
                        // lstLineNode, so later steps that walk that list also see the tolerance
                        // line.
                        lstLineNode.Add(toleraceLineNode);

                        // flag for standalone 855 to indicate tolerance item is added already so that no need to update reason ocde and cooment in PO line update processing
                        bAddTolerance = true;

                        if (_bIfUseAPI)
                        {
                            // The line is posted before its number is recorded in the backup list,
                            // so a failed post leaves the list without it.
                            lstChild.Add(new ChildBatchRequest(jTmpLine, "purchaseOrderLines", null, REQUEST_METHOD_POST));
                            BatchRequest(lstChild, true);
                        }
                        else
                        {
                            CreatePurchaseDoc(jTmpLine, WEBSERVICE_ODATA_PURCHASE_LINES, "Order");
                        }

                        // add into backup purchase order line list as the additional line is added 
                        lstBackupAdditionalLineNo.Add(iMaxLineNUM);

                        // A released order is sent to the release request only after the line has
                        // been posted and recorded, pairing with the reopen above.
                        if (_sPurchaseOrderStatus == XML_STATUS_RELEASED)
                        {
                            JObject opJson = new JObject();
                            string strReOpen = XML_RELEASE_PURCHASE_DOCUMENT_URL;
                            opJson[XML_PO_PURCHASE_DOC_NO] = sNo;
                            CreatePurchaseDoc(opJson, strReOpen);
                        }
                    }
                    else if (decInvoiceAmount != decPOAmount && decTolerence == 0m)
                    {
                        throw new Exception(string.Format(MSG_ERROR_AMOUNT_INCLUDING_VAT_NOT_MATCH_INVOICE_TOTAL, decInvoiceAmount.ToString(), decPOAmount.ToString(), sNo));
                    }
                }
            }

            // method ended.
            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
		#endregion
		
        /// <summary>
        /// Create additional line node for non item lines not in source document 
        /// </summary>
        /// <param name="lstLineNode"></param>
        /// <param name="lstAdditionalLineNode"></param>
        /// <returns></returns>
        private bool CheckAdditionalNonItemLine(List<XmlNode> lstLineNode, string sOrderNo, JArray jArrExistedLine, ref List<XmlNode> lstAdditionalLineNode)
        {
            string sMethodName = "CheckAdditionalNonItemLine()";

            List<XmlNode> lstNode = new List<XmlNode>();
            JArray jArrLine = new JArray();
            // Maps each item number to the type reported by the catalog lookup.
            Dictionary<string, string> dicInventoryItem = new Dictionary<string, string>();
            bool bIsAdditionalLine = false;

            // Lines with no type node get one holding Item, in place, so the caller's XML nodes
            // change and every later test can read a type.
            lstLineNode.Where(line => line[BSP_FIELD_ITEM_TYPE] == null).ToList().ForEach(line =>
            {
                CreateChildNode(line, BSP_FIELD_ITEM_TYPE, "Item");
            });

            List<string> lstFilter = new List<string>();
            // Item numbers are split into $filter strings of roughly _iFilterLengthLimit length,
            // collected in lstFilter, and each one is queried separately.
            this.FormUpRequestFilter(lstLineNode, "number", "eq", "", true, _iFilterLengthLimit, lstFilter);

            foreach(string sFilter in lstFilter)
            {
                // Each chunk's results are appended to one array of number and type entries.
                jArrLine.Merge(GetReturnJArray("?$select=number,type&" + sFilter, WEBSERVICE_ODATA_PRIVARA_ITEM_DETAIL));
            }

            // If the same item number comes back twice across the merged queries, the later
            // entry overwrites the earlier one.
            jArrLine.ToList().ForEach(item => {
                dicInventoryItem[item["number"].ToString()] = 
                                    item[BSP_FIELD_ITEM_TYPE].ToString();
            });

            // A line counts as additional when its type is not Item, or when it is an Item the
            // catalog reports with a type other than Inventory. An Item number the lookup did not
            // return is left out. Lines that CheckIfEDIItemExist finds on the existing order are
            // excluded in every case.
            lstNode = lstLineNode.Where(line => (line[BSP_FIELD_ITEM_TYPE]?.InnerText != "Item" || (line[BSP_FIELD_ITEM_TYPE]?.InnerText == "Item" && line["number"] != null && dicInventoryItem.ContainsKey(line["number"]?.InnerText) && dicInventoryItem[line["number"]?.InnerText] != "Inventory")) && !CheckIfEDIItemExist(jArrExistedLine, sOrderNo, line["number"]?.InnerText, line["lineNumber"]?.InnerText, true)).ToList();
            bIsAdditionalLine = lstNode.Count > 0;
            // lstAdditionalLineNode is replaced, not appended to; with no matches it becomes an
            // empty list and false is returned.
            lstAdditionalLineNode = lstNode;
            LogTrace(string.Format("{0}: {1}", sMethodName, bIsAdditionalLine));
            return bIsAdditionalLine;
        }

        /// <summary>
        /// Process additional line nodes in 810 Export
        /// </summary>
        /// <param name="lstAdditionalLineNode"></param>
        /// <param name="sOrderNo"></param>
        /// <param name="jArrExistedLine"></param>
        /// <param name="lstBackupAdditionalLineNo"></param>
        /// <param name="iMaxLineNUM"></param>
        private void ProcessAdditionalNonItemLineIn810(List<XmlNode> lstAdditionalLineNode, string sOrderNo, JArray jArrExistedLine, ref List<int> lstBackupAdditionalLineNo, ref int iMaxLineNUM)
        {
            string sMethodName = "ProcessAdditionalNonItemLineIn810()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);
            int iMaxLineNo;
            List<ChildBatchRequest> lstReq = new List<ChildBatchRequest>();
            // Collects only the line numbers created in this call.
            List<int> lstBackupLineNo = new List<int>();
            try
            {
                // With an empty list nothing is sent, and both ref parameters keep their incoming
                // values.
                if (lstAdditionalLineNode.Count > 0)
                {
                    // Numbering starts from the highest lineNumber already on the order, not from
                    // the incoming iMaxLineNUM.
                    iMaxLineNo = GetMaxLineNo(jArrExistedLine);

                    lstAdditionalLineNode.ForEach(line => {
                        JObject jLine = new JObject();
                        string sLineType = line[BSP_FIELD_ITEM_TYPE]?.InnerText;

                        // For invoicing, the Line No. may not be included
                        if (line["lineNumber"] == null)
                        {
                            // An empty lineNumber node is created first so the assignment below
                            // has a node to write into.
                            CreateChildNode(line, "lineNumber", string.Empty);
                        }

                        // Example: an existing maximum of 30000 and two extra lines gives 40000
                        // and 50000. Each number is also written back into the caller's XML node.
                        iMaxLineNo += 10000;

                        line["lineNumber"].InnerText = iMaxLineNo.ToString();

                        lstBackupLineNo.Add(iMaxLineNo);

                        // Type and field mapping use the posted-invoice transaction type.
                        // Afterwards the unit-cost field is dropped when it has a value, and
                        // Comment lines also lose their quantity.
                        SetItemType(jLine, line, XML_POSTED_PURCHASE_INVOICE, sOrderNo, false, false);

                        PrepareLineJson(line, jLine, XML_POSTED_PURCHASE_INVOICE);

                        if (!string.IsNullOrEmpty(jLine[XML_PO_LINE_UNIT_COST]?.ToString()))
                        {
                            jLine.Remove(XML_PO_LINE_UNIT_COST);
                        }

                        if (sLineType == "Comment") 
                        {
                            jLine.Remove("quantity");
                        }

                        // A line still lacking a type after preparation is sent with a whitespace
                        // type value rather than without the field.
                        if (jLine[BSP_FIELD_ITEM_TYPE] == null)
                        {
                            jLine.Add(new JProperty(BSP_FIELD_ITEM_TYPE, Str.WhiteSpace));
                        }

                        // In API mode requests are only queued here and sent together in one batch
                        // after the loop; otherwise each line is created as it is reached.
                        if (_bIfUseAPI)
                        {
                            lstReq.Add(new ChildBatchRequest(jLine, "purchaseOrderLines", null, REQUEST_METHOD_POST));
                        }
                        else
                        {
                            CreatePurchaseDoc(jLine, WEBSERVICE_ODATA_PURCHASE_LINES, "Order");
                        }
                    });

                    if (_bIfUseAPI)
                    {
                        BatchRequest(lstReq, true);
                    }

                    // iMaxLineNUM ends at the last number given out, and lstBackupAdditionalLineNo
                    // is swapped for the list of numbers created here, discarding whatever it held
                    // before.
                    iMaxLineNUM = iMaxLineNo;
                    lstBackupAdditionalLineNo = lstBackupLineNo;
                }
            }
            catch (Exception)
            {
                throw;
            }
            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Form up request filter for provided data collection
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="lstData"></param>
        /// <param name="sSourceFieldName"></param>
        /// <param name="sOption"></param>
        /// <param name="sFilteringFieldName"></param>
        /// <param name="bIfSingleFilter"></param>
        /// <param name="lstSplitFilter"></param>
        /// <returns></returns>
        private string FormUpRequestFilter<T>(IEnumerable<T> lstData, string sSourceFieldName, string sOption = "eq",
                                            string sFilteringFieldName = "", bool bIfSingleFilter = true, int iLimitLength = 0, List<string> lstSplitFilter = null)
        {
            // Empty arguments fall back to defaults; when no filtering field name is given, the
            // source field name is used as the filter field too.
            if (string.IsNullOrEmpty(sSourceFieldName))
            {
                sSourceFieldName = string.Empty;
            }

            if (string.IsNullOrEmpty(sOption))
            {
                sOption = "eq";
            }

            if (string.IsNullOrEmpty(sFilteringFieldName))
            {
                sFilteringFieldName = sSourceFieldName;
            }

            // Extract required field into string collection
            List<string> lstConvertData = lstData.ParseEnumToListStringByType(sSourceFieldName);

            // sResult is filled only when iLimitLength is 0. In chunked mode the method returns an
            // empty string and the filters go into lstSplitFilter, which must then be non-null.
            string sResult = string.Empty;
            string sCurFilter = string.Empty;
            foreach (string sTmp in lstConvertData)
            {
                // Empty values are skipped, so an input with no usable values produces no filter
                // and no chunk.
                if (string.IsNullOrEmpty(sTmp)) continue;

                if (iLimitLength == 0)
                {
                    // Example without a limit: values whose encoded form is A and B on field
                    // number give (number eq 'A') or (number eq 'B'), returned as $filter=((number
                    // eq 'A') or (number eq 'B')).
                    sCurFilter = sCurFilter + (string.IsNullOrEmpty(sCurFilter) ? string.Empty : " or ");
                    sCurFilter = sCurFilter + "(" + sFilteringFieldName + " " + sOption + " '" + Str.ToURLString(sTmp) + "')";
                }
                else
                {
                    // A chunk closes as soon as adding a clause makes it longer than iLimitLength.
                    // The clause that crossed the limit stays in that chunk, so a chunk can exceed
                    // the limit by one clause, and the next value starts a fresh chunk.
                    string sCombineFilter = sCurFilter;
                    sCombineFilter = sCombineFilter + (string.IsNullOrEmpty(sCombineFilter) ? string.Empty : " or ");
                    sCombineFilter = sCombineFilter + "(" + sFilteringFieldName + " " + sOption + " '" + Str.ToURLString(sTmp) + "')";
                    // Create the batches based on the content length
                    if (sCombineFilter.Length > iLimitLength)
                    {
                        // bIfSingleFilter decides whether each chunk carries the $filter= prefix
                        // or is a bare parenthesised expression for the caller to combine.
                        if (bIfSingleFilter)
                        {
                            lstSplitFilter.Add("$filter=(" + sCombineFilter + ")");
                        }
                        else
                        {
                            lstSplitFilter.Add("(" + sCombineFilter + ")");
                        }
                        sCurFilter = string.Empty;

                    }
                    else
                    {
                        sCurFilter = sCombineFilter;
                    }
                }
            }

            // Whatever remains after the loop is the last, shorter chunk in limited mode, or the
            // whole expression in unlimited mode.
            if (!string.IsNullOrEmpty(sCurFilter))
            {
                if (iLimitLength == 0)
                {
                    if (bIfSingleFilter)
                    {
                        sResult = "$filter=(" + sCurFilter + ")";
                    }
                    else
                    {
                        sResult = "(" + sCurFilter + ")";
                    }
                }
                else
                {
                    if (bIfSingleFilter)
                    {
                        lstSplitFilter.Add("$filter=(" + sCurFilter + ")");
                    }
                    else
                    {
                        lstSplitFilter.Add("(" + sCurFilter + ")");
                    }
                }
            }

            return sResult;
        }

        /// <summary>
        /// For ASN, update quantity to received; for invoicing, update qty to invoice
        /// </summary>
        /// <param name="lstLineNode"></param>
        /// <param name="sTxnType"></param>
        /// <param name="jArrSourceLine"></param>
        /// <param name="sOrderNo"></param>
        /// <param name="bUsePartnerSetting"></param>
        private void UpdateLineForPO(List<XmlNode> lstLineNode, string sTxnType, JArray jArrSourceLine, string sOrderNo, bool bUsePartnerSetting, bool bCreateReceiptandInvoice = false)
        {
            string sMethodName = "UpdateLineForPO()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Set through ref by the over-shipment helper and used at the end to raise the
            // partial-shipment warning.
            bool bIfOverShipped = false;
            string sReqUrl = string.Empty;
            List<ChildBatchRequest> lstLineRequest = new List<ChildBatchRequest>();

            foreach (XmlNode line in lstLineNode)
            {
                JObject jUpdateLineNode = new JObject();
                JObject jTmpMatchedLine = new JObject();

                string sRefNum = this.GetNodeValue(line, XML_CROSS_REFERENCE_NUMBER);

                if (sTxnType.StartsWith("Advance Ship Notice"))
                {
                    // The over-shipment option is read for each line, from partner or general
                    // settings depending on bUsePartnerSetting, and passed with the line to the
                    // helper that finds the matching order line.
                    string sOverShipmentOption = _oConfigSettings.GetValue(XML_PO_OVER_SHIPMENT, (string)null, bUsePartnerSetting);

                    // 20201005 - The line JObject passed in here is the new line to be appended to the jUpdateLineNode JObject
                    jTmpMatchedLine = GetExistedPoLineAndProcessOverShip(line, jArrSourceLine, jUpdateLineNode, sOrderNo, sTxnType, sOverShipmentOption, ref bIfOverShipped, sRefNum);
                }
                else
                {
                    // Other transaction types get their quantity fields from PrepareLineQtyField.
                    // In both branches the returned order line supplies the lineNumber and etag
                    // for the update.
                    jTmpMatchedLine = this.PrepareLineQtyField(line, jArrSourceLine, jUpdateLineNode, sTxnType, bCreateReceiptandInvoice);
                }

                PrepareLineJson(line, jUpdateLineNode, sTxnType);
                // For invoices and stock transfer receipt advice, the quantity and
                // quantity-per-unit fields are removed so the patch leaves those order fields
                // untouched.
                if (sTxnType == XML_POSTED_PURCHASE_INVOICE || sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE)
                {
                    if (jUpdateLineNode["quantity"] != null)
                    {
                        jUpdateLineNode.Remove("quantity");
                    }
                    if (jUpdateLineNode[FIELD_QTY_PER_UOM] != null)
                    {
                        jUpdateLineNode.Remove(FIELD_QTY_PER_UOM);
                    }
                }

                // When _bOverReceiptStatus is set, invoice updates also leave both unit-cost
                // fields unchanged on the order.
                if (sTxnType == XML_POSTED_PURCHASE_INVOICE && _bOverReceiptStatus)
                {
                    if (jUpdateLineNode["directUnitCost"] != null)
                    {
                        jUpdateLineNode.Remove("directUnitCost");
                    }

                    if (jUpdateLineNode[XML_PO_LINE_UNIT_COST_LCY] != null)
                    {
                        jUpdateLineNode.Remove(XML_PO_LINE_UNIT_COST_LCY);
                    }
                }

                // For a released order the invoice update is cut down to the whitelisted fields,
                // and jUpdateLineNode is replaced by the filtered object.
                if (sTxnType == XML_POSTED_PURCHASE_INVOICE && _sPurchaseOrderStatus == XML_STATUS_RELEASED)
                {
                    PrepareReleasedPOUpdateLineJson(ref jUpdateLineNode);
                }

                // The target URL uses the matched order line's number parsed as an integer, in
                // either the API or the non-API URL form.
                sReqUrl = _bIfUseAPI ? string.Format(WEBSERVICE_API_PURCHASE_ORDER_LINE_UPDATE, Str.ToURLString(sOrderNo), Convert.ToInt32(jTmpMatchedLine["lineNumber"].ToString())) :
                                    string.Format(XML_PO_UPDATE_PURCHASE_LINE_URL, Str.ToURLString(sOrderNo), Convert.ToInt32(jTmpMatchedLine["lineNumber"].ToString()));

                // For a matched line whose type is not Item, the line is re-read by order and line
                // number and that fresh copy's etag is sent; Item lines use the etag from
                // jArrSourceLine.
                if (jTmpMatchedLine[BSP_FIELD_ITEM_TYPE] != null && jTmpMatchedLine[BSP_FIELD_ITEM_TYPE].ToString().Trim() != "Item")
                {
                    string sSourcePOLineUrl = _bIfUseAPI ? string.Format(XML_PO_PURCHASE_DOC_LINES_REQUEST_BY_API_URL, Str.ToURLString(sOrderNo), int.Parse(jTmpMatchedLine["lineNumber"].ToString())) :
                                                        string.Format(XML_PO_PRIVARA_PURCHASE_DOC_LINES_REQUEST_URL, Str.ToURLString(sOrderNo), int.Parse(jTmpMatchedLine["lineNumber"].ToString()));

                    // The API read is used only when API mode is on and the extension version is
                    // at least 8.5.2.51. First() throws if no line comes back.
                    jTmpMatchedLine = _bIfUseAPI && _vPRIVARAExtVersion.Validate(">=", "8.5.2.51") ? GetReturnJArrayByAPI(sSourcePOLineUrl).First() as JObject : GetReturnJArray(string.Empty, sSourcePOLineUrl).First() as JObject;

                    // 2020-12-12: When update line, needs to give new tag
                    if (_bIfUseAPI)
                    {
                        lstLineRequest.Add(new ChildBatchRequest(jUpdateLineNode, sReqUrl, jTmpMatchedLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                    }
                    else
                    {
                        this.UpdateOrder(jUpdateLineNode, sReqUrl, jTmpMatchedLine[XML_PO_ODATA_ETAG].ToString());
                    }
                }
                else
                {
                    if (_bIfUseAPI)
                    {
                        lstLineRequest.Add(new ChildBatchRequest(jUpdateLineNode, sReqUrl, jTmpMatchedLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                    }
                    else
                    {

                        this.UpdateOrder(jUpdateLineNode, sReqUrl, jTmpMatchedLine[XML_PO_ODATA_ETAG].ToString());
                    }
                }
            }

            // In API mode all line patches go out in one batch after the loop.
            if (_bIfUseAPI)
            {
                BatchRequest(lstLineRequest, true);
            }

            switch (sTxnType)
            {
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOI:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP:
                    // For these ASN variants, order lines absent from the export are found and
                    // those whose quantity differs from quantity received are updated. The
                    // partial-shipment warning is added if there were any such lines or anything
                    // was over-shipped.
                    var itemNotShipped = this.FindItemNotInTxnExport(jArrSourceLine, lstLineNode);
                    var jNotFullShipped = this.GetNotFullShippedItem(itemNotShipped);
                    this.UpdateLineNotInExport(jNotFullShipped, sOrderNo, sTxnType);

                    if (jNotFullShipped.Count != 0 || bIfOverShipped)
                    {
                        this._WarningMessageList.Add(XML_PO_PARTIAL_SHIPPED_MSG);
                    }
                    break;

                case XML_POSTED_PURCHASE_INVOICE:
                case XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE:

                    //For Invoicing and WSTRA(Shipment) Check PO vs PO export
                    var jArrPOLinesNotInExport = this.FindItemNotInTxnExport(jArrSourceLine, lstLineNode);
                    // For invoices and stock transfer receipt advice, order lines absent from the
                    // export go to UpdateLineNotInExport without the quantity test used for ASNs.
                    if (jArrPOLinesNotInExport.Count != 0)
                    {
                        this.UpdateLineNotInExport(jArrPOLinesNotInExport, sOrderNo, sTxnType);
                    }

                    break;
                default:
                    break;
            }
            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Prepare released purchase order update line json
        /// </summary>
        /// <param name="jLine"></param>
        private void PrepareReleasedPOUpdateLineJson(ref JObject jLine)
        {
            string sMethodName = "PrepareReleasedPOUpdateLineJson()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Only these keys survive; for example, a line holding UDF1 and UDF6 keeps UDF1 and
            // loses UDF6.
            List<string> listConfig = new List<string>
            {
                FIELD_QTY_TO_INVOICE,
                XML_PO_LINE_QTY_TO_RECEIVE,
                XML_PO_LINE_QTY_TO_ASSIGN_FOR_COMMENT_ITEM,
                XML_PO_LINE_PRIVARA_ITEM_STATUS,
                XML_PO_LINE_PRIVARA_QTY_STATUS,
                "UDF1",
                "UDF2",
                "UDF3",
                "UDF4",
                "UDF5"
            };

            JObject jTmp = new JObject();

            foreach (KeyValuePair<string, JToken> item in jLine)
            {
                if (listConfig.Contains(item.Key))
                {
                    jTmp[item.Key] = item.Value;
                }
            }

            // Because jLine is passed by ref, the caller's variable now points to the filtered
            // copy, while the original object keeps all its keys.
            jLine = jTmp;

            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Determine if any item is partial shipped and return the partial shipped item list
        /// </summary>
        /// <param name="ItemNotShipped"></param>
        /// <returns></returns>
        private JArray GetNotFullShippedItem(JArray ItemNotShipped)
        {
            string sMethodName = "GetNotFullShippedItem()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);
            JArray jArr = new JArray();

            foreach (var item in ItemNotShipped)
            {
                // Example: quantity 10 and quantity received 6 puts the line in the result, while
                // 10 and 10 leaves it out. decimal.Parse throws if either field is missing or not
                // numeric.
                if (decimal.Parse(item["quantity"].ToString()) != decimal.Parse(item[XML_PO_LINE_QTY_RECEIVED].ToString()))
                {
                    jArr.Add(item);
                }
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jArr;
        }

        /// <summary>
        /// Update Purchase Order line according to 855 or Invoice
        /// </summary>
        /// <param name="lstLineNode"></param>
        /// <param name="sTxnType"></param>
        /// <param name="jArrSourceLine"></param>
        /// <param name="sNo"></param>
        private void UpdateLineFor855(List<XmlNode> lstLineNode, string sTxnType, JArray jArrSourceLine, string sNo, int iMaxLineNo)
        {
            string sMethodName = "UpdateLineFor855()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sReqUrl = string.Empty;
            List<ChildBatchRequest> lstLineRequest = new List<ChildBatchRequest>();

            foreach (XmlNode line in lstLineNode)
            {
                JObject jUpdateLineNode = new JObject();
                    string sItemNo = this.GetNodeValue(line, "number");
                    this.GetNodeValue(line, BSP_FIELD_ITEM_TYPE); 
                    string lineNo = this.GetNodeValue(line, "lineNumber");
                    // The order line is matched on the incoming line's item number and line
                    // number.
                    JObject jMatchedLine = this.GetMatchedLine(jArrSourceLine, sItemNo, lineNo);

                    // Sync PO line content to 855
                    if (jMatchedLine != null)
                    {
                        // A matched line is patched with the 855 fields, addressed by the matched
                        // line's own number and etag.
                        PrepareLineJson(line, jUpdateLineNode, sTxnType);
                        if(_bIfUseAPI)
                        {
                            sReqUrl = string.Format(WEBSERVICE_API_PURCHASE_ORDER_LINE_UPDATE, Str.ToURLString(sNo), int.Parse(jMatchedLine["lineNumber"].ToString()));
                            lstLineRequest.Add(new ChildBatchRequest(jUpdateLineNode, sReqUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                        }
                        else
                        {
                            sReqUrl = string.Format(XML_PO_UPDATE_PURCHASE_LINE_URL, Str.ToURLString(sNo), int.Parse(jMatchedLine["lineNumber"].ToString()));
                            this.UpdateOrder(jUpdateLineNode, sReqUrl, jMatchedLine[XML_PO_ODATA_ETAG].ToString());
                        }
                    }
                    else
                    {
                        // Add item node if there's no mapping line item from PO to 855 original doc
                        iMaxLineNo = iMaxLineNo + 10000;
                        // Unmatched lines are created as new order lines numbered upward from
                        // iMaxLineNo in steps of 10000; for example, 30000 gives 40000, then 50000
                        // for the next. The count lives only within this call because iMaxLineNo
                        // is a value parameter.
                        SetItemType(jUpdateLineNode, line, sTxnType, sNo);
                        PrepareLineJson(line, jUpdateLineNode, sTxnType);
                        // lineNumber is set after PrepareLineJson, so the numbering here overrides
                        // any line number carried by the incoming line.
                        jUpdateLineNode["lineNumber"] = iMaxLineNo;
                        
                        if (_bIfUseAPI)
                        {
                            lstLineRequest.Add(new ChildBatchRequest(jUpdateLineNode, "purchaseOrderLines", null, REQUEST_METHOD_POST));
                        }
                        else
                        {
                            CreatePurchaseDoc(jUpdateLineNode, WEBSERVICE_ODATA_PURCHASE_LINES, "Order");
                        }                      

                        // One warning per added line is queued, naming its item number.
                        this._WarningMessageList.Add(string.Format(MESSAGE_WARNING_855_ADDING_ADDITIOAL_ITEM_TO_PO, sItemNo));
                }
            }

            // API mode sends patches and creations together in one batch after the loop.
            if (_bIfUseAPI)
            {
                BatchRequest(lstLineRequest, true);
            }

                this.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        /// <summary>
        /// Get maximum line number from collection 
        /// </summary>
        /// <param name="jArrSourceLine"></param>
        /// <returns></returns>
        private int GetMaxLineNo(JArray jArrSourceLine)
        {
            string sMethodName = "GetMaxLineNo()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);
            int iMaxLine = 0;
            List<int> tmpLineNum = new List<int>();
            foreach (var line in jArrSourceLine)
            {
                // Every entry must have a numeric lineNumber, or int.Parse throws.
                tmpLineNum.Add(int.Parse(line["lineNumber"].ToString()));
            }

            // Example: 10000, 30000 and 20000 give 30000; an empty array gives 0, so the first
            // line a caller adds becomes 10000.
            if(tmpLineNum.Count > 0)
            {
                iMaxLine = tmpLineNum.Max();
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return iMaxLine;
        }
    }
}
