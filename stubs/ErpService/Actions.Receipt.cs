// Stand-in for the ERP web service used by the plug-in's tests and example:
// receiving: the command page that posts transfer receipts from the transfer lines' quantities to
// receive, with a number from the company's number series.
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
            Commands["PRIVARACreateTranferRpt"] = (c, b) => Number(b, PostTransferReceipt(c, (string)b["TransferDocNo"]));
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

        /// <summary>Posts a receipt (qtytoReceive of what is in transit) of a released transfer order.</summary>
        static string PostTransferReceipt(Company c, string no)
        {
            var head = Single(c, "PRIVARATransferOrder", "transfer order", no, r => (string)r["number"] == no);
            if ((string)head["status"] != "Released") throw Dialog("Status must be equal to 'Released' in Transfer Header: No.=" + no + ".");
            var post = ToPost(c.Records("PRIVARATransferOrderLine").Where(l => (string)l["documentNumber"] == no && Dec(l, "derivedFromLineNo") == 0),
                l => Dec(l, "qtytoReceive"), l => Dec(l, "quantityShipped") - Dec(l, "quantityReceived"), "receive");
            string doc = c.NextNo("T-RCPT");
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
    }
}
