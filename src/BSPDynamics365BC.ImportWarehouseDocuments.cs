/*
 * Builds the XML transactions for importing warehouse receipts by reading the receipts, their
 * comments, locations, items, source orders and lot or serial entries from the web services, and
 * joining them in memory. Receipts are grouped by the source document type of their lines, and
 * each group picks purchase-order or transfer-order services, fields and entities. Within a group,
 * each receipt is projected into an object holding its header, location, comments and source
 * orders, where each source line is paired with its receipt line, item and lots. Receipt and item
 * fields are then merged into the source lines before everything is serialized into Transaction
 * elements and collected under one Transactions root in xTransactionsEle.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using System.Web;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Web.UI;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin
    {
        /// <summary>
        /// Only objImportTxnInfo.TransactionType is read and only xTransactionsEle is assigned; the
        /// other reference parameters are not changed here.
        /// </summary>
        private void QueryImportTxnDataWhseDoc(List<string> lstDocNo, List<TxnHeader> lstTxnHeader, ref ImportTxnInfo objImportTxnInfo,
        ref XElement xTransactionsEle, ref XElement xPackagesEle, ref XElement xLinesEle)
        {
            string sMethodName = "QueryImportTxnDataWhseDoc()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<XElement> lstTxnEles = new List<XElement>();

            // Maps a source document type to the receipts whose lines carry that type, so each
            // type can be queried with its own entity and lot service.
            Dictionary<string, JArray> dicWhseDocBySourceDoc = new Dictionary<string, JArray>();

            JArray jArrWhseComment = new JArray();

            // Expanded navigation property holding the receipt lines; the same name is later used
            // to read the lines from each receipt object.
            string sWhseDocExpand = "WarehouseReceiptWhseReceiptLines";

            JArray jArrWhseReceipt = QueryObjectByFilter(WEBSERVICE_ODATA_WAREHOUSE_RECEIPT,
                    lstDocNo,
                    "No",
                    sWhseDocExpand);

            if (_bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134"))
            {
                jArrWhseComment = QueryApiObjByFilter(WEBSERVICE_API_WHSE_COMMENT_SHEET,
                      lstDocNo,
                      "No", sAssistFilter: "Table_Name eq 'Whse. Receipt'");
            }
            else
            {
                jArrWhseComment = QueryObjectByFilter(WEBSERVICE_ODATA_WHSE_COMMENT_SHEET,
                      lstDocNo,
                      "No", sAssistFilter: "Table_Name eq 'Whse. Receipt'");
            }

            // Distinct location codes, so each location card is fetched once even when many
            // receipts share it.
            List<string> lstLocationCode = jArrWhseReceipt.Select(jWhseDoc =>
                jWhseDoc[FIELD_LOCATION_CODE_NATIVE].ToString())
                .Distinct().ToList();

            string sLocationWs = _vPRIVARAExtVersion.Validate(">=", "8.7.0.29") ? WEBSERVICE_ODATA_PRIVARA_LOCATION_CARD : WEBSERVICE_ODATA_LOCATION_CARD;

            JArray jArrLocation = QueryObjectByFilter(
                    sLocationWs,
                    lstLocationCode,
                    FIELD_CODE);

            List<string> lstItemNo = new List<string>();

            jArrWhseReceipt.ToList().ForEach(jWhseDoc =>
            {
                // Defaults to purchase order and is overwritten by every line, so the group key is
                // the last line's source document, and a receipt with no lines is grouped under
                // purchase order.
                string sSourceDoc = TRANSACTION_PURCHASE_ORDER;

                jWhseDoc[sWhseDocExpand].ToList().ForEach(jLine =>
                {
                    sSourceDoc = jLine[FIELD_SOURCE_DOCUMENT_NATIVE].ToString();
                    if (!lstItemNo.Contains(jLine["Item_No"].ToString()))
                    {
                        lstItemNo.Add(jLine["Item_No"].ToString());
                    }
                });

                if(!dicWhseDocBySourceDoc.Keys.Contains(sSourceDoc))
                {
                    dicWhseDocBySourceDoc[sSourceDoc] = new JArray();
                }

                dicWhseDocBySourceDoc[sSourceDoc].Add(jWhseDoc);
            });

            List<string> lstItemFieldsToSelect =
                new List<string>
                {
                    "number",
                    FIELD_GTIN_UPPERCASE,
                    FIELD_SHELF_NUMBER,
                    "Inventory"
                };

            // Uses the same API gate as the comments and fetches only the four listed item fields,
            // keyed by item number.
            JArray jArrItemDetail = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ?
              QueryApiObjByFilter(
                  "items",
                  lstItemNo,
                  "number",
                  null,
                  lstItemFieldsToSelect)
             : QueryObjectByFilter(
                  WEBSERVICE_ODATA_PRIVARA_ITEM_DETAIL,
                  lstItemNo,
                  "number",
                  null,
                  lstItemFieldsToSelect);

            foreach ( var sSourceDocFromWhseDoc in dicWhseDocBySourceDoc.Keys)
            {
                string sSourceDocExpand;
                string sSourceLineItemNoField;
                string sWsAssignLotSerial;
                string sLotRelatedDocNoField;
                string sLotRelatedLineNoField;
                string sAPIAssignLotSerial;
                string sEntityName;

                List<string> lstSourceDocNo = new List<string>();
                // Each receipt number maps to its distinct source order numbers; Add throws if the
                // same receipt number appears twice in a group. For example, receipt R1 with lines
                // from PO1, PO1 and PO2 gives R1 -> [PO1, PO2] and adds PO1 and PO2 to
                // lstSourceDocNo.
                Dictionary<string, List<string>> dicWhseDocNoWithSourceDocNo = new Dictionary<string, List<string>>();

                dicWhseDocBySourceDoc[sSourceDocFromWhseDoc].ToList().ForEach(jWhseDoc =>
                {
                    dicWhseDocNoWithSourceDocNo.Add(jWhseDoc["No"].ToString(), new List<string>());

                    jWhseDoc[sWhseDocExpand].ToList().ForEach(jLine =>
                    {
                        if (!lstSourceDocNo.Contains(jLine[FIELD_SOURCE_NO_NATIVE].ToString()))
                        {
                            lstSourceDocNo.Add(jLine[FIELD_SOURCE_NO_NATIVE].ToString());
                        }

                        if (!dicWhseDocNoWithSourceDocNo[jWhseDoc["No"].ToString()].Contains(jLine[FIELD_SOURCE_NO_NATIVE].ToString()))
                        {
                            dicWhseDocNoWithSourceDocNo[jWhseDoc["No"].ToString()].Add(jLine[FIELD_SOURCE_NO_NATIVE].ToString());
                        }
                    });
                });

                // A warehouse receipt purchase order import sends every group down the purchase
                // order branch; a transport booking does so only for the purchase order group;
                // every other case uses transfer order entities, fields and lot services.
                if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER ||
                    (objImportTxnInfo.TransactionType
                    == TRANSACTION_TRANSPORT_BOOKING && sSourceDocFromWhseDoc == TRANSACTION_PURCHASE_ORDER))
                {
                    sEntityName = "PurchaseOrder";
                    sSourceDocExpand = "PurchaseOrderPurchLines";
                    sSourceLineItemNoField = "No";
                    sWsAssignLotSerial = WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL;
                    sLotRelatedDocNoField = FIELD_SOURCEID;
                    sLotRelatedLineNoField = FIELD_SOURCE_REF_NO;
                    sAPIAssignLotSerial = WEBSERVICE_API_RESERVATION_ENTRIES;

                }
                else
                {
                    sEntityName = WEBSERVICE_ODATA_TRANSFER_ORDER;
                    sSourceDocExpand = "TransferOrderTransferLines";
                    sSourceLineItemNoField = "Item_No";
                    sWsAssignLotSerial = WEBSERVICE_ODATA_PRIVARA_INVOICED_LOT_SERIAL;
                    sLotRelatedDocNoField = FIELD_ORDER_NUMBER;
                    sLotRelatedLineNoField = FIELD_ORDER_LINE_NUMBER;
                    sAPIAssignLotSerial = WEBSERVICE_API_ITEM_LEDGER_ENTRIES;
                }

                JArray jArrSourceDoc = QueryObjectByFilter(
                    sEntityName,
                    lstSourceDocNo,
                    "No",
                    sSourceDocExpand);

                JArray jArrLot = new JArray();

                if (_bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134"))
                {
                    // Only positive entries are requested; the API and OData paths use different
                    // services but the same document number field.
                    jArrLot = QueryApiObjByFilter(
                       sAPIAssignLotSerial,
                       lstSourceDocNo,
                       sLotRelatedDocNoField, sAssistFilter: "positive eq true");
                }
                else
                {
                    jArrLot = QueryObjectByFilter(
                       sWsAssignLotSerial,
                       lstSourceDocNo,
                       sLotRelatedDocNoField, sAssistFilter: "positive eq true");
                }

                // The collection initializer adds each matching entry, giving a flat array holding
                // only entries with a lot number or a serial number.
                JArray jArrLotWithLotOrSerialNo = new JArray { jArrLot.Where(jLot => !string.IsNullOrEmpty(jLot[XML_LOTNO].ToString()) || !string.IsNullOrEmpty(jLot[XML_SERIALNO].ToString())) };

                jArrLot = jArrLotWithLotOrSerialNo;

                // This projection is deferred, so it runs again at each enumeration below; the
                // source lines and receipt lines inside it are the same JObject instances as in
                // the queried arrays, so changes made in the loop below persist into the XML step.
                var txns = dicWhseDocBySourceDoc[sSourceDocFromWhseDoc].Select(jWhseDoc => {
                    // Copies only the scalar receipt fields, leaving out the expanded line array
                    // so the header serializes without lines.
                    JObject whseDocWithoutArray = new JObject();

                    whseDocWithoutArray.Add((jWhseDoc as JObject)
                        .Properties()
                        .Where(jProp => jProp.Value.Type != JTokenType.Array));

                    return new
                    {
                        whseDoc = whseDocWithoutArray,
                        location = jArrLocation.Where(jLocation =>
                            jLocation[FIELD_CODE].ToString() == jWhseDoc[FIELD_LOCATION_CODE_NATIVE].ToString()).FirstOrDefault() as JObject,
                        comments = jArrWhseComment
                            .Where(jComment => jComment["No"].ToString() == jWhseDoc["No"].ToString())
                            .Select(jComment => jComment as JObject),
                        sourceDocs = jArrSourceDoc
                            .Where(jSourceDoc => dicWhseDocNoWithSourceDocNo[jWhseDoc["No"].ToString()].Contains(jSourceDoc["No"].ToString()))
                            .Select(jSourceDoc => {
                                JObject sourceDocWithoutArray = new JObject();

                                sourceDocWithoutArray.Add((jSourceDoc as JObject)
                                .Properties()
                                .Where(jProp => jProp.Value.Type != JTokenType.Array));

                                return new {
                                    sourceDoc = sourceDocWithoutArray,
                                    sourceLines = jSourceDoc[sSourceDocExpand].ToList().Select(jSourceLine => new
                                    {
                                        sourceLine = jSourceLine as JObject,
                                        whseLine = jWhseDoc[sWhseDocExpand].Where(jWhseDocLine =>
                                            jWhseDocLine[FIELD_SOURCE_NO_NATIVE].ToString() == jSourceLine["Document_No"].ToString() &&
                                            jWhseDocLine[FIELD_PRIVARA_SOURCE_LINE_NO].ToString()
                                            == jSourceLine["Line_No"].ToString()).FirstOrDefault() as JObject,
                                        item = jArrItemDetail.Where(jItem =>
                                            jItem["number"].ToString()
                                            == jSourceLine[sSourceLineItemNoField].ToString()).FirstOrDefault(),
                                        lots = jArrLot
                                            .Where(jLot =>
                                                jLot[sLotRelatedDocNoField].ToString() == jSourceLine["Document_No"].ToString()
                                                && jLot[sLotRelatedLineNoField].ToString() == jSourceLine[FIELD_PRIVARA_SOURCE_LINE_NO].ToString())
                                            .Select(jLot => jLot as JObject)
                                    })
                                };
                            })
                    };
                });

                // Enumerating the projection here triggers the source order and item lookups for
                // this group.
                txns.ToList().ForEach(txn => txn.sourceDocs.ToList().ForEach(sourceDoc => {
                    sourceDoc.sourceLines.ToList().ForEach(sourceLine => {
                        if (sourceLine.whseLine != null)
                        {
                            // The receipt line number is moved to Whs_Line_No so merging the
                            // receipt line does not overwrite the source line's own Line_No.
                            sourceLine.whseLine.Add("Whs_Line_No", sourceLine.whseLine["Line_No"]);
                            sourceLine.whseLine.Remove("Line_No");
                        }

                        // Merge copies receipt line fields, then item fields, into the source
                        // line, so the serialized order line carries all three sources; a later
                        // merge replaces same-named values from an earlier one.
                        sourceLine.sourceLine.Merge(sourceLine.whseLine);
                        sourceLine.sourceLine.Merge(sourceLine.item);
                    });
                }));

                // Each receipt becomes a Transaction with its header, location, comments and
                // orders; only source lines with a matched receipt line are written as order
                // lines, each with its own Lots element.
                var eleTxn = new XElement(XML_TRANSACTIONS, txns.Select(txn => new XElement(XML_TRANSACTION,

                        JsonConvert.DeserializeXmlNode(txn.whseDoc.ToString(), XML_HEADER).ToXElement(),

                        JsonConvert.DeserializeXmlNode(txn.location.ToString(), "Location").ToXElement(),

                        new XElement(XML_COMMENTS, txn.comments.Select(comment =>
                            JsonConvert.DeserializeXmlNode(comment.ToString(), "Comment").ToXElement())),

                        new XElement("Orders", txn.sourceDocs.Select(sourceDoc => new XElement("Order",

                                JsonConvert.DeserializeXmlNode(sourceDoc.sourceDoc.ToString(), XML_HEADER).ToXElement(),

                                new XElement(XML_PURCHASE_ORDER_LINES, sourceDoc.sourceLines
                                    .Where(line => line.whseLine != null)
                                    .Select(line => new XElement(XML_PO_LINE,

                                        JsonConvert.DeserializeXmlNode(line.sourceLine.ToString(), XML_PO_LINE).ToXElement(),
                                        new XElement("Lots", line.lots.Select(lot =>
                                            JsonConvert.DeserializeXmlNode(lot.ToString(), XML_PO_LOT).ToXElement()
                                            ))
                                    ))
                                )
                            ))))));

                // Only the Transaction children are kept, so the groups end up side by side under
                // the single root built after the loop.
                lstTxnEles.AddRange(eleTxn.Elements());
              
            }

            // Replaces whatever xTransactionsEle held with all receipts from all source document
            // groups.
            xTransactionsEle = new XElement(XML_TRANSACTIONS, lstTxnEles);

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
    }
}
