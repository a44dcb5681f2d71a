// Stand-in for the ERP web service used by the plug-in's tests and example:
// receiving: the command pages and actions that post purchase receipts and invoices, transfer
// shipments and receipts and warehouse receipts from the documents' lines and quantities to
// receive, ship and invoice, with numbers from the company's number series ("NoSeries").
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer
    {
        partial void RegisterReceiptHandlers()
        {
            Commands["PRIVARACreatePostRpt"] = (c, b) => Number(b, PostPurchaseReceipt(c, (string)b["PurchaseDocNo"], l => Dec(l, "qtyToReceive")));
            Commands["PRIVARACreatePostedPurInv"] = (c, b) => Number(b, PostPurchaseInvoice(c, (string)b["PurchaseDocNo"]));
            Commands["PRIVARACreateTranferRpt"] = (c, b) => Number(b, PostTransferReceipt(c, (string)b["TransferDocNo"]));
            UnboundActions["PRIVARAWarehouseReceipt_Post"] = PostWarehouseReceipt;
        }

        static JObject Number(JObject body, string no)
        {
            body["number"] = no;
            return body;
        }

        static decimal Dec(JObject r, string field) => (decimal?)r[field] ?? 0;

        /// <summary>A quantity as stored: integral values as integers.</summary>
        static JToken Num(decimal d) => d == decimal.Truncate(d) ? new JValue((long)d) : new JValue(d);

        static ErpException Dialog(string message) => new ErpException(400, "Application_DialogException", message);

        static JObject Single(Company c, string set, string what, string no, Func<JObject, bool> match) =>
            c.Records(set).FirstOrDefault(match) ?? throw new ErpException(404, "BadRequest_NotFound", "The " + what + " " + no + " does not exist.");

        /// <summary>The next number of a series: the last number used with its trailing digits counted up.</summary>
        static string NextNo(Company c, string code)
        {
            var s = Single(c, "NoSeries", "No. Series", code, r => (string)r["Code"] == code);
            string last = (string)s["Last_No_Used"];
            int i = last.Length;
            while (i > 0 && char.IsDigit(last[i - 1])) i--;
            string digits = last.Substring(i), next = (long.Parse(digits == "" ? "0" : digits) + 1).ToString();
            s["Last_No_Used"] = last.Substring(0, i) + next.PadLeft(digits.Length, '0');
            Company.Stamp(s);
            return (string)s["Last_No_Used"];
        }

        /// <summary>Checks then applies: the lines with a quantity to post, each within what is open.</summary>
        static List<(JObject Line, decimal Qty)> ToPost(IEnumerable<JObject> lines, Func<JObject, decimal> qty, Func<JObject, decimal> open, string what)
        {
            var post = lines.Select(l => (Line: l, Qty: qty(l))).Where(x => x.Qty != 0).ToList();
            if (post.Count == 0) throw Dialog("There is nothing to post.");
            var over = post.FirstOrDefault(x => x.Qty < 0 || x.Qty > open(x.Line));
            if (over.Line != null)
                throw Dialog("You cannot " + what + " more than " + open(over.Line) + " units on line " + over.Line["lineNumber"] + " (item " + over.Line["number"] + ").");
            return post;
        }

        static JObject PurchaseOrder(Company c, string no) =>
            Single(c, "PRIVARAPurchaseOrderDoc", "purchase order", no, r => (string)r["documentType"] == "Order" && (string)r["number"] == no);

        static IEnumerable<JObject> PurchaseLines(Company c, string no) =>
            c.Records("PRIVARAPurchaseOrderDocLines").Where(l => (string)l["documentType"] == "Order" && (string)l["documentNumber"] == no);

        /// <summary>Posts a receipt of the order's lines by the given quantities; the order's lines count them as received.</summary>
        static string PostPurchaseReceipt(Company c, string no, Func<JObject, decimal> qty)
        {
            var head = PurchaseOrder(c, no);
            var post = ToPost(PurchaseLines(c, no), qty, l => Dec(l, "quantity") - Dec(l, "quantityReceived"), "receive");
            string rcpt = NextNo(c, "P-RCPT");
            c.Add("PostedPurchaseReceipt", new JObject
            {
                ["No"] = rcpt, ["Order_No"] = no, ["Buy_from_Vendor_No"] = head["buyFromVendorNumber"], ["Posting_Date"] = head["postingDate"],
                ["Lines"] = new JArray(post.Select(x => new JObject { ["Line_No"] = x.Line["lineNumber"], ["No"] = x.Line["number"], ["Quantity"] = Num(x.Qty) }))
            });
            foreach (var (l, q) in post)
            {
                l["quantityReceived"] = Num(Dec(l, "quantityReceived") + q);
                l["qtyToReceive"] = Num(Dec(l, "quantity") - Dec(l, "quantityReceived"));
                l["completelyReceived"] = Dec(l, "qtyToReceive") == 0;
                Company.Stamp(l);
            }
            head["lastReceivingNo"] = rcpt;
            Company.Stamp(head);
            return rcpt;
        }

        /// <summary>Posts an invoice of the received quantities to invoice.</summary>
        static string PostPurchaseInvoice(Company c, string no)
        {
            var head = PurchaseOrder(c, no);
            var post = ToPost(PurchaseLines(c, no), l => Dec(l, "qtyToInvoice"), l => Dec(l, "quantityReceived") - Dec(l, "quantityInvoiced"), "invoice");
            string inv = NextNo(c, "P-INV");
            c.Add("PRIVARAPostedPurInvDoc", new JObject
            {
                ["number"] = inv, ["orderNo"] = no, ["buyFromVendorNumber"] = head["buyFromVendorNumber"], ["vendorInvoiceNo"] = head["vendorInvoiceNo"],
                ["postingDate"] = head["postingDate"], ["amount"] = Num(post.Sum(x => x.Qty * Dec(x.Line, "directUnitCost")))
            });
            foreach (var (l, q) in post)
            {
                l["quantityInvoiced"] = Num(Dec(l, "quantityInvoiced") + q);
                l["qtyToInvoice"] = 0;
                Company.Stamp(l);
            }
            head["lastPostingNo"] = inv;
            Company.Stamp(head);
            return inv;
        }

        /// <summary>Posts a receipt (qtytoReceive of what is in transit) of a released transfer order.</summary>
        static string PostTransferReceipt(Company c, string no)
        {
            var head = Single(c, "PRIVARATransferOrder", "transfer order", no, r => (string)r["number"] == no);
            if ((string)head["status"] != "Released") throw Dialog("Status must be equal to 'Released' in Transfer Header: No.=" + no + ".");
            var post = ToPost(c.Records("PRIVARATransferOrderLine").Where(l => (string)l["documentNumber"] == no && Dec(l, "derivedFromLineNo") == 0),
                l => Dec(l, "qtytoReceive"), l => Dec(l, "quantityShipped") - Dec(l, "quantityReceived"), "receive");
            string doc = NextNo(c, "T-RCPT");
            c.Add("PostedTransferReceipt", new JObject
            {
                ["No"] = doc, ["Transfer_Order_No"] = no, ["Transfer_from_Code"] = head["transferfromCode"], ["Transfer_to_Code"] = head["transfertoCode"],
                ["Posting_Date"] = head["postingDate"],
                ["Lines"] = new JArray(post.Select(x => new JObject { ["Line_No"] = x.Line["lineNumber"], ["Item_No"] = x.Line["number"], ["Quantity"] = Num(x.Qty) }))
            });
            foreach (var (l, q) in post)
            {
                l["quantityReceived"] = Num(Dec(l, "quantityReceived") + q);
                l["qtytoShip"] = Num(Dec(l, "quantity") - Dec(l, "quantityShipped"));
                l["qtytoReceive"] = Num(Dec(l, "quantityShipped") - Dec(l, "quantityReceived"));
                Company.Stamp(l);
            }
            head["lastReceiptNo"] = doc;
            Company.Stamp(head);
            return doc;
        }

        /// <summary>
        /// Posts a warehouse receipt: the purchase orders of its lines are received by the lines'
        /// quantities to receive, a posted warehouse receipt is made, fully received lines go and
        /// the receipt itself goes once nothing is left. Input: No.
        /// </summary>
        static JToken PostWarehouseReceipt(Company c, JObject body)
        {
            string no = (string)body["input"]["No"];
            var head = Single(c, "WarehouseReceipt", "warehouse receipt", no, r => (string)r["No"] == no);
            var post = ToPost(c.Records("whseReceiptLines").Where(l => (string)l["documentNumber"] == no), l => Dec(l, "qtyToReceive"),
                l => Dec(l, "quantity") - Dec(l, "qtyReceived"), "receive");
            foreach (var order in post.GroupBy(x => (string)x.Line["sourceNo"]))
                PostPurchaseReceipt(c, order.Key, l => order.Where(x => Company.Same(x.Line["sourceLineNo"], Json.Text(l["lineNumber"]))).Sum(x => x.Qty));
            string posted = NextNo(c, "WHSE-RCPT");
            c.Add("PostedWhseReceipt", new JObject
            {
                ["No"] = posted, ["Whse_Receipt_No"] = no, ["Location_Code"] = head["Location_Code"], ["Posting_Date"] = head["Posting_Date"],
                ["Lines"] = new JArray(post.Select(x => new JObject { ["Line_No"] = x.Line["lineNumber"], ["Item_No"] = x.Line["number"], ["Source_No"] = x.Line["sourceNo"], ["Source_Line_No"] = x.Line["sourceLineNo"], ["Quantity"] = Num(x.Qty) }))
            });
            foreach (var (l, q) in post)
            {
                l["qtyReceived"] = Num(Dec(l, "qtyReceived") + q);
                l["qtyToReceive"] = 0;
                l["qtyOutstanding"] = Num(Dec(l, "quantity") - Dec(l, "qtyReceived"));
                Company.Stamp(l);
                if (Dec(l, "qtyOutstanding") == 0)
                {
                    c.Remove("whseReceiptLines", l);
                    (head["WarehouseReceiptWhseReceiptLines"] as JArray)?.OfType<JObject>().Where(n => Company.Same(n["Line_No"], Json.Text(l["lineNumber"]))).ToList().ForEach(n => n.Remove());
                }
            }
            bool done = !c.Records("whseReceiptLines").Any(l => (string)l["documentNumber"] == no);
            if (done) c.Remove("WarehouseReceipt", head);
            else
            {
                head["Document_Status"] = "Partially Received";
                Company.Stamp(head);
            }
            return new JObject { ["No"] = no, ["PostedWhseReceiptNo"] = posted, ["Document_Status"] = done ? "Completely Received" : "Partially Received" };
        }
    }
}
