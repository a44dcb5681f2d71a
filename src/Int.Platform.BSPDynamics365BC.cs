/*
 * Builds Business Central purchase documents and sales comment JSON from XML transaction requests.
 * CreateInvoice reads the purchase invoice header and line items and loads partner-level settings.
 * With no header document number, it either turns the request into a purchase credit memo or
 * strips invoice-only line fields and creates a standalone purchase invoice. With a document
 * number, it fetches the matching purchase order, checks vendor and total, builds a
 * version-dependent line endpoint, and posts the order to an invoice. The credit memo path builds
 * a field-name map with FindFieldMap, renames XML elements with MapTRCFieldToBCField, and
 * re-parents header and lines under a new node. Instance fields _bTransformInvToCredMemo and
 * _sPurchaseOrderStatus are set here for later steps.
 */
#region Usings

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Net.Http;

#endregion

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Protected, Private Methods

        /// <summary>
        /// This method is used to get the exact cross reference
        /// </summary>
        private JObject GetMatchedCrossRef(JArray crossRefItem, string sCrossRefNo, string sPartnerType = "", string sPartner = "", XmlNode crossItem = null)
        {
            var METHOD_NAME = $"{nameof(GetMatchedCrossRef)}()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            string sUnitOfMeasure = crossItem["unitOfMeasure"]?.InnerText;
            string sVariantCode = crossItem[XML_PO_LINE_VAR_CODE]?.InnerText;
            JObject jMatchedCrossRef = null;

            // With a partner type, an entry must match the number, the type and the type number,
            // which is the partner. Unit of measure and variant code are compared only when the
            // XML item carries those elements; an absent element lets every entry pass that test.
            if (!string.IsNullOrEmpty(sPartnerType))
            {
                jMatchedCrossRef = (from item in crossRefItem
                           where item[XML_CROSS_REFERENCE_NUMBER].ToString() == sCrossRefNo &&
                                     item[XML_CROSS_REFERENCE_TYPE].ToString() == sPartnerType &&
                                     item[XML_CROSS_REFERENCE_TYPE_NUMBER].ToString() == sPartner &&
                                     (crossItem["unitOfMeasure"] == null || crossItem["unitOfMeasure"]?.InnerText == item["unitOfMeasure"].ToString()) &&
                                     (crossItem[XML_PO_LINE_VAR_CODE] == null || crossItem[XML_PO_LINE_VAR_CODE]?.InnerText == item[XML_PO_LINE_VAR_CODE].ToString())
                           select item as JObject).FirstOrDefault();
            }
            else
            {
                // Without a partner type, entries whose discontinue field parses as true are
                // skipped, and bool.Parse throws FormatException on text other than true or false.
                // The type number is compared only when the XML item supplies one. FirstOrDefault
                // returns null when nothing matches, and the earliest entry in array order wins
                // when several match.
                jMatchedCrossRef = (from item in crossRefItem
                           where item[XML_CROSS_REFERENCE_NUMBER].ToString() == sCrossRefNo && !bool.Parse(item[XML_CROSS_REFERENCE_DISCONTINUE_BARCODE].ToString()) &&
                                 (crossItem["unitOfMeasure"] == null || crossItem["unitOfMeasure"]?.InnerText == item["unitOfMeasure"].ToString()) &&
                                 (crossItem[XML_PO_LINE_VAR_CODE] == null || crossItem[XML_PO_LINE_VAR_CODE]?.InnerText == item[XML_PO_LINE_VAR_CODE].ToString()) &&
                                 (crossItem[XML_CROSS_REFERENCE_TYPE_NUMBER] == null || crossItem[XML_CROSS_REFERENCE_TYPE_NUMBER]?.InnerText == item[XML_CROSS_REFERENCE_TYPE_NUMBER].ToString())
                           select item as JObject).FirstOrDefault();
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);

            return jMatchedCrossRef;
        }

        /// <summary>
        /// This method is used to prepare the sales comment json
        /// </summary>
        private void PrepareSalesCommentJson(JArray jArrSalesComment, List<XmlNode> lstCommentNode, string sDocumentType, string sLineNo = null)
        {
            var METHOD_NAME = $"{nameof(PrepareSalesCommentJson)}()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            JObject jsonData;
            TxnSalesComment DocumentComment = new TxnSalesComment();
            // Generated line numbers start at 10000 and step by 10000 per comment node, so three
            // nodes get 10000, 20000 and 30000; numbering restarts on every call.
            int iLineNo = 10000;

            foreach (XmlNode item in lstCommentNode)
            {
                jsonData = new JObject();
                // Each child element becomes a JSON property of the same name. Its text is
                // converted by GetValueByType to the type TxnSalesComment reports for that name,
                // and the dynamic cast lets the JObject indexer pick the matching JToken
                // conversion at run time.
                foreach (XmlNode xmlNode in item)
                {
                    string sType = DocumentComment.FindType(xmlNode.Name);
                    object svalue = GetValueByType(sType, xmlNode.InnerText);
                    jsonData[xmlNode.Name] = (dynamic)svalue;
                }
                //Where Document comment was created for a Lot
                //based on lot code from the Invoice we are importing
                //The document line number is not present in this case
                if (!string.IsNullOrEmpty(sLineNo))
                {
                    // int.Parse throws on a non-numeric line number.
                    jsonData[XML_SO_COMMENT_DOCUMENT_LINE_NO] = int.Parse(sLineNo);
                }
                else
                {
                    // Without a line number the property is written as 0, so every entry carries
                    // it; CreateSalesComment leaves it unset in this case.
                    jsonData[XML_SO_COMMENT_DOCUMENT_LINE_NO] = 0;
                }

                // Line number and document type are written after the children are copied, so they
                // replace any same-named values taken from the XML.
                jsonData["lineNumber"] = iLineNo;
                jsonData[XML_DOCUMENT_TYPE] = sDocumentType;
                jArrSalesComment.Add(jsonData);
                iLineNo += 10000;
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// This method is used to create the sales comment
        /// </summary>
        private void CreateSalesComment(List<XmlNode> lstCommentNode, string sDocumentNo, string sDocumentType, string sLineNo = null)
        {
            var METHOD_NAME = $"{nameof(CreateSalesComment)}()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            // Each comment is sent on its own through CreateOrder to this endpoint, whereas
            // PrepareSalesCommentJson only collects JSON into the caller's array.
            string sEndpoint = "PRIVARACreateSOComments";
            JObject jsonData;
            TxnSalesComment DocumentComment = new TxnSalesComment();

            foreach (XmlNode item in lstCommentNode)
            {
                jsonData = new JObject();
                foreach (XmlNode xmlNode in item)
                {
                    string sType = DocumentComment.FindType(xmlNode.Name);
                    object svalue = GetValueByType(sType, xmlNode.InnerText);
                    jsonData[xmlNode.Name] = (dynamic)svalue;
                }
                //Where Document comment was created for a Lot
                //based on lot code from the Invoice we are importing
                //The document line number is not present in this case
                if (!string.IsNullOrEmpty(sLineNo))
                {
                    // No lineNumber is generated here, and when sLineNo is empty the document line
                    // property keeps whatever the XML supplied, if anything.
                    jsonData[XML_SO_COMMENT_DOCUMENT_LINE_NO] = int.Parse(sLineNo);
                }

                // The document number and type are set after the children are copied, so they
                // override same-named XML values.
                jsonData["number"] = sDocumentNo;
                jsonData[XML_DOCUMENT_TYPE] = sDocumentType;
                CreateOrder(jsonData, sEndpoint, null, false);
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        #region Invoice
        /// <summary>
        /// This method is used to create the invoice
        /// </summary>
        private void CreateInvoice(XmlNode xmlRequest)
        {
            var METHOD_NAME = $"{nameof(CreateInvoice)}()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            string sPartnerNo = string.Empty, sOrderType = string.Empty, sDocumentNo = string.Empty, sInvoiceNo = string.Empty, sItemEndpoint = string.Empty;
            // The TransactionType attribute drives both the partner-level settings lookup and
            // CheckOrderMatched.
            string sTransactionType = xmlRequest.SelectSingleNode($"//{XML_TRANSACTION}").Attributes["TransactionType"].Value;
            XmlNode xmlInvoiceHeader = null;
            string sUpdateHeaderURL = string.Empty, sOrderLineEndpoint = string.Empty;
            string sJsonVendorInvoiceNo = string.Empty;
            JToken jsonAllOrderLineItem = null;

            try
            {
                xmlInvoiceHeader = xmlRequest.SelectSingleNode($"//{XML_PURCHASE_INVOICE_HEADER}");
                List<XmlNode> lstLineItems = xmlRequest.SelectNodes($"//{XML_PURCHASE_ORDER_LINES}/Item").Cast<XmlNode>().ToList();
                sPartnerNo = GetNodeValue(xmlInvoiceHeader, "buyFromVendorNumber");
                // A request with no line items is rejected before any settings lookup or remote
                // call.
                if (lstLineItems.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }

                //get partner level setting
                GetPartnerLevelConfigSettings(sPartnerNo, sTransactionType);

                bool blnUsePartnerLevelSettings = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);

                bool blnDuplicateInvoiceCheck = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_DUPLICATE_INVOICE_CHECK, false, blnUsePartnerLevelSettings);
                bool blnCreateReceiptAndInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_CREATE_RECEIPT_AND_INVOICE, false, blnUsePartnerLevelSettings);
                string sDoNotCheckInvoiceTotalMismatch = _oConfigSettings.GetValue(FRAMEWORK_PARAM_DO_NOT_CHECK_INVOICE_TOTAL_MISMATCH, null, blnUsePartnerLevelSettings);
                string sExportStandaloneInvoice = _oConfigSettings.GetValue(FRAMEWORK_PARAM_EXPORT_STANDALONE_INVOICE, null, blnUsePartnerLevelSettings);
                //Tolerance setup frame work parameters
                string sMaxAllowedTolerance = _oConfigSettings.GetValue(FRAMEWORK_PARAM_MAX_ALLOWED_TOLERANCE_VALUE, null, false);
                string sToleranceGLAccount = _oConfigSettings.GetValue(FRAMEWORK_PARAM_TOLERANCE_GLACCOUNT, null, false);

                sDocumentNo = GetNodeValue(xmlInvoiceHeader, "number");
                sJsonVendorInvoiceNo = GetNodeValue(xmlInvoiceHeader, XML_PO_INVOICE_NUMBER);

                // An empty header number means there is no purchase order to match, so the request
                // becomes either a purchase credit memo or a standalone purchase invoice.
                if (string.IsNullOrEmpty(sDocumentNo))
                {
                    sOrderType = XML_PURCHASE_INVOICE;
                    sInvoiceNo = XML_PO_HEADER_REQUEST_URL;
                    sItemEndpoint = XML_PO_GET_ITEM_DETAIL_URL;
                    // Both the indicator text and the credit memo name are trimmed, upper-cased
                    // and stripped of whitespace, so case and spacing differences do not block a
                    // match. The indicator only needs to contain the name, not equal it.
                    if (xmlInvoiceHeader[XML_INV_INDICATOR_INVOICE_TYPE] != null &&
                                    xmlInvoiceHeader[XML_INV_INDICATOR_INVOICE_TYPE].InnerText.Trim().ToUpper().
                                        Replace(Str.WhiteSpace, string.Empty).Contains(XML_PURCHASE_CREDIT_MEMO.Trim().ToUpper().Replace(Str.WhiteSpace, string.Empty)))
                    {
                        // Set in shared instance state before the transformation starts.
                        _bTransformInvToCredMemo = true;
                        //remove unused field
                        xmlInvoiceHeader.RemoveChild(xmlInvoiceHeader[XML_INV_INDICATOR_INVOICE_TYPE]);
                        TransformInvToCredMemo(xmlRequest);
                    }
                    else
                    {
                        if (xmlInvoiceHeader[XML_INV_INDICATOR_INVOICE_TYPE] != null)
                        {
                            xmlInvoiceHeader.RemoveChild(xmlInvoiceHeader[XML_INV_INDICATOR_INVOICE_TYPE]);
                        }
                        //remove unused line field for invoice
                        RemoveFieldNotForInvoice(xmlInvoiceHeader, lstLineItems);
                        CreatePurchaseInvoice(xmlInvoiceHeader, lstLineItems, sPartnerNo, WEBSERVICE_ODATA_PURCHASE_LINES, sOrderType, XML_PO_HEADER_REQUEST_URL, sJsonVendorInvoiceNo, sInvoiceNo, blnDuplicateInvoiceCheck, blnUsePartnerLevelSettings,
                            sExportStandaloneInvoice, sDoNotCheckInvoiceTotalMismatch, sMaxAllowedTolerance, sToleranceGLAccount);
                    }
                }
                else
                {
                    // Lot nodes are collected from anywhere below the request, not only under the
                    // line items.
                    List<XmlNode> lstLotLineItems = xmlRequest.SelectNodes($"descendant::{XML_PO_LOT}").Cast<XmlNode>().ToList();
                    // Fills jsonAllOrderLineItem by ref with the purchase order data; the vendor,
                    // total and status reads below depend on it.
                    CheckOrderMatched(sDocumentNo, sTransactionType, ref jsonAllOrderLineItem, XML_PO_HEADER_REQUEST_URL);

                    // The invoice vendor must equal the purchase order's buy-from vendor, or the
                    // request stops here.
                    if (sPartnerNo != jsonAllOrderLineItem["buyFromVendorNumber"].ToString())
                    {
                        throw new Exception("Error: Vendor Number is different between Invoice and PO.");
                    }

                    //check the Amount Incl VAT from Invoice against the Total Incl Tax of the Purchase Order
                    string sJsonTransactionAmount = GetNodeValue(xmlInvoiceHeader, FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE);
                    decimal deJsonTransactionAmount;
                    // The total check runs only when the header amount parses as a decimal and the
                    // mismatch setting is the text of false (any case) or the match-to-PO-total
                    // value. For example, with setting FALSE and a PO total of 100.00, an invoice
                    // of 100 passes because the decimals are equal, while 99.99 throws.
                    if (!string.IsNullOrEmpty(sJsonTransactionAmount) &&
                        decimal.TryParse(sJsonTransactionAmount, out deJsonTransactionAmount))
                    {
                        if (sDoNotCheckInvoiceTotalMismatch.ToUpper() == Convert.ToString(false).ToUpper() || sDoNotCheckInvoiceTotalMismatch == MATCH_INVOICE_TO_PURCHASE_ORDER_TOTAL)
                        {
                            //Check Total Incl Tax from Purchase Order and Amount Incl VAT from Invoice
                            if (decimal.Parse(jsonAllOrderLineItem[FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE].ToString()) != deJsonTransactionAmount)
                            {
                                throw new Exception(string.Format(MSG_ERROR_AMOUNT_INCLUDING_VAT_NOT_MATCH, sDocumentNo));
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(sJsonTransactionAmount) && sDoNotCheckInvoiceTotalMismatch == MATCH_INVOICE_TO_INVOICE_TOTAL &&
                        this._vPRIVARAExtVersion.Validate(">=", "8.12.0.49"))
                    {
                        throw new Exception(MESSAGE_ERROR_AMOUNT_INCLUDING_VAT_IS_EMPTY);
                    }

                    sUpdateHeaderURL = string.Format(XML_PO_UPDATE_PURCHASE_HEADER_URL, sDocumentNo);
                    sOrderType = XML_POSTED_PURCHASE_INVOICE;
                    sInvoiceNo = XML_CHECK_POSTED_DUPLICATE_URL;

                    // The filter form depends on whether the API or OData is in use, and the
                    // document number passes through Str.ToURLString before formatting.
                    sOrderLineEndpoint = string.Format(_bIfUseAPI ? WEBSERVICE_API_PURCHASE_LINES_FILTER_WITH_BASE_SELECT : WEBSERVICE_ODATA_PURCHASE_ORDER_LINE_FILTER_AND_SELECT_BASE_FIELD, Str.ToURLString(sDocumentNo));
                    sOrderLineEndpoint += this._vBCVersion.Validate(">=", "16") ? this._vPRIVARAExtVersion.Validate(">=", "8.5.2.51") ? WEBSERVICE_PURCHASE_ORDER_LINE_NEW_OVER_RECEIPT_FIELD : WEBSERVICE_PURCHASE_ORDER_LINE_PREVIOUS_OVER_RECEIPT_FIELD : string.Empty;
                    sOrderLineEndpoint += this._vBCVersion.Validate(">=", "17") && this._vPRIVARAExtVersion.Validate(">=", "8.6.0.69") ? WEBSERVICE_PURCHASE_ORDER_LINE_SELECT_ITEM_REFERENCE_NO : string.Empty;

                    if (this._vPRIVARAExtVersion.Validate("<", "8.8.0.52"))
                    {
                        sOrderLineEndpoint += $",{XML_CROSS_REFERENCE_NUMBER}";
                    }

                    // The order status is kept in shared instance state before the posting call.
                    _sPurchaseOrderStatus = jsonAllOrderLineItem[XML_STATUS].ToString();
                    PostPurchaseOrderToInvoice(xmlInvoiceHeader, lstLineItems, lstLotLineItems, sDocumentNo, sOrderType, sUpdateHeaderURL, sOrderLineEndpoint, jsonAllOrderLineItem, sJsonVendorInvoiceNo, sInvoiceNo, blnUsePartnerLevelSettings,
                        blnCreateReceiptAndInvoice, sPartnerNo, sDoNotCheckInvoiceTotalMismatch, sJsonTransactionAmount, sMaxAllowedTolerance, sToleranceGLAccount);
                }
            }
            catch (System.Exception)
            {
                throw;
            }

            // Reached only on success; a rethrown exception skips the end log.
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }
        #endregion

        #region Invoice To Credit Memo

        /// <summary>
        /// This method is used to remove some of field that not exist on Invoice but may be exist on Purchase Order
        /// </summary>
        private void RemoveFieldNotForInvoice(XmlNode xmlHeaderNode, List<XmlNode> lstLineNode)
        {
            var METHOD_NAME = $"{nameof(RemoveFieldNotForInvoice)}()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            // Each line drops any of the six listed elements that are present, and missing ones
            // are skipped. The header node is passed in but left unchanged.
            foreach (XmlNode xmlLineNode in lstLineNode)
            {
                if (xmlLineNode["GST_HST"] != null)
                {
                    xmlLineNode.RemoveChild(xmlLineNode["GST_HST"]);
                }
                if (xmlLineNode["Invoice_Discount_Amount"] != null)
                {
                    xmlLineNode.RemoveChild(xmlLineNode["Invoice_Discount_Amount"]);
                }
                if (xmlLineNode["Invoice_Disc_Pct"] != null)
                {
                    xmlLineNode.RemoveChild(xmlLineNode["Invoice_Disc_Pct"]);
                }
                if (xmlLineNode["Provincial_Tax_Area_Code"] != null)
                {
                    xmlLineNode.RemoveChild(xmlLineNode["Provincial_Tax_Area_Code"]);
                }
                if (xmlLineNode["FilteredTypeField"] != null)
                {
                    xmlLineNode.RemoveChild(xmlLineNode["FilteredTypeField"]);
                }
                if (xmlLineNode["IRS_1099_Liable"] != null)
                {
                    xmlLineNode.RemoveChild(xmlLineNode["IRS_1099_Liable"]);
                }
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// This method is used to transform the invoice to credit memo
        /// </summary>
        private void TransformInvToCredMemo(XmlNode xmlRequest)
        {
            var METHOD_NAME = $"{nameof(TransformInvToCredMemo)}()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            XmlNode xmlInvoice, xmlInvoiceHeader, xmlInvoiceLines;
            List<XmlNode> lstLineItems;
            // Field lists for four endpoints: the invoice header and lines as source, and the
            // native credit memo header and lines as target.
            List<string> lstWebServiceName = new List<string>() { XML_PO_HEADER_REQUEST_URL, WEBSERVICE_ODATA_PURCHASE_LINES, WEBSERVICE_ODATA_PUR_CRED_MEMO_HEADER_NATIVE, WEBSERVICE_ODATA_PUR_CRED_MEMO_LINE_NATIVE };
            //Key: represents TRC field
            //Value: represents BC field
            Dictionary<string, string> dicFieldMap = new Dictionary<string, string>();
            Dictionary<string, List<FieldInfo>> dicWebServcField = new Dictionary<string, List<FieldInfo>>();

            try
            {
                xmlInvoice = xmlRequest.SelectSingleNode("//Invoice");
                xmlInvoiceHeader = xmlRequest.SelectSingleNode($"//{XML_PURCHASE_INVOICE_HEADER}");
                xmlInvoiceLines = xmlRequest.SelectSingleNode($"//{XML_PURCHASE_ORDER_LINES}");
                lstLineItems = xmlRequest.SelectNodes($"//{XML_PURCHASE_ORDER_LINES}/Item").Cast<XmlNode>().ToList();
                // The credit memo node is created under the same parent as Invoice, before Invoice
                // is removed, so the request ends up with the credit memo in its place.
                XmlNode xmlPurCredMemo = CreateChildNode(xmlInvoice.ParentNode, WEBSERVICE_ODATA_PUR_CRED_MEMO_HEADER_NATIVE, null);
                //Bind Field Name to dicWebservice
                dicWebServcField = GetEndpointField(lstWebServiceName, false);
                //Find Field Mapping Table
                FindFieldMap(ref dicFieldMap, dicWebServcField, XML_PO_HEADER_REQUEST_URL, WEBSERVICE_ODATA_PUR_CRED_MEMO_HEADER_NATIVE);
                FindFieldMap(ref dicFieldMap, dicWebServcField, WEBSERVICE_ODATA_PURCHASE_LINES, WEBSERVICE_ODATA_PUR_CRED_MEMO_LINE_NATIVE);
                //Map TRCField to BCField
                MapTRCFieldToBCField(xmlInvoiceHeader, dicFieldMap);
                MapTRCFieldToBCField(xmlInvoiceHeader["ShipToAddress"], dicFieldMap);
                lstLineItems.ForEach(xmlLineNode => MapTRCFieldToBCField(xmlLineNode, dicFieldMap));
                //Combine Invoice Header and Lines into Purchase Credit Memo
                xmlPurCredMemo.AppendChild(xmlInvoiceHeader);
                xmlPurCredMemo.AppendChild(xmlInvoiceLines);
                //Remove xmlInvoice
                xmlInvoice.ParentNode.RemoveChild(xmlInvoice);
                //Create Purchase Credit Memo
                CreatePurchaseCreditMemo(xmlRequest);
            }
            catch (System.Exception)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// This method is used to find Field Map between TRC and BC
        /// </summary>
        private void FindFieldMap(ref Dictionary<string, string> dicFieldMap, Dictionary<string, List<FieldInfo>> dicWebServcField, string sTRCWebServcName, string sBCWebServcName)
        {
            Dictionary<string, string> dicFieldMapTemp = new Dictionary<string, string>();

            try
            {
                // The temporary variable is pointed at the caller's dictionary, so additions land
                // in it directly and the dictionary created above is discarded.
                dicFieldMapTemp = dicFieldMap;
                // Both endpoint names must be keys of dicWebServcField, or the dictionary indexer
                // throws KeyNotFoundException.
                dicWebServcField[sTRCWebServcName].ToList().ForEach(trcFieldInfo =>
                {
                    // One match rule compares the upper-cased source name, with the partner-value
                    // number text replaced by NO, against the upper-cased target name with
                    // underscores removed; DueDate matches Due_Date. The other rule, for UDF
                    // fields, compares the source name with the target name after TRC is removed;
                    // UDF1 matches TRCUDF1. The first matching target is taken, or null if none.
                    FieldInfo bcFieldInfo = dicWebServcField[sBCWebServcName]
                                        .Where(bcField => trcFieldInfo.Name.ToUpper().Replace(XML_PARTNERVALUE_NUMBER, "NO") == bcField.Name.ToUpper().Replace("_", string.Empty)
                                        || (trcFieldInfo.Name.ToUpper().Contains("UDF") && bcField.Name.ToUpper().Contains("UDF") &&
                                            trcFieldInfo.Name.ToUpper() == bcField.Name.ToUpper().Replace("TRC", string.Empty))).DefaultIfEmpty(null).FirstOrDefault();
                    // A source name keeps its first mapping, so later passes never overwrite it.
                    if (bcFieldInfo != null && !dicFieldMapTemp.ContainsKey(trcFieldInfo.Name))
                    {
                        dicFieldMapTemp.Add(trcFieldInfo.Name, bcFieldInfo.Name);
                    }
                });

                // Unit cost falls back to the native unit cost field when no name match was found
                // for it.
                if (!dicFieldMapTemp.ContainsKey(XML_PO_LINE_UNIT_COST))
                {
                    dicFieldMapTemp.Add(XML_PO_LINE_UNIT_COST, XML_PO_LINE_UNIT_COST_NATIVE);
                }
                //update dictionary
                dicFieldMap = dicFieldMapTemp;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This method is used to map TRC field to BC field
        /// </summary>
        private void MapTRCFieldToBCField(XmlNode xmlNode, Dictionary<string, string> dicFieldMap)
        {
            try
            {
                // A null node, such as a header without ShipToAddress, is skipped.
                if (xmlNode != null)
                {
                    // The children are copied to a list first because the loop adds and removes
                    // children of the same node.
                    xmlNode.ChildNodes.Cast<XmlNode>().ToList().ForEach(node =>
                    {
                        // Only elements with exactly one child node and a mapping to a different
                        // name are replaced. Empty elements and elements with several children
                        // keep their names. The replacement gets the mapped name and the old
                        // element's text, then the old element is removed.
                        if (node.ChildNodes.Count == 1 && dicFieldMap.ContainsKey(node.Name) && dicFieldMap[node.Name] != node.Name)
                        {
                            CreateChildNode(xmlNode, dicFieldMap[node.Name], node.InnerText);
                            xmlNode.RemoveChild(node);
                        }
                    });
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        #endregion Invoice To Credit Memo
        #endregion
    }
}
