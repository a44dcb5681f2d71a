// Stand-in for the ERP web service used by the plug-in's tests and example:
// the loopback HTTP server, authentication, routing, entity operations, $batch, actions and $metadata.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer : IDisposable
    {
        const string ApiBase = "api/AllaDex/PRIVARA/v1.0/";
        readonly int port;
        readonly string dataDir, user, key, token;
        HttpListener listener;

        /// <summary>Lock held while a request is served; hold it when touching records from another thread.</summary>
        public object Sync { get; } = new object();
        public List<Company> Companies { get; } = new List<Company>();

        /// <summary>Unbound actions by "Codeunit_Procedure": get the company and the body with "input" parsed; result goes to "value".</summary>
        public Dictionary<string, Func<Company, JObject, JToken>> UnboundActions { get; } = new Dictionary<string, Func<Company, JObject, JToken>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Bound actions by "Set/Action": get the company and the target record; a non-null result is returned with 200, else 204.</summary>
        public Dictionary<string, Func<Company, JObject, JToken>> BoundActions { get; } = new Dictionary<string, Func<Company, JObject, JToken>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Command pages by set name: run on POST with the posted record; a JObject result is stored instead of the body (unless already stored).</summary>
        public Dictionary<string, Func<Company, JObject, JToken>> Commands { get; } = new Dictionary<string, Func<Company, JObject, JToken>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Table triggers by set name: run after a record is inserted (POST) or changed (PATCH), with the fields sent, and before it is deleted (null).</summary>
        public Dictionary<string, Action<Company, JObject, JObject>> Triggers { get; } = new Dictionary<string, Action<Company, JObject, JObject>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Requests per entity set as the client named it (the API's names differ from the pages').</summary>
        public Dictionary<string, int> Calls { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Hooks for other files of this project to register handlers, one per area of the ERP.</summary>
        partial void RegisterHandlers();
        partial void RegisterSalesHandlers();
        partial void RegisterShipmentHandlers();
        partial void RegisterPurchaseHandlers();
        partial void RegisterReceiptHandlers();
        partial void RegisterJournalHandlers();

        public ErpServer(int port, string dataDir, string user, string key, string token)
        {
            this.port = port; this.dataDir = dataDir; this.user = user; this.key = key; this.token = token;
            RegisterHandlers();
            RegisterSalesHandlers();
            RegisterShipmentHandlers();
            RegisterPurchaseHandlers();
            RegisterReceiptHandlers();
            RegisterJournalHandlers();
        }

        public string Root => "http://127.0.0.1:" + port + "/BC/";

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Start()
        {
            lock (Sync)
            {
                Companies.Clear();
                if (Directory.Exists(dataDir))
                    foreach (var f in Directory.GetFiles(dataDir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                        Companies.Add(new Company(Path.GetFileNameWithoutExtension(f), Json.ParseObject(File.ReadAllText(f, Encoding.UTF8))));
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "ErpService" }.Start();
        }

        public void Dispose()
        {
            var l = listener;
            listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Live records of a company's entity set (created empty when missing).</summary>
        public JArray Records(string company, string entitySet)
        {
            lock (Sync) return FindCompany(company).Set(entitySet);
        }

        public Company FindCompany(string name) =>
            Companies.FirstOrDefault(c => c.Name == name) ?? Companies.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ErpException(404, "BadRequest_NotFound", "Cannot process the request because the company '" + name + "' does not exist.");

        Company DefaultCompany() => Companies.FirstOrDefault() ?? throw new ErpException(404, "BadRequest_NotFound", "There is no company.");

        void Loop()
        {
            var l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        // ---- HTTP ----

        class Reply
        {
            public int Status;
            public JToken Json;
            public string Xml;
        }

        static Reply Ok(int status, JToken json) => new Reply { Status = status, Json = json };

        static Reply Error(int status, string code, string message) =>
            Ok(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });

        void Serve(HttpListenerContext ctx)
        {
            Reply res;
            try
            {
                string body;
                using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                if (!Authorized(ctx.Request.Headers["Authorization"]))
                    res = Error(401, "Unauthorized", "The server has rejected the client credentials.");
                else
                    lock (Sync) res = Handle(ctx.Request.HttpMethod.ToUpperInvariant(), ctx.Request.RawUrl, ctx.Request.Headers["If-Match"], body);
            }
            catch (ErpException e) { res = Error(e.Status, e.Code, e.Message); }
            catch (Exception e) { res = Error(500, "Internal_ServerError", e.Message); }
            try
            {
                var resp = ctx.Response;
                resp.StatusCode = res.Status;
                resp.AddHeader("OData-Version", "4.0");
                if (res.Status == 401) resp.AddHeader("WWW-Authenticate", "Basic realm=\"ERP\"");
                byte[] data = null;
                if (res.Xml != null) { resp.ContentType = "application/xml"; data = Encoding.UTF8.GetBytes(res.Xml); }
                else if (res.Json != null) { resp.ContentType = "application/json; odata.metadata=minimal; charset=utf-8"; data = Encoding.UTF8.GetBytes(res.Json.ToString(Formatting.None)); }
                if (data != null) { resp.ContentLength64 = data.Length; resp.OutputStream.Write(data, 0, data.Length); }
                resp.Close();
            }
            catch (Exception) { /* client went away */ }
        }

        bool Authorized(string h)
        {
            if (h == null) return false;
            if (h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string s;
                try { s = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6).Trim())); }
                catch (FormatException) { return false; }
                int i = s.IndexOf(':');
                return i >= 0 && string.Equals(s.Substring(0, i), user, StringComparison.OrdinalIgnoreCase) && s.Substring(i + 1) == key;
            }
            if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return token != null && h.Substring(7).Trim() == token;
            return false;
        }

        static void SplitUrl(string url, out List<string> segs, out Dictionary<string, string> q)
        {
            int i = url.IndexOf('?');
            var path = Uri.UnescapeDataString(i < 0 ? url : url.Substring(0, i));
            q = Query.Options(i < 0 ? "" : url.Substring(i + 1));
            segs = Json.SplitTop(path, '/').Select(s => s.Trim()).Where(s => s != "").ToList();
        }

        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Routes a request; url is a path ("/BC/...") with optional query.</summary>
        Reply Handle(string method, string url, string ifMatch, string body)
        {
            SplitUrl(url, out var segs, out var q);
            if (segs.Count >= 2 && Is(segs[0], "BC"))
            {
                var s = segs.Skip(1).ToList();
                if (Is(s[0], "ODataV4"))
                {
                    if (s.Count == 1 && method == "GET") return ServiceDocument();
                    if (s.Count == 2 && s[1] == "$metadata" && method == "GET") return Metadata();
                    if (s.Count == 2 && s[1] == "$batch" && method == "POST") return Batch(body);
                    if (s.Count >= 2 && Json.Segment(s[1], out var ck) == "Company" && ck != null)
                    {
                        var c = FindCompany(Json.Unquote(Company.ParseKey(ck).FirstOrDefault().Value ?? ""));
                        var ctx = Root + "ODataV4/$metadata#Company('" + c.Name.Replace("'", "''") + "')/";
                        return Entity(c, ctx, s.Skip(2).ToList(), method, q, ifMatch, body);
                    }
                    if (s.Count == 2 && method == "POST")
                        return Unbound(s[1], q.TryGetValue("company", out var cn) ? FindCompany(cn) : DefaultCompany(), body);
                }
                else if (Is(s[0], "api"))
                {
                    int ci = s.FindIndex(x => Is(Json.Segment(x, out _), "companies"));
                    var last = s[s.Count - 1];
                    if (ci < 0 && last == "$metadata" && method == "GET") return Metadata();
                    if (ci < 0 && last == "$batch" && method == "POST") return Batch(body);
                    if (ci >= 0)
                    {
                        Json.Segment(s[ci], out var id);
                        if (id == null && ci == s.Count - 1 && method == "GET") return CompanyList(q);
                        if (id != null)
                        {
                            var c = CompanyById(Json.Unquote(id));
                            if (ci == s.Count - 1 && method == "GET") return Ok(200, Query.Project(null, CompanyJson(c), q));
                            var ctx = Root + string.Join("/", s.Take(ci)) + "/$metadata#companies(" + c.Id + ")/";
                            return Entity(c, ctx, s.Skip(ci + 1).ToList(), method, q, ifMatch, body);
                        }
                    }
                }
            }
            throw NotFound("No resource matches the request URI '" + url + "'.");
        }

        static ErpException NotFound(string msg) => new ErpException(404, "BadRequest_NotFound", msg);

        // ---- entities ----

        Reply Entity(Company c, string ctx, List<string> segs, string method, Dictionary<string, string> q, string ifMatch, string body)
        {
            if (segs.Count == 0) throw NotFound("No entity set given.");
            var name = Json.Segment(segs[0], out var key);
            Calls[name] = Calls.TryGetValue(name, out var n) ? n + 1 : 1;
            var set = Company.Table(name);
            if (!c.Sets.ContainsKey(set) && !Commands.ContainsKey(set)) throw NotFound("Resource not found for the segment '" + name + "'.");
            if (key == null && segs.Count == 1)
            {
                if (method == "GET") return Ok(200, new JObject { ["@odata.context"] = ctx + set, ["value"] = Query.Apply(c, c.Records(set), q) });
                if (method == "POST") return Create(c, ctx, set, q, body);
                throw new ErpException(405, "BadRequest_MethodNotAllowed", "'" + method + "' is not allowed on the collection '" + set + "'.");
            }
            var rec = key == null ? null : c.Find(set, key)
                ?? throw NotFound("The record in '" + set + "' identified by (" + key + ") does not exist.");
            if (rec == null) throw NotFound("A key is required for '" + segs[1] + "'.");
            if (segs.Count == 2 && segs[1].StartsWith("NAV.", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                var action = segs[1].Substring(4);
                var h = Lookup(BoundActions, set + "/" + action)
                    ?? throw NotFound("The action '" + action + "' is not bound to '" + set + "'.");
                var r = h(c, rec);
                return r == null ? Ok(204, null) : Ok(200, r);
            }
            if (segs.Count == 2 && method == "GET")
                return Ok(200, new JObject { ["@odata.context"] = ctx + segs[1], ["value"] = Query.Apply(c, Query.Children(c, rec, segs[1]), q) });
            if (segs.Count > 1) throw NotFound("No resource matches '" + string.Join("/", segs) + "'.");
            switch (method)
            {
                case "GET":
                    return Ok(200, WithContext(ctx + set + "/$entity", Query.Project(c, rec, q)));
                // In the OData standard, PUT replaces the whole entity and resets properties
                // missing from the body to their defaults; in this stub, PUT and MERGE act like
                // PATCH, so they only overwrite the properties sent and leave the others as
                // stored.
                case "PATCH":
                case "PUT":
                case "MERGE":
                    CheckEtag(rec, ifMatch, true);
                    var changes = Json.ParseObject(body);
                    foreach (var p in changes.Properties())
                        if (!p.Name.StartsWith("@odata.", StringComparison.Ordinal)) rec[p.Name] = p.Value.DeepClone();
                    if (Triggers.TryGetValue(set, out var trigger)) trigger(c, rec, changes);
                    Company.Stamp(rec);
                    return Ok(200, WithContext(ctx + set + "/$entity", Query.Project(c, rec, q)));
                case "DELETE":
                    CheckEtag(rec, ifMatch, false);
                    if (Triggers.TryGetValue(set, out var onDelete)) onDelete(c, rec, null);
                    c.Remove(set, rec);
                    return Ok(204, null);
            }
            throw new ErpException(405, "BadRequest_MethodNotAllowed", "'" + method + "' is not allowed on an entity of '" + set + "'.");
        }

        static JObject WithContext(string ctx, JObject o)
        {
            o.AddFirst(new JProperty("@odata.context", ctx));
            return o;
        }

        static void CheckEtag(JObject rec, string ifMatch, bool required)
        {
            if (ifMatch == null)
            {
                if (required) throw new ErpException(428, "BadRequest", "Could not validate the client concurrency token required by the service. Please provide a valid token in the client request.");
                return;
            }
            // HTTP allows If-Match to carry a comma-separated list of entity tags. This stub
            // compares the whole trimmed header with the record's single etag, so a list never
            // matches unless it is exactly "*".
            if (ifMatch.Trim() != "*" && ifMatch.Trim() != (string)rec["@odata.etag"])
                throw new ErpException(412, "Request_EntityChanged", "Another user has already changed the record.");
        }

        static Func<Company, JObject, JToken> Lookup(Dictionary<string, Func<Company, JObject, JToken>> d, string name) =>
            d.TryGetValue(name, out var h) ? h : null;

        /// <summary>POST: stores the record; nested arrays of objects are deep-inserted into the set of that name.</summary>
        Reply Create(Company c, string ctx, string set, Dictionary<string, string> q, string body)
        {
            var obj = Json.ParseObject(body);
            var cmd = Lookup(Commands, set);
            if (cmd != null && cmd(c, obj) is JObject alt) obj = alt;
            var nested = obj.Properties().Where(p => p.Value is JArray a && a.All(x => x is JObject)).ToList();
            foreach (var p in nested) p.Remove();
            bool stored = obj.Parent != null; // a command may have stored the record on the page of another name that shows its table
            var rec = stored ? obj : c.Add(set, obj);
            if (!stored && Triggers.TryGetValue(set, out var trigger)) trigger(c, rec, rec);
            var given = new Dictionary<string, List<JObject>>();
            foreach (var p in nested)
                given[p.Name] = p.Value.OfType<JObject>().Select(child =>
                {
                    Link(rec, child, "number", "documentNumber");
                    Link(rec, child, "No", "Document_No");
                    Link(rec, child, "documentType", "documentType");
                    Link(rec, child, "Document_Type", "Document_Type");
                    if (Lookup(Commands, Company.Table(p.Name))?.Invoke(c, child) is JObject alt2) child = alt2;
                    var added = c.Add(p.Name, child);
                    if (Triggers.TryGetValue(Company.Table(p.Name), out var t2)) t2(c, added, added);
                    return added;
                }).ToList();
            return Ok(201, WithContext(ctx + set + "/$entity", Query.Project(c, rec, q, given)));
        }

        static void Link(JObject parent, JObject child, string from, string to)
        {
            if (parent[from] != null && child[to] == null) child[to] = parent[from].DeepClone();
        }

        // ---- actions ----

        Reply Unbound(string name, Company c, string body)
        {
            var h = Lookup(UnboundActions, name)
                ?? throw NotFound("No HTTP resource was found that matches the action '" + name + "'.");
            var args = Json.ParseObject(body);
            if (args["input"] is JValue v && v.Type == JTokenType.String)
            {
                try { args["input"] = Json.Parse((string)v); }
                catch (JsonException) { /* plain text input stays text */ }
            }
            return Ok(200, new JObject { ["@odata.context"] = Root + "ODataV4/$metadata#Edm.String", ["value"] = h(c, args) });
        }

        // ---- $batch ----

        Reply Batch(string body)
        {
            var requests = Json.ParseObject(body)["requests"] as JArray
                ?? throw new ErpException(400, "BadRequest", "The batch request must hold a 'requests' array.");
            var responses = new JArray();
            // The OData JSON batch format lets requests share an atomicityGroup and name others in
            // dependsOn. This stub ignores both: every request runs on its own, in array order,
            // and one failing does not undo or skip the others.
            foreach (var r in requests.OfType<JObject>())
            {
                var headers = (r["headers"] as JObject)?.Properties().ToDictionary(p => p.Name, p => Json.Text(p.Value), StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, string>();
                headers.TryGetValue("Company", out var company);
                headers.TryGetValue("If-Match", out var ifMatch);
                var method = ((string)r["method"] ?? "GET").ToUpperInvariant();
                var b = r["body"];
                Reply rep;
                try { rep = BatchChild(method, ((string)r["url"] ?? "").Trim(), company, ifMatch, b == null || b.Type == JTokenType.Null ? "" : b.ToString(Formatting.None)); }
                catch (ErpException e) { rep = Error(e.Status, e.Code, e.Message); }
                catch (Exception e) { rep = Error(500, "Internal_ServerError", e.Message); }
                var o = new JObject { ["id"] = r["id"]?.DeepClone(), ["status"] = rep.Status, ["headers"] = new JObject() };
                if (rep.Json != null) { o["headers"]["content-type"] = "application/json; odata.metadata=minimal"; o["body"] = rep.Json; }
                responses.Add(o);
            }
            return Ok(200, new JObject { ["responses"] = responses });
        }

        Reply BatchChild(string method, string url, string company, string ifMatch, string body)
        {
            if (url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
            {
                int slash = url.IndexOf('/', url.IndexOf("//", StringComparison.Ordinal) + 2);
                return Handle(method, slash < 0 ? "/" : url.Substring(slash), ifMatch, body);
            }
            var rel = url.TrimStart('/');
            if (rel.StartsWith("BC/", StringComparison.OrdinalIgnoreCase)) return Handle(method, "/" + rel, ifMatch, body);
            if (rel.StartsWith("ODataV4", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
                return Handle(method, "/BC/" + rel, ifMatch, body);
            if (rel.StartsWith("Company(", StringComparison.OrdinalIgnoreCase)) return Handle(method, "/BC/ODataV4/" + rel, ifMatch, body);
            if (rel.StartsWith("companies(", StringComparison.OrdinalIgnoreCase)) return Handle(method, "/BC/" + ApiBase + rel, ifMatch, body);
            var c = string.IsNullOrEmpty(company) ? DefaultCompany() : FindCompany(company);
            SplitUrl(rel, out var segs, out var q);
            return Entity(c, Root + "ODataV4/$metadata#Company('" + c.Name.Replace("'", "''") + "')/", segs, method, q, ifMatch, body);
        }

        // ---- service document, $metadata, companies ----

        IEnumerable<string> SetNames() => Companies.SelectMany(c => c.Sets.Keys.Concat(Company.Views.Where(v => c.Sets.ContainsKey(v.Value)).Select(v => v.Key)))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        Reply ServiceDocument() =>
            Ok(200, new JObject
            {
                ["@odata.context"] = Root + "ODataV4/$metadata",
                ["value"] = new JArray(SetNames().Select(n => new JObject { ["name"] = n, ["kind"] = "EntitySet", ["url"] = n }))
            });

        /// <summary>EDMX with one EntityType per entity set, property types inferred from the records.</summary>
        Reply Metadata()
        {
            // An OData service describes its declared model in $metadata. This stub instead infers
            // each property's type from the values stored in every company's records: true or
            // false gives Edm.Boolean, whole numbers give Edm.Int32 (widened to Edm.Decimal once
            // any record holds a fraction), and a property seen only as null comes out as
            // Edm.String.
            XNamespace edmx = "http://docs.oasis-open.org/odata/ns/edmx", edm = "http://docs.oasis-open.org/odata/ns/edm";
            var schema = new XElement(edm + "Schema", new XAttribute("Namespace", "NAV"));
            var container = new XElement(edm + "EntityContainer", new XAttribute("Name", "NAV"));
            foreach (var set in SetNames())
            {
                var props = new Dictionary<string, string>();
                foreach (var c in Companies)
                    foreach (var r in c.Records(set))
                        foreach (var p in r.Properties())
                        {
                            if (p.Name.StartsWith("@", StringComparison.Ordinal) || p.Value is JContainer) continue;
                            var t = p.Value.Type == JTokenType.Boolean ? "Edm.Boolean" : p.Value.Type == JTokenType.Integer ? "Edm.Int32"
                                : p.Value.Type == JTokenType.Float ? "Edm.Decimal" : p.Value.Type == JTokenType.Null ? null : "Edm.String";
                            if (!props.TryGetValue(p.Name, out var old) || old == null || (old == "Edm.Int32" && t == "Edm.Decimal"))
                                props[p.Name] = t ?? old;
                        }
                // API sets (camelCase plurals such as transferOrders) are of the singular entity type (transferOrder).
                var type = char.IsLower(set[0]) && set.EndsWith("s", StringComparison.Ordinal) ? set.Substring(0, set.Length - 1) : set;
                // CSDL requires a Key element on an entity type that is neither abstract nor
                // derived. The entity types written here carry only Property elements and no Key.
                schema.Add(new XElement(edm + "EntityType", new XAttribute("Name", type),
                    props.Select(p => new XElement(edm + "Property", new XAttribute("Name", p.Key), new XAttribute("Type", p.Value ?? "Edm.String")))));
                container.Add(new XElement(edm + "EntitySet", new XAttribute("Name", set), new XAttribute("EntityType", "NAV." + type)));
            }
            schema.Add(container);
            var root = new XElement(edmx + "Edmx", new XAttribute("Version", "4.0"), new XAttribute(XNamespace.Xmlns + "edmx", edmx.NamespaceName),
                new XElement(edmx + "DataServices", schema));
            return new Reply { Status = 200, Xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting) };
        }

        static JObject CompanyJson(Company c) =>
            new JObject { ["id"] = c.Id, ["systemVersion"] = "", ["name"] = c.Name, ["displayName"] = c.Name, ["businessProfileId"] = "" };

        Company CompanyById(string id) =>
            Companies.FirstOrDefault(c => Guid.TryParse(id, out var g) && Guid.TryParse(c.Id, out var h) ? g == h : string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? throw NotFound("The company with id '" + id + "' does not exist.");

        Reply CompanyList(Dictionary<string, string> q) =>
            Ok(200, new JObject { ["@odata.context"] = Root + "api/beta/$metadata#companies", ["value"] = Query.Apply(null, Companies.Select(CompanyJson).ToList(), q) });
    }
}
