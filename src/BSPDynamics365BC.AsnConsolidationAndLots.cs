/*
 * Groups transaction headers for consolidation and adds lot and serial nodes to the shipment lines
 * of an ASN XML tree. GetTxnHeaderNeedConsolidate splits the headers by sell-to customer and ASN
 * type. For each group it tries the consolidation options in a fixed priority order and passes the
 * sorted candidates to ConsolidateTxnHeader. ConsolidateTxnHeader marks each candidate in place,
 * making the first of each run of equal keys a head and pointing the rest at the head's document
 * number. QueryLotSerialForAsn fetches tracked ledger entries for one shipment, then either parses
 * each line's lot text or hands out ledger quantities across lines, and appends the results
 * through CreateLotNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Pub.Log;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        private void GetTxnHeaderNeedConsolidate(List<TxnHeader> lstTxnHeaderNeedConsolidate)
        {
            string sMN = "GetTxnHeaderNeedConsolidate()";
            LogMethodStarted(_sCLASS_NAME, sMN);

            // The distinct customer numbers drive the outer loop, so every later selection is
            // limited to one customer's headers.
            List<string> lstCustNo = lstTxnHeaderNeedConsolidate.Select(txnHeader => txnHeader.SellToCustomerNo).Distinct().ToList();
            foreach (string sCustomerNo in lstCustNo)
            {
                // Within a customer, headers are split further by ASN type. Headers of different
                // ASN types are never merged, even when their keys match.
                List<string> lstASNType = lstTxnHeaderNeedConsolidate.Where(hdr => hdr.SellToCustomerNo == sCustomerNo).Select(hdr => hdr.ASNType).Distinct().ToList();
                foreach (string sASNType in lstASNType)
                {
                    // Consolidate by Purchase Order Number
                    List<TxnHeader> lstSameOptionToConsolidate = lstTxnHeaderNeedConsolidate.Where(txnHeader => txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_PO_NO &&
                        txnHeader.ASNType == sASNType &&
                        txnHeader.SellToCustomerNo == sCustomerNo &&
                        !string.IsNullOrEmpty(txnHeader.TRCPONo)).OrderByDescending(txnHeader => txnHeader.TRCPONo).ToList();

                    // if any header found with PONO then prepare consolidation logic and terminate further execution
                    ConsolidateTxnHeader(lstSameOptionToConsolidate, CONSOLIDATE_OPTION_PO_NO);
                    // The options are tried in order: PO, PO with DC, DC with BOL, store, BOL, DC,
                    // and store with BOL. The first option that yields any headers for this
                    // customer and ASN type ends the search for the group. Headers of the same
                    // group that carry a later option are not consolidated in that pass.
                    if (lstSameOptionToConsolidate.Any())
                    {
                        continue;
                    }

                    // Consolidate by Purchase Order and DC Code together
                    lstSameOptionToConsolidate = lstTxnHeaderNeedConsolidate.Where(txnHeader => txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_PO_NO_AND_DC_CODE &&
                        txnHeader.ASNType == sASNType &&
                        txnHeader.SellToCustomerNo == sCustomerNo &&
                        !string.IsNullOrEmpty(txnHeader.TRCPONo) &&
                        !string.IsNullOrEmpty(txnHeader.TRCDistributeCenterCode)).OrderByDescending(txnHeader => txnHeader.TRCPONo.ToUpper()).ThenByDescending(txnHeader => txnHeader.TRCDistributeCenterCode.ToUpper()).ToList();
                    // if any header found with PO and DC Code together then prepare consolidation logic and terminate further execution
                    ConsolidateTxnHeader(lstSameOptionToConsolidate, CONSOLIDATE_OPTION_PO_NO_AND_DC_CODE);
                    // This filter needs both the PO and the DC code to be non-empty. The
                    // upper-cased keys are sorted so that equal pairs sit next to each other
                    // before ConsolidateTxnHeader compares neighbours.
                    if (lstSameOptionToConsolidate.Any())
                    {
                        continue;
                    }

                    // Consolidate by DC Code and Bill of Lading together
                    lstSameOptionToConsolidate = lstTxnHeaderNeedConsolidate.Where(txnHeader => txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_DC_CODE_NO_AND_BOL &&
                        txnHeader.ASNType == sASNType &&
                        txnHeader.SellToCustomerNo == sCustomerNo &&
                        !string.IsNullOrEmpty(txnHeader.TRCDistributeCenterCode) &&
                        !string.IsNullOrEmpty(txnHeader.TRCBillofLading)).OrderByDescending(txnHeader => txnHeader.TRCDistributeCenterCode.ToUpper()).ThenByDescending(txnHeader => txnHeader.TRCBillofLading.ToUpper()).ToList();
                    // if any header found with DC Code and Bill of Lading together then prepare consolidation logic
                    ConsolidateTxnHeader(lstSameOptionToConsolidate, CONSOLIDATE_OPTION_DC_CODE_NO_AND_BOL);
                    // Headers with an empty DC code or bill of lading are filtered out before
                    // consolidation, so they are neither heads nor followers.
                    if (lstSameOptionToConsolidate.Any())
                    {
                        continue;
                    }

                    // Consolidate by Store Code
                    lstSameOptionToConsolidate = lstTxnHeaderNeedConsolidate.Where(txnHeader => txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_STORE_CODE &&
                        txnHeader.ASNType == sASNType &&
                        txnHeader.SellToCustomerNo == sCustomerNo &&
                        !string.IsNullOrEmpty(txnHeader.TRCStoreCode)).OrderByDescending(txnHeader => txnHeader.TRCStoreCode).ToList();

                    // if any header found with the same Store then prepare consolidation logic and terminate further execution
                    ConsolidateTxnHeader(lstSameOptionToConsolidate, CONSOLIDATE_OPTION_STORE_CODE);
                    // Store codes are sorted as stored, not upper-cased. ConsolidateTxnHeader
                    // still compares them upper-cased.
                    if (lstSameOptionToConsolidate.Any())
                    {
                        continue;
                    }

                    // Consolidate by Bill of Lading
                    lstSameOptionToConsolidate = lstTxnHeaderNeedConsolidate.Where(txnHeader => txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_BILL_OF_LADING &&
                        txnHeader.ASNType == sASNType &&
                        txnHeader.SellToCustomerNo == sCustomerNo &&
                        !string.IsNullOrEmpty(txnHeader.TRCBillofLading)).OrderByDescending(txnHeader => txnHeader.TRCBillofLading).ToList();

                    // if any header found with same BOL then prepare consolidation logic and terminate further execution
                    ConsolidateTxnHeader(lstSameOptionToConsolidate, CONSOLIDATE_OPTION_BILL_OF_LADING);
                    // The bill-of-lading option is sorted on the raw value, the same way as the
                    // store option.
                    if (lstSameOptionToConsolidate.Any())
                    {
                        continue;
                    }

                    // Consolidate by DC Code
                    lstSameOptionToConsolidate = lstTxnHeaderNeedConsolidate.Where(txnHeader => txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_DC_CODE &&
                        txnHeader.ASNType == sASNType &&
                        txnHeader.SellToCustomerNo == sCustomerNo &&
                        !string.IsNullOrEmpty(txnHeader.TRCDistributeCenterCode)).OrderByDescending(txnHeader => txnHeader.TRCDistributeCenterCode).ToList();

                    // if any header found with same DC code then prepare consolidation logic and terminate further execution 
                    ConsolidateTxnHeader(lstSameOptionToConsolidate, CONSOLIDATE_OPTION_DC_CODE);
                    // The DC-code-only option comes after both options that combine a DC code with
                    // another key.
                    if (lstSameOptionToConsolidate.Any())
                    {
                        continue;
                    }

                    // Consolidate by Bill of Lading and Store Code together
                    lstSameOptionToConsolidate = lstTxnHeaderNeedConsolidate.Where(txnHeader => txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_STORE_CODE_AND_BOL &&
                        txnHeader.ASNType == sASNType &&
                        txnHeader.SellToCustomerNo == sCustomerNo &&
                        !string.IsNullOrEmpty(txnHeader.TRCStoreCode) &&
                        !string.IsNullOrEmpty(txnHeader.TRCBillofLading)).OrderByDescending(txnHeader => txnHeader.TRCBillofLading).ThenByDescending(txnHeader => txnHeader.TRCStoreCode).ToList();
                    // if any header found with same BOL and same Store then prepare consolidation logic and terminate further execution
                    ConsolidateTxnHeader(lstSameOptionToConsolidate, CONSOLIDATE_OPTION_STORE_CODE_AND_BOL);
                    // The bill of lading is the primary sort key and the store code the secondary
                    // key, so equal BOL and store pairs end up adjacent.
                    if (lstSameOptionToConsolidate.Any())
                    {
                        continue;
                    }
                }
            }

            // The end of the method is logged after every customer and ASN type group has been
            // visited.
            LogMethodEnded(_sCLASS_NAME, sMN);
        }
        /// <summary>
        /// Works on a list that has already been sorted by the option's key fields, so headers to
        /// be merged are adjacent. Each header is compared only with the latest head, not with
        /// every earlier header.
        /// </summary>
        private void ConsolidateTxnHeader(List<TxnHeader> lstTxnHeaderNeedConsolidate, string sOption)
        {
            string sMN = $"ConsolidateTxnHeader() By {sOption}";
            LogMethodStarted(_sCLASS_NAME, sMN);

            // An empty list does nothing but log the start and end of the method.
            if (lstTxnHeaderNeedConsolidate.Any())
            {
                // These hold the keys and document number of the most recent head. They start
                // empty, and the filters in GetTxnHeaderNeedConsolidate reject empty keys, so the
                // first header always becomes a head.
                string sLastPONo = string.Empty;
                string sLastDCCode = string.Empty;
                string sLastInvNo = string.Empty;
                string sLastBillofLadings = string.Empty;
                string sLastTRCStoreCode = string.Empty;
                foreach (TxnHeader txnHeader in lstTxnHeaderNeedConsolidate)
                {
                    // Every header in the list is flagged, heads and followers alike.
                    txnHeader.IsInConsolidate = true;
                    // A header follows the current head only when its own ConsolidateBy option
                    // matches one branch and that option's key fields equal the head's, ignoring
                    // case. Example with the PO option and POs sorted as B, b, A: the first B
                    // becomes a head, b follows it, and A starts a new head.
                    if (txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_PO_NO && txnHeader.TRCPONo.ToUpper() == sLastPONo.ToUpper() ||
                        txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_PO_NO_AND_DC_CODE && txnHeader.TRCPONo.ToUpper() == sLastPONo.ToUpper() && txnHeader.TRCDistributeCenterCode.ToUpper() == sLastDCCode.ToUpper() ||
                        txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_DC_CODE_NO_AND_BOL && txnHeader.TRCBillofLading.ToUpper() == sLastBillofLadings.ToUpper() && txnHeader.TRCDistributeCenterCode.ToUpper() == sLastDCCode.ToUpper() ||
                        txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_STORE_CODE && txnHeader.TRCStoreCode.ToUpper() == sLastTRCStoreCode.ToUpper() ||
                        txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_DC_CODE && txnHeader.TRCDistributeCenterCode.ToUpper() == sLastDCCode.ToUpper() ||
                        txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_BILL_OF_LADING && txnHeader.TRCBillofLading.ToUpper() == sLastBillofLadings.ToUpper() ||
                        txnHeader.ConsolidateBy == CONSOLIDATE_OPTION_STORE_CODE_AND_BOL && txnHeader.TRCBillofLading.ToUpper() == sLastBillofLadings.ToUpper() && txnHeader.TRCStoreCode.ToUpper() == sLastTRCStoreCode.ToUpper())
                    {
                        // A follower records the head's pre-consolidation document number, which
                        // links it to the head.
                        txnHeader.ConsolidateHeadDocNo = sLastInvNo;
                        // The follower's DC code is overwritten with the head's DC code, even
                        // under options whose keys do not include the DC code.
                        txnHeader.TRCDistributeCenterCode = sLastDCCode;
                    }
                    else
                    {
                        // When the keys do not match, this header becomes the new head. All five
                        // key values are taken from it, so later headers are compared against it.
                        sLastPONo = txnHeader.TRCPONo;
                        sLastDCCode = txnHeader.TRCDistributeCenterCode;
                        sLastBillofLadings = txnHeader.TRCBillofLading;
                        sLastInvNo = txnHeader.DocNoBeforeConsolidate;
                        sLastTRCStoreCode = txnHeader.TRCStoreCode;
                        txnHeader.IsConsolidateHead = true;
                    }
                }                
            }
            // The end is logged whether or not the list had any entries.
            LogMethodEnded(_sCLASS_NAME, sMN);
        }

        /// <summary>
        /// Changes xLinesEle in place. Lot and serial children are added to the shipment lines of
        /// sShipNo, and parsed lotSerial text elements are removed.
        /// </summary>
        private void QueryLotSerialForAsn(XElement xPackagesEle, XElement xLinesEle, string sShipNo)
        {
            string sMN = "QueryLotSerialForAsn()";
            LogMethodStarted(_sCLASS_NAME, sMN);

            // The shipment number is the only filter value, applied to the source ID field of the
            // tracking query.
            List<string> lstFilterVal = new List<string> { sShipNo };
            string sLotTextFieldName = "lotSerial";
            // Package lines keep only entries that have a shipment line number and no reversed
            // shipment line number.
            List<XElement> lstPackageLines = xPackagesEle.Elements().Where(e => e.Element("shipmentLineNumber") != null && e.Element("reversedShipmentLineNumber") == null).ToList();
            // Only this shipment's lines with a quantity element are kept, dropping those whose
            // text is exactly "0". A value such as "0.00" is still kept.
            List<XElement> lstShipmentLines = xLinesEle.Elements().Where(e => e.Element("documentNumber")?.Value == sShipNo && e.Element("quantity") != null && (e.Element("quantity").Value != "0" || e.Element("quantity").Value.IsEmpty())).ToList();
            // The API item ledger endpoint is used when API import is enabled and the extension
            // version check passes. Otherwise the OData invoiced lot/serial object is queried.
            // Both are filtered on the same source ID.
            JArray jarTrackedObjs = (_bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.119")) ? QueryApiObjByFilter(WEBSERVICE_API_ITEM_LEDGER_ENTRIES, lstFilterVal, FIELD_SOURCEID) : QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_INVOICED_LOT_SERIAL, lstFilterVal, FIELD_SOURCEID);
            //As Query String not applicable on vendor Invoice. 
            jarTrackedObjs = new JArray(jarTrackedObjs.Where(objTracking => objTracking["totalQuantityInvoiced"].ToString() != "0"));
            List<string> lstTrackedSourceRefNum = jarTrackedObjs.Select(e => e["sourceID"].ToString()).Distinct().ToList();
            List<string> lstTrackedItemNum = lstShipmentLines.Where(e => e.Element("itemTracking").Value == "1").Select(e => e.Element("itemNumber").Value).Distinct().ToList();
            // True only if every kept shipment line has non-empty lot text. A single line without
            // it switches all lines to ledger allocation. With no shipment lines the flag is true,
            // but the loop does not run.
            bool bAllSourceHasLotText = !lstShipmentLines.Exists(e => string.IsNullOrEmpty(e.Element(sLotTextFieldName)?.Value));

            foreach (XElement xLineEle in lstShipmentLines)
            {
                string sItemNo = xLineEle.Element("number").Value;
                string sLineNo = xLineEle.Element(XML_LINENO).Value;
                string sDocBillofLading = xLineEle.Element("documentNumber").Value;
                // query the quantity column for every source and it may be a negative quantity
                decimal decHandlingUQty = xLineEle.Element("quantity")?.Value == null ? 0 : decimal.Parse(xLineEle.Element("quantity").Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                decimal decQtyPerUOM = xLineEle.Element(FIELD_QTY_PER_UOM) == null ? 1.0m : decimal.Parse(xLineEle.Element(FIELD_QTY_PER_UOM).Value, CultureInfo.InvariantCulture);
                // The quantity is converted to base units, for example 2 handling units with 12
                // per unit give 24. A missing qty-per-UOM element counts as 1.
                decHandlingUQty = decHandlingUQty * decQtyPerUOM;
                if (bAllSourceHasLotText)
                {
                    string sLotText = xLineEle.Element(sLotTextFieldName)?.Value;
                    // create lotSerialNodes from lot text
                    if (!string.IsNullOrEmpty(sLotText))
                    {
                        // Each ';'-separated entry must look like lot/serial:(Qty:n). Entries that
                        // do not match are skipped without any node being added.
                        string sPattern = @"^[^\(]*\/[^\(]*:\(Qty:.*\)";
                        // The three alternatives capture, in order, the text before '/', the text
                        // between '/' and ':', and the text after "(Qty:". For example,
                        // "L1/S9:(Qty:5)" gives the matches "L1", "S9" and "5".
                        string sLotAndSerialElPattern = @"^[^\(]*(?=\/)|(?<=\/)[^\(]*(?=\:)|(?<=\(Qty:).+?(?=\))";
                        foreach (string sLotInfo in sLotText.Split(';'))
                        {
                            if (Regex.IsMatch(sLotInfo, sPattern))
                            {
                                MatchCollection matches = Regex.Matches(sLotInfo, sLotAndSerialElPattern);
                                string sLot = matches[0].ToString();
                                string sSerial = matches[1].ToString();
                                string decStrLotQty = matches[2].ToString();
                                decimal decLotQty = 0;
                                string sLotQtyforCreatedXml = string.Empty;
                                if (!string.IsNullOrEmpty(decStrLotQty))
                                {
                                    // Localization: to get the decimal value from a string in another culture.
                                    _sBCCultureName = _oConfigSettings.GetValue(FRAMEWORK_PARAM_BC_CULTURE_NAME);
                                    if (string.IsNullOrEmpty(_sBCCultureName))
                                    {
                                        // With no culture configured, the quantity text is passed
                                        // through unchanged.
                                        sLotQtyforCreatedXml = decStrLotQty;
                                    }
                                    else
                                    {
                                        // With a culture configured, the text is parsed in that
                                        // culture and written back with decimal.ToString. For
                                        // example, "1,5" under a comma-decimal culture becomes
                                        // 1.5m.
                                        decLotQty = Convert.ToDecimal(decStrLotQty, new CultureInfo(_sBCCultureName));
                                        sLotQtyforCreatedXml = decLotQty.ToString();
                                    }
                                }

                                // The ledger entry is found by document number, item, trimmed lot
                                // and serial, and delivery challan, and the first match wins. It
                                // supplies only the warranty date, expiration date and package
                                // number. The quantity always comes from the text.
                                JToken entrySelected = jarTrackedObjs.Where(e => e["sourceID"].ToString().IsEqualTo(xLineEle.Element("documentNumber").Value) && e["itemNumber"].ToString().IsEqualTo(sItemNo) && e[XML_LOTNO].ToString().Trim().IsEqualToNoCase(sLot) && e[XML_SERIALNO].ToString().Trim().IsEqualToNoCase(sSerial) && e["deliveryChallan"].ToString().IsEqualToNoCase(xLineEle.Element("deliveryChallan").Value)).FirstOrDefault();
                                // When no entry matches, the date and package values are null and
                                // are passed to CreateLotNode as null.
                                string sWarrantyDate = entrySelected?[XML_LOT_WARRANTY_DATE]?.ToString();
                                string sExpirationDate = entrySelected?[XML_LOT_EXPIRATION_DATE]?.ToString();
                                string sPackageNo = entrySelected?[FIELD_PACKAGE_NO]?.ToString();
                                XElement xNewLotNode = CreateLotNode(sLineNo, sDocBillofLading, sItemNo, sLot, sSerial, sLotQtyforCreatedXml, sWarrantyDate, sExpirationDate, sPackageNo);
                                xLineEle.Add(xNewLotNode);
                            }
                        }

                        // remove lot text
                        xLineEle.Element(sLotTextFieldName).Remove();
                    }
                }
                else
                {
                    // lot info from query. just check if item is lot tracking
                    string sPackHeaderSscc = lstPackageLines.Where(e => e.Element("shipmentLineNumber")?.Value == xLineEle.Element("number")?.Value)?.Select(e => e.Element("sscc")?.Value)?.FirstOrDefault();
                    // itering the items with this item no
                    foreach (JToken entrySelected in jarTrackedObjs.Where(e => e["itemNumber"].ToString().IsEqualToNoCase(sItemNo)))
                    {
                        // The allocation stops once this line's base-unit quantity is fully
                        // covered. Any ledger entries not reached stay available for later lines.
                        if (decHandlingUQty == decimal.Zero)
                        {
                            break;
                        }

                        // The ledger quantity is taken as an absolute value, so negative entries
                        // also count as available quantity.
                        decimal decEntryQty = Math.Abs(decimal.Parse(entrySelected["quantity"].ToString(), NumberStyles.Float));
                        decimal decAllocatedQty = 0;
                        // if the handling unit quantity is greater than or equal to the remaining quantity of the lot/serial entry
                        if (decHandlingUQty >= decEntryQty)
                        {
                            // the lot/serial entry is exhausted
                            entrySelected["quantity"] = 0;

                            // deduct the entry quantity from the handling unit quantity
                            decHandlingUQty -= decEntryQty;
                            decAllocatedQty = decEntryQty;
                        }
                        else
                        {
                            // keep the rest of the lot/serial entry for the next lines
                            entrySelected["quantity"] = decEntryQty - decHandlingUQty;

                            // the handling unit quantity is exhausted
                            decAllocatedQty = decHandlingUQty;
                            decHandlingUQty = 0;
                        }

                        // Add this lotSerial element if there is quantity
                        if (decAllocatedQty > decimal.Zero)
                        {
                            string sLot = entrySelected[XML_LOTNO].ToString();
                            string sSerial = entrySelected[XML_SERIALNO].ToString();

                            string sWarrantyDate = entrySelected[XML_LOT_WARRANTY_DATE]?.ToString();
                            string sExpirationDate = entrySelected[XML_LOT_EXPIRATION_DATE]?.ToString();
                            string sPackageNo = entrySelected[FIELD_PACKAGE_NO]?.ToString();
                            // The allocated quantity is written as a string with decimal.ToString.
                            // It is in base units because of the earlier qty-per-UOM
                            // multiplication.
                            XElement xNewLotNode = CreateLotNode(sLineNo, sDocBillofLading, sItemNo, sLot, sSerial, decAllocatedQty.ToString(), sWarrantyDate, sExpirationDate, sPackageNo);
                            xLineEle.Add(xNewLotNode);
                        }
                    }
                }
            }

            // The end is logged after all shipment lines have been processed by either branch.
            LogMethodEnded(_sCLASS_NAME, sMN);
        }
    }
}
