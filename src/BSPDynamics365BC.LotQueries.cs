/*
 * Attaches lot and serial tracking details to Business Central document line elements, and loads
 * document headers as XML. QueryLotData picks the lines of one document. For each line it either
 * parses an inline lot/serial text into lot child elements, or takes tracking entries fetched
 * through the Get*LotArray helpers and spreads them over the lines by quantity. Entries that are
 * fully used are removed, so later lines cannot take them again. QueryDocLotsForPostedInvoice does
 * the same allocation against a posted-invoice source with capitalised field names. The helpers
 * choose an API endpoint or an OData service from _bIfEnableApiForImport and _vPRIVARAExtVersion.
 * QueryMasterData turns each returned header into an XmlDocument.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Private Method

        /// <summary>
        /// Changes xLinesEle in place by adding lot elements to the lines and removing the inline
        /// lot field. A line is chosen when its documentNumber equals sDocumentNo. It is also
        /// chosen when its documentNumber equals sShipNo in shipment mode, or when a warehouse
        /// shipment number is given and its source number equals sDocumentNo.
        /// </summary>
        private void QueryLotData(XElement xLinesEle, string sDocumentNo, bool bIsShipment, string sShipNo, string sTxnType, string sWhseShipNo = "")
        {
            string sMethodName = "QueryLotData()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jLotArr = null;
            bool bLotSnFieldIsEmpty = true;
            string sLotField = _vPRIVARAExtVersion.Validate(">=", "8.9.0.89") ? "lotSerial" : "LotSerial";

            List<XElement> ldxlineEles = xLinesEle.Elements().Where(lineEle => (lineEle.Element("documentNumber")?.Value?.ToString() == sDocumentNo) ||
                                                                                (bIsShipment && lineEle.Element("documentNumber")?.Value?.ToString() == sShipNo) ||
                                                                                (!string.IsNullOrEmpty(sWhseShipNo) && lineEle.Element(XML_SOURCE_NO)?.Value?.ToString() == sDocumentNo)).ToList();
            // For Advance Ship Notice, one choice covers the whole document. A tracked item is an
            // item whose shipment line number appears as sourceRefNo on a shipment entry that has
            // a lot or serial. If any selected line of a tracked item has an empty inline field,
            // bLotSnFieldIsEmpty becomes false, and every line then goes to entry allocation
            // instead of inline parsing.
            if (sTxnType.StartsWith("Advance Ship Notice"))
            {
                JArray jLotArrForShipment = GetShipmentLotArray(sShipNo);

                List<string> lstTrackedSourceRefNo = jLotArrForShipment.Where(jLotSerial => !string.IsNullOrEmpty(jLotSerial[XML_LOTNO].ToString()) || !string.IsNullOrEmpty(jLotSerial[XML_SERIALNO].ToString()))
                                                                       .Select(jLotSerial => jLotSerial[FIELD_SOURCE_REF_NO].ToString()).Distinct().ToList();
                List<string> lstTrackedItemNo = ldxlineEles.Where(xLineEle => xLineEle.Element("documentNumber").Value == sShipNo && lstTrackedSourceRefNo.Contains(xLineEle.Element(XML_LINENO).Value))
                                                           .Select(xLineEle => xLineEle.Element("number").Value).Distinct().ToList();
                bLotSnFieldIsEmpty = !ldxlineEles.Exists(xLineEle => lstTrackedItemNo.Contains(xLineEle.Element("number")?.Value) && string.IsNullOrEmpty(xLineEle.Element(sLotField)?.Value));
            }
                

            // These skips narrow the earlier selection. In shipment mode only lines of sShipNo are
            // kept. For Transfer Order and 3PL purchase orders only lines of sDocumentNo are kept,
            // even when a line was admitted through its source number.
            foreach (XElement xLineEle in ldxlineEles)
            {
                if (bIsShipment && sShipNo != xLineEle.Element("documentNumber").Value)
                {
                    continue;
                }
                if (sTxnType == "Transfer Order" && sDocumentNo != xLineEle.Element("documentNumber").Value)
                {
                    continue;
                }
                if (sTxnType == TRANSACTION_PURCHASE_ORDER_WHS_SPL && sDocumentNo != xLineEle.Element("documentNumber").Value)
                {
                    continue;
                }

                string sItemNo = xLineEle.Element("number").Value;
                // Shipment lines keep their line number in XML_LINENO, other lines in lineNumber.
                // With a warehouse shipment, both numbers are replaced by the source document and
                // source line, so they match tracking entries keyed on the source document.
                string sLineNo = bIsShipment ? xLineEle.Element(XML_LINENO).Value : xLineEle.Element("lineNumber").Value;

                string sDocumentNoTemp = xLineEle.Element("documentNumber").Value;
                if (!string.IsNullOrEmpty(sWhseShipNo))
                {
                    sDocumentNoTemp = xLineEle.Element(XML_SOURCE_NO).Value;
                    sLineNo = xLineEle.Element(XML_SOURCE_LINE_NO).Value;
                }

                // The quantity to allocate is in base units. For example, quantity 3 with a
                // quantity per unit of 12 gives 36. A missing quantity gives 0, which makes the
                // allocation loop stop at once without adding nodes.
                decimal dDocDetailQty = xLineEle.Element("quantity")?.Value == null ? 0 : decimal.Parse(xLineEle.Element("quantity").Value, NumberStyles.Float);
                decimal dQtyPerUOM = 1.0M;
                dQtyPerUOM = xLineEle.Element(FIELD_QTY_PER_UOM) == null ? 1.0M : decimal.Parse(xLineEle.Element(FIELD_QTY_PER_UOM).Value);
                dDocDetailQty *= dQtyPerUOM;
                string lotsn = xLineEle.Element(sLotField)?.Value;
                // Each ';'-separated segment must look like "lot/serial:(Qty:n)". regLotSn then
                // yields three matches: the text before '/', the text between '/' and ':', and the
                // text inside "(Qty:...)". For example, "L1/S9:(Qty:5)" gives L1, S9 and 5.
                // Segments that do not match are skipped.
                const string reglot = @"^[^\(]*\/[^\(]*:\(Qty:.*\)";
                const string regLotSn = @"^[^\(]*(?=\/)|(?<=\/)[^\(]*(?=\:)|(?<=\(Qty:).+?(?=\))";
                // Inline parsing runs in two cases: for Advance Ship Notice when the document-wide
                // flag allows it, or for other types when the line has inline text. An Advance
                // Ship Notice line with an empty field still enters this branch, but it adds
                // nothing.
                if ((sTxnType.StartsWith("Advance Ship Notice") && bLotSnFieldIsEmpty) || (!sTxnType.StartsWith("Advance Ship Notice") && !string.IsNullOrEmpty(lotsn)))
                    {
                        if (!string.IsNullOrEmpty(lotsn))
                        {
                            foreach (string s in lotsn.Split(';'))
                            {
                                if (Regex.IsMatch(s, reglot))
                                {
                                    MatchCollection m = Regex.Matches(s, regLotSn);
                                    // The filtered shipment query is used only to copy the
                                    // warranty and expiration dates. The lot quantity comes from
                                    // the parsed text. This makes one web request per segment.
                                    JToken jsObj = GetShipmentLotArray(sShipNo, $"sourceRefNo eq {sLineNo} and lotNo eq '{m[0]}' and serialNo eq '{m[1]}'").FirstOrDefault();
                                    var lotNode = CreateLotNode(sLineNo, sDocumentNoTemp, sItemNo, m[0].ToString(), m[1].ToString(), m[2].ToString(), jsObj?[XML_LOT_WARRANTY_DATE]?.ToString(), jsObj?[XML_LOT_EXPIRATION_DATE]?.ToString());
                                    xLineEle.Add(lotNode);
                                }
                            }
                            // Removing the inline field leaves the line with only structured lot
                            // elements.
                            xLineEle.Element(sLotField).Remove();
                        }
                    }
                    else
                    {
                        // jLotArr is fetched on the first line that needs allocation and reused
                        // for all later lines, so consumed and reduced entries carry over between
                        // lines. For Transfer Shipment, the location filter is taken from that
                        // first line only.
                        if (jLotArr == null)
                        {
                            if (sTxnType == "Transfer Shipment")
                            {
                                jLotArr = GetShipmentLotArray(sShipNo, !string.IsNullOrEmpty(xLineEle.Element(XML_TRANSFER_FROM_CODE)?.Value) ? "locationCode eq '" + xLineEle.Element(XML_TRANSFER_FROM_CODE)?.Value.ToURLString() + "'" : string.Empty);
                            }
                            else
                            {
                                jLotArr = GetLotArray(bIsShipment, sDocumentNo, sShipNo, sTxnType);
                            }
                        }
                        // An entry matches when its source id equals the shipment number, the
                        // source document for the two warehouse shipment types, or sDocumentNo.
                        // Its sourceRefNo must also equal the line number, and it must carry a lot
                        // or serial. An entry with a package number matches only a line with an
                        // equal SSCC, or a line without an SSCC. An entry without a package number
                        // matches any line. The filter is lazy and is evaluated inside the loop
                        // below.
                        var ldx = jLotArr.Where(jLot =>
                        {
                            if ((bIsShipment ? (sShipNo == jLot[FIELD_SOURCEID].ToString()) :
                                              (sTxnType == "Warehouse Order - Shipment" || sTxnType == "Transfer Order - Warehouse Shipment" ?
                                              (sDocumentNoTemp == (jLot[FIELD_SOURCEID])?.ToString()) :
                                              (sDocumentNo == (jLot[FIELD_SOURCEID])?.ToString())))
                             && sLineNo == jLot[FIELD_SOURCE_REF_NO].ToString())
                            {
                                if (!string.IsNullOrEmpty(jLot[XML_SERIALNO].ToString()) || !string.IsNullOrEmpty(jLot[XML_LOTNO].ToString()))
                                {
                                    if (!string.IsNullOrEmpty(xLineEle.Element(FIELD_PACK_HEADER_SSCC)?.Value))
                                    {
                                        if (!string.IsNullOrEmpty(jLot[FIELD_PACKAGE_NO]?.ToString()))
                                        {
                                            if (!string.IsNullOrEmpty(xLineEle.Element(FIELD_PACK_HEADER_SSCC)?.Value))
                                            {
                                                if (!string.IsNullOrEmpty(jLot[FIELD_PACKAGE_NO]?.ToString()))
                                                {
                                                    return xLineEle.Element(FIELD_PACK_HEADER_SSCC)?.Value == jLot[FIELD_PACKAGE_NO]?.ToString();
                                                }
                                            }
                                            return false;
                                        }
                                    }
                                    return true;
                                }
                            }
                            return false;
                        });
                        List<JToken> jConsumeLotArr = new List<JToken>();
                        if (sTxnType == "Transfer Shipment")
                        {
                            // Transfer Shipment keeps only entries with negative quantity.
                            ldx = ldx.Where(jLot => decimal.Parse(jLot["quantity"].ToString(), NumberStyles.Float) < 0);
                        }
                        // Entries are taken greedily in array order. For example, a line needing
                        // 10 with entries of 4 and 8 takes all 4, leaving 6 still needed. It then
                        // takes 6 of the 8, and the second entry keeps 2 for later lines.
                        foreach (JObject jLot in ldx)
                        {
                            if (dDocDetailQty == 0)
                            {
                                break;
                            }

                            decimal dQty = Math.Abs(decimal.Parse(jLot["quantity"].ToString(), NumberStyles.Float));
                            decimal dLotQty = 0;

                            string itemLedgerEntryPackageNo = jLot?[FIELD_PACKAGE_NO]?.ToString();

                            if (dDocDetailQty >= dQty)
                            {
                                dDocDetailQty -= dQty;
                                dLotQty = dQty;
                                jConsumeLotArr.Add(jLot);
                            }
                            else
                            {
                                // The remainder keeps the entry's original sign, so an entry of -8
                                // reduced by 6 becomes -2.
                                jLot["quantity"] = (dQty - dDocDetailQty) * Math.Sign(decimal.Parse(jLot["quantity"].ToString(), NumberStyles.Float));
                                dLotQty = dDocDetailQty;
                                dDocDetailQty = 0;
                            }

                            if (dLotQty > 0)
                            {
                                var lotNode = CreateLotNode(sLineNo, sDocumentNoTemp, sItemNo, jLot[XML_LOTNO].ToString(), jLot[XML_SERIALNO].ToString(), dLotQty.ToString(), jLot[XML_LOT_WARRANTY_DATE]?.ToString(), jLot[XML_LOT_EXPIRATION_DATE]?.ToString(), itemLedgerEntryPackageNo);
                                xLineEle.Add(lotNode);
                            }
                        }
                        // Fully used entries are removed only after the loop, so the lazy filter
                        // is not enumerated while jLotArr is being changed. Partially used entries
                        // stay in the array with their reduced quantity.
                        jConsumeLotArr.ForEach(x =>
                        {
                            x.Remove();
                        });
                    }
            }
            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Runs the same greedy allocation as QueryLotData for the lines of one posted invoice. All
        /// entries are fetched once up front, and consumed entries are removed after each line, so
        /// no two lines share the same quantity. Matching uses SourceID, SourceRefNo and a
        /// non-empty SerialNo or LotNo, written with the capitalised names of this source.
        /// </summary>
        private void QueryDocLotsForPostedInvoice(XElement xLines, string sCurrnetID)
        {
            string sMethodName = "QueryDocLotsForPostedInvoice";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jLotArr = GetPostedInvoiceLotArray(sCurrnetID);

            foreach (XElement xLineEle in xLines.Elements().Where(l => l.Element("documentNumber")?.Value?.ToString() == sCurrnetID))
            {

                string sItemNo = xLineEle.Element("number").Value;
                string lineNum = xLineEle.Element("lineNumber").Value;
                string orderNum = xLineEle.Element("documentNumber").Value;
                // Converted to base units as in QueryLotData. A missing quantity yields no lot
                // nodes for the line.
                decimal dDocDetailQty = xLineEle.Element("quantity")?.Value == null ? 0 : decimal.Parse(xLineEle.Element("quantity").Value, NumberStyles.Float);
                decimal dQtyPerUOM = 1;
                dQtyPerUOM = xLineEle.Element(FIELD_QTY_PER_UOM) == null ? 1 : decimal.Parse(xLineEle.Element(FIELD_QTY_PER_UOM).Value, NumberStyles.Float);
                dDocDetailQty *= dQtyPerUOM;

                // Only for Item which is tracking by Lot/Serial No.
                var ldx = jLotArr.Where(l => orderNum.Equals(l["SourceID"]?.ToString()) && lineNum.Equals(l["SourceRefNo"].ToString()) && (!string.IsNullOrEmpty(l["SerialNo"].ToString()) || !string.IsNullOrEmpty(l["LotNo"].ToString())));

                List<JToken> jConsumeLotArr = new List<JToken>();
                foreach (JObject jLot in ldx)
                {
                    if (dDocDetailQty == 0)
                    {
                        break;
                    }
                    decimal dQty = Math.Abs(decimal.Parse(jLot["Quantity"].ToString(), NumberStyles.Float));
                    decimal dLotQty = 0;
                    if (dDocDetailQty >= dQty)
                    {
                        dDocDetailQty -= dQty;
                        dLotQty = dQty;
                        jConsumeLotArr.Add(jLot);
                    }
                    else
                    {
                        // A partly used entry keeps the unallocated remainder for the next line
                        // with the same line number.
                        jLot["Quantity"] = dQty - dDocDetailQty;
                        dLotQty = dDocDetailQty;
                        dDocDetailQty = 0;
                    }

                    if (dLotQty > 0)
                    {
                        var lotNode = CreateLotNode(lineNum, orderNum, sItemNo, jLot["LotNo"].ToString(), jLot["SerialNo"].ToString(), dLotQty.ToString(), jLot["WarrantyDate"]?.ToString(), jLot["ExpirationDate"]?.ToString());
                        xLineEle.Add(lotNode);
                    }
                }
                jConsumeLotArr.ForEach(x => { x.Remove(); });
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Builds one lot element for a line, holding its source line, document, item, lot, serial
        /// and quantity. A warranty or expiration date is left out when it is empty or equals
        /// "0001-01-01". The package number is added only when one is given.
        /// </summary>
        private XElement CreateLotNode(string sLineNo, string sDocumentNo, string sItemNo, string sLotNo, string sSerialNo, string sQtyUnderLot, string sWarrantyDate = null, string sExpirationDate = null, string sItemLedgerEntryPackageNo = null)
        {
            XElement xElement = new XElement(XML_PO_LOT);
            xElement.Add(new XElement(FIELD_SOURCE_REF_NO, sLineNo));
            xElement.Add(new XElement(FIELD_SOURCEID, sDocumentNo));
            xElement.Add(new XElement("itemNo", sItemNo));
            xElement.Add(new XElement(XML_LOTNO, sLotNo));
            xElement.Add(new XElement(XML_SERIALNO, sSerialNo));
            xElement.Add(new XElement("quantity", sQtyUnderLot));
            if (!string.IsNullOrEmpty(sWarrantyDate) && sWarrantyDate != "0001-01-01")
            {
                xElement.Add(new XElement(XML_LOT_WARRANTY_DATE, sWarrantyDate));
            }
            if (!string.IsNullOrEmpty(sExpirationDate) && sExpirationDate != "0001-01-01")
            {
                xElement.Add(new XElement(XML_LOT_EXPIRATION_DATE, sExpirationDate));
            }
            if (!string.IsNullOrEmpty(sItemLedgerEntryPackageNo))
            {
                xElement.Add(new XElement(FIELD_PACKAGE_NO, sItemLedgerEntryPackageNo));
            }
            return xElement;
        }

        /// <summary>
        /// Shipment mode reads the shipment entries for sShipNo. The "Invoice" type reads the
        /// assigned entries for sDocumentNo. Every other type uses the merged sales-order lookup.
        /// </summary>
        private JArray GetLotArray(bool bIsShipment, string sDocumentNo, string sShipNo, string sTxnType)
        {
            string sMethodName = "GetLotArray()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);
            JArray jLotArr = new JArray();
            if (bIsShipment)
            {
                jLotArr = GetShipmentLotArray(sShipNo);
            }
            else if(sTxnType == "Invoice")
            {
                jLotArr = GetInvoiceLotArray(sDocumentNo);
            }
            else
            {
                jLotArr = GetSOLotArray(sDocumentNo);
            }
            
            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jLotArr;
        }

        private JArray GetShipmentLotArray(string sShipNo, string sAssistFilter = null)
        {
            string sMethodName = "GetShipmentLotArray()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jLotArr;
            List<string> oDataFilterKeys = new List<string> { sShipNo.ToURLString() };
            List<string> lstFieldsNeedParse = new List<string>{
                FIELD_SOURCE_REF_NO, FIELD_SOURCEID, XML_SERIALNO,
                XML_LOTNO, "quantity",
                XML_LOT_WARRANTY_DATE, XML_LOT_EXPIRATION_DATE
            };
            if (_vPRIVARAExtVersion.Validate(">=", "8.4.2.66"))
            {
                if (_vPRIVARAExtVersion.Validate(">=", "8.9.0.89"))
                {
                    lstFieldsNeedParse.Add(FIELD_PACKAGE_NO);
                }
                if (_bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134"))
                {
                    jLotArr = QueryApiObjByFilter(WEBSERVICE_API_ITEM_LEDGER_ENTRIES, oDataFilterKeys, FIELD_SOURCEID, null, lstFieldsNeedParse, sAssistFilter);
                }
                else
                {
                    jLotArr = QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_INVOICED_LOT_SERIAL, oDataFilterKeys, FIELD_SOURCEID, null, lstFieldsNeedParse, sAssistFilter);
                }
            }
            else
            {
                if (_bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134"))
                {
                    jLotArr = QueryApiObjByFilter(WEBSERVICE_API_ITEM_LEDGER_ENTRIES, oDataFilterKeys, FIELD_SOURCEID, null, null, sAssistFilter);
                }
                else
                {
                    jLotArr = QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_INVOICED_LOT_SERIAL, oDataFilterKeys, FIELD_SOURCEID, null, null, sAssistFilter);
                }
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jLotArr;
        }

        /// <summary>
        /// Returns an empty array unless a probe finds at least one entry. The merged result puts
        /// assigned entries first and posted entries after them, and QueryLotData allocates in that
        /// order.
        /// </summary>
        private JArray GetSOLotArray(string sDocumentNo)
        {
            string sMethodName = "GetSOLotArray()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jMergedLotArr = new JArray();
            string sAssistFilter = string.Empty;

            // The $top=1 probe only checks whether any entry exists before the full queries are
            // run.
            string sDefaultFilter = "?$filter=sourceID eq '{0}'&$top=1";

            JArray jPostedLotArr = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ? GetReturnJArrayByAPI($"{WEBSERVICE_API_TRACKING_SPECIFICATIONS}{string.Format(sDefaultFilter,sDocumentNo.ToURLString())}") : GetReturnJArray(string.Format(sDefaultFilter, sDocumentNo.ToURLString()), "TRCPostedLotSerial");
            JArray jAssginedLotArr = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ? GetReturnJArrayByAPI($"{WEBSERVICE_API_RESERVATION_ENTRIES}{string.Format(sDefaultFilter, sDocumentNo.ToURLString())}") : GetReturnJArray(string.Format(sDefaultFilter, sDocumentNo.ToURLString()), WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL);

            // Each full query selects only the fields that QueryLotData reads.
            if (jPostedLotArr.Count != 0 || jAssginedLotArr.Count != 0)
            {
                sAssistFilter = "?$select=sourceRefNo,sourceID,serialNo,lotNo,quantity,warrantyDate,expirationDate&$filter=sourceID eq '{0}' ";
                JArray jPostedAssignLotArr = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ? GetReturnJArrayByAPI($"{WEBSERVICE_API_TRACKING_SPECIFICATIONS}{string.Format(sAssistFilter, sDocumentNo.ToURLString())}") : GetReturnJArray(string.Format(sAssistFilter, sDocumentNo.ToURLString()), "TRCPostedLotSerial");
                JArray jAssginLotArr = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ? GetReturnJArrayByAPI($"{WEBSERVICE_API_RESERVATION_ENTRIES}{string.Format(sAssistFilter, sDocumentNo.ToURLString())}") : GetReturnJArray(string.Format(sAssistFilter, sDocumentNo.ToURLString()), WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL);
                jAssginLotArr.Concat(jPostedAssignLotArr).ToList().ForEach(jLot => jMergedLotArr.Add(jLot));
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jMergedLotArr;
        }

        /// <summary>
        /// Reads the assigned entries for an invoice document. The source-id key is URL-encoded,
        /// and the same field list as for shipments is passed.
        /// </summary>
        private JArray GetInvoiceLotArray(string sDocNo)
        {
            string sMethodName = "GetInvoiceLotArray()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<string> oDataFilterKeys = new List<string> { sDocNo.ToURLString() };
            List<string> lstFieldsNeedParse = new List<string>{
                FIELD_SOURCE_REF_NO, FIELD_SOURCEID, XML_SERIALNO,
                XML_LOTNO, "quantity",
                XML_LOT_WARRANTY_DATE, XML_LOT_EXPIRATION_DATE
            };

            JArray jLotArr = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ? QueryApiObjByFilter(WEBSERVICE_API_RESERVATION_ENTRIES, oDataFilterKeys, FIELD_SOURCEID, null, lstFieldsNeedParse)
                                                                                                   : QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL, oDataFilterKeys, FIELD_SOURCEID, null, lstFieldsNeedParse);
            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jLotArr;
        }

        /// <summary>
        /// Always uses the OData service, with no API branch. The $select names are capitalised to
        /// match the keys read in QueryDocLotsForPostedInvoice.
        /// </summary>
        private JArray GetPostedInvoiceLotArray(string sPIID)
        {
            string sMethodName = "GetPostedInvoiceLotArray()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jLotArr = new JArray();
            string sAssistFilter = "?$select=SourceID,SourceRefNo,SerialNo,LotNo,Quantity,WarrantyDate,ExpirationDate&$filter=SourceID eq '{0}' ";

            jLotArr = GetReturnJArray(string.Format(sAssistFilter, sPIID.ToURLString()), "TRCPostedInvoicedLotSerial");

            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jLotArr;
        }

        /// <summary>
        /// Builds one filter per document number, requests the matching headers, and converts each
        /// returned header into its own XmlDocument. A number with no match adds nothing, and a
        /// number with several matches adds several documents.
        /// </summary>
        private List<XmlDocument> QueryMasterData(ImportTxnInfo objImportTxnInfo, List<string> lstDocNo)
        {
            string sMethodName = "QueryMasterData()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sFilter;
            List<XmlDocument> xDocs = new List<XmlDocument>();
            foreach (var sDocID in lstDocNo)
            {
                // 3PL purchase orders must also have released status. For an empty document type
                // and the six listed types, only the number is matched. Any other type must also
                // match XML_DOCUMENT_TYPE.
                if (objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_WHS_SPL)
                {
                    // Import 3PL Purchase Order - Status must be Released                    
                    sFilter = string.Format(ODATA_FILTER_2_EQUAL, "number", sDocID.ToURLString(), XML_STATUS, XML_STATUS_RELEASED);
                }
                else if (string.IsNullOrEmpty(objImportTxnInfo.DocumentType) ||
                         objImportTxnInfo.DocumentType == "Shipment" ||
                         objImportTxnInfo.DocumentType == "Posted Invoice" ||
                         objImportTxnInfo.DocumentType == "Posted Credit Memo" ||
                         objImportTxnInfo.DocumentType == "Warehouse Order - Shipment" ||
                         objImportTxnInfo.DocumentType == "Transfer Order - Warehouse Shipment")
                {
                    sFilter = string.Format(ODATA_FILTER_1_EQUAL, "number", sDocID.ToURLString());
                }
                else
                {
                    sFilter = string.Format(ODATA_FILTER_2_EQUAL, "number", sDocID.ToURLString(), XML_DOCUMENT_TYPE, objImportTxnInfo.DocumentType);
                }

                // The helper receives the filter with the web service name, and also the filter
                // appended to the API entity set name.
                JArray JHeaderArr = this.GetReturnJArrayForRequest(sFilter, objImportTxnInfo.WebServiceName, objImportTxnInfo.APIEntitySetName + sFilter);

                foreach (JToken jsonHeader in JHeaderArr)
                {
                    // Each header object becomes an XmlDocument whose root element is named by
                    // XML_HEADER.
                    XmlDocument xDoc = JsonConvert.DeserializeXmlNode(((JObject)jsonHeader).ToString(), XML_HEADER);
                    xDocs.Add(xDoc);
                }
            }
            this.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return xDocs;
        }
        #endregion
    }
}
