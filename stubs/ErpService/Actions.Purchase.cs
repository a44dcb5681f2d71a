// Stand-in for the ERP web service used by the plug-in's tests and example:
// purchase documents: numbers from a series, line triggers and totals, release and reopen,
// receipt and invoice posting of orders, warehouse receipts of purchase orders and inbound transfers and their posting.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer
    {
        partial void RegisterPurchaseHandlers() => Purchasing.Register(this);
    }

    /// <summary>The purchase handlers and their helpers.</summary>
    static class Purchasing
    {
        const string PurchHeaders = "PRIVARAPurchaseOrderDoc", PurchLines = "PRIVARAPurchaseOrderDocLines";

        public static void Register(ErpServer erp)
        {
            erp.Commands[PurchHeaders] = NewPurchaseHeader;
            erp.Commands[PurchLines] = (c, l) => (string)l["documentType"] == "Credit Memo" && c.Records("PurchaseCreditMemo").Any(h => (string)h["No"] == (string)l["documentNumber"])
                ? CreditMemoLineOnPurchaseLines(c, l) : NewPurchaseLine(c, l);
            erp.Triggers[PurchLines] = PurchaseLineChanged;
            erp.Triggers[PurchHeaders] = (c, h, changes) => { if (changes == null) PurchaseLines(c, h).ForEach(l => c.Remove(PurchLines, l)); };
            erp.Commands["PurchaseCreditMemo"] = NewCreditMemo;
            erp.Commands["PurchaseCreditMemoSubform"] = NewCreditMemoLine;
            erp.Triggers["PurchaseCreditMemo"] = (c, h, changes) => { if (changes == null) CreditMemoLines(c, (string)h["No"]).ForEach(l => c.Remove("PurchaseCreditMemoSubform", l)); };
            erp.Commands["PRIVARAReleasePurDoc"] = (c, b) => SetPurchaseStatus(c, b, "Released");
            erp.Commands["PRIVARAReOpenPurchaseDoc"] = (c, b) => SetPurchaseStatus(c, b, "Open");
            erp.Commands["PRIVARACreatePostRpt"] = PostPurchaseReceipt;
            erp.Commands["PRIVARACreatePostedPurInv"] = PostPurchaseInvoice;
            erp.Triggers["whseReceiptLines"] = (c, l, changes) => { var p = WhseReceiptPageLine(c, l); if (p != null && changes != null) p["Qty_to_Receive"] = l["qtyToReceive"]; };
            erp.UnboundActions["PRIVARAWarehouseReceipt_Post"] = PostWarehouseReceipt;
        }

        static decimal D(JToken t) => t == null || t.Type == JTokenType.Null || t.ToString() == "" ? 0 : (decimal)t;

        /// <summary>A quantity or amount as stored: integral values as integers.</summary>
        static JValue N(decimal d) => Json.Number(decimal.Round(d, 5));

        static JObject PurchaseHeader(Company c, string no, string type = null) =>
            c.Records(PurchHeaders).FirstOrDefault(h => (string)h["number"] == no && (type == null || (string)h["documentType"] == type))
            ?? throw ErpException.RecordNotFound("Purchase Header", "No.='" + no + "'");

        static List<JObject> PurchaseLines(Company c, JObject h) =>
            c.Records(PurchLines).Where(l => (string)l["documentNumber"] == (string)h["number"] && (string)l["documentType"] == (string)h["documentType"]).ToList();

        /// <summary>Insert of a purchase header: the vendor must exist; the number comes from the series of the document type.</summary>
        static JToken NewPurchaseHeader(Company c, JObject h)
        {
            var vendor = c.Records("PRIVARAVendorList").FirstOrDefault(v => (string)v["number"] == (string)h["buyFromVendorNumber"])
                ?? throw ErpException.RecordNotFound("Vendor", "No.='" + h["buyFromVendorNumber"] + "'");
            if (string.IsNullOrEmpty((string)h["number"]))
                h["number"] = c.NextNo((string)h["documentType"] == "Credit Memo" ? "P-CR" : (string)h["documentType"] == "Invoice" ? "P-INV" : "P-ORD");
            foreach (var p in new JObject { ["buyFromVendorName"] = vendor["name"], ["status"] = "Open", ["amount"] = 0, ["amountIncludingVAT"] = 0, ["vendorInvoiceNo"] = "",
                ["vendorShipmentNo"] = "", ["lastReceivingNo"] = "", ["lastPostingNo"] = "", ["locationCode"] = "" }.Properties())
                if (h[p.Name] == null) h[p.Name] = p.Value;
            return h;
        }

        /// <summary>Insert of a purchase line: its header and item must exist; the quantities start as the ERP sets them.</summary>
        static JToken NewPurchaseLine(Company c, JObject l)
        {
            var h = PurchaseHeader(c, (string)l["documentNumber"], (string)l["documentType"]);
            if ((string)h["status"] != "Open")
                throw new ErpException(400, "Application_DialogException", "Status must be equal to 'Open' in Purchase Header: Document Type=" + h["documentType"] + ", No.=" + h["number"] + ". Current value is '" + h["status"] + "'.");
            var item = (string)l["type"] == "Item" ? c.Records("PRIVARAItemDetail").FirstOrDefault(i => (string)i["number"] == (string)l["number"])
                ?? throw ErpException.RecordNotFound("Item", "No.='" + l["number"] + "'") : null;
            decimal q = D(l["quantity"]);
            bool order = (string)h["documentType"] == "Order";
            foreach (var p in new JObject { ["description"] = item?["description"] ?? "", ["quantityReceived"] = 0, ["quantityInvoiced"] = 0, ["qtyToReceive"] = N(order ? q : 0),
                ["qtyToInvoice"] = N(q), ["qtyPerUnitOfMeasure"] = 1, ["completelyReceived"] = false,
                ["vatPercent"] = PurchaseLines(c, h).FirstOrDefault(x => (string)x["type"] == (string)l["type"])?["vatPercent"] ?? 0, ["locationCode"] = h["locationCode"],
                ["InventoryType"] = item == null ? "" : "Inventory", ["dropShipment"] = false, ["salesOrderNumber"] = "", ["salesOrderLineNumber"] = 0, ["variantCode"] = "",
                ["ItemTrackingCode"] = "", ["overReceiptCode"] = "", ["overReceiptQuantity"] = 0, ["PRIVARALineOverReceiptPercent"] = 0, ["PRIVARAItemOverReceiptCode"] = "",
                ["PRIVARAItemOverReceiptPercent"] = 0, ["PRIVARAVendorOverReceiptCode"] = "", ["PRIVARAVendorOverReceiptPercent"] = 0, ["PRIVARADefaultOverReceiptCode"] = "",
                ["PRIVARADefaultOverReceiptPercent"] = 0 }.Properties())
                if (l[p.Name] == null) l[p.Name] = p.Value;
            return l;
        }

        static List<JObject> CreditMemoLines(Company c, string no) =>
            c.Records("PurchaseCreditMemoSubform").Where(l => (string)l["Document_No"] == no && (string)l["Document_Type"] == "Credit Memo").ToList();

        /// <summary>Insert of a purchase credit memo (the native page): the vendor must exist; the number comes from the series.</summary>
        static JToken NewCreditMemo(Company c, JObject h)
        {
            var vendor = c.Records("PRIVARAVendorList").FirstOrDefault(v => (string)v["number"] == (string)h["Buy_from_Vendor_No"])
                ?? throw ErpException.RecordNotFound("Vendor", "No.='" + h["Buy_from_Vendor_No"] + "'");
            if (string.IsNullOrEmpty((string)h["No"])) h["No"] = c.NextNo("P-CR");
            foreach (var p in new JObject { ["Buy_from_Vendor_Name"] = vendor["name"], ["Status"] = "Open", ["Vendor_Cr_Memo_No"] = "", ["Location_Code"] = "",
                ["Order_Address_Code"] = "", ["Amount"] = 0, ["Amount_Including_VAT"] = 0 }.Properties())
                if (h[p.Name] == null) h[p.Name] = p.Value;
            return h;
        }

        /// <summary>Insert of a credit memo line: its header and item must exist; the line amount is added to the header's totals.</summary>
        static JToken NewCreditMemoLine(Company c, JObject l)
        {
            var h = c.Records("PurchaseCreditMemo").FirstOrDefault(x => (string)x["No"] == (string)l["Document_No"]) ?? throw ErpException.RecordNotFound("Purchase Header", "No.='" + l["Document_No"] + "'");
            var item = (string)l["Type"] == "Item" ? c.Records("PRIVARAItemDetail").FirstOrDefault(i => (string)i["number"] == (string)l["No"])
                ?? throw ErpException.RecordNotFound("Item", "No.='" + l["No"] + "'") : null;
            l["Description"] = l["Description"] ?? item?["description"] ?? "";
            l["Line_Amount"] = N(decimal.Round(D(l["Quantity"]) * D(l["Direct_Unit_Cost"]), 2));
            h["Amount"] = h["Amount_Including_VAT"] = N(D(h["Amount"]) + D(l["Line_Amount"]));
            Company.Stamp(h);
            return l;
        }

        /// <summary>
        /// A line of a credit memo of the native page, posted on the purchase line page (the API's purchaseOrderLines):
        /// one table, so it is stored once, on the native subform under that page's field names.
        /// </summary>
        static JToken CreditMemoLineOnPurchaseLines(Company c, JObject l)
        {
            var names = new Dictionary<string, string> { ["type"] = "Type", ["documentType"] = "Document_Type", ["documentNumber"] = "Document_No", ["lineNumber"] = "Line_No",
                ["number"] = "No", ["description"] = "Description", ["quantity"] = "Quantity", ["directUnitCost"] = "Direct_Unit_Cost", ["unitCostLcy"] = "Unit_Cost_LCY" };
            var native = new JObject(l.Properties().Where(p => names.ContainsKey(p.Name)).Select(p => new JProperty(names[p.Name], p.Value)));
            return c.Add("PurchaseCreditMemoSubform", (JObject)NewCreditMemoLine(c, native));
        }

        /// <summary>
        /// After a purchase line is inserted, changed or deleted: a new quantity sets the quantity to
        /// receive (what is open), a new quantity or quantity to receive the quantity to invoice
        /// (received and to receive, less invoiced); a new line, quantity or cost the line amount and
        /// the header's totals; an order's statistics are brought up to date.
        /// </summary>
        static void PurchaseLineChanged(Company c, JObject l, JObject changes)
        {
            if (changes == null) c.Remove(PurchLines, l);
            changes = changes ?? l;
            bool order = (string)l["documentType"] == "Order", quantity = changes["quantity"] != null && l != changes;
            if (quantity && order && changes["qtyToReceive"] == null) l["qtyToReceive"] = D(l["quantity"]) - D(l["quantityReceived"]);
            if ((quantity || changes["qtyToReceive"] != null) && changes["qtyToInvoice"] == null)
                l["qtyToInvoice"] = order ? D(l["qtyToReceive"]) + D(l["quantityReceived"]) - D(l["quantityInvoiced"]) : D(l["quantity"]);
            foreach (var f in new[] { "quantity", "qtyToReceive", "qtyToInvoice" }) l[f] = N(D(l[f]));
            l["qtyToReceiveBase"] = N(D(l["qtyToReceive"]) * D(l["qtyPerUnitOfMeasure"]));
            l["qtyToInvoiceBase"] = N(D(l["qtyToInvoice"]) * D(l["qtyPerUnitOfMeasure"]));
            var h = PurchaseHeader(c, (string)l["documentNumber"], (string)l["documentType"]);
            if (l == changes || changes["quantity"] != null || changes["directUnitCost"] != null)
            {
                l["lineAmount"] = l["amount"] = N(decimal.Round(D(l["quantity"]) * D(l["directUnitCost"]), 2));
                var lines = PurchaseLines(c, h);
                h["amount"] = N(lines.Sum(x => D(x["lineAmount"])));
                h["amountIncludingVAT"] = N(lines.Sum(x => decimal.Round(D(x["lineAmount"]) * (1 + D(x["vatPercent"]) / 100), 2)));
                Company.Stamp(h);
            }
            UpdatePurchaseStatistics(c, h);
        }

        /// <summary>The statistics page of an order: the totals of what the next invoice posting would invoice.</summary>
        static void UpdatePurchaseStatistics(Company c, JObject h)
        {
            if ((string)h["documentType"] != "Order") return;
            var s = c.Records("PurchaseOrderStatistics").FirstOrDefault(r => (string)r["No"] == (string)h["number"])
                ?? c.Add("PurchaseOrderStatistics", new JObject { ["Document_Type"] = "Order", ["No"] = h["number"] });
            s["TotalInclVAT_Invoicing"] = N(PurchaseLines(c, h).Sum(l => decimal.Round(decimal.Round(D(l["qtyToInvoice"]) * D(l["directUnitCost"]), 2) * (1 + D(l["vatPercent"]) / 100), 2)));
            Company.Stamp(s);
        }

        static JToken SetPurchaseStatus(Company c, JObject body, string status)
        {
            var h = PurchaseHeader(c, (string)body["PurchaseDocNo"]);
            h["status"] = status;
            Company.Stamp(h);
            return body;
        }

        /// <summary>
        /// Posts the receipt of an order: each line's quantity to receive (at most what is still open)
        /// becomes a line of a new posted receipt numbered from the series and is added to the
        /// quantity received; the quantities to receive and invoice are set again from what is left.
        /// Drop shipment lines ship their sales order lines (posted sales shipments, listed in salesSipmentNo).
        /// </summary>
        static JToken PostPurchaseReceipt(Company c, JObject body)
        {
            var h = PurchaseHeader(c, (string)body["PurchaseDocNo"], "Order");
            var all = PurchaseLines(c, h);
            var lines = all.Where(l => D(l["qtyToReceive"]) != 0).ToList();
            if (lines.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            foreach (var l in lines)
                if (D(l["qtyToReceive"]) > D(l["quantity"]) - D(l["quantityReceived"]))
                    throw new ErpException(400, "Application_DialogException", "You cannot receive more than " + N(D(l["quantity"]) - D(l["quantityReceived"])) + " units on line " + l["lineNumber"] + ".");
            var no = c.NextNo("P-RCPT");
            var dropShip = lines.Where(l => (bool?)l["dropShipment"] == true).GroupBy(l => (string)l["salesOrderNumber"]).Select(g => ErpServer.PostSalesShipment(c, g.Key, false,
                g.ToDictionary(l => Json.Text(l["salesOrderLineNumber"]), l => D(l["qtyToReceive"]))).Item1).ToList();
            c.Add("PostedPurchaseReceipt", new JObject
            {
                ["number"] = no, ["orderNo"] = h["number"], ["buyFromVendorNumber"] = h["buyFromVendorNumber"], ["vendorShipmentNo"] = h["vendorShipmentNo"],
                ["postingDate"] = h["postingDate"], ["locationCode"] = h["locationCode"],
                ["PostedPurchaseReceiptLines"] = new JArray(lines.Select(l => new JObject { ["documentNumber"] = no, ["lineNumber"] = l["lineNumber"], ["type"] = l["type"],
                    ["number"] = l["number"], ["quantity"] = l["qtyToReceive"], ["orderNo"] = h["number"], ["orderLineNo"] = l["lineNumber"] }))
            });
            lines.ForEach(l => l["quantityReceived"] = N(D(l["quantityReceived"]) + D(l["qtyToReceive"])));
            foreach (var l in all)
            {
                l["completelyReceived"] = D(l["quantityReceived"]) == D(l["quantity"]);
                PurchaseLineChanged(c, l, new JObject { ["qtyToReceive"] = l["qtyToReceive"] = D(l["quantity"]) - D(l["quantityReceived"]) });
                Company.Stamp(l);
            }
            h["lastReceivingNo"] = no;
            Company.Stamp(h);
            return new JObject { ["PurchaseDocNo"] = h["number"], ["number"] = no, ["salesSipmentNo"] = string.Join(";", dropShip) };
        }

        /// <summary>
        /// Posts the invoice of an order: the vendor invoice number must be given and new for the
        /// vendor; each line's quantity to invoice, as far as it is received and not yet invoiced,
        /// goes to a new posted invoice numbered from the series and is added to the quantity invoiced.
        /// </summary>
        static JToken PostPurchaseInvoice(Company c, JObject body)
        {
            var h = PurchaseHeader(c, (string)body["PurchaseDocNo"], "Order");
            if (string.IsNullOrEmpty((string)h["vendorInvoiceNo"]))
                throw new ErpException(400, "Application_DialogException", "Vendor Invoice No. must have a value in Purchase Header: Document Type=Order, No.=" + h["number"] + ".");
            if (c.Records("PRIVARAPostedPurInvDoc").Any(i => (string)i["vendorInvoiceNo"] == (string)h["vendorInvoiceNo"] && (string)i["buyFromVendorNumber"] == (string)h["buyFromVendorNumber"]))
                throw new ErpException(400, "Application_DialogException", "Purchase Invoice " + h["vendorInvoiceNo"] + " already exists for this vendor.");
            var all = PurchaseLines(c, h);
            var lines = all.Select(l => new { l, q = System.Math.Min(D(l["qtyToInvoice"]), D(l["quantityReceived"]) - D(l["quantityInvoiced"])) }).Where(x => x.q > 0).ToList();
            if (lines.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            var no = c.NextNo("P-INV+");
            var posted = lines.Select(x => new JObject { ["documentNumber"] = no, ["lineNumber"] = x.l["lineNumber"], ["type"] = x.l["type"], ["number"] = x.l["number"],
                ["quantity"] = N(x.q), ["directUnitCost"] = x.l["directUnitCost"], ["lineAmount"] = N(decimal.Round(x.q * D(x.l["directUnitCost"]), 2)), ["vatPercent"] = x.l["vatPercent"] }).ToList();
            c.Add("PRIVARAPostedPurInvDoc", new JObject
            {
                ["number"] = no, ["orderNo"] = h["number"], ["buyFromVendorNumber"] = h["buyFromVendorNumber"], ["vendorInvoiceNo"] = h["vendorInvoiceNo"],
                ["postingDate"] = h["postingDate"], ["documentDate"] = h["documentDate"], ["amount"] = N(posted.Sum(l => D(l["lineAmount"]))),
                ["amountIncludingVAT"] = N(posted.Sum(l => decimal.Round(D(l["lineAmount"]) * (1 + D(l["vatPercent"]) / 100), 2))), ["PRIVARAPostedPurInvLines"] = new JArray(posted)
            });
            lines.ForEach(x => x.l["quantityInvoiced"] = N(D(x.l["quantityInvoiced"]) + x.q));
            foreach (var l in all)
            {
                PurchaseLineChanged(c, l, new JObject { ["qtyToReceive"] = l["qtyToReceive"] });
                Company.Stamp(l);
            }
            h["lastPostingNo"] = no;
            Company.Stamp(h);
            return new JObject { ["PurchaseDocNo"] = h["number"], ["number"] = no };
        }

        /// <summary>The line of the warehouse receipt page that an API warehouse receipt line shows.</summary>
        static JObject WhseReceiptPageLine(Company c, JObject l) =>
            (c.Records("WarehouseReceipt").FirstOrDefault(r => (string)r["No"] == (string)l["documentNumber"])?["WarehouseReceiptWhseReceiptLines"] as JArray)
            ?.OfType<JObject>().FirstOrDefault(p => Company.Same(p["Line_No"], Json.Text(l["lineNumber"])));

        /// <summary>
        /// Posts a warehouse receipt: the quantities to receive of its lines become the quantities to
        /// receive of their source orders (purchase orders, inbound transfers), whose receipts are posted; a posted warehouse receipt
        /// numbered from the series records them; the lines' quantities received and outstanding follow.
        /// Fully received lines are removed, and the receipt with them when none is left; otherwise
        /// it is partially received.
        /// </summary>
        static JToken PostWarehouseReceipt(Company c, JObject body)
        {
            var no = (string)body["input"]["No"];
            var wr = c.Records("WarehouseReceipt").FirstOrDefault(r => (string)r["No"] == no) ?? throw ErpException.RecordNotFound("Warehouse Receipt Header", "No.='" + no + "'");
            var lines = c.Records("whseReceiptLines").Where(l => (string)l["documentNumber"] == no).ToList();
            var posting = lines.Where(l => D(l["qtyToReceive"]) != 0).ToList();
            if (posting.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            foreach (var l in posting)
                if (D(l["qtyToReceive"]) > D(l["quantity"]) - D(l["qtyReceived"]))
                    throw new ErpException(400, "Application_DialogException", "You cannot receive more than " + N(D(l["quantity"]) - D(l["qtyReceived"])) + " units on line " + l["lineNumber"] + ".");
            foreach (var order in posting.GroupBy(l => ((string)l["sourceDocument"], (string)l["sourceNo"])))
            {
                JValue Qty(JObject sourceLine) => N(order.Where(l => Company.Same(l["sourceLineNo"], Json.Text(sourceLine["lineNumber"]))).Sum(l => D(l["qtyToReceive"])));
                if (order.Key.Item1 == "Inbound Transfer")
                {
                    foreach (var tl in c.Records("PRIVARATransferOrderLine").Where(t => (string)t["documentNumber"] == order.Key.Item2)) { tl["qtytoReceive"] = Qty(tl); Company.Stamp(tl); }
                    ErpServer.PostTransferReceipt(c, order.Key.Item2);
                    continue;
                }
                foreach (var pl in PurchaseLines(c, PurchaseHeader(c, order.Key.Item2, "Order")))
                    PurchaseLineChanged(c, pl, new JObject { ["qtyToReceive"] = pl["qtyToReceive"] = Qty(pl) });
                PostPurchaseReceipt(c, new JObject { ["PurchaseDocNo"] = order.Key.Item2 });
            }
            var posted = c.NextNo("WHSE-RCPT+");
            c.Add("PostedWhseReceipt", new JObject
            {
                ["No"] = posted, ["Whse_Receipt_No"] = no, ["Location_Code"] = wr["Location_Code"], ["Posting_Date"] = wr["Posting_Date"],
                ["PostedWhseReceiptLines"] = new JArray(posting.Select(l => new JObject { ["No"] = posted, ["Line_No"] = l["lineNumber"], ["Item_No"] = l["number"],
                    ["Quantity"] = l["qtyToReceive"], ["Source_No"] = l["sourceNo"], ["Source_Line_No"] = l["sourceLineNo"] }))
            });
            foreach (var l in posting)
            {
                l["qtyReceived"] = N(D(l["qtyReceived"]) + D(l["qtyToReceive"]));
                l["qtyOutstanding"] = N(D(l["quantity"]) - D(l["qtyReceived"]));
                l["qtyToReceive"] = 0;
                Company.Stamp(l);
                var page = WhseReceiptPageLine(c, l);
                if (D(l["qtyOutstanding"]) == 0) { c.Remove("whseReceiptLines", l); page?.Remove(); }
                else if (page != null) page["Qty_to_Receive"] = 0;
            }
            wr["Document_Status"] = lines.All(l => D(l["qtyReceived"]) == D(l["quantity"])) ? "Completely Received" : "Partially Received";
            Company.Stamp(wr);
            if ((string)wr["Document_Status"] == "Completely Received") c.Remove("WarehouseReceipt", wr);
            return new JObject { ["No"] = posted, ["Document_Status"] = wr["Document_Status"] };
        }
    }
}
