/*
 * Turns EDI-style XML order lines into Business Central records. It patches extra per-line fields
 * through an OData service after reading each line's ETag, and it checks each line's unit price
 * against a configured verification option. It also fills in item numbers from cross-reference
 * numbers, using either lines already on the document or reference records pulled page by page
 * from the server. CheckItemCrossRef is the entry point for cross-reference resolution and hands
 * off to MatchTxnItemXRef on newer extension and BC versions, while QueryInventoryItemXRef appends
 * reference records to an array the caller supplies. XML line nodes are changed in place (children
 * added, overwritten or removed), so callers read results from the nodes. Price warnings go into
 * the shared _WarningMessageList, and failed lookups or rejected prices are raised as exceptions.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net.Http.Headers;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Linq;
    using System.Xml.Schema;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Http;
    using System.Resources;
    using Newtonsoft.Json.Linq;
    using Obdalia.Int.Platform.BSPPlugin;
    using Obdalia.Int.Platform.PropertyMgr;
    using Obdalia.Int.Pub.Log;
    using System.Net.Http.Formatting;

    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// For each XML line carrying a requested quantity or requested delivery date, builds a
        /// small JSON patch and sends it to the sales line with the same document type, number and
        /// line number. Nothing happens when no web service name is configured.
        /// </summary>
        private void UpdateJustFoodUDF(List<XmlNode> xmlDetailsList, string sJFWebServiceName, string sSalesDocument, string sOrderNumber)
        {
            // Fallback line number for XML lines without a lineNumber element. It starts at 10000
            // and grows by 10000 per line, so the third line in the list falls back to 30000.
            int iItemIndex = 10000;

            #region "Update Just Food Order Lines with UDF"
            if (!string.IsNullOrEmpty(sJFWebServiceName))
            {
                foreach (XmlNode xmlLineNode in xmlDetailsList)
                {
                    string sLineNo = GetNodeValue(xmlLineNode, "lineNumber");
                    // int.Parse throws on a non-numeric lineNumber, which aborts the whole loop.
                    int iLineNo = string.IsNullOrEmpty(sLineNo) ? iItemIndex : int.Parse(sLineNo);
                    string sJFReqQty = GetNodeValue(xmlLineNode, XML_LINE_JF_REQUESTED_ORDER_QTY);
                    string sJFReqDate = GetNodeValue(xmlLineNode, XML_LINE_JF_REQUESTED_DELIVERY_DATE);

                    // Lines with neither JF value are skipped without any server call, but the
                    // fallback index still advances for them.
                    if (!string.IsNullOrEmpty(sJFReqQty)
                        || !string.IsNullOrEmpty(sJFReqDate))
                    {
                        JObject jJustFood = new JObject();

                        if (!string.IsNullOrEmpty(sJFReqQty))
                        {
                            // decimal.Parse uses the current culture and throws on a value it
                            // cannot parse.
                            jJustFood[XML_LINE_JF_REQUESTED_ORDER_QTY] = decimal.Parse(sJFReqQty);
                        }

                        if (!string.IsNullOrEmpty(sJFReqDate))
                        {
                            jJustFood[XML_LINE_JF_REQUESTED_DELIVERY_DATE] = sJFReqDate;
                        }

                        // A filtered query reads the target line first so its ETag can go with the
                        // update; here the order number goes into the filter without URL encoding.
                        string sEtagLink_Order = sJFWebServiceName + string.Format("?$filter=Document_Type eq '{0}' and Document_No eq '{1}' and Line_No eq {2}", sSalesDocument, sOrderNumber, iLineNo);
                        JToken jEtagLink_Order = null;
                        jEtagLink_Order = GetReturnJTokenByEntry(null, sEtagLink_Order);

                        // Key-addressed URL for the same line. Unlike the filter query above, the
                        // order number is URL-encoded here, because it sits in the key path.
                        string sLink_Order = sJFWebServiceName + string.Format("(Document_Type='{0}',Document_No='{1}',Line_No={2})", sSalesDocument, sOrderNumber.ToURLString(), iLineNo);

                        // The ETag is read from the token returned by the filtered query, so that
                        // query must find the line.
                        UpdateOrder(jJustFood, sLink_Order, jEtagLink_Order[XML_PO_ODATA_ETAG].ToString());
                    }

                    // The index advances on every iteration, so fallback numbers follow list
                    // position rather than the count of updated lines.
                    iItemIndex += 10000;
                }
            }
            #endregion
        }

        /// <summary>
        /// Compares the price the server returned for the created line (jCreatedLine) with the EDI
        /// price in xmlLineNode. Depending on the configured option, it changes jCreatingLine in
        /// place and adds a warning, or throws.
        /// </summary>
        private void CheckUnitPrice(JObject jCreatedLine, XmlNode xmlLineNode, bool bUsePartnerSetting, JObject jCreatingLine)
        {
            #region "Unit Price Verification"
            string sMethodNameUP = "CheckUnitPrice()";
            LogMethodStarted(_sCLASS_NAME, sMethodNameUP);

            string sOption = _oConfigSettings.GetValue(FRAMEWORK_PARAM_PRICE_VERIFICATION, null, bUsePartnerSetting);
            // With no option configured, no price check is made at all.
            if (string.IsNullOrEmpty(sOption)) return;

            var bUpdatePriceExceptionFlag = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_UPDATE_PRICE_EXCEPTION_FLAG, false, bUsePartnerSetting);

            // jCreatedLine must contain unitPrice; a missing or non-numeric value makes this
            // throw.
            decimal dBCPrice = decimal.Parse(jCreatedLine["unitPrice"].ToString());
            // A missing unitPrice element counts as 0, so a BC price of 12.50 against an absent
            // EDI price takes the mismatch path.
            decimal dEDIPrice = decimal.Parse(xmlLineNode["unitPrice"] == null ? "0" : xmlLineNode["unitPrice"].InnerText);
            string sItemNo = GetNodeValue(xmlLineNode, "number");
            string sLineNo = GetNodeValue(xmlLineNode, "lineNumber");
            string sCRI = GetNodeValue(xmlLineNode, XML_CROSS_REFERENCE_NUMBER);
            string sItemFormat = GetItemFormat(sItemNo, sLineNo);

            // Decimal equality ignores scale, so 12.5 and 12.50 count as equal and raise no
            // warning.
            if (dBCPrice != dEDIPrice)
            {
                if (sOption == PRICE_OPTION_ASSIGN_EDI_PRICE_WITH_WARN)
                {
                    // The EDI price replaces whatever price the line was being built with.
                    jCreatingLine["unitPrice"] = dEDIPrice;
                    // The price-exception flag is set only when configured and when the extension
                    // version is at least 8.5.2.30.
                    if (bUpdatePriceExceptionFlag && _vPRIVARAExtVersion.Validate(">=", "8.5.2.30"))
                    {
                        jCreatingLine["TRCPriceException"] = true;
                    }
                    _WarningMessageList.Add(string.Format(MESSAGE_WARNING_PRICE_DIFF, sItemFormat, dEDIPrice, dBCPrice, string.IsNullOrEmpty(sCRI) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sCRI)) + MESSAGE_WARNING_ASSIGN_EDI_PRICE);
                }
                else if (sOption == PRICE_OPTION_ASSIGN_D365BC_PRICE_WITH_WARN)
                {
                    // Removing unitPrice from the line being built leaves the price to the server.
                    if (jCreatingLine["unitPrice"] != null)
                    {
                        jCreatingLine.Remove("unitPrice");
                    }
                    if (bUpdatePriceExceptionFlag && _vPRIVARAExtVersion.Validate(">=", "8.5.2.30"))
                    {
                        jCreatingLine["TRCPriceException"] = true;
                    }
                    _WarningMessageList.Add(string.Format(MESSAGE_WARNING_PRICE_DIFF, sItemFormat, dEDIPrice, dBCPrice, string.IsNullOrEmpty(sCRI) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sCRI)) + MESSAGE_WARNING_ASSIGN_D365BC_PRICE);
                }
                else if (sOption == PRICE_OPTION_DIFF_D365BC_AND_EDI_PRICE_WITH_ERROR)
                {
                    // Same message text as the warnings but without an action suffix; the
                    // exception ends processing of this line. Any other non-empty option value
                    // does nothing on a mismatch.
                    throw new Exception(string.Format(MESSAGE_WARNING_PRICE_DIFF, sItemFormat, dEDIPrice, dBCPrice, string.IsNullOrEmpty(sCRI) ? string.Empty : string.Format(XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE, sCRI)));
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodNameUP);
            #endregion
        }

        /// <summary>
        /// Fills in item numbers for XML lines identified only by a cross-reference number.
        /// Shipment notice and posted purchase invoice types match against jArrExistedLine.
        /// Purchase and sales document types look references up on the server. Any other type only
        /// gets the clean-up step.
        /// </summary>
        private void CheckItemCrossRef(List<XmlNode> lstLineNode, string sPartnerType, string sPartnerNo, string sDocumentType, string sOrderNo = null, JArray jArrExistedLine = null, bool bIfNativeBCField = false)
        {
            #region "Check & Get Item Cross Reference"
            string sMethodName = "CheckItemCrossRef()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            #region Modify XRef No and Item No different node names
            // bIfNativeBCField switches both node names to the native field naming used by the
            // caller's XML.
            string sXRefNoNodeName = bIfNativeBCField ? XML_CROSS_REFERENCE_NUMBER_NATIVE : XML_CROSS_REFERENCE_NUMBER;
            string sItemNoNodeName = bIfNativeBCField ? "No" : "number";
            // When a line has both an item number and a cross-reference, the cross-reference
            // element is dropped, so the item number wins and the line is not resolved again.
            lstLineNode.Where(xmlLineNode => xmlLineNode[sItemNoNodeName] != null && xmlLineNode[sXRefNoNodeName] != null).ToList().ForEach(xmlLineNode =>
            {
                xmlLineNode.RemoveChild(xmlLineNode[sXRefNoNodeName]);
            });
            #endregion

            // Only lines with a cross-reference and no item number need resolving.
            List<XmlNode> lstRefLineNode = lstLineNode.Where(line => line[sXRefNoNodeName] != null && line[sItemNoNodeName] == null).ToList();
            List<JToken> lstRefExistedLine = new List<JToken>();
            switch(sDocumentType)
            {
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOI:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI:
                case TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP:
                case XML_POSTED_PURCHASE_INVOICE:
                    // For these types jArrExistedLine must be supplied, since it is queried for
                    // every line to resolve.
                    foreach (XmlNode xmlLineNode in lstRefLineNode)
                    {
                        string sRefCRI = xmlLineNode[XML_CROSS_REFERENCE_NUMBER]?.InnerText;
                        string sRefLineNo = xmlLineNode["lineNumber"]?.InnerText;
                        string sRefUom = xmlLineNode["unitOfMeasure"]?.InnerText;
                        string sRefVarCode = xmlLineNode[XML_PO_LINE_VAR_CODE]?.InnerText;

                        // A candidate matches when its cross-reference or native item reference
                        // equals the XML value, and its line number, unit of measure and variant
                        // agree wherever the XML supplies them. Missing XML values act as
                        // wildcards, so a CRI of A1 with no lineNumber matches every existing line
                        // carrying A1.
                        lstRefExistedLine = jArrExistedLine.Where(existedLine => ((((existedLine[XML_CROSS_REFERENCE_NUMBER])?.ToString() == sRefCRI)
                                            || ((existedLine[XML_ITEM_REF_NO_NATIVE])?.ToString() == sRefCRI))
                                            && (sRefLineNo == null || ((existedLine["lineNumber"])?.ToString() == sRefLineNo))
                                            && (sRefUom == null || ((existedLine["unitOfMeasure"])?.ToString() == sRefUom))
                                            && (sRefVarCode == null || ((existedLine[XML_PO_LINE_VAR_CODE])?.ToString() == sRefVarCode))))
                                            .ToList();

                        // No match is an error naming the cross-reference and order number.
                        if (lstRefExistedLine == null || lstRefExistedLine.Count == 0)
                        { throw new Exception(string.Format("Error: Cannot find Item Cross Reference Number {0} for Purchase Order {1}.", sRefCRI, sOrderNo)); }

                        // More than one match is also an error, because the line cannot be tied to
                        // a single order line.
                        if (lstRefExistedLine.Count > 1)
                        { throw new Exception(string.Format("Error: Mutiple Item Cross Reference number {0} exist in Purchase Order {1}.", sRefCRI, sOrderNo)); }

                        JToken jPOLine = lstRefExistedLine.First();
                        string sItemNo = jPOLine["number"].ToString();
                        // sRefLineNo now holds the matched order line's number, which the lot
                        // handling below writes as the source reference.
                        sRefLineNo = jPOLine["lineNumber"].ToString();
                        // When the matched order line uses the native item reference field, the
                        // XML element is renamed to that field, keeping the same value.
                        string sCRINodeName = (!string.IsNullOrEmpty(jPOLine[XML_ITEM_REF_NO_NATIVE]?.ToString())) ? XML_ITEM_REF_NO_NATIVE : XML_CROSS_REFERENCE_NUMBER;

                        CreateChildNode(xmlLineNode, "number", sItemNo);
                        if (sCRINodeName != XML_CROSS_REFERENCE_NUMBER)
                        {
                            xmlLineNode.RemoveChild(xmlLineNode[XML_CROSS_REFERENCE_NUMBER]);
                            CreateChildNode(xmlLineNode, sCRINodeName, sRefCRI);
                        }

                        // Lot nodes anywhere under the line are tied to the resolved item and
                        // order line.
                        List<XmlNode> lstRefSerialLot = xmlLineNode.SelectNodes("descendant::Lot")?.Cast<XmlNode>().ToList();
                        if (lstRefSerialLot != null)
                        {
                            List<XmlNode> lstNoItemNoLot = lstRefSerialLot.Where(e => e["itemNo"] == null).ToList();
                            List<XmlNode> lstExistedItemNoLot = lstRefSerialLot.Where(e => e["itemNo"] != null).ToList();

                            // Lots without an item number get one, plus a source reference if they
                            // have none.
                            foreach (XmlNode xmlLotNode in lstNoItemNoLot)
                            {
                                CreateChildNode(xmlLotNode, "itemNo", sItemNo);
                                if (xmlLotNode[FIELD_SOURCE_REF_NO] == null) { CreateChildNode(xmlLotNode, FIELD_SOURCE_REF_NO, lstRefExistedLine.First()["lineNumber"].ToString()); }
                            }
                            // Lots that already name an item have both the item number and the
                            // source reference overwritten with the matched values.
                            if(lstExistedItemNoLot.Count > 0)
                            {
                                lstExistedItemNoLot.ForEach(e => e["itemNo"].InnerText = sItemNo);
                                lstExistedItemNoLot.ForEach(e => e[FIELD_SOURCE_REF_NO].InnerText = sRefLineNo);
                            }
                        }
                    }
                    break;

                case TRANSACTION_PURCHASE_ORDER:
                case XML_PURCHASE_INVOICE:
                case "Purchase Order Change":
                case XML_PURCHASE_CREDIT_MEMO:
                case TXN_PURCHASE_ORDER_DASH_TRANSFER_ORDER:
                case "Sales Invoice":
                    if (lstRefLineNode.Count > 0)
                    {
                        if (_vPRIVARAExtVersion.Validate(">=", "8.6.0.69") && _vBCVersion.Validate(">=", "17"))
                        {
                            MatchTxnItemXRef(lstRefLineNode, sPartnerType, sPartnerNo, bIfNativeBCField);
                        }
                        else
                        {
                            string strFilter = "TRCGetItemCrossReference?" + (bIfNativeBCField ? FormUpRequestFilter(lstRefLineNode, XML_CROSS_REFERENCE_NUMBER_NATIVE, "eq") : FormUpRequestFilter(lstRefLineNode, XML_CROSS_REFERENCE_NUMBER, "eq"));
                            JArray jResp = GetReturnJArray(string.Empty, strFilter);

                            foreach (XmlNode xmlLine in lstRefLineNode)
                            {
                                string sRefNo = xmlLine[sXRefNoNodeName].InnerText;
                                JObject jRefCross = GetMatchedCrossRef(jResp, sRefNo, sPartnerType, sPartnerNo, xmlLine);
                                if (jRefCross == null)
                                {
                                    // if cannot find any matching item cross reference for customer, try to find item cross reference without specifying showing partner no filter
                                    JObject jRefGeneralCross = GetMatchedCrossRef(jResp, sRefNo, string.Empty, string.Empty, xmlLine);
                                    // Neither a partner-specific nor a general match exists, so
                                    // the line cannot be resolved.
                                    if (jRefGeneralCross == null) { throw new Exception(string.Format("Error: Cannot find Item Cross Reference Number {0}.", sRefNo)); }
                                    // The resolved item number is added under the node name chosen
                                    // for the native or non-native layout.
                                    CreateChildNode(xmlLine, sItemNoNodeName, jRefGeneralCross["number"].ToString());
                                }
                                else
                                {
                                    CreateChildNode(xmlLine, sItemNoNodeName, jRefCross["number"].ToString());
                                }
                            }
                        }
                    }
                    break;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            #endregion
        }

        private void MatchTxnItemXRef(List<XmlNode> lstRefLineNode, string sPartnerType, string sPartnerNo, bool bIfNativeBCField)
        {
            #region "Match Txn Item Cross Reference  8.6.0.69"
            string sMethodName = "MatchTxnItemXRef()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            #region "Declaration"
            List<string> lstRefNo = new List<string>();
            List<string> lstRefAndType = new List<string>();
            List<string> lstRefAndTypeValue = new List<string>();
            string sNewFilter = string.Empty;
            int iTempPullCount, iTempLimitCount;
            JArray jFinalResult = new JArray();
            // Stays true while results come from item reference entries. It decides whether the
            // XML cross-reference element is replaced by the native item reference element.
            bool bIfUsingItemReferenceEntries = true;

            string sRefNoNodeName = bIfNativeBCField ? XML_CROSS_REFERENCE_NUMBER_NATIVE : XML_CROSS_REFERENCE_NUMBER;
            string sItemNoNodeName = bIfNativeBCField ? "No" : "number";
            string sUomNodeName = bIfNativeBCField ? "Unit_of_Measure" : "unitOfMeasure";
            string sVarCodeNodeName = bIfNativeBCField ? "Variant_Code" : XML_PO_LINE_VAR_CODE;
            string sDescNodeName = bIfNativeBCField ? "Description" : "description";

            // Field names read from each result record. The fallback below switches them to the
            // older service's names.
            string referenceNoField = "Reference_No";
            string referenceTypeField = "Reference_Type";
            string referenceTypeNoField = "Reference_Type_No";
            string uomField = "Unit_of_Measure";
            string variantCodeField = "Variant_Code";
            string itemNoField = "Item_No";
            string descField = "Description";
            // Accepted Reference_Type values for each partner type key. sPartnerType must be one
            // of these keys, because the dictionary indexer in the matching step throws for any
            // other value.
            Dictionary<string, List<string>> dicReferenceType = new Dictionary<string, List<string>>() 
                    { 
                        { "Customer", new List<string>(){ "Customer", "Kunde" } },
                        { BSP_FIELD_VENDOR, new List<string>(){ BSP_FIELD_VENDOR, "Kreditor" } },
                        { XML_ITEM_CATALOG_BAR_CODE, new List<string>(){ "Bar Code", "Stregkode" } }
                    };
            #endregion

            try
            {
                if (lstRefLineNode.Any())
                {
                    lstRefNo.AddRange(lstRefLineNode.Select(line => line[sRefNoNodeName].InnerText));
                    // The type filter asks for partner-specific, bar code and type-less
                    // (whitespace) entries in one query.
                    lstRefAndType.AddRange(new List<string>() { sPartnerType, "Bar Code", Str.WhiteSpace });
                    JArray jResult;

                    #region "Item Reference v2.0"
                    // Collects into lstRefAndTypeValue the filter strings on Reference_No built
                    // under _iFilterLengthLimit. Each collected string is queried separately, and
                    // the return value is not used.
                    FormUpRequestFilter(lstRefNo, null, "eq", "Reference_No", false, _iFilterLengthLimit, lstRefAndTypeValue);
                    sNewFilter = FormUpRequestFilter(lstRefAndType, null, "eq", "Reference_Type", false);
                    foreach (string sTempFilter in lstRefAndTypeValue)
                    {
                        iTempPullCount = _iPullRecordEachTime;
                        iTempLimitCount = 0;
                        if (_vPRIVARAExtVersion.Validate(">=", "8.6.0.69"))
                        {
                            do
                            {
                                // Paging: $top is the page size and $skip grows by one page after
                                // each non-empty page. The loop stops on a short page, so with a
                                // page size of 100, pages of 100, 100 and 37 use skips of 0, 100
                                // and 200.
                                jResult = GetReturnJArray(string.Format("?$filter={0} and {1}&$top={2}&$skip={3}", sTempFilter, sNewFilter, iTempPullCount, iTempLimitCount), WEBSERVICE_ODATA_ITEM_REFERENCE_ENTRIES);
                                if (jResult != null && jResult.HasValues)
                                {
                                    jFinalResult.Merge(jResult);
                                    iTempLimitCount += _iPullRecordEachTime;
                                }
                            }
                            while (jResult.Count() == _iPullRecordEachTime);
                        }
                    }
                    #endregion

                    #region "Get Item Cross Reference v1.1"
                    if (_vPRIVARAExtVersion.Validate("<", "8.10.0.112"))
                    {
                        if (jFinalResult == null || !jFinalResult.HasValues)
                        {
                            // The field names switch to the older service's names so the
                            // projection below reads either source the same way.
                            bIfUsingItemReferenceEntries = false;
                            referenceNoField = XML_CROSS_REFERENCE_NUMBER;
                            referenceTypeField = XML_CROSS_REFERENCE_TYPE;
                            referenceTypeNoField = XML_CROSS_REFERENCE_TYPE_NUMBER;
                            uomField = "unitOfMeasure";
                            variantCodeField = XML_PO_LINE_VAR_CODE;
                            itemNoField = "number";
                            descField = "description";

                            // Clearing the list stops the Reference_No filters from being reused
                            // with the older field name.
                            lstRefAndTypeValue.Clear();
                            FormUpRequestFilter(lstRefNo, null, "eq", XML_CROSS_REFERENCE_NUMBER, false, _iFilterLengthLimit, lstRefAndTypeValue);
                            sNewFilter = FormUpRequestFilter(lstRefAndType, null, "eq", XML_CROSS_REFERENCE_TYPE, false);
                            foreach (string sTempFilter in lstRefAndTypeValue)
                            {
                                iTempPullCount = _iPullRecordEachTime;
                                iTempLimitCount = 0;
                                do
                                {
                                    jResult = GetReturnJArray(string.Format("?$filter={0} and {1}&$top={2}&$skip={3}", sTempFilter, sNewFilter, iTempPullCount, iTempLimitCount), WEBSERVICE_ODATA_PRIVARA_GET_ITEM_CROSS_REFERENCE);
                                    if (jResult != null && jResult.HasValues)
                                    {
                                        jFinalResult.Merge(jResult);
                                        iTempLimitCount += _iPullRecordEachTime;
                                    }
                                }
                                while (jResult.Count() == _iPullRecordEachTime);
                            }
                        }
                    }
                    #endregion

                    if (jFinalResult != null)
                    {
                        // Projects results of either service into one shape ordered by reference
                        // number. When several entries qualify, FirstOrDefault takes the first in
                        // this order.
                        var references = jFinalResult.OrderBy(reference => ((reference[referenceNoField])?.ToString())).Select(reference => new
                        {
                            Reference_No = ((reference[referenceNoField])?.ToString()),
                            Reference_Type = ((reference[referenceTypeField])?.ToString()),
                            Reference_Type_No = ((reference[referenceTypeNoField])?.ToString()),
                            Unit_of_Measure = ((reference[uomField])?.ToString()),
                            Variant_Code = ((reference[variantCodeField])?.ToString()),
                            Item_No = ((reference[itemNoField])?.ToString()),
                            Description = ((reference[descField])?.ToString())
                        });

                        lstRefLineNode.ForEach(line =>
                        {
                            // A match needs the same reference number, and then either an accepted
                            // partner type with the same type number, a bar code type, or a
                            // whitespace type. Unit of measure and variant must also agree when
                            // the line has them. For partner Customer C100, an entry typed Kunde
                            // with number C100 qualifies, but one typed Customer with number C200
                            // does not.
                            var reference = references.Where(entry => line[sRefNoNodeName].InnerText == entry.Reference_No
                            && (dicReferenceType[sPartnerType].Contains(entry.Reference_Type) && entry.Reference_Type_No == sPartnerNo
                            || dicReferenceType[XML_ITEM_CATALOG_BAR_CODE].Contains(entry.Reference_Type) || entry.Reference_Type == Str.WhiteSpace)
                            && (line[sUomNodeName] == null || line[sUomNodeName].InnerText == entry.Unit_of_Measure)
                            && (line[sVarCodeNodeName] == null || line[sVarCodeNodeName].InnerText == entry.Variant_Code)).FirstOrDefault();

                            if (reference != null)
                            {
                                // An item number already on the line must agree with the
                                // reference; a conflict is an error rather than a silent
                                // overwrite.
                                if (line[sItemNoNodeName] != null && line[sItemNoNodeName].InnerText != reference.Item_No)
                                { throw new Exception("The Item and Cross Reference No. combination does not exist for Item No. " + line[sItemNoNodeName].InnerText + " /Cross reference No. " + reference.Reference_No + "!"); }
                                CreateChildNode(line, sItemNoNodeName, reference.Item_No);
                                // Non-empty description, unit of measure and variant from the
                                // reference add to or overwrite the line's values.
                                if (!string.IsNullOrEmpty(reference.Description))
                                {
                                    if (line[sDescNodeName] == null) { CreateChildNode(line, sDescNodeName, reference.Description); }
                                    else { line[sDescNodeName].InnerText = reference.Description; }
                                }
                                if (!string.IsNullOrEmpty(reference.Unit_of_Measure))
                                {
                                    if (line[sUomNodeName] == null) { CreateChildNode(line, sUomNodeName, reference.Unit_of_Measure); }
                                    else { line[sUomNodeName].InnerText = reference.Unit_of_Measure; }
                                }
                                if (!string.IsNullOrEmpty(reference.Variant_Code))
                                {
                                    if (line[sVarCodeNodeName] == null) { CreateChildNode(line, sVarCodeNodeName, reference.Variant_Code); }
                                    else { line[sVarCodeNodeName].InnerText = reference.Variant_Code; }
                                }

                                // Only item reference entries rename the cross-reference element
                                // to the native item reference field; results from the older
                                // service keep the original element.
                                if (bIfUsingItemReferenceEntries)
                                {
                                    line.RemoveChild(line[sRefNoNodeName]);
                                    CreateChildNode(line, XML_ITEM_REF_NO_NATIVE, reference.Reference_No);
                                }
                            }
                            else
                            {
                                string strMessage = "Error: Cannot find Item Cross Reference Number {0}{1}.";
                                string sUomAndVarMsg = string.Empty;
                                if (line[sUomNodeName] != null) { sUomAndVarMsg += " with Unit of Measure: " + line[sUomNodeName].InnerText; }
                                // Builds the detail part of the error, for example " with Unit of
                                // Measure: PCS and Variant Code: RED", naming only the values the
                                // line has.
                                if (line[sVarCodeNodeName] != null) { if (string.IsNullOrEmpty(sUomAndVarMsg)) { sUomAndVarMsg += " with"; } else { sUomAndVarMsg += " and"; } sUomAndVarMsg += " Variant Code: " + line[sVarCodeNodeName].InnerText; }
                                throw new Exception(string.Format(strMessage, line[sRefNoNodeName].InnerText, sUomAndVarMsg));
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            #endregion
        }

        /// <summary>
        /// Appends reference records, optionally limited to configured type numbers, to the
        /// caller's jArrReference, which must not be null. jArrItem is only checked for being
        /// non-empty; its contents are never read.
        /// </summary>
        private void QueryInventoryItemXRef(JArray jArrItem, ref JArray jArrReference)
        {
            #region "Query Inventory Item Cross Reference"
            string sMethodName = "QueryInventoryItemXRef()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sFilter = string.Empty;
            string sFinalFilter = string.Empty;

            try
            {
                if (jArrItem != null && jArrItem.HasValues)
                {
                    JArray jResult;
                    int iTempPullCount = _iPullRecordEachTime;
                    int iTempLimitCount = 0;

                    // build referenceTypeNo filter
                    if (!string.IsNullOrEmpty(_sPullItemXRefFor))
                    { sFilter = FormUpRequestFilter(_sPullItemXRefFor.Split(';').Where(s => !string.IsNullOrEmpty(s.Trim())).Select(s => s.Trim()).ToList(), null, "eq", "Reference_Type_No", false); }

                    #region "Get item Reference" V2.0
                    // Entries with an empty type number are always added. With no configured list,
                    // the query has no $filter and pulls every record.
                    if (!string.IsNullOrEmpty(sFilter)) { sFinalFilter = "$filter=" + sFilter + " or Reference_Type_No eq ''"; }

                    if (_vPRIVARAExtVersion.Validate(">=", "8.6.0.69"))
                    {
                        do
                        {
                            jResult = (_bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134")) ? GetReturnJArrayByAPI(WEBSERVICE_API_ITEM_REFERENCE_ENTRIES + string.Format("?{0}&$top={1}&$skip={2}", sFinalFilter, iTempPullCount, iTempLimitCount)) : GetReturnJArray(string.Format("?{0}&$top={1}&$skip={2}", sFinalFilter, iTempPullCount, iTempLimitCount), WEBSERVICE_ODATA_ITEM_REFERENCE_ENTRIES);
                            // An empty page ends paging at once, so a total that is an exact
                            // multiple of the page size costs one extra request.
                            if (!jResult.HasValues) break;
                            jArrReference.Merge(jResult);
                            iTempLimitCount += _iPullRecordEachTime;
                        }
                        while (jResult.Count() == _iPullRecordEachTime);
                    }
                    #endregion

                    #region "Get Item Cross Reference" V1.1
                    // The older service is queried only while jArrReference is still empty, which
                    // includes the case where the version gate skipped the newer query. An array
                    // the caller passed in with entries skips this fallback.
                    if (jArrReference == null || !jArrReference.HasValues)
                    {
                        // Only the skip is reset; the page size carries over unchanged.
                        iTempLimitCount = 0;
                        if (!string.IsNullOrEmpty(_sPullItemXRefFor)) { sFilter = FormUpRequestFilter(_sPullItemXRefFor.Split(';').Where(s => !string.IsNullOrEmpty(s.Trim())).Select(s => s.Trim()).ToList(), null, "eq", XML_CROSS_REFERENCE_TYPE_NUMBER, false); }
                        // The same filter is rebuilt with the older type-number field, again
                        // adding entries whose type number is empty.
                        if (!string.IsNullOrEmpty(sFilter)) { sFinalFilter = "$filter=" + sFilter + " or crossReferenceTypeNumber eq ''"; }

                        do
                        {
                            jResult = GetReturnJArray(string.Format("?{0}&$top={1}&$skip={2}", sFinalFilter, iTempPullCount, iTempLimitCount), WEBSERVICE_ODATA_PRIVARA_GET_ITEM_CROSS_REFERENCE);
                            if (!jResult.HasValues) break;
                            jArrReference.Merge(jResult);
                            iTempLimitCount += _iPullRecordEachTime;
                        }
                        while (jResult.Count() == _iPullRecordEachTime);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            #endregion
        }
    }
}
