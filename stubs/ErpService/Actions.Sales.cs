// Stand-in for the ERP web service used by the plug-in's tests and example:
// what the ERP does when an 850 becomes a sales order, quote or invoice, a customer or a transfer order:
// numbers from the number series, lines priced from the items, comments,
// totals, release and reopen, invoice posting, and records deleted together with what belongs to them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer
    {
        partial void RegisterSalesHandlers() => SalesHandlers.Register(this);
    }

    static class SalesHandlers
    {
        const string SalesDoc = "PRIVARASalesDocument", SalesLines = "PRIVARASalesDocumentLines", SalesComments = "PRIVARACreateSOComments";
        const string Transfers = "PRIVARATransferOrder", TransferLines = "PRIVARATransferOrderLine";

        public static void Register(ErpServer s)
        {
            // A customer card and the customer list are pages of one table: a new customer is listed too, and leaves the list with its card.
            s.Commands["PRIVARACustomerDetail"] = (c, o) => Numbered(c, "PRIVARACustomerDetail", o, "CUST", "Customer", "number", x =>
            {
                x["searchName"] = Str(x, "name").ToUpperInvariant();
                c.Add("PRIVARACustomerList", Blank(c, "PRIVARACustomerList", Copy(x)));
            });
            s.Commands[SalesDoc] = SalesHeader;
            s.Commands[SalesLines] = SalesLine;
            s.Commands[SalesComments] = SalesComment;
            s.Commands["PRIVARAReleaseSODoc"] = ReleaseSales;
            s.Commands["PRIVARAReOpenSODoc"] = (c, o) => { SetStatus(SalesDocument(c, o), "Open"); return null; };
            s.UnboundActions["PRIVARASales_CompleteCreation"] = (c, b) => { Totals(c, Header(c, Str(b["input"], "Document_Type"), Str(b["input"], "No"))); return null; };
            s.BoundActions[SalesDoc + "/PostToInv"] = PostInvoice;
            s.Triggers[SalesDoc] = (c, h, f) => { if (f == null) DeleteSalesDoc(c, h); };
            s.Triggers[SalesLines] = SalesLineChanged;
            s.Triggers["PRIVARACustomerDetail"] = (c, r, f) => { if (f == null) c.Records("PRIVARACreateShipToAddress").Where(a => Str(a, "customerNo") == Str(r, "number"))
                .Concat(c.Records("PRIVARADefaultDimension").Where(d => Num(d, "Table_ID") == 18 && Str(d, "No") == Str(r, "number")))
                .Concat(c.Records("PRIVARACustomerList").Where(l => Str(l, "number") == Str(r, "number"))).ToList()
                .ForEach(a => { foreach (var set in new[] { "PRIVARACreateShipToAddress", "PRIVARADefaultDimension", "PRIVARACustomerList" }) c.Remove(set, a); }); };
            s.Commands[Transfers] = TransferOrder;
            s.Triggers[Transfers] = (c, t, f) => { if (f == null) c.Records(TransferLines).Where(l => Str(l, "documentNumber") == Str(t, "number")).ToList().ForEach(l => c.Remove(TransferLines, l)); };
            s.UnboundActions["PRIVARATransfer_Release"] = ReleaseTransfer;
            s.UnboundActions["PRIVARATransfer_Reopen"] = (c, b) => { SetStatus(Transfer(c, Str(b["input"], "No")), "Open"); return null; };
        }

        /// <summary>A sales header takes its lines and comments along.</summary>
        static void DeleteSalesDoc(Company c, JObject h) =>
            DocLines(c, h).Concat(c.Records(SalesComments).Where(m => Str(m, "documentType") == Str(h, "documentType") && Str(m, "number") == Str(h, "number"))).ToList()
                .ForEach(r => { c.Remove(SalesLines, r); c.Remove(SalesComments, r); });

        static string Str(JToken o, string field) => Json.Text(o?[field]) ?? "";
        static decimal Num(JToken o, string field) => Json.Value(o[field]) is decimal d ? d : 0;
        static ErpException Missing(string table, string ids) => new ErpException(400, "Internal_RecordNotFound", "The " + table + " does not exist. Identification fields and values: " + ids);

        /// <summary>A new record carries every field of its page: the fields the set's records have are added blank where missing.</summary>
        static JObject Blank(Company c, string set, JObject o)
        {
            foreach (var p in c.Records(set).SelectMany(r => r.Properties()).Where(p => !p.Name.StartsWith("@") && p.Name != "id" && !(p.Value is JContainer)))
                if (o[p.Name] == null) o[p.Name] = Json.Empty(p.Value);
            return o;
        }

        /// <summary>Gives a new record the next number of the series when it has none; a number in use is refused.</summary>
        static JObject Numbered(Company c, string set, JObject o, string series, string table, string key, Action<JObject> fill, Func<JObject, bool> same = null)
        {
            if (Str(o, key) == "") o[key] = c.NextNo(series);
            else if (c.Records(set).Any(r => Str(r, key) == Str(o, key) && (same == null || same(r))))
                throw new ErpException(400, "Internal_EntityWithSameKeyExists", "The " + table + " already exists. Identification fields and values: No.='" + Str(o, key) + "'");
            fill(o);
            return Blank(c, set, o);
        }

        static JObject Header(Company c, string type, string no) =>
            c.Records(SalesDoc).FirstOrDefault(h => Str(h, "documentType") == type && Str(h, "number") == no)
            ?? throw Missing("Sales Header", "Document Type='" + type + "',No.='" + no + "'");

        static List<JObject> DocLines(Company c, JObject h) =>
            c.Records(SalesLines).Where(l => Str(l, "documentType") == Str(h, "documentType") && Str(l, "documentNumber") == Str(h, "number")).ToList();

        static JObject Item(Company c, string no) =>
            c.Records("PRIVARAItemDetail").FirstOrDefault(i => Str(i, "number") == no) ?? throw Missing("Item", "No.='" + no + "'");

        /// <summary>Header POST: the number from the series of its document type, the customer's name and the ship-to address of its code.</summary>
        static JToken SalesHeader(Company c, JObject h)
        {
            string type = Str(h, "documentType"), cust = Str(h, "sellToCustomerNumber");
            var series = new Dictionary<string, string> { ["Order"] = "S-ORD", ["Quote"] = "S-QUO", ["Invoice"] = "S-INV" };
            if (!series.ContainsKey(type)) throw new ErpException(400, "BadRequest", "Document Type '" + type + "' cannot be created here.");
            var customer = c.Records("PRIVARACustomerList").FirstOrDefault(r => Str(r, "number") == cust) ?? throw Missing("Customer", "No.='" + cust + "'");
            return Numbered(c, SalesDoc, h, series[type], "Sales Header", "number", x =>
            {
                x["status"] = "Open";
                x["sellToCustomerName"] = customer["name"];
                if (Str(x, "documentDate") == "") x["documentDate"] = Str(x, "orderDate") != "" ? Str(x, "orderDate") : DateTime.Today.ToString("yyyy-MM-dd");
                var shipTo = Str(x, "shipToCode") == "" ? null : c.Records("PRIVARAShiptoAddress").FirstOrDefault(a => Str(a, "number") == cust && Str(a, "code") == Str(x, "shipToCode"))
                    ?? c.Records("PRIVARACreateShipToAddress").FirstOrDefault(a => Str(a, "customerNo") == cust && Str(a, "code") == Str(x, "shipToCode"))
                    ?? throw Missing("Ship-to Address", "Customer No.='" + cust + "',Code='" + Str(x, "shipToCode") + "'");
                if (shipTo != null)
                    foreach (var f in new[] { "name", "address", "address2", "city", "postCode", "county", "countryRegionCode" })
                        if (Str(x, "shipTo" + char.ToUpper(f[0]) + f.Substring(1)) == "") x["shipTo" + char.ToUpper(f[0]) + f.Substring(1)] = Str(shipTo, f);
            }, r => Str(r, "documentType") == type);
        }

        /// <summary>Line POST: an item line takes the item's description and unit price unless given; quantities to ship and invoice are the quantity.</summary>
        static JToken SalesLine(Company c, JObject l)
        {
            var h = Header(c, Str(l, "documentType"), Str(l, "documentNumber"));
            if (Str(h, "status") != "Open") throw new ErpException(400, "Application_FieldValidationException", "Status must be equal to 'Open' in Sales Header: Document Type=" + Str(h, "documentType") + ", No.=" + Str(h, "number") + ". Current value is '" + Str(h, "status") + "'.");
            if (Str(l, "type") == "Item")
            {
                var item = Item(c, Str(l, "number"));
                if (l["description"] == null) l["description"] = item["description"];
                if (l["unitPrice"] == null) l["unitPrice"] = item["unitPrice"];
            }
            if (l["lineNumber"] == null) l["lineNumber"] = DocLines(c, h).Select(x => (int)Num(x, "lineNumber")).DefaultIfEmpty(0).Max() + 10000;
            if (DocLines(c, h).Any(x => Num(x, "lineNumber") == Num(l, "lineNumber")))
                throw new ErpException(400, "Internal_EntityWithSameKeyExists", "The Sales Line already exists. Identification fields and values: Document No.='" + Str(h, "number") + "',Line No.='" + Str(l, "lineNumber") + "'");
            l["qtyToShip"] = l["qtyToInvoice"] = l["quantity"] ?? 0;
            l["lineAmount"] = l["amount"] = decimal.Round(Num(l, "quantity") * Num(l, "unitPrice"), 2);
            return Blank(c, SalesLines, l);
        }

        /// <summary>
        /// After a line is changed: a new quantity sets the quantities to ship (what is open) and to invoice
        /// (to ship and shipped, less invoiced); a new quantity or unit price the line amount, and the
        /// header's amounts follow its lines.
        /// </summary>
        static void SalesLineChanged(Company c, JObject l, JObject changes)
        {
            if (changes == null || changes == l || changes["quantity"] == null && changes["unitPrice"] == null) return;
            if (changes["quantity"] != null && changes["qtyToShip"] == null) l["qtyToShip"] = Json.Number(Num(l, "quantity") - Num(l, "quantityShipped"));
            if (changes["quantity"] != null && changes["qtyToInvoice"] == null) l["qtyToInvoice"] = Json.Number(Num(l, "qtyToShip") + Num(l, "quantityShipped") - Num(l, "quantityInvoiced"));
            l["lineAmount"] = l["amount"] = decimal.Round(Num(l, "quantity") * Num(l, "unitPrice"), 2);
            var h = Header(c, Str(l, "documentType"), Str(l, "documentNumber"));
            h["amount"] = DocLines(c, h).Sum(x => Num(x, "lineAmount"));
            h["amountIncludingVAT"] = DocLines(c, h).Sum(x => Num(x, "lineAmount") + decimal.Round(Num(x, "lineAmount") * Num(x, "vatPercent") / 100, 2));
            Company.Stamp(h);
        }

        /// <summary>Comment POST: numbered after the comments of the same document line (0 for the document).</summary>
        static JToken SalesComment(Company c, JObject m)
        {
            if (m["number"] == null) { m["number"] = m["documentNumber"]; m.Remove("documentNumber"); } // deep-inserted with its header
            Header(c, Str(m, "documentType"), Str(m, "number"));
            if (m["documentLineNo"] == null) m["documentLineNo"] = 0;
            if (m["lineNumber"] == null)
                m["lineNumber"] = c.Records(SalesComments).Where(x => Str(x, "documentType") == Str(m, "documentType") && Str(x, "number") == Str(m, "number") && Num(x, "documentLineNo") == Num(m, "documentLineNo"))
                    .Select(x => (int)Num(x, "lineNumber")).DefaultIfEmpty(0).Max() + 10000;
            return Blank(c, SalesComments, m);
        }

        /// <summary>Line amounts from quantity and unit price, the header's amounts from its lines.</summary>
        static void Totals(Company c, JObject h)
        {
            decimal amount = 0, vat = 0;
            foreach (var l in DocLines(c, h))
            {
                var a = decimal.Round(Num(l, "quantity") * Num(l, "unitPrice"), 2);
                if (Num(l, "lineAmount") != a) { l["lineAmount"] = l["amount"] = a; Company.Stamp(l); }
                amount += a;
                vat += decimal.Round(a * Num(l, "vatPercent") / 100, 2);
            }
            h["amount"] = amount;
            h["amountIncludingVAT"] = amount + vat;
            Company.Stamp(h);
        }

        /// <summary>The sales document of a release or reopen command: {SODocNo[, DocType]}.</summary>
        static JObject SalesDocument(Company c, JObject o)
        {
            string no = Str(o, "SODocNo"), type = Str(o, "DocType");
            return c.Records(SalesDoc).FirstOrDefault(x => Str(x, "number") == no && (type == "" || Str(x, "documentType") == type))
                ?? throw Missing("Sales Header", "No.='" + no + "'");
        }

        static void SetStatus(JObject h, string status)
        {
            h["status"] = status;
            Company.Stamp(h);
        }

        /// <summary>PRIVARAReleaseSODoc {SODocNo[, DocType]}: a document with lines to release gets status Released.</summary>
        static JToken ReleaseSales(Company c, JObject o)
        {
            var h = SalesDocument(c, o);
            if (!DocLines(c, h).Any(l => Num(l, "quantity") != 0))
                throw new ErpException(400, "Application_DialogException", "There is nothing to release for the document of type " + Str(h, "documentType") + " with the number " + Str(h, "number") + ".");
            Totals(c, h);
            SetStatus(h, "Released");
            return null;
        }

        /// <summary>NAV.PostToInv on a sales invoice: a posted invoice (series S-INV+, preAssigneNumber = the invoice) with its lines; the invoice is deleted.</summary>
        static JToken PostInvoice(Company c, JObject h)
        {
            var lines = DocLines(c, h).Where(l => Num(l, "quantity") != 0).ToList();
            if (Str(h, "documentType") != "Invoice" || lines.Count == 0)
                throw new ErpException(400, "Application_DialogException", "There is nothing to post for " + Str(h, "documentType") + " " + Str(h, "number") + ".");
            Totals(c, h);
            var posted = Copy(h, "documentType", "status");
            posted["number"] = c.NextNo("S-INV+");
            posted["preAssigneNumber"] = h["number"];
            posted["SystemCreatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            c.Add("PRIVARAPostedInvoice", Blank(c, "PRIVARAPostedInvoice", posted));
            foreach (var l in lines)
            {
                var pl = Copy(l, "documentType", "qtyToShip", "qtyToInvoice");
                pl["documentNumber"] = posted["number"];
                c.Add("PRIVARAPostedInvoiceLine", Blank(c, "PRIVARAPostedInvoiceLine", pl));
            }
            DeleteSalesDoc(c, h);
            c.Remove(SalesDoc, h);
            return null;
        }

        static JObject Copy(JObject r, params string[] drop)
        {
            var o = (JObject)r.DeepClone();
            foreach (var f in drop.Concat(new[] { "@odata.etag", "id" })) o.Remove(f);
            return o;
        }

        /// <summary>Transfer order POST (the API's) with its lines: the number from series T-ORD, lines numbered and taking the item's description and the header's locations.</summary>
        static JToken TransferOrder(Company c, JObject t)
        {
            Numbered(c, Transfers, t, "T-ORD", "Transfer Header", "number", x => x["status"] = "Open");
            int n = 0;
            foreach (var l in (t["transferOrderLines"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var item = Item(c, Str(l, "number"));
                l["documentNumber"] = t["number"];
                if (l["lineNumber"] == null) l["lineNumber"] = n += 10000;
                if (l["description"] == null) l["description"] = item["description"];
                l["transferfromCode"] = t["transferfromCode"];
                l["transfertoCode"] = t["transfertoCode"];
                l["qtytoShip"] = l["quantity"] ?? 0;
                Blank(c, TransferLines, l);
            }
            return t;
        }

        static JObject Transfer(Company c, string no) =>
            c.Records(Transfers).FirstOrDefault(r => Str(r, "number") == no) ?? throw Missing("Transfer Header", "No.='" + no + "'");

        /// <summary>PRIVARATransfer_Release {No}: a transfer order with both locations and lines to ship gets status Released.</summary>
        static JToken ReleaseTransfer(Company c, JObject b)
        {
            var no = Str(b["input"], "No");
            var t = Transfer(c, no);
            if (Str(t, "transferfromCode") == "" || Str(t, "transfertoCode") == "")
                throw new ErpException(400, "Application_FieldValidationException", "Transfer-from Code and Transfer-to Code must have a value in Transfer Header: No.=" + no + ".");
            if (!c.Records(TransferLines).Any(l => Str(l, "documentNumber") == no && Num(l, "quantity") != 0))
                throw new ErpException(400, "Application_DialogException", "There is nothing to release for transfer order " + no + ".");
            SetStatus(t, "Released");
            return null;
        }
    }
}
