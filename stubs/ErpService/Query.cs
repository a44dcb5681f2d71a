// Stand-in for the ERP web service used by the plug-in's tests and example:
// OData query options ($filter, $select, $orderby, $top, $skip, $expand) over stored records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public static class Query
    {
        /// <summary>Query string (without '?') to options; names and values trimmed (sloppy spacing tolerated).</summary>
        public static Dictionary<string, string> Options(string query)
        {
            var parts = (query ?? "").Split('&').Select(p =>
            {
                int i = p.IndexOf('=');
                return i < 0 ? Uri.UnescapeDataString(p) : Uri.UnescapeDataString(p.Substring(0, i)) + "=" + Uri.UnescapeDataString(p.Substring(i + 1));
            });
            return Parse(parts);
        }

        static Dictionary<string, string> Parse(IEnumerable<string> parts)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parts)
            {
                if (p.Trim() == "") continue;
                int i = p.IndexOf('=');
                d[(i < 0 ? p : p.Substring(0, i)).Trim()] = i < 0 ? "" : p.Substring(i + 1).Trim();
            }
            return d;
        }

        static string Opt(Dictionary<string, string> o, string name) => o != null && o.TryGetValue(name, out var v) && v != "" ? v : null;

        /// <summary>Filters, orders, pages and projects records.</summary>
        public static JArray Apply(Company c, IEnumerable<JObject> recs, Dictionary<string, string> o)
        {
            var q = recs;
            var f = Opt(o, "$filter");
            if (f != null) { var pred = Filter(f); q = q.Where(r => pred(r) is bool b && b); }
            var ob = Opt(o, "$orderby");
            if (ob != null)
            {
                IOrderedEnumerable<JObject> ord = null;
                var cmp = Comparer<object>.Create(Compare);
                foreach (var item in Json.SplitTop(ob, ','))
                {
                    var w = item.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 0) continue;
                    bool desc = w.Length > 1 && w[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                    Func<JObject, object> key = r => Json.Value(Field(r, w[0]));
                    ord = ord == null ? (desc ? q.OrderByDescending(key, cmp) : q.OrderBy(key, cmp))
                                      : (desc ? ord.ThenByDescending(key, cmp) : ord.ThenBy(key, cmp));
                }
                if (ord != null) q = ord;
            }
            if (Opt(o, "$skip") is string sk) q = q.Skip(Int(sk, "$skip"));
            if (Opt(o, "$top") is string tp) q = q.Take(Int(tp, "$top"));
            return new JArray(q.Select(r => Project(c, r, o)).ToList());
        }

        static int Int(string s, string name) =>
            int.TryParse(s, out var n) && n >= 0 ? n : throw new ErpException(400, "BadRequest", "Invalid value for " + name + ": " + s);

        /// <summary>A field of a record; one it lacks that other records of its set have is empty, as the page answers it.</summary>
        static JToken Field(JObject r, string name)
        {
            if (r[name] != null || !(r.Parent is JArray set)) return r[name];
            var sample = set.OfType<JObject>().Select(x => x[name]).FirstOrDefault(v => v != null && !(v is JContainer) && v.Type != JTokenType.Null);
            return sample == null ? null : Json.Empty(sample);
        }

        /// <summary>Copy of a record with $select and $expand applied, every field of its set answered (empty where it has none); given supplies expanded children directly.</summary>
        public static JObject Project(Company c, JObject r, Dictionary<string, string> o, Dictionary<string, List<JObject>> given = null)
        {
            var sel = Opt(o, "$select")?.Split(',').Select(s => s.Trim()).Where(s => s != "").Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(s => s, s => s, StringComparer.OrdinalIgnoreCase);
            var res = new JObject();
            foreach (var p in r.Properties())
            {
                if (p.Value is JArray a && a.Count > 0 && a.All(x => x is JObject)) continue; // navigation data: only when expanded
                if (sel == null || p.Name.StartsWith("@odata.", StringComparison.Ordinal) || sel.ContainsKey(p.Name))
                    res.Add(p.Name, p.Value.DeepClone());
            }
            if (r.Parent is JArray set)
                foreach (var name in set.OfType<JObject>().SelectMany(x => x.Properties()).Select(f => f.Name).Distinct())
                    if (res[name] == null && !name.StartsWith("@") && name != "id" && (sel == null || sel.ContainsKey(name)) && Field(r, name) is JToken v)
                        res.Add(name, v);
            var ex = Opt(o, "$expand");
            if (ex != null && c != null)
                foreach (var item in Json.SplitTop(ex, ','))
                {
                    var name = Json.Segment(item, out var inner);
                    if (name == "") continue;
                    var opts = inner == null ? null : Parse(Json.SplitTop(inner, ';'));
                    var kids = given != null && given.TryGetValue(name, out var g) ? g : Children(c, r, name);
                    res[name] = Apply(c, kids, opts);
                }
            return res;
        }

        /// <summary>Child records of r for navigation property name: r's own array, else set `name` linked by document number/type.</summary>
        public static IEnumerable<JObject> Children(Company c, JObject r, string name)
        {
            if (r[name] is JArray a) return a.OfType<JObject>();
            var no = Json.Text(r["number"] ?? r["No"]);
            if (no == null) return new JObject[0];
            var type = Json.Text(r["documentType"] ?? r["Document_Type"]);
            return c.Records(name).Where(k => Company.Same(k["documentNumber"] ?? k["Document_No"] ?? k["documentNo"], no)
                && (type == null || (k["documentType"] ?? k["Document_Type"]) == null || Company.Same(k["documentType"] ?? k["Document_Type"], type)));
        }

        /// <summary>Orders null first, numbers numerically, booleans false&lt;true, everything else as text regardless of case (as the ERP's database).</summary>
        public static int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (Num(a, out var x) && Num(b, out var y) && (a is decimal || b is decimal)) return x.CompareTo(y);
            if (a is bool p && b is bool q) return p.CompareTo(q);
            return StringComparer.OrdinalIgnoreCase.Compare(Str(a), Str(b));
        }

        static bool Num(object o, out decimal d)
        {
            if (o is decimal m) { d = m; return true; }
            return decimal.TryParse(o as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        static string Str(object o) => o is bool b ? (b ? "true" : "false") : o is decimal d ? d.ToString(CultureInfo.InvariantCulture) : o?.ToString();

        // ---- $filter: tokenizer and recursive-descent parser building a predicate ----

        static readonly Regex NumberLit = new Regex(@"^-?\d+(\.\d+)?([eE][+-]?\d+)?$");
        static readonly Regex DateLit = new Regex(@"^\d{4}-\d{2}-\d{2}");

        public static Func<JObject, object> Filter(string text)
        {
            var p = new Parser { Toks = Tokenize(text) };
            var e = p.Or();
            if (p.Pos != p.Toks.Count) throw Syntax("unexpected '" + p.Toks[p.Pos].Text + "'");
            return e;
        }

        static ErpException Syntax(string msg) => new ErpException(400, "BadRequest", "Syntax error in $filter: " + msg);

        class Tok { public string Text; public bool IsString; }

        static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')' || c == ',') { list.Add(new Tok { Text = c.ToString() }); i++; continue; }
                if (c == '\'')
                {
                    var sb = new System.Text.StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw Syntax("unterminated string");
                        if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Tok { Text = sb.ToString(), IsString = true });
                    continue;
                }
                int st = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && "(),'".IndexOf(s[i]) < 0) i++;
                list.Add(new Tok { Text = s.Substring(st, i - st) });
            }
            return list;
        }

        class Parser
        {
            public List<Tok> Toks;
            public int Pos;
            static readonly string[] Ops = { "eq", "ne", "gt", "ge", "lt", "le" };

            bool Word(string w) => Pos < Toks.Count && !Toks[Pos].IsString && Toks[Pos].Text.Equals(w, StringComparison.OrdinalIgnoreCase);
            void Expect(string w) { if (!Word(w)) throw Syntax("expected '" + w + "'"); Pos++; }

            public Func<JObject, object> Or()
            {
                var l = And();
                while (Word("or")) { Pos++; var a = l; var b = And(); l = r => True(a(r)) || True(b(r)); }
                return l;
            }

            Func<JObject, object> And()
            {
                var l = Not();
                while (Word("and")) { Pos++; var a = l; var b = Not(); l = r => True(a(r)) && True(b(r)); }
                return l;
            }

            Func<JObject, object> Not()
            {
                if (!Word("not")) return Cmp();
                Pos++;
                var e = Not();
                return r => !True(e(r));
            }

            /// <summary>
            /// Only the six comparison operators are recognised. OData's arithmetic operators (add,
            /// sub, mul, div, mod) and its has and in operators are read as field paths or raise a
            /// syntax error in this stub, unlike OData, which defines them.
            /// </summary>
            Func<JObject, object> Cmp()
            {
                var l = Primary();
                var op = Ops.FirstOrDefault(Word);
                if (op == null) return l;
                Pos++;
                var rt = Primary();
                return r =>
                {
                    object a = l(r), b = rt(r);
                    switch (op)
                    {
                        case "eq": return Compare(a, b) == 0;
                        case "ne": return Compare(a, b) != 0;
                    }
                    if (a == null || b == null) return false;
                    int c = Compare(a, b);
                    return op == "gt" ? c > 0 : op == "ge" ? c >= 0 : op == "lt" ? c < 0 : c <= 0;
                };
            }

            static bool True(object o) => o is bool b && b;

            Func<JObject, object> Primary()
            {
                if (Pos >= Toks.Count) throw Syntax("unexpected end");
                var t = Toks[Pos++];
                if (t.IsString) { var s = t.Text; return r => s; }
                if (t.Text == "(") { var e = Or(); Expect(")"); return e; }
                if (t.Text == ")" || t.Text == ",") throw Syntax("unexpected '" + t.Text + "'");
                if (Word("(")) return Call(t.Text.ToLowerInvariant());
                var w = t.Text;
                switch (w.ToLowerInvariant())
                {
                    case "true": return r => true;
                    case "false": return r => false;
                    case "null": return r => null;
                }
                if (NumberLit.IsMatch(w)) { var d = decimal.Parse(w, NumberStyles.Float, CultureInfo.InvariantCulture); return r => d; }
                // Date and GUID literals stay plain text, so they are compared as case-insensitive
                // strings. OData treats them as typed values instead.
                if (DateLit.IsMatch(w) || Guid.TryParse(w, out _)) return r => w;
                var path = w.Split('/');
                return r => { JToken v = r; foreach (var n in path) v = v is JObject o ? Field(o, n) : null; return Json.Value(v); };
            }

            Func<JObject, object> Call(string name)
            {
                Pos++; // '('
                var args = new List<Func<JObject, object>>();
                if (!Word(")"))
                    while (true) { args.Add(Or()); if (Word(",")) { Pos++; continue; } break; }
                Expect(")");
                Func<JObject, string> S(int i) => r => i < args.Count ? Str(args[i](r)) : null;
                var a0 = S(0); var a1 = S(1);
                // Only these string functions are understood here. OData also defines functions
                // such as indexof, substring, concat and the date and math functions, and any of
                // those fails in this stub with a 400 syntax error.
                switch (name)
                {
                    case "startswith": return r => a0(r) is string x && a1(r) is string y && x.StartsWith(y, StringComparison.OrdinalIgnoreCase);
                    case "endswith": return r => a0(r) is string x && a1(r) is string y && x.EndsWith(y, StringComparison.OrdinalIgnoreCase);
                    case "contains":
                    case "substringof": return r => a0(r) is string x && a1(r) is string y && (name == "contains" ? x : y).IndexOf(name == "contains" ? y : x, StringComparison.OrdinalIgnoreCase) >= 0;
                    case "toupper": return r => a0(r)?.ToUpperInvariant();
                    case "tolower": return r => a0(r)?.ToLowerInvariant();
                    case "trim": return r => a0(r)?.Trim();
                    case "length": return r => a0(r) is string x ? (object)(decimal)x.Length : null;
                    default: throw Syntax("unknown function '" + name + "'");
                }
            }
        }
    }
}
