// Stand-in for the ERP web service used by the plug-in's tests and example:
// the shipment postings of a 945 (sales order shipment and invoice, transfer shipment, warehouse
// shipment) and the lot assignments they carry, computed from the stored documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer
    {
        partial void RegisterShipmentHandlers()
        {
            Commands["PRIVARACreateSalesLotSerial"] = (c, b) => { ShipAssignLot(c, b, 37); return null; };
            Commands["PRIVARACreateTransferToLotSerial"] = (c, b) => { ShipAssignLot(c, b, 5741); return null; };
            Commands["PRIVARACreatePurLotSerial"] = (c, b) => { ShipAssignLot(c, b, 39); return null; };
            BoundActions["PRIVARASalesDocument/PostToShip"] = (c, h) => { PostSalesShipment(c, (string)h["number"], false, null); return null; };
            BoundActions["PRIVARASalesDocument/PostToShipAndInv"] = (c, h) => { PostSalesShipment(c, (string)h["number"], true, null); return null; };
            Commands["PRIVARACreateShipment"] = (c, b) =>
            {
                var (ship, inv) = PostSalesShipment(c, (string)b["SoNum"], (bool?)b["createInvoice"] == true, null);
                return new JObject { ["SoNum"] = ship, ["createInvoice"] = b["createInvoice"], ["InvoiceNumber"] = inv ?? "" };
            };
            Commands["PRIVARACreateSalesInvoice"] = (c, b) => new JObject { ["SalesOrderNum"] = b["SalesOrderNum"], ["PostedSalesInvoiceNumber"] = PostSalesInvoice(c, (string)b["SalesOrderNum"]) };
            Commands["PRIVARACreateTransferShip"] = (c, b) => new JObject { ["TransferDocNo"] = b["TransferDocNo"], ["number"] = PostTransferShipment(c, (string)b["TransferDocNo"], null) };
            Commands["PRIVARAPostWhseShip"] = PostWhseShipment;
        }

        // ---- one record as its card page and its list page show it ----

        /// <summary>Pages that show the same table: the card page and the list page.</summary>
        static readonly Dictionary<string, string> ShipTwins = new Dictionary<string, string> { ["PRIVARAWhseShipment"] = "PRIVARAWhseShipmentList" };

        /// <summary>A record with its copies on the twin page: read from the first page that holds it, written to all.</summary>
        class ShipRow
        {
            public List<JObject> Recs;
            public JObject Cur => Recs[0];
            public decimal Dec(string f) => Json.Value(Cur[f]) is decimal d ? d : 0;
            public string Str(string f) => Json.Text(Cur[f]);
            public decimal Base(decimal q) => q * (Dec("qtyPerUnitOfMeasure") > 0 ? Dec("qtyPerUnitOfMeasure") : 1);
            public void Set(string f, JToken v) { foreach (var r in Recs) { r[f] = v.DeepClone(); Company.Stamp(r); } }
        }

        static List<ShipRow> ShipRows(Company c, string set, Func<JObject, bool> pred)
        {
            string Key(JObject r) => Json.Text(r["documentNumber"] ?? r["number"]) + "|" + Json.Text(r["lineNumber"]) + "|" + Json.Text(r["documentType"]);
            var twin = ShipTwins.TryGetValue(set, out var t) ? c.Records(t) : new JObject[0];
            return c.Records(set).Concat(twin).Where(pred).GroupBy(Key).Select(g => new ShipRow { Recs = g.ToList() }).ToList();
        }

        static bool ShipMatch(JObject r, string field, object value) => Company.Same(r[field], Convert.ToString(value, CultureInfo.InvariantCulture));

        /// <summary>
        /// The lines to post with their quantities: the given ones per line number, else each line's
        /// quantity to ship (field qtyField). Nothing to post, or more than a line has open, is an error.
        /// </summary>
        static List<(ShipRow l, decimal q)> ShipPosting(List<ShipRow> lines, Dictionary<string, decimal> given, string qtyField)
        {
            var posting = lines.Select(l => (l, q: given == null ? l.Dec(qtyField) : given.TryGetValue(l.Str("lineNumber"), out var g) ? g : 0)).Where(x => x.q > 0).ToList();
            if (posting.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            var over = posting.FirstOrDefault(x => x.q > x.l.Dec("quantity") - x.l.Dec("quantityShipped")).l;
            if (over != null)
                throw new ErpException(400, "Application_DialogException", "You cannot ship more than " + (over.Dec("quantity") - over.Dec("quantityShipped")) + " units on line " + over.Str("lineNumber") + ".");
            return posting;
        }

        /// <summary>A posted document's header: the source header's plain fields, then the given ones.</summary>
        static JObject ShipPostedHeader(JObject source, JObject fields)
        {
            var h = new JObject();
            foreach (var p in source.Properties().Where(p => p.Value is JValue && !p.Name.StartsWith("@") && p.Name != "id"))
                h[p.Name] = p.Value.DeepClone();
            foreach (var n in new[] { "documentType", "status", "shipped", "completelyShipped" }) h.Remove(n);
            h.Merge(fields);
            h["SystemCreatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
            return h;
        }

        // ---- lots ----

        /// <summary>
        /// Item tracking for a source line: a reservation entry (PRIVARAAssginLotSerial) of the lot or
        /// serial with the quantity to handle, negative for outbound documents, positive for purchase orders (39).
        /// </summary>
        static void ShipAssignLot(Company c, JObject b, int sourceType)
        {
            decimal q = Math.Abs(Json.Value(b["quantity"]) is decimal d ? d : 1);
            bool inbound = sourceType == 39;
            var entries = c.Records("PRIVARAAssginLotSerial");
            c.Add("PRIVARAAssginLotSerial", new JObject
            {
                ["entryNo"] = entries.Select(e => (long?)e["entryNo"] ?? 0).DefaultIfEmpty(0).Max() + 1, ["positive"] = inbound,
                ["itemNo"] = b["itemNo"], ["sourceType"] = sourceType, ["sourceSubType"] = sourceType == 5741 ? "0" : "1",
                ["sourceID"] = b["sourceID"], ["sourceRefNo"] = b["sourceRefNo"], ["lotNo"] = (string)b["lotNo"] ?? "",
                ["serialNo"] = (string)b["serialNo"] ?? "", ["quantity"] = Json.Number(inbound ? q : -q), ["quantityBase"] = Json.Number(inbound ? q : -q),
                ["warrantyDate"] = (string)b["warrantyDate"] ?? "0001-01-01", ["expirationDate"] = (string)b["expirationDate"] ?? "0001-01-01",
                ["reservationStatus"] = "Surplus"
            });
        }

        /// <summary>
        /// Moves up to qty of a source line's reservation entries into item ledger entries
        /// (PRIVARAInvoicedLotSerial) of the posted document; gives whether the line is tracked.
        /// </summary>
        static bool ShipPostLots(Company c, string sourceNo, object sourceLine, decimal qty, string postedNo, JToken location, bool invoiced)
        {
            var entries = c.Records("PRIVARAAssginLotSerial").Where(e => ShipMatch(e, "sourceID", sourceNo) && ShipMatch(e, "sourceRefNo", sourceLine)).ToList();
            foreach (var e in entries.TakeWhile(_ => qty > 0))
            {
                decimal have = Math.Abs((decimal)Json.Value(e["quantity"])), take = Math.Min(have, qty);
                qty -= take;
                c.Add("PRIVARAInvoicedLotSerial", new JObject
                {
                    ["sourceID"] = postedNo, ["sourceRefNo"] = e["sourceRefNo"], ["itemNumber"] = e["itemNo"], ["lotNo"] = e["lotNo"],
                    ["serialNo"] = e["serialNo"], ["deliveryChallan"] = "", ["quantity"] = Json.Number(-take), ["totalQuantityInvoiced"] = invoiced ? Json.Number(-take) : 0,
                    ["warrantyDate"] = e["warrantyDate"], ["expirationDate"] = e["expirationDate"], ["packageNo"] = "", ["positive"] = false,
                    ["locationCode"] = location, ["orderNumber"] = sourceNo, ["orderLineNumber"] = e["sourceRefNo"]
                });
                if (take == have) c.Remove("PRIVARAAssginLotSerial", e);
                else { e["quantity"] = e["quantityBase"] = Json.Number(take - have); Company.Stamp(e); }
            }
            return entries.Count > 0;
        }

        // ---- sales ----

        /// <summary>
        /// Posts a sales order's shipment (and invoice): the lines' quantities to ship, or the given
        /// quantities per line number (warehouse shipment), become a posted shipment with its lines and
        /// item ledger entries; the lines' shipped (invoiced) quantities and the order's shipped flags
        /// follow. Gives the posted shipment and invoice numbers.
        /// </summary>
        internal static (string, string) PostSalesShipment(Company c, string no, bool invoice, Dictionary<string, decimal> given)
        {
            var head = ShipRows(c, "PRIVARASalesDocument", r => ShipMatch(r, "documentType", "Order") && ShipMatch(r, "number", no)).FirstOrDefault()
                ?? throw new ErpException(404, "Application_RecordNotFound", "The Sales Header does not exist. Identification fields and values: Document Type='Order',No.='" + no + "'");
            var lines = ShipRows(c, "PRIVARASalesDocumentLines", r => ShipMatch(r, "documentType", "Order") && ShipMatch(r, "documentNumber", no) && !string.IsNullOrWhiteSpace((string)r["type"]));
            var posting = ShipPosting(lines, given, "qtyToShip");
            string shipNo = c.NextNo("S-SHPT"), invNo = invoice ? c.NextNo("S-INV+") : null, today = DateTime.Today.ToString("yyyy-MM-dd");
            decimal amount = 0, vat = 0;
            foreach (var (l, q) in posting)
            {
                var s = l.Cur;
                var tracked = ShipPostLots(c, no, s["lineNumber"], l.Base(q), shipNo, s["locationCode"], invoice);
                c.Add("PRIVARAShipmentLine", new JObject
                {
                    ["documentNumber"] = shipNo, ["lineNo"] = s["lineNumber"], ["type"] = s["type"], ["number"] = s["number"], ["description"] = s["description"],
                    ["quantity"] = Json.Number(q), ["unitOfMeasureCode"] = s["unitOfMeasureCode"], ["qtyPerUnitOfMeasure"] = s["qtyPerUnitOfMeasure"],
                    ["locationCode"] = s["locationCode"], ["orderNo"] = no, ["orderLineNo"] = s["lineNumber"], ["itemTracking"] = tracked ? "Lot" : ""
                });
                ShipInvoiceLine(c, invNo, l, q, shipNo, ref amount, ref vat);
                decimal shipped = l.Dec("quantityShipped") + q, invoiced = l.Dec("quantityInvoiced") + (invoice ? q : 0);
                l.Set("quantityShipped", Json.Number(shipped));
                l.Set("qtyToShip", Json.Number(given == null ? l.Dec("quantity") - shipped : 0));
                l.Set("quantityInvoiced", Json.Number(invoiced));
                l.Set("qtyToInvoice", Json.Number(l.Dec("quantity") - invoiced));
                l.Set("completelyShipped", shipped >= l.Dec("quantity"));
            }
            var h = head.Cur;
            foreach (var set in new[] { "PRIVARAShipment", "PRIVARAShipmentList" })
                c.Add(set, ShipPostedHeader(h, new JObject
                {
                    ["number"] = shipNo, ["documentNumber"] = shipNo, ["orderNo"] = no, ["postingDate"] = today, ["shipmentDate"] = today,
                    ["amount"] = amount, ["amountIncludingVAT"] = amount + vat, ["TRCASNIfSent"] = false, ["TRCRevision"] = ""
                }));
            if (invoice) ShipInvoiceHeader(c, h, invNo, amount, vat);
            head.Set("shipped", true);
            head.Set("completelyShipped", lines.All(l => l.Dec("quantityShipped") >= l.Dec("quantity")));
            return (shipNo, invNo);
        }

        /// <summary>Adds the amount of q of a line to the totals; with an invoice number, posts an invoice line of it.</summary>
        static void ShipInvoiceLine(Company c, string invNo, ShipRow l, decimal q, string shipNo, ref decimal amount, ref decimal vat)
        {
            var s = l.Cur;
            decimal lineAmount = decimal.Round(q * l.Dec("unitPrice") * (1 - l.Dec("lineDiscountPercent") / 100), 2);
            amount += lineAmount;
            vat += decimal.Round(lineAmount * l.Dec("vatPercent") / 100, 2);
            if (invNo != null)
                c.Add("PRIVARAPostedInvoiceLine", new JObject
                {
                    ["documentNumber"] = invNo, ["lineNumber"] = s["lineNumber"], ["type"] = s["type"], ["number"] = s["number"], ["description"] = s["description"],
                    ["quantity"] = Json.Number(q), ["unitOfMeasureCode"] = s["unitOfMeasureCode"], ["unitPrice"] = s["unitPrice"], ["lineAmount"] = lineAmount,
                    ["vatIdentifier"] = s["vatIdentifier"], ["vatPercent"] = s["vatPercent"], ["shipmentNo"] = shipNo
                });
        }

        static void ShipInvoiceHeader(Company c, JObject h, string invNo, decimal amount, decimal vat)
        {
            foreach (var set in new[] { "PRIVARAPostedInvoice", "PRIVARAPostedInvoiceList" })
                c.Add(set, ShipPostedHeader(h, new JObject
                {
                    ["number"] = invNo, ["orderNumber"] = h["number"], ["postingDate"] = DateTime.Today.ToString("yyyy-MM-dd"), ["amount"] = amount, ["amountIncludingVAT"] = amount + vat,
                    ["closed"] = false, ["TRCPINVIfSent"] = false, ["TRCRevision"] = ""
                }));
        }

        /// <summary>
        /// Posts the invoice of a sales order's shipped lines (PRIVARACreateSalesInvoice {SalesOrderNum}): each line's
        /// quantity to invoice, at most what is shipped and not yet invoiced, goes to a posted invoice; the lines'
        /// invoiced quantities follow. Gives the posted invoice's number.
        /// </summary>
        static string PostSalesInvoice(Company c, string no)
        {
            var head = ShipRows(c, "PRIVARASalesDocument", r => ShipMatch(r, "documentType", "Order") && ShipMatch(r, "number", no)).FirstOrDefault()
                ?? throw new ErpException(404, "Application_RecordNotFound", "The Sales Header does not exist. Identification fields and values: Document Type='Order',No.='" + no + "'");
            var posting = ShipRows(c, "PRIVARASalesDocumentLines", r => ShipMatch(r, "documentType", "Order") && ShipMatch(r, "documentNumber", no) && !string.IsNullOrWhiteSpace((string)r["type"]))
                .Select(l => (l, q: Math.Min(l.Dec("qtyToInvoice"), l.Dec("quantityShipped") - l.Dec("quantityInvoiced")))).Where(x => x.q > 0).ToList();
            if (posting.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            string invNo = c.NextNo("S-INV+");
            decimal amount = 0, vat = 0;
            foreach (var (l, q) in posting)
            {
                ShipInvoiceLine(c, invNo, l, q, "", ref amount, ref vat);
                l.Set("quantityInvoiced", Json.Number(l.Dec("quantityInvoiced") + q));
                l.Set("qtyToInvoice", Json.Number(l.Dec("quantity") - l.Dec("quantityInvoiced")));
            }
            ShipInvoiceHeader(c, head.Cur, invNo, amount, vat);
            return invNo;
        }

        // ---- warehouse shipments ----

        /// <summary>
        /// Posts a warehouse shipment: its lines' quantities to ship post each source order (sales
        /// order shipment and invoice, or transfer shipment) and become posted warehouse shipment
        /// lines; fully shipped lines leave the warehouse shipment, and the shipment itself when none
        /// is left. Input: WhseShipmentNo, CreateInvoice.
        /// </summary>
        static JToken PostWhseShipment(Company c, JObject b)
        {
            string no = (string)b["WhseShipmentNo"];
            var head = ShipRows(c, "PRIVARAWhseShipment", r => ShipMatch(r, "number", no)).FirstOrDefault()
                ?? throw new ErpException(404, "Application_RecordNotFound", "The Warehouse Shipment Header does not exist. Identification fields and values: No.='" + no + "'");
            var lines = ShipRows(c, "PRIVARAWhseShipmentLine", r => ShipMatch(r, "documentNumber", no));
            var posting = lines.Where(l => l.Dec("qtyToShip") > 0).ToList();
            if (posting.Count == 0) throw new ErpException(400, "Application_DialogException", "There is nothing to post.");
            string postedNo = c.NextNo("WHSE-SHPT+");
            var ships = new List<string>();
            var invoices = new List<string>();
            foreach (var g in posting.GroupBy(l => (doc: l.Str("sourceDocument"), src: l.Str("sourceNo"))))
            {
                var qtys = g.GroupBy(l => l.Str("sourceLineNo")).ToDictionary(x => x.Key, x => x.Sum(l => l.Dec("qtyToShip")));
                string ship, inv = null;
                if (g.Key.doc == "Outbound Transfer") ship = PostTransferShipment(c, g.Key.src, qtys);
                else (ship, inv) = PostSalesShipment(c, g.Key.src, (bool?)b["CreateInvoice"] == true, qtys);
                ships.Add(ship);
                if (inv != null) invoices.Add(inv);
                foreach (var l in g)
                    c.Add("PRIVARAPostedWhseShipLine", new JObject
                    {
                        ["No"] = postedNo, ["lineNumber"] = l.Cur["lineNumber"], ["whseShipmentNo"] = no, ["sourceDocument"] = l.Cur["sourceDocument"],
                        ["sourceNo"] = l.Cur["sourceNo"], ["sourceLineNo"] = l.Cur["sourceLineNo"], ["number"] = l.Cur["number"], ["description"] = l.Cur["description"],
                        ["quantity"] = Json.Number(l.Dec("qtyToShip")), ["unitOfMeasureCode"] = l.Cur["unitOfMeasureCode"], ["postedSourceNo"] = ship, ["invoiceNo"] = inv ?? ""
                    });
            }
            foreach (var l in posting)
            {
                decimal shipped = l.Dec("qtyShipped") + l.Dec("qtyToShip");
                if (shipped >= l.Dec("quantity")) l.Recs.ForEach(r => r.Remove());
                else { l.Set("qtyShipped", Json.Number(shipped)); l.Set("qtyOutstanding", Json.Number(l.Dec("quantity") - shipped)); l.Set("qtyToShip", 0); }
            }
            if (lines.All(l => l.Recs.All(r => r.Parent == null))) head.Recs.ForEach(r => r.Remove());
            else head.Set("documentStatus", "Partially Shipped");
            return new JObject
            {
                ["WhseShipmentNo"] = no, ["CreateInvoice"] = b["CreateInvoice"], ["PostedWhseShipmentNo"] = postedNo,
                ["PostedSalesShipmentNo"] = string.Join(";", ships), ["PostedSalesInvoiceNo"] = string.Join(";", invoices)
            };
        }

        // ---- transfers ----

        /// <summary>
        /// Posts a transfer order's shipment: the lines' quantities to ship, or the given quantities
        /// per line number (warehouse shipment), become a posted transfer shipment with its lines and
        /// the item ledger entries of their lots at the transfer-from location; the lines' shipped
        /// quantities, quantities to receive and the order's shipped flag follow. Gives the number.
        /// </summary>
        static string PostTransferShipment(Company c, string no, Dictionary<string, decimal> given)
        {
            var head = ShipRows(c, "PRIVARATransferOrder", r => ShipMatch(r, "number", no)).FirstOrDefault()
                ?? throw new ErpException(404, "Application_RecordNotFound", "The Transfer Header does not exist. Identification fields and values: No.='" + no + "'");
            var lines = ShipRows(c, "PRIVARATransferOrderLine", r => ShipMatch(r, "documentNumber", no) && (Json.Value(r["derivedFromLineNo"]) ?? 0m).Equals(0m));
            var posting = ShipPosting(lines, given, "qtytoShip");
            var h = head.Cur;
            string shipNo = c.NextNo("T-SHPT"), today = DateTime.Today.ToString("yyyy-MM-dd");
            foreach (var (l, q) in posting)
            {
                var s = l.Cur;
                ShipPostLots(c, no, s["lineNumber"], l.Base(q), shipNo, h["transferfromCode"], false);
                c.Add("PRIVARATransferShipmentTo943Line", new JObject
                {
                    ["documentNumber"] = shipNo, ["lineNo"] = s["lineNumber"], ["lineNumber"] = s["lineNumber"], ["number"] = s["number"], ["description"] = s["description"],
                    ["quantity"] = Json.Number(q), ["unitOfMeasureCode"] = s["unitOfMeasureCode"], ["transferfromCode"] = h["transferfromCode"], ["transferOrderNo"] = no
                });
                decimal shipped = l.Dec("quantityShipped") + q;
                l.Set("quantityShipped", Json.Number(shipped));
                l.Set("qtytoShip", Json.Number(given == null ? l.Dec("quantity") - shipped : 0));
                l.Set("qtytoReceive", Json.Number(shipped - l.Dec("quantityReceived")));
                l.Set("completelyShipped", shipped >= l.Dec("quantity"));
            }
            foreach (var set in new[] { "PRIVARATransferShipment943", "PRIVARATransferShipmentList" })
                c.Add(set, ShipPostedHeader(h, new JObject { ["number"] = shipNo, ["transferOrderNo"] = no, ["postingDate"] = today, ["shipmentDate"] = today, ["TRCRevision"] = "" }));
            head.Set("completelyShipped", lines.All(l => l.Dec("quantityShipped") >= l.Dec("quantity")));
            return shipNo;
        }
    }
}
