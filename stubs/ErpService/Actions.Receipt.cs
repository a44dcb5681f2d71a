// Stand-in for the ERP web service used by the plug-in's tests and example:
// receiving: the command page that posts transfer receipts from the transfer lines' quantities to
// receive, with a number from the company's number series.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer
    {
        partial void RegisterReceiptHandlers()
        {
            Commands["PRIVARACreateTranferRpt"] = (c, b) => { b["number"] = PostTransferReceipt(c, (string)b["TransferDocNo"]); return b; };
        }

        static decimal Dec(JObject r, string field) => (decimal?)r[field] ?? 0;

        static ErpException Dialog(string message) => new ErpException(400, "Application_DialogException", message);

        /// <summary>Posts a receipt of a released transfer order: the lines' quantities to receive, each within what is in transit.</summary>
        internal static string PostTransferReceipt(Company c, string no)
        {
            var head = c.Records("PRIVARATransferOrder").FirstOrDefault(r => (string)r["number"] == no)
                ?? throw new ErpException(404, "BadRequest_NotFound", "The transfer order " + no + " does not exist.");
            if ((string)head["status"] != "Released") throw Dialog("Status must be equal to 'Released' in Transfer Header: No.=" + no + ".");
            decimal Open(JObject l) => Dec(l, "quantityShipped") - Dec(l, "quantityReceived");
            var post = c.Records("PRIVARATransferOrderLine").Where(l => (string)l["documentNumber"] == no && Dec(l, "derivedFromLineNo") == 0)
                .Select(l => (Line: l, Qty: Dec(l, "qtytoReceive"))).Where(x => x.Qty != 0).ToList();
            if (post.Count == 0) throw Dialog("There is nothing to post.");
            var over = post.FirstOrDefault(x => x.Qty < 0 || x.Qty > Open(x.Line)).Line;
            if (over != null) throw Dialog("You cannot receive more than " + Open(over) + " units on line " + over["lineNumber"] + " (item " + over["number"] + ").");
            string doc = c.NextNo("T-RCPT");
            c.Add("PostedTransferReceipt", new JObject
            {
                ["No"] = doc, ["Transfer_Order_No"] = no, ["Transfer_from_Code"] = head["transferfromCode"], ["Transfer_to_Code"] = head["transfertoCode"],
                ["Posting_Date"] = head["postingDate"],
                ["Lines"] = new JArray(post.Select(x => new JObject { ["Line_No"] = x.Line["lineNumber"], ["Item_No"] = x.Line["number"], ["Quantity"] = Json.Number(x.Qty) }))
            });
            foreach (var (l, q) in post)
            {
                l["quantityReceived"] = Json.Number(Dec(l, "quantityReceived") + q);
                l["qtytoShip"] = Json.Number(Dec(l, "quantity") - Dec(l, "quantityShipped"));
                l["qtytoReceive"] = Json.Number(Dec(l, "quantityShipped") - Dec(l, "quantityReceived"));
                Company.Stamp(l);
            }
            head["lastReceiptNo"] = doc;
            Company.Stamp(head);
            return doc;
        }
    }
}
