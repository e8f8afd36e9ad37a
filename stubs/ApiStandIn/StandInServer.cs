// Stand-in for the program's HTTP JSON API server, which can't be had here. It listens on
// 127.0.0.1 only, signs users in from its seed file, and keeps every other route as a JSON
// document store that the requests read and change. It computes no reports.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ApiStandIn;

public sealed class StandInServer : IDisposable
{
    /// <summary>Routes answered without a bearer token: the calls the program makes before signing in.</summary>
    private static readonly string[] PublicRoutes = { "/auth/login", "/app-update/check", "/auth/business-registration-request" };

    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    private readonly HttpListener _listener = new();
    private readonly JsonObject _seed;
    private readonly Dictionary<string, JsonNode?> _store = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly object _gate = new();

    private readonly List<(string Method, string Route, Dictionary<string, string> Query, string Body)> _requests = new();

    /// <summary>A copy of every request received, in order: method, route, other query keys and body.</summary>
    public List<(string Method, string Route, Dictionary<string, string> Query, string Body)> Requests
    {
        get { lock (_gate) return _requests.ToList(); }
    }

    public int Port { get; }

    private sealed record Session(long UserId, long BusinessId, long BranchId, bool SelectionOnly, long ImpersonatorUserId);

    public StandInServer(int port, string seedPath)
    {
        Port = port;
        _seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        if (_seed["routes"] is JsonObject routes)
            foreach (var kv in routes)
                _store[kv.Key] = kv.Value?.DeepClone();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Loop) { IsBackground = true, Name = "ApiStandIn" }.Start();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
    }

    /// <summary>The document a route holds now (a copy), or null.</summary>
    public JsonNode? Document(string route)
    {
        lock (_gate)
            return _store.TryGetValue(route, out var doc) ? doc?.DeepClone() : null;
    }

    private void Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        int status;
        JsonObject reply;
        try
        {
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in ctx.Request.QueryString.AllKeys.Where(k => k != null))
                query[key!] = ctx.Request.QueryString[key] ?? "";
            query.TryGetValue("route", out var route);
            query.Remove("route");
            route = "/" + (route ?? "").Trim().Trim('/');
            var raw = new MemoryStream();
            ctx.Request.InputStream.CopyTo(raw);
            // A multipart body is read byte for byte (Latin-1), so a file part keeps its size.
            var multipart = ctx.Request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true;
            var body = (multipart ? Latin1 : Encoding.UTF8).GetString(raw.ToArray());
            lock (_gate)
            {
                _requests.Add((ctx.Request.HttpMethod, route, query, body));
                (status, reply) = Dispatch(ctx.Request.HttpMethod, route, query, body, ctx.Request.Headers["Authorization"], ctx.Request.ContentType);
            }
        }
        catch (Exception ex)
        {
            (status, reply) = (500, Envelope(false, "Stand-in error: " + ex.Message, null));
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception) { }
    }

    private static JsonObject Envelope(bool success, string message, JsonNode? data) =>
        new() { ["success"] = success, ["message"] = message, ["data"] = data };

    private static (int, JsonObject) Ok(JsonNode? data, string message = "OK") => (200, Envelope(true, message, data));

    private static (int, JsonObject) Fail(int status, string message) => (status, Envelope(false, message, null));

    private (int, JsonObject) Dispatch(string method, string route, Dictionary<string, string> query, string body, string? authorization, string? contentType)
    {
        var token = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization.Substring(7).Trim()
            : "";
        _sessions.TryGetValue(token, out var session);

        if (method == "POST" && route.Equals("/auth/login", StringComparison.OrdinalIgnoreCase))
            return Login(ParseObject(body));
        if (!PublicRoutes.Concat(SeedList("publicRoutes")).Contains(route, StringComparer.OrdinalIgnoreCase) && session == null)
            return Fail(401, "Your session has ended. Please sign in again.");
        if (session != null && session.SelectionOnly && !route.Equals("/auth/select-business", StringComparison.OrdinalIgnoreCase))
            return Fail(401, "Choose a business first.");

        switch (method + " " + route.ToLowerInvariant())
        {
            case "POST /auth/select-business":
                return SelectBusiness(session!, ReadLong(ParseObject(body), "BusinessId"));
            case "POST /auth/select-branch":
                return SelectBranch(session!, ReadLong(ParseObject(body), "BranchId"));
            case "POST /admin/impersonate":
                return Impersonate(session!, ReadLong(ParseObject(body), "UserId"));
            case "POST /auth/stop-impersonation":
                if (session!.ImpersonatorUserId <= 0)
                    return Fail(400, "Not impersonating.");
                return Issue(session with { UserId = session.ImpersonatorUserId, ImpersonatorUserId = 0 });
            case "GET /auth/me":
                return Ok(Bootstrap(session!));
            case "GET /auth/businesses":
                return Ok(new JsonObject { ["businesses"] = new JsonArray(BusinessesOf(User(session!.UserId)!).Select(Summary).ToArray()) });
            case "POST /invoice-templates/preview":
                return Ok(new JsonObject { ["html"] = PreviewPage(ParseObject(body)["data"] as JsonObject ?? new JsonObject()) });
        }

        (method, route) = Alias(method, route);
        if (method == "PUT" && route.Equals("/settings", StringComparison.OrdinalIgnoreCase) && ParseNode(body) is JsonObject saved
            && saved["entries"] is JsonObject entries)
            body = new JsonObject { ["settings"] = entries.DeepClone() }.ToJsonString();
        if (method == "POST" && contentType != null && contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            return Add(route, Multipart(body, contentType));
        return method switch
        {
            "GET" => Get(route, query),
            "POST" when route.EndsWith("/reset", StringComparison.OrdinalIgnoreCase) => Reset(route.Substring(0, route.Length - 6)),
            "POST" when route.EndsWith("/duplicate", StringComparison.OrdinalIgnoreCase) => Duplicate(route.Substring(0, route.Length - 10)),
            "POST" => Add(route, ParseNode(body)),
            "PUT" => Put(route, ParseNode(body)),
            "DELETE" => Delete(query.TryGetValue("id", out var id) ? route + "/" + id : route),
            _ => Fail(405, "Method not allowed.")
        };
    }

    // ---- sign-in -------------------------------------------------------------------------

    private (int, JsonObject) Login(JsonObject body)
    {
        var username = body["Username"]?.GetValue<string>() ?? "";
        var password = body["Password"]?.GetValue<string>() ?? "";
        var user = Users().FirstOrDefault(u =>
            string.Equals(Str(u, "Username"), username, StringComparison.OrdinalIgnoreCase) && Str(u, "Password") == password);
        if (user == null)
            return Fail(401, "Invalid username or password.");
        var businesses = BusinessesOf(user);
        if (businesses.Count == 0)
            return Fail(403, "This user has no business.");
        var userId = ReadLong(user, "UserId");
        if (businesses.Count == 1)
            return Issue(new Session(userId, ReadLong(businesses[0], "BusinessId"), 0, false, 0));

        var selectionToken = NewToken();
        _sessions[selectionToken] = new Session(userId, 0, 0, true, 0);
        return Ok(new JsonObject
        {
            ["requiresBusinessSelection"] = true,
            ["selectionToken"] = selectionToken,
            ["expiresInSeconds"] = 600,
            ["businesses"] = new JsonArray(businesses.Select(Summary).ToArray())
        });
    }

    private (int, JsonObject) SelectBusiness(Session session, long businessId)
    {
        if (!BusinessesOf(User(session.UserId)!).Any(b => ReadLong(b, "BusinessId") == businessId))
            return Fail(403, "You do not have access to this business.");
        return Issue(new Session(session.UserId, businessId, 0, false, session.ImpersonatorUserId));
    }

    private (int, JsonObject) SelectBranch(Session session, long branchId)
    {
        if (!Branches().Any(b => ReadLong(b, "BranchId") == branchId))
            return Fail(404, "Branch not found.");
        return Issue(session with { BranchId = branchId });
    }

    private (int, JsonObject) Impersonate(Session session, long userId)
    {
        var target = User(userId);
        if (target == null || !BusinessesOf(target).Any(b => ReadLong(b, "BusinessId") == session.BusinessId))
            return Fail(404, "User not found in this business.");
        return Issue(new Session(userId, session.BusinessId, session.BranchId, false, session.ImpersonatorUserId > 0 ? session.ImpersonatorUserId : session.UserId));
    }

    private (int, JsonObject) Issue(Session session)
    {
        var token = NewToken();
        _sessions[token] = session;
        return Ok(new JsonObject { ["token"] = token, ["expiresInSeconds"] = 28800, ["bootstrap"] = Bootstrap(session) });
    }

    private static string NewToken() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The session start data. Licence rule: the business always carries an ended subscription
    /// and the user is never a power user, whatever the seed says.
    /// </summary>
    private JsonObject Bootstrap(Session session)
    {
        var business = Businesses().First(b => ReadLong(b, "BusinessId") == session.BusinessId).DeepClone().AsObject();
        foreach (var key in new[] { "ValidToUtc", "validto" })
            business.Remove(key);
        business["ValidTo"] = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

        var user = User(session.UserId)!.DeepClone().AsObject();
        user.Remove("Password");
        user.Remove("Businesses");
        user["userName"] = Str(user, "Username");
        user["IsPowerUser"] = false;

        var boot = _seed["bootstrap"]?.DeepClone() as JsonObject ?? new JsonObject();
        boot["business"] = business;
        boot["user"] = user;
        if (Document("/settings") is JsonObject settingsDoc && settingsDoc["settings"] is JsonObject settings)
            boot["settings"] = settings.DeepClone();
        if (Document("/theme") is JsonObject themeDoc && themeDoc["theme"] is JsonObject theme)
            boot["theme"] = theme.DeepClone();
        // Each screen under the menu name saved for it on /admin/menu-display-names, where one is set.
        var names = Document("/admin/menu-display-names") as JsonArray ?? new JsonArray();
        foreach (var screen in (boot["screens"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (names.OfType<JsonObject>().FirstOrDefault(n => Str(n, "ScreenCode").Equals(Str(screen, "ScreenCode"), StringComparison.OrdinalIgnoreCase)) is { } named
                && Str(named, "DisplayName") != "")
                screen["DisplayName"] = Str(named, "DisplayName");
        boot["branches"] = new JsonArray(Branches().Select(b => b.DeepClone()).ToArray());
        boot["branch"] = Branches().FirstOrDefault(b => ReadLong(b, "BranchId") == session.BranchId)?.DeepClone();
        if (session.ImpersonatorUserId > 0)
            boot["impersonation"] = new JsonObject
            {
                ["active"] = true,
                ["targetUsername"] = Str(user, "Username"),
                ["targetDisplayName"] = Str(user, "DisplayName"),
                ["impersonatorUserId"] = session.ImpersonatorUserId
            };
        return boot;
    }

    private IEnumerable<JsonObject> Users() => (_seed["users"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    private IEnumerable<JsonObject> Businesses() => (_seed["businesses"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    private IEnumerable<JsonObject> Branches() => (_seed["branches"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    private JsonObject? User(long userId) => Users().FirstOrDefault(u => ReadLong(u, "UserId") == userId);

    private List<JsonObject> BusinessesOf(JsonObject user)
    {
        var ids = (user["Businesses"] as JsonArray ?? new JsonArray()).Select(n => n?.GetValue<long>() ?? 0).ToList();
        return Businesses().Where(b => ids.Contains(ReadLong(b, "BusinessId"))).ToList();
    }

    private static JsonNode Summary(JsonObject business) => new JsonObject
    {
        ["BusinessId"] = ReadLong(business, "BusinessId"),
        ["BusinessName"] = Str(business, "BusinessName"),
        ["City"] = Str(business, "City"),
        ["State"] = Str(business, "State"),
        ["IsActive"] = business["IsActive"]?.DeepClone() ?? true
    };

    /// <summary>
    /// The page a bill design renders, which the server makes: here one plain page made from the
    /// posted data (business, party, lines, totals), whatever the design.
    /// </summary>
    private static string PreviewPage(JsonObject data)
    {
        string T(JsonNode? value) => WebUtility.HtmlEncode(value?.ToString() ?? "");
        var page = new StringBuilder("<html><head><meta charset='utf-8'><style>body{font-family:sans-serif}td,th{padding:2px 8px}</style></head><body>");
        page.Append($"<h2>{T(data["businessName"])}</h2><p>{T(data["businessAddress"])}</p><h3>{T(data["invoiceTitle"])} {T(data["invoiceNo"])}</h3>");
        page.Append($"<p>Date: {T(data["date"])}<br>Bill to: {T(data["customer"]?["name"])}</p><table><tr><th>#</th><th>Item</th><th>Qty</th><th>Rate</th><th>Amount</th></tr>");
        foreach (var line in (data["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            page.Append($"<tr><td>{T(line["sno"])}</td><td>{T(line["description"])}</td><td>{T(line["qty"])}</td><td>{T(line["price"])}</td><td>{T(line["total"])}</td></tr>");
        page.Append("</table><table>");
        foreach (var (label, key) in new[] { ("Sub total", "subTotal"), ("Discount", "discountTotal"), ("SGST", "sgst"), ("CGST", "cgst"), ("IGST", "igst"), ("Grand total", "grandTotal"), ("Paid", "paidAmount") })
            if (data[key] != null)
                page.Append($"<tr><td>{label}</td><td>{T(data[key])}</td></tr>");
        return page.Append("</table></body></html>").ToString();
    }

    // ---- the document store --------------------------------------------------------------

    private (int, JsonObject) Get(string route, Dictionary<string, string> query)
    {
        if (_store.TryGetValue(route, out var doc))
        {
            if (query.ContainsKey("previewCode") && PreviewCode(doc as JsonArray ?? (doc as JsonObject)?["items"] as JsonArray) is { } code)
                return Ok(code);
            if (doc is not JsonArray list)
                return Ok(doc?.DeepClone());
            if (SeedList("bareLists").Contains(route, StringComparer.OrdinalIgnoreCase))
                return Ok(Page(list, new(query) { ["page"] = "1", ["pageSize"] = "0" })["items"]!.DeepClone());
            return Ok(Page(list, query));
        }
        if (FindItem(route, out var items, out var index))
            return Ok(Record(items![index]));
        if (ParentHolding(route) != null)
            return Fail(404, "Record not found.");
        return Ok(Page(new JsonArray(), query));
    }

    private static JsonObject Page(JsonArray list, Dictionary<string, string> query)
    {
        IEnumerable<JsonNode?> rows = list;
        if (query.TryGetValue("search", out var search) && !string.IsNullOrWhiteSpace(search))
            rows = rows.Where(r => r is JsonObject o && o.Any(p => p.Value is JsonValue v &&
                v.ToString().IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0));
        var all = rows.ToList();
        var pageSize = query.TryGetValue("pageSize", out var ps) && int.TryParse(ps, out var n) && n > 0 ? n : Math.Max(1, all.Count);
        var totalPages = all.Count == 0 ? 0 : (all.Count + pageSize - 1) / pageSize;
        var page = query.TryGetValue("page", out var pg) && int.TryParse(pg, out var p) && p > 0 ? p : 1;
        return new JsonObject
        {
            ["items"] = new JsonArray(all.Skip((page - 1) * pageSize).Take(pageSize).Select(r => r?.DeepClone()).ToArray()),
            ["page"] = page,
            ["pageSize"] = pageSize,
            ["totalPages"] = totalPages,
            ["totalCount"] = all.Count
        };
    }

    private (int, JsonObject) Add(string route, JsonNode? body)
    {
        if (_store.TryGetValue(route, out var doc) && doc is JsonObject existing && existing["items"] is not JsonArray)
        {
            _store[route] = body;
            return Ok(body?.DeepClone(), "Saved.");
        }

        var list = doc as JsonArray ?? (doc as JsonObject)?["items"] as JsonArray;
        if (list == null)
            _store[route] = list = new JsonArray();
        var item = Named(list, body as JsonObject ?? new JsonObject { ["value"] = body });
        var idKey = list.OfType<JsonObject>().Select(IdKey).FirstOrDefault() ?? RouteKey(route, item);
        // A POST that names one of the list's rows, under the list's key or "id", updates that row.
        if (Row(route, ReadLong(item, idKey) is var named and > 0 ? named : ReadLong(item, "id")) is { } row)
        {
            item.Remove("id");
            Merge(row, item);
            return Ok(Record(row), "Saved.");
        }
        if (item[idKey] == null || ReadLong(item, idKey) <= 0)
            item[idKey] = list.OfType<JsonObject>().Select(o => ReadLong(o, idKey)).DefaultIfEmpty(0).Max() + 1;
        // An empty list's first row holds its key first, so that the list's rows are found by it.
        if (list.Count == 0)
            item = new JsonObject(item.OrderBy(p => p.Key != idKey).ToList().Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value?.DeepClone())));
        item = Kept(route, list, item);
        list.Add(item);
        var reply = Record(item);
        // The new id also under the name the callers read ("InvoiceId" as "invoiceId").
        reply[char.ToLowerInvariant(idKey[0]) + idKey.Substring(1)] = item[idKey]!.DeepClone();
        return Ok(reply, "Saved.");
    }

    /// <summary>
    /// A bill posted to /sales/invoices or an order posted to /purchase/orders with its lines, kept
    /// as the document its GET answers, as the seed holds its documents: the posted fields under the
    /// seed's names, the next number in the seed's series and the party's name or fields, again under
    /// "invoice" (beside "party") or "order", and "lines", the posted lines with their products' names.
    /// </summary>
    private JsonObject Kept(string route, JsonArray list, JsonObject item)
    {
        var bill = route.Equals("/sales/invoices", StringComparison.OrdinalIgnoreCase);
        if (!bill && !route.Equals("/purchase/orders", StringComparison.OrdinalIgnoreCase) || item[bill ? "items" : "lines"] is not JsonArray posted)
            return item;
        var doc = Pascal(item);
        var numberKey = bill ? "InvoiceNumber" : "PurchaseOrderNumber";
        doc[numberKey] = NextNumber(list, numberKey);
        var dealer = Str(doc, "SaleType").Equals("Dealer", StringComparison.OrdinalIgnoreCase);
        var partyKey = bill ? (dealer ? "DealerId" : "CustomerId") : "SupplierId";
        var party = Row(bill ? (dealer ? "/masters/dealers" : "/masters/customers") : "/masters/suppliers", ReadLong(doc, partyKey)) ?? new JsonObject();
        var lines = new JsonArray();
        foreach (var line in posted.OfType<JsonObject>().Select(Pascal))
        {
            var product = ReadLong(line, "ProductId") > 0 ? Row("/masters/products", ReadLong(line, "ProductId"))
                : Row("/masters/finished-products", ReadLong(line, "FinishedProductId"));
            if (product != null)
                line["ProductName"] ??= product["ProductName"]?.DeepClone();
            lines.Add(line);
        }
        if (bill)
            doc["PartyName"] = Str(party, dealer ? "DealerName" : "CustomerName");
        else
            foreach (var kv in party.Where(kv => !kv.Key.StartsWith("Supplier", StringComparison.Ordinal)))
                doc["Supplier" + kv.Key] = kv.Value?.DeepClone();
        doc[bill ? "invoice" : "order"] = doc.DeepClone();
        doc["lines"] = lines;
        if (bill)
            doc["party"] = party.DeepClone();
        return doc;
    }

    /// <summary>Names the seed's documents use for the posted ones: "qty" as "Qty", "payment" as "PaymentMode"…; lists left out.</summary>
    private static JsonObject Pascal(JsonObject posted)
    {
        var renamed = new Dictionary<string, string> { ["billingDate"] = "InvoiceDate", ["payment"] = "PaymentMode", ["paid"] = "PaidAmount", ["billDiscount"] = "DiscountTotal", ["resaleProductId"] = "ProductId" };
        var doc = new JsonObject();
        foreach (var kv in posted.Where(kv => kv.Value is not JsonArray))
            doc[renamed.TryGetValue(kv.Key, out var name) ? name : char.ToUpperInvariant(kv.Key[0]) + kv.Key.Substring(1)] = kv.Value?.DeepClone();
        return doc;
    }

    /// <summary>The fields under the names that the list's rows use for them, matched ignoring case; others as sent.</summary>
    private static JsonObject Named(JsonArray list, JsonObject fields)
    {
        var names = list.OfType<JsonObject>().SelectMany(o => o.Select(p => p.Key)).Distinct().ToList();
        var named = new JsonObject();
        foreach (var kv in fields)
            named[names.FirstOrDefault(n => n.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)) ?? kv.Key] = kv.Value?.DeepClone();
        return named;
    }

    /// <summary>
    /// The code a new record of the list gets ("previewCode=1"): the next in the series of its code
    /// field, where its codes end in a number ("C002" → "C003"); else null.
    /// </summary>
    private static JsonObject? PreviewCode(JsonArray? list)
    {
        var rows = (list ?? new JsonArray()).OfType<JsonObject>().ToList();
        var key = rows.SelectMany(o => o.Select(p => p.Key)).FirstOrDefault(k => k.EndsWith("Code", StringComparison.Ordinal)
            && rows.Any(o => System.Text.RegularExpressions.Regex.IsMatch(Str(o, k), @"\d$")));
        return key == null ? null : new JsonObject { ["code"] = NextNumber(list!, key) };
    }

    /// <summary>The number after the highest of the list's numbers, in their series ("INV-0001" → "INV-0002").</summary>
    private static string NextNumber(JsonArray list, string key)
    {
        var last = list.OfType<JsonObject>().Select(o => System.Text.RegularExpressions.Regex.Match(Str(o, key), @"^(.*?)(\d+)$"))
            .Where(m => m.Success).OrderBy(m => long.Parse(m.Groups[2].Value)).LastOrDefault();
        return last == null ? (list.Count + 1).ToString() : last.Groups[1].Value + (long.Parse(last.Groups[2].Value) + 1).ToString().PadLeft(last.Groups[2].Length, '0');
    }

    /// <summary>The row of a list with that id, or null.</summary>
    private JsonObject? Row(string route, long id) =>
        id > 0 && FindItem(route + "/" + id, out var items, out var index) ? items![index] as JsonObject : null;

    private (int, JsonObject) Put(string route, JsonNode? body)
    {
        if (FindItem(route, out var items, out var index))
        {
            var item = items![index]!.AsObject();
            if (body is JsonObject changes)
                Merge(item, Named(items, changes));
            return Ok(Record(item), "Saved.");
        }

        if (ParentHolding(route) != null)
            return Fail(404, "Record not found.");
        if (_store.TryGetValue(route, out var doc) && doc is JsonObject target && body is JsonObject update)
            Merge(target, update);
        else
            _store[route] = body;
        return Ok(_store[route]?.DeepClone(), "Saved.");
    }

    private (int, JsonObject) Delete(string route)
    {
        if (!FindItem(route, out var items, out var index))
            return Fail(404, "Record not found.");
        var removed = items![index];
        items.RemoveAt(index);
        return Ok(removed, "Deleted.");
    }

    /// <summary>A copy of the row "R/{id}" added to R under the next id.</summary>
    private (int, JsonObject) Duplicate(string route)
    {
        if (!FindItem(route, out var items, out var index))
            return Fail(404, "Record not found.");
        var copy = items![index]!.DeepClone().AsObject();
        copy[IdKey(copy)] = 0;
        return Add(route.Substring(0, route.LastIndexOf('/')), copy);
    }

    private (int, JsonObject) Reset(string route)
    {
        if (_seed["routes"] is JsonObject routes && routes[route] is { } seeded)
            _store[route] = seeded.DeepClone();
        else
            _store.Remove(route);
        return Ok(null, "Reset.");
    }

    /// <summary>One record: its fields, and the same record under "item", the two shapes callers read.</summary>
    private static JsonObject Record(JsonNode? item)
    {
        var reply = item?.DeepClone() as JsonObject ?? new JsonObject();
        reply["item"] = item?.DeepClone();
        return reply;
    }

    /// <summary>
    /// A list of routes in the seed: "bareLists" (callers read the list itself, not a page of it)
    /// or "publicRoutes" (answered without a token, like a catalogue read from another host).
    /// </summary>
    private IEnumerable<string> SeedList(string name) => (_seed[name] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "");

    /// <summary>
    /// A write the server files under another route (seed "aliases", e.g.
    /// "POST /layouts/{id}/update": "PUT /layouts/{id}"): the request is handled as its target.
    /// </summary>
    private (string Method, string Route) Alias(string method, string route)
    {
        foreach (var kv in _seed["aliases"] as JsonObject ?? new JsonObject())
        {
            var from = kv.Key.Split(' ');
            var to = (kv.Value?.ToString() ?? "").Split(' ');
            var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(from[1]).Replace("\\{id}", "([^/]+)") + "$";
            var m = System.Text.RegularExpressions.Regex.Match(route, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (from[0].Equals(method, StringComparison.OrdinalIgnoreCase) && m.Success)
                return (to[0], m.Groups.Count > 1 ? to[1].Replace("{id}", m.Groups[1].Value) : to[1]);
        }
        return (method, route);
    }

    /// <summary>Recursive merge: objects merge key by key, anything else is replaced.</summary>
    private static void Merge(JsonObject target, JsonObject changes)
    {
        foreach (var kv in changes.ToList())
        {
            if (target[kv.Key] is JsonObject inner && kv.Value is JsonObject innerChanges)
                Merge(inner, innerChanges);
            else
                target[kv.Key] = kv.Value?.DeepClone();
        }
    }

    /// <summary>The list that the parent route of "R/{id}" holds, when it holds one.</summary>
    private JsonArray? ParentHolding(string route)
    {
        var cut = route.LastIndexOf('/');
        if (cut <= 0 || !_store.TryGetValue(route.Substring(0, cut), out var parent))
            return null;
        return parent as JsonArray ?? (parent as JsonObject)?["items"] as JsonArray;
    }

    private bool FindItem(string route, out JsonArray? items, out int index)
    {
        items = ParentHolding(route);
        index = -1;
        if (items == null)
            return false;
        var id = route.Substring(route.LastIndexOf('/') + 1);
        // The key the list's rows use, the one Add gives a new row's id under.
        var key = items.OfType<JsonObject>().Select(IdKey).FirstOrDefault() ?? "Id";
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is JsonObject o && string.Equals(o[key]?.ToString(), id, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The key of an empty list: the body's "Id", else one named after the route, as the lists'
    /// keys are ("/masters/finished-products" → "FinishedProductId", not the body's "CategoryId").
    /// </summary>
    private static string RouteKey(string route, JsonObject item)
    {
        if (item.Select(p => p.Key).FirstOrDefault(k => k.Equals("id", StringComparison.OrdinalIgnoreCase)) is { } id)
            return id;
        var name = route.Substring(route.LastIndexOf('/') + 1);
        name = name.EndsWith("ies", StringComparison.Ordinal) ? name.Substring(0, name.Length - 3) + "y" : name.TrimEnd('s');
        return string.Concat(name.Split('-').Where(w => w.Length > 0).Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1))) + "Id";
    }

    /// <summary>"Id" in any case, else the first property whose name ends in "Id".</summary>
    private static string IdKey(JsonObject row) =>
        row.Select(p => p.Key).FirstOrDefault(k => k.Equals("id", StringComparison.OrdinalIgnoreCase))
        ?? row.Select(p => p.Key).FirstOrDefault(k => k.EndsWith("Id", StringComparison.Ordinal))
        ?? "Id";

    /// <summary>A multipart upload is stored as its text fields plus the file's name, type and size.</summary>
    private static JsonObject Multipart(string body, string contentType)
    {
        var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) + 9).Trim('"');
        var item = new JsonObject();
        foreach (var part in body.Split(new[] { boundary }, StringSplitOptions.None))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0)
                continue;
            var head = part.Substring(0, split);
            var content = part.Substring(split + 4);
            if (content.EndsWith("\r\n", StringComparison.Ordinal))
                content = content.Substring(0, content.Length - 2);
            var name = Header(head, "name");
            var fileName = Header(head, "filename");
            if (fileName == null)
                item[name ?? "field"] = Encoding.UTF8.GetString(Latin1.GetBytes(content));
            else
                item[name ?? "file"] = new JsonObject { ["fileName"] = fileName, ["contentType"] = Header(head, "Content-Type") ?? "", ["size"] = content.Length };
        }
        return item;
    }

    /// <summary>A part header's value or parameter, quoted or not (.NET Framework leaves names unquoted).</summary>
    private static string? Header(string head, string key)
    {
        var m = System.Text.RegularExpressions.Regex.Match(head, @"(^|[;\s])" + key + @"\s*[=:]\s*""?([^"";\r\n]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[2].Value.Trim() : null;
    }

    // ---- small readers -------------------------------------------------------------------

    private static JsonNode? ParseNode(string body) => string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);

    private static JsonObject ParseObject(string body) => ParseNode(body) as JsonObject ?? new JsonObject();

    private static string Str(JsonObject o, string key) =>
        o.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value?.ToString() ?? "";

    private static long ReadLong(JsonObject o, string key) => long.TryParse(Str(o, key), out var n) ? n : 0;
}
