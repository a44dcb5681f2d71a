// Stand-in for the ERP web service used by the plug-in's tests and example:
// return orders received and credited, item and reclassification journal lines with their lots
// posted into item ledger entries, and the item catalog pages, computed from the stored records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer
    {
        const string JnlLines = "PRIVARAItemJournalLine", JnlLots = "PRIVARAAssginLotSerial", JnlEntries = "PRIVARAInvoicedLotSerial";

        partial void RegisterJournalHandlers()
        {
            UnboundActions["PRIVARASales_Reopen"] = (c, b) => { JnlSalesHeaders(c, null, (string)b["input"]["No"], h => h["status"] = "Open"); return null; };
            UnboundActions["PRIVARASales_Post"] = JnlPostReturn;
            Commands[JnlLines] = JnlNewLine;
            UnboundActions["PRIVARAItemTracking_AssignToItemJournal"] = (c, b) => JnlAssignLots(c, b, "Item");
            UnboundActions["PRIVARAItemTracking_AssignToItemReclassification"] = (c, b) => JnlAssignLots(c, b, "Transfer");
            UnboundActions["PRIVARAItemJournal_Post"] = JnlPost;
            Commands["CatalogItemCard"] = (c, r) =>
            {
                JnlVendor(c, (string)r["Vendor_No"]);
                r["Item_No"] = (string)r["Item_No"] ?? "";
                if (string.IsNullOrEmpty((string)r["Entry_No"])) r["Entry_No"] = c.NextNo("NONSTOCK");
                else if (c.Find("CatalogItemCard", "Entry_No='" + ((string)r["Entry_No"]).Replace("'", "''") + "'") != null) throw JnlExists("Nonstock Item", "Entry No.='" + r["Entry_No"] + "'");
                return r;
            };
            Commands["CommentSheet"] = (c, r) =>
            {
                string table = (string)r["Table_Name"], no = (string)r["No"];
                // Only the Item and Nonstock Item table names are checked. Any other Table_Name is
                // stored without a check on its No. The ERP checks No. against the table that the
                // name selects.
                if (table == "Item" ? !JnlItemExists(c, no) : table == "Nonstock Item" && c.Find("CatalogItemCard", "Entry_No='" + no.Replace("'", "''") + "'") == null)
                    throw ErpException.RecordNotFound(table, "No.='" + no + "'");
                if (r["Line_No"] == null) r["Line_No"] = 10000 + c.Records("CommentSheet").Where(x => (string)x["Table_Name"] == table && (string)x["No"] == no).Select(x => (int)x["Line_No"]).DefaultIfEmpty().Max();
                return r;
            };
            foreach (var set in new[] { "PurchasePrices", "PurchaseLineDiscounts" })
                Commands[set] = (c, r) =>
                {
                    if (!JnlItemExists(c, (string)r["Item_No"])) throw ErpException.RecordNotFound("Item", "No.='" + r["Item_No"] + "'");
                    JnlVendor(c, (string)r["Vendor_No"]);
                    foreach (var f in new[] { "Starting_Date", "Ending_Date" }) r[f] = (string)r[f] ?? "0001-01-01";
                    foreach (var f in new[] { "Currency_Code", "Variant_Code", "Unit_of_Measure_Code" }) r[f] = (string)r[f] ?? "";
                    r["Minimum_Quantity"] = Json.Number(JnlDec(r["Minimum_Quantity"]));
                    var key = new[] { "Item_No", "Vendor_No", "Starting_Date", "Currency_Code", "Variant_Code", "Unit_of_Measure_Code", "Minimum_Quantity" };
                    if (c.Records(set).Any(x => key.All(k => Company.Same(x[k], Json.Text(r[k])))))
                        throw JnlExists(set, string.Join(",", key.Select(k => k + "='" + r[k] + "'")));
                    return r;
                };
        }

        // ---- return orders ----

        /// <summary>Applies a change to the sales header (document page and list) and gives it a new etag.</summary>
        static JObject JnlSalesHeaders(Company c, string type, string no, Action<JObject> change)
        {
            JObject found = null;
            foreach (var set in new[] { "PRIVARASalesDocument", "PRIVARASalesDocumentList" })
                foreach (var h in c.Records(set).Where(h => (string)h["number"] == no && (type == null || (string)h["documentType"] == type)))
                {
                    change(h);
                    Company.Stamp(h);
                    found = found ?? h;
                }
            return found ?? throw ErpException.RecordNotFound("Sales Header", "Document Type='" + type + "',No.='" + no + "'");
        }

        /// <summary>
        /// Input: No, Document_Type, Option ("Receive" or "Receive And Invoice"). Receives each line's
        /// Return Qty. to Receive into a posted return receipt with item ledger entries (split by the
        /// line's tracked lots), and with "Invoice" credits what is received and not yet invoiced.
        /// </summary>
        static JToken JnlPostReturn(Company c, JObject b)
        {
            var input = (JObject)b["input"];
            string no = (string)input["No"], type = (string)input["Document_Type"];
            if (type != "Return Order") throw new ErpException(400, "Application_DialogException", "Posting a sales " + type + " is not available here.");
            var header = JnlSalesHeaders(c, type, no, h => { });
            var lines = c.Records("PRIVARASalesDocumentLines").Where(l => (string)l["documentType"] == type && (string)l["documentNumber"] == no).ToList();
            var receive = lines.Where(l => JnlDec(l["returnQtyToReceive"]) != 0).ToList();
            if (receive.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            foreach (var l in receive)
                if (JnlDec(l["returnQtyToReceive"]) > JnlDec(l["quantity"]) - JnlDec(l["returnQtyReceived"]))
                    throw new ErpException(400, "Application_DialogException", "You cannot receive more than " + (JnlDec(l["quantity"]) - JnlDec(l["returnQtyReceived"])) + " units on line " + l["lineNumber"] + " of Return Order " + no + ".");
            // The posted return receipt always gets today's date here, and the header's own
            // posting date is not read. The ERP, when it posts a return order, takes the posting
            // date from the sales header.
            string receipt = c.NextNo("S-RET-RCPT"), today = DateTime.Today.ToString("yyyy-MM-dd");
            c.Add("PostedReturnReceipt", new JObject
            {
                ["No"] = receipt, ["Return_Order_No"] = no, ["Sell_to_Customer_No"] = header["sellToCustomerNumber"], ["Sell_to_Customer_Name"] = header["sellToCustomerName"],
                ["Posting_Date"] = today, ["External_Document_No"] = header["externalDocumentNumber"]
            });
            foreach (var l in receive)
            {
                decimal q = JnlDec(l["returnQtyToReceive"]);
                var lots = c.Records(JnlLots).Where(t => Company.Same(t["sourceType"], "37") && (string)t["sourceID"] == no && Company.Same(t["sourceRefNo"], Json.Text(l["lineNumber"]))).ToList();
                JnlLedger(c, receipt, l["lineNumber"], (string)l["number"], (string)l["locationCode"], q * (JnlDec(l["qtyPerUnitOfMeasure"]) is decimal u && u > 0 ? u : 1), lots, false, "Sale");
                l["returnQtyReceived"] = Json.Number(JnlDec(l["returnQtyReceived"]) + q);
                l["returnQtyToReceive"] = 0;
                Company.Stamp(l);
            }
            string memo = null;
            var invoice = lines.Where(l => JnlDec(l["returnQtyReceived"]) > JnlDec(l["quantityInvoiced"])).ToList();
            if (((string)input["Option"] ?? "").Contains("Invoice") && invoice.Count > 0)
            {
                memo = c.NextNo("S-RET-CRMEMO");
                decimal amount = 0, vat = 0;
                foreach (var l in invoice)
                {
                    decimal q = JnlDec(l["returnQtyReceived"]) - JnlDec(l["quantityInvoiced"]), lineAmount = q * JnlDec(l["unitPrice"]);
                    amount += lineAmount;
                    vat += decimal.Round(lineAmount * JnlDec(l["vatPercent"]) / 100, 2);
                    c.Add("PRIVARAPostedCreditMemoLine", new JObject
                    {
                        ["documentNumber"] = memo, ["lineNumber"] = l["lineNumber"], ["type"] = l["type"], ["number"] = l["number"], ["description"] = l["description"],
                        ["quantity"] = Json.Number(q), ["unitOfMeasureCode"] = l["unitOfMeasureCode"], ["unitPrice"] = l["unitPrice"], ["lineAmount"] = Json.Number(lineAmount),
                        ["vatIdentifier"] = l["vatIdentifier"], ["vatPercent"] = l["vatPercent"], ["amount"] = Json.Number(lineAmount)
                    });
                    l["quantityInvoiced"] = l["returnQtyReceived"];
                    Company.Stamp(l);
                }
                foreach (var set in new[] { "PRIVARAPostedCreditMemo", "PRIVARAPostedCreditMemoList" })
                    c.Add(set, new JObject
                    {
                        ["number"] = memo, ["returnOrderNumber"] = no, ["sellToCustomerNumber"] = header["sellToCustomerNumber"], ["sellToCustomerName"] = header["sellToCustomerName"],
                        ["documentDate"] = today, ["amount"] = Json.Number(amount), ["amountIncludingVAT"] = Json.Number(amount + vat), ["paid"] = false, ["externalDocumentNumber"] = header["externalDocumentNumber"]
                    });
            }
            bool complete = lines.All(l => JnlDec(l["returnQtyReceived"]) >= JnlDec(l["quantity"]));
            JnlSalesHeaders(c, type, no, h => h["completelyShipped"] = complete);
            return new JObject { ["Return_Receipt_No"] = receipt, ["Credit_Memo_No"] = memo };
        }

        // ---- item journals ----

        static List<JObject> JnlBatchLines(Company c, string template, string batch) =>
            c.Records(JnlLines).Where(l => (string)l["Journal_Template_Name"] == template && (string)l["Journal_Batch_Name"] == batch).ToList();

        static List<JObject> JnlLineLots(Company c, JObject line) =>
            c.Records(JnlLots).Where(t => Company.Same(t["sourceType"], "83") && (string)t["sourceID"] == (string)line["Journal_Template_Name"]
                && (string)t["sourceBatchName"] == (string)line["Journal_Batch_Name"] && Company.Same(t["sourceRefNo"], Json.Text(line["Line_No"]))).ToList();

        /// <summary>
        /// A new journal line (the page's POST): the batch and the item must exist, the key must be
        /// new; the document number continues the batch's last line or comes from the batch's series.
        /// Tracking left over from a deleted line of the same key goes.
        /// </summary>
        static JToken JnlNewLine(Company c, JObject line)
        {
            string template = (string)line["Journal_Template_Name"], batchName = (string)line["Journal_Batch_Name"];
            var batch = c.Records("PRIVARAItemJournalBatch").FirstOrDefault(r => (string)r["Journal_Template_Name"] == template && (string)r["Name"] == batchName)
                ?? throw ErpException.RecordNotFound("Item Journal Batch", "Journal Template Name='" + template + "',Name='" + batchName + "'");
            var item = c.Records("PRIVARAItemDetail").FirstOrDefault(r => (string)r["number"] == (string)line["Item_No"]);
            if (!JnlItemExists(c, (string)line["Item_No"])) throw ErpException.RecordNotFound("Item", "No.='" + line["Item_No"] + "'");
            var lines = JnlBatchLines(c, template, batchName);
            if (lines.Any(l => Company.Same(l["Line_No"], Json.Text(line["Line_No"]))))
                throw JnlExists("Item Journal Line", "Journal Template Name='" + template + "',Journal Batch Name='" + batchName + "',Line No.='" + line["Line_No"] + "'");
            foreach (var t in JnlLineLots(c, line)) c.Remove(JnlLots, t);
            if (string.IsNullOrEmpty((string)line["Document_No"]))
                line["Document_No"] = (string)lines.LastOrDefault()?["Document_No"] ?? c.NextNo((string)batch["No_Series"]);
            line["Posting_Date"] = (string)line["Posting_Date"] ?? DateTime.Today.ToString("yyyy-MM-dd");
            line["Description"] = (string)line["Description"] ?? item?["description"];
            return line;
        }

        /// <summary>
        /// Input: the lots (itemNo, lotNo, serialNo, quantity, newLotNo, newSerialNo, expirationDate ...).
        /// Each goes to the newest line of a journal of the template type with its item (and location,
        /// when the lot names one) whose quantity still has room for it; all or none are stored.
        /// </summary>
        static JToken JnlAssignLots(Company c, JObject b, string templateType)
        {
            var templates = c.Records("PRIVARAItemJournalBatch").Where(r => (string)r["Journal_Template_Type"] == templateType).Select(r => (string)r["Journal_Template_Name"]).ToList();
            var lines = c.Records(JnlLines).Where(l => templates.Contains((string)l["Journal_Template_Name"])).Reverse().ToList();
            var added = new List<Tuple<JObject, JObject>>();
            int entryNo = c.Records(JnlLots).Select(t => (int?)t["entryNo"] ?? 0).DefaultIfEmpty().Max();
            foreach (var lot in (b["input"] as JArray ?? throw new ErpException(400, "BadRequest", "The input must be a JSON array of lots.")).OfType<JObject>())
            {
                decimal q = lot["quantity"] == null ? 1 : Math.Abs(JnlDec(lot["quantity"]));
                var line = lines.FirstOrDefault(l => (string)l["Item_No"] == (string)lot["itemNo"] && (lot["locationCode"] == null || (string)l["Location_Code"] == (string)lot["locationCode"])
                    && JnlLineLots(c, l).Concat(added.Where(t => t.Item1 == l).Select(t => t.Item2)).Sum(t => Math.Abs(JnlDec(t["quantity"]))) + q <= Math.Abs(JnlDec(l["Quantity"])))
                    ?? throw new ErpException(400, "Application_DialogException", "No " + templateType + " journal line of item " + lot["itemNo"] + " has " + q + " untracked units left for lot " + lot["lotNo"] + lot["serialNo"] + ".");
                bool positive = (string)line["Entry_Type"] == "Positive Adjmt.";
                added.Add(Tuple.Create(line, new JObject
                {
                    ["entryNo"] = ++entryNo, ["positive"] = positive, ["itemNo"] = lot["itemNo"], ["quantity"] = Json.Number(positive ? q : -q), ["quantityBase"] = Json.Number(positive ? q : -q),
                    ["lotNo"] = (string)lot["lotNo"] ?? "", ["serialNo"] = (string)lot["serialNo"] ?? "", ["newLotNo"] = (string)lot["newLotNo"] ?? "", ["newSerialNo"] = (string)lot["newSerialNo"] ?? "",
                    ["expirationDate"] = (string)lot["expirationDate"] ?? "0001-01-01", ["warrantyDate"] = (string)lot["warrantyDate"] ?? "0001-01-01",
                    ["locationCode"] = line["Location_Code"], ["sourceType"] = 83, ["sourceID"] = line["Journal_Template_Name"], ["sourceBatchName"] = line["Journal_Batch_Name"],
                    ["sourceRefNo"] = line["Line_No"], ["reservationStatus"] = "Prospect"
                }));
            }
            foreach (var t in added) c.Add(JnlLots, t.Item2);
            return null;
        }

        /// <summary>
        /// Input: Journal_Template_Name, Journal_Batch_Name, Doc_No. Posts the document's lines into
        /// item ledger entries (a reclassification leaves the old location and lot and enters the new
        /// ones), then deletes the lines and their tracking.
        /// </summary>
        static JToken JnlPost(Company c, JObject b)
        {
            var input = (JObject)b["input"];
            string doc = (string)input["Doc_No"];
            var lines = JnlBatchLines(c, (string)input["Journal_Template_Name"], (string)input["Journal_Batch_Name"]).Where(l => (string)l["Document_No"] == doc).ToList();
            if (lines.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            foreach (var l in lines)
            {
                string type = (string)l["Entry_Type"], item = (string)l["Item_No"], from = (string)l["Location_Code"] ?? "";
                decimal q = Math.Abs(JnlDec(l["Quantity"]));
                var lots = JnlLineLots(c, l);
                if (type == "Transfer")
                {
                    JnlLedger(c, doc, l["Line_No"], item, from, -q, lots, false, type);
                    JnlLedger(c, doc, l["Line_No"], item, string.IsNullOrEmpty((string)l["New_Location_Code"]) ? from : (string)l["New_Location_Code"], q, lots, true, type);
                }
                else JnlLedger(c, doc, l["Line_No"], item, from, type == "Negative Adjmt." ? -q : q, lots, false, type);
                foreach (var t in lots) c.Remove(JnlLots, t);
                c.Remove(JnlLines, l);
            }
            return new JObject { ["Doc_No"] = doc };
        }

        /// <summary>Item ledger entries of one posted line: one per tracked lot, one for any untracked rest.</summary>
        static void JnlLedger(Company c, string doc, JToken lineNo, string item, string location, decimal qty, List<JObject> lots, bool newLot, string entryType)
        {
            decimal rest = Math.Abs(qty), sign = qty < 0 ? -1 : 1;
            void Entry(JToken lot, decimal q) => c.Add(JnlEntries, new JObject
            {
                ["sourceID"] = doc, ["sourceRefNo"] = lineNo, ["itemNumber"] = item, ["entryType"] = entryType,
                ["lotNo"] = (string)lot?[newLot ? "newLotNo" : "lotNo"] ?? "", ["serialNo"] = (string)lot?[newLot ? "newSerialNo" : "serialNo"] ?? "", ["deliveryChallan"] = "",
                ["quantity"] = Json.Number(sign * q), ["totalQuantityInvoiced"] = 0, ["warrantyDate"] = (string)lot?["warrantyDate"] ?? "0001-01-01",
                ["expirationDate"] = (string)lot?["expirationDate"] ?? "0001-01-01", ["packageNo"] = "", ["locationCode"] = location ?? "", ["positive"] = sign > 0
            });
            foreach (var lot in lots)
            {
                decimal q = Math.Min(rest, Math.Abs(JnlDec(lot["quantity"])));
                if (q > 0) Entry(lot, q);
                rest -= q;
            }
            if (rest > 0) Entry(null, rest);
        }

        // ---- helpers ----

        static bool JnlItemExists(Company c, string no) =>
            c.Records("PRIVARAItemDetail").Any(r => (string)r["number"] == no) || c.Records("ItemCard").Any(r => (string)r["No"] == no);

        static void JnlVendor(Company c, string no)
        {
            if (!string.IsNullOrEmpty(no) && !c.Records("PRIVARAVendorList").Any(r => (string)r["number"] == no)) throw ErpException.RecordNotFound("Vendor", "No.='" + no + "'");
        }

        static decimal JnlDec(JToken t) => decimal.TryParse(Json.Text(t), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

        static ErpException JnlExists(string table, string key) =>
            new ErpException(400, "Internal_EntityWithSameKeyExists", "The record in table " + table + " already exists. Identification fields and values: " + key);
    }
}
