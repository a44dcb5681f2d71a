// Stand-in for the ERP web service used by the plug-in's tests and example:
// the in-memory company store (entity sets of JSON records), keys, etags and JSON helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    /// <summary>An error answered as {"error":{"code","message"}} with the given HTTP status.</summary>
    public class ErpException : Exception
    {
        public int Status { get; }
        public string Code { get; }
        public ErpException(int status, string code, string message) : base(message) { Status = status; Code = code; }

        public static ErpException RecordNotFound(string table, string ids) =>
            new ErpException(404, "Internal_RecordNotFound", "The " + table + " does not exist. Identification fields and values: " + ids);
    }

    /// <summary>One company: named entity sets, each a JArray of JObject records.</summary>
    public class Company
    {
        static long etagCounter;
        static readonly string[] SingleKeyNames = { "number", "No", "code", "Code", "id", "Entry_No" };

        public string Name { get; }
        public string Id { get; }
        public Dictionary<string, JArray> Sets { get; } = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);

        public Company(string name, JObject data)
        {
            Name = name;
            Id = (string)data["id"] ?? StableGuid(name);
            foreach (var p in data.Properties())
                if (p.Value is JArray a) Sets[p.Name] = a;
        }

        public static string StableGuid(string text)
        {
            using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).ToString();
        }

        /// <summary>
        /// The API's entity sets (the custom API's and the standard API's sales documents) that are views of an
        /// OData page's table: both names give the same records.
        /// </summary>
        public static readonly Dictionary<string, string> Views = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["salesOrders"] = "PRIVARASalesDocument", ["salesQuotes"] = "PRIVARASalesDocument", ["salesInvoices"] = "PRIVARASalesDocument", ["salesOrderLines"] = "PRIVARASalesDocumentLines", ["salesCommentLines"] = "PRIVARACreateSOComments",
            ["salesOrderLineUDFs"] = "PRIVARASalesDocumentLinesUDF", ["purchaseOrders"] = "PRIVARAPurchaseOrderDoc", ["purchaseOrderLines"] = "PRIVARAPurchaseOrderDocLines",
            ["postedInvoices"] = "PRIVARAPostedInvoice", ["postedInvoiceLines"] = "PRIVARAPostedInvoiceLine", ["postedCreditMemos"] = "PRIVARAPostedCreditMemo",
            ["postedCreditMemoLines"] = "PRIVARAPostedCreditMemoLine", ["salesShipments"] = "PRIVARAShipment", ["salesShipmentLines"] = "PRIVARAShipmentLine",
            ["transferOrders"] = "PRIVARATransferOrder", ["transferOrderLines"] = "PRIVARATransferOrderLine", ["transferShipments"] = "PRIVARATransferShipment943",
            ["transferShipmentLines"] = "PRIVARATransferShipmentTo943Line", ["purchaseOrdersFor943"] = "TRCPOTransferOrder", ["purchaseLinesFor943"] = "TRCPOTransferOrderLine",
            ["items"] = "PRIVARAItemDetail", ["inventoryItems"] = "PRIVARAInventoryItem", ["inventoryItemBases"] = "PRIVARAInventoryItemBase",
            ["itemVariantDetails"] = "PRIVARAItemVariantDetails", ["itemPriceLists"] = "PRIVARAInventoryItemPriceList", ["itemReferences"] = "ItemReferenceEntries",
            ["itemLedgerEntries"] = "PRIVARAInvoicedLotSerial", ["reservationEntries"] = "PRIVARAAssginLotSerial", ["assignLotSerials"] = "PRIVARAAssginLotSerial",
            ["trackingSpecifications"] = "TRCPostedLotSerial", ["packHeaders"] = "PRIVARAPackageListWS", ["packLines"] = "PRIVARAPackageLineWS",
            ["whseShipLines"] = "PRIVARAWhseShipmentLine", ["whseCommentLines"] = "WarehouseCommentSheet"
        };

        /// <summary>The read-only query objects published as entity sets: their records carry no etag.</summary>
        public static readonly HashSet<string> Queries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "PRIVARAItemAttribute" };

        /// <summary>The set that holds a name's records: the page of an API view, else the name itself.</summary>
        public static string Table(string name) => Views.TryGetValue(name, out var t) ? t : name;

        /// <summary>The live set; created empty when missing unless create is false.</summary>
        public JArray Set(string name, bool create = true)
        {
            name = Table(name);
            if (!Sets.TryGetValue(name, out var a))
            {
                if (!create) return null;
                Sets[name] = a = new JArray();
            }
            foreach (var r in a.OfType<JObject>())
                if (r["@odata.etag"] == null && !Queries.Contains(name)) Stamp(r);
            return a;
        }

        public IEnumerable<JObject> Records(string set) => Set(set, false)?.OfType<JObject>().ToList() ?? new List<JObject>();

        /// <summary>Gives the record a new etag (call after every change).</summary>
        public static void Stamp(JObject r)
        {
            var n = Interlocked.Increment(ref etagCounter);
            var tag = "W/\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("'" + n + ";'")) + "\"";
            if (r["@odata.etag"] != null) r["@odata.etag"] = tag;
            else r.AddFirst(new JProperty("@odata.etag", tag));
        }

        /// <summary>Stores a new record (adds a GUID "id" when missing and an etag); returns the stored record.</summary>
        public JObject Add(string set, JObject rec)
        {
            if (rec.Parent != null) rec = (JObject)rec.DeepClone();
            if (rec["id"] == null) rec["id"] = Guid.NewGuid().ToString();
            Stamp(rec);
            Set(set).Add(rec);
            return rec;
        }

        public JObject Find(string set, string key) => Records(set).FirstOrDefault(r => KeyMatch(r, key));

        public bool Remove(string set, JObject rec) => Set(set).Remove(rec);

        /// <summary>
        /// The next number of a series (set NoSeriesLines: Series_Code, Last_No_Used, optional Starting_No),
        /// which it uses up: the last number used with its trailing digits counted up, or the starting number.
        /// </summary>
        public string NextNo(string code)
        {
            var s = Records("NoSeriesLines").FirstOrDefault(r => (string)r["Series_Code"] == code)
                ?? throw ErpException.RecordNotFound("No. Series", "Code='" + code + "'");
            string last = (string)s["Last_No_Used"], next = (string)s["Starting_No"];
            if (!string.IsNullOrEmpty(last))
            {
                var m = Regex.Match(last, @"\d+$");
                if (!m.Success) throw new ErpException(400, "Application_DialogException", "The number " + last + " in No. Series " + code + " cannot be increased.");
                next = last.Substring(0, m.Index) + (long.Parse(m.Value) + 1).ToString().PadLeft(m.Length, '0');
            }
            if (string.IsNullOrEmpty(next)) throw new ErpException(400, "Application_DialogException", "No. Series " + code + " has no number to give.");
            s["Last_No_Used"] = next;
            Stamp(s);
            return next;
        }

        /// <summary>Key predicate text (inside the parentheses): "k='v',n=1" or "'v'" or a bare GUID.</summary>
        public static bool KeyMatch(JObject r, string key)
        {
            var parts = ParseKey(key);
            if (parts.Count == 1 && parts[0].Key == null)
            {
                var v = parts[0].Value;
                var names = Guid.TryParse(v, out _) ? new[] { "id" }.Concat(SingleKeyNames) : SingleKeyNames;
                var name = names.FirstOrDefault(n => r[n] != null);
                return name != null && Same(r[name], v);
            }
            return parts.Count > 0 && parts.All(p => p.Key != null && Same(r[p.Key], p.Value));
        }

        public static List<KeyValuePair<string, string>> ParseKey(string key)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var part in Json.SplitTop(key ?? "", ','))
            {
                if (part.Trim() == "") continue;
                int eq = Json.IndexOutsideQuotes(part, '=');
                string name = eq < 0 ? null : part.Substring(0, eq).Trim();
                list.Add(new KeyValuePair<string, string>(name, Json.Unquote(eq < 0 ? part : part.Substring(eq + 1))));
            }
            return list;
        }

        /// <summary>Stored value equals the text (numbers compared numerically).</summary>
        public static bool Same(JToken t, string v)
        {
            var s = Json.Text(t);
            if (s == null || v == null) return false;
            if (s == v) return true;
            return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                && decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && a == b;
        }
    }

    public static class Json
    {
        /// <summary>A quantity or amount as stored: integral values as JSON integers, others as decimals.</summary>
        public static JValue Number(decimal d) => d == decimal.Truncate(d) ? new JValue((long)d) : new JValue(d);

        /// <summary>The empty value of a field of the sample's type, as a page answers a field left empty: false, 0, the empty date or "".</summary>
        public static JToken Empty(JToken sample) =>
            sample.Type == JTokenType.Boolean ? false : sample.Type == JTokenType.Integer || sample.Type == JTokenType.Float ? 0
                : Regex.IsMatch((string)sample ?? "", @"^\d{4}-\d\d-\d\d$") ? "0001-01-01" : (JToken)"";

        /// <summary>Parses JSON keeping date-like strings as strings and non-integral numbers as decimals.</summary>
        public static JToken Parse(string text)
        {
            using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                return JToken.ReadFrom(r);
        }

        public static JObject ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            JToken t;
            try { t = Parse(text); }
            catch (JsonException e) { throw new ErpException(400, "BadRequest", "Invalid JSON in the request body: " + e.Message); }
            return t as JObject ?? throw new ErpException(400, "BadRequest", "The request body must be a JSON object.");
        }

        /// <summary>Text form of a stored value: null for missing/null, "true"/"false", invariant numbers.</summary>
        public static string Text(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t is JValue v)
            {
                if (v.Value is bool b) return b ? "true" : "false";
                return Convert.ToString(v.Value, CultureInfo.InvariantCulture);
            }
            return t.ToString(Formatting.None);
        }

        /// <summary>Value for comparisons: decimal, bool, string or null.</summary>
        public static object Value(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            switch (t.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float: return Convert.ToDecimal(((JValue)t).Value, CultureInfo.InvariantCulture);
                case JTokenType.Boolean: return (bool)t;
                default: return Text(t);
            }
        }

        public static string Unquote(string s)
        {
            s = s.Trim();
            return s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'' ? s.Substring(1, s.Length - 2).Replace("''", "'") : s;
        }

        public static int IndexOutsideQuotes(string s, char c)
        {
            bool q = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\'') q = !q;
                else if (!q && s[i] == c) return i;
            }
            return -1;
        }

        /// <summary>Splits at sep outside quotes and parentheses.</summary>
        public static List<string> SplitTop(string s, char sep)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool q = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'') q = !q;
                else if (q) continue;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == sep && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        /// <summary>Splits "Name(key)" into name and the text inside the parentheses (null when none).</summary>
        public static string Segment(string seg, out string key)
        {
            int i = seg.IndexOf('('), j = seg.LastIndexOf(')');
            key = i >= 0 && j > i ? seg.Substring(i + 1, j - i - 1) : null;
            return (i >= 0 ? seg.Substring(0, i) : seg).Trim();
        }
    }
}
