// Stand-in for the restaurant's QR-menu / Telegram mini-app site (the PHP site under
// AppSettings.QrMenuUrl). POS side, with the Bearer secret and the X-Qr-Restaurant code:
// api/pos_register.php, api/pos_menu.php, api/pos_events.php, api/pos_tg_settings.php,
// api/pos_images.php, GET api/tg_orders.php. Guest side: menu.php?t=TOKEN (page),
// api/menu.php?t=TOKEN, api/order.php, api/call.php; the mini-app tg.php?r=CODE posting to
// api/tg_orders.php. Keeps everything in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QrMenuSite;

public static class SiteApp
{
    /// <summary>The site on <paramref name="url"/> (port 0 = a free one; read app.Urls after start).</summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var site = new Site();

        // ---- POS side ----
        app.MapPost("/api/pos_register.php", async (HttpRequest req) =>
        {
            var secret = Bearer(req);
            if (secret.Length < 16) return Results.Unauthorized();
            var body = await Body(req);
            lock (site)
            {
                // The same secret registers once; asking again gives the same code.
                var r = site.Restaurants.Values.FirstOrDefault(x => Same(x.Secret, secret));
                if (r == null)
                {
                    r = new Restaurant { Code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)), Secret = secret };
                    site.Restaurants[r.Code] = r;
                }
                r.Name = body?["name"]?.GetValue<string>() ?? r.Name;
                return Results.Json(new { code = r.Code });
            }
        });
        app.MapPost("/api/pos_menu.php", async (HttpRequest req) =>
        {
            var r = site.Pos(req);
            if (r == null) return Results.Unauthorized();
            var body = await Body(req);
            if (body?["categories"] is not JsonArray || body["tables"] is not JsonArray) return Results.BadRequest();
            lock (site) r.Menu = body;
            return Results.Json(new { ok = true });
        });
        app.MapGet("/api/pos_events.php", (HttpRequest req, long after) =>
        {
            var r = site.Pos(req);
            if (r == null) return Results.Unauthorized();
            lock (site) return Results.Json(new { events = r.Events.Where(e => (long)e["id"]! > after).Select(e => e.DeepClone()).ToList() });
        });
        app.MapPost("/api/pos_tg_settings.php", async (HttpRequest req) =>
        {
            var r = site.Pos(req);
            if (r == null) return Results.Unauthorized();
            var body = await Body(req);
            if (body is not JsonObject) return Results.BadRequest();
            lock (site) r.Settings = body;
            return Results.Json(new { ok = true });
        });
        app.MapGet("/api/pos_images.php", (HttpRequest req) =>
        {
            var r = site.Pos(req);
            if (r == null) return Results.Unauthorized();
            lock (site) return Results.Json(new { images = r.Images.ToDictionary(i => i.Key.ToString(), i => i.Value.Hash) });
        });
        app.MapPost("/api/pos_images.php", async (HttpRequest req) =>
        {
            var r = site.Pos(req);
            if (r == null) return Results.Unauthorized();
            var body = await Body(req);
            byte[] jpeg;
            try { jpeg = Convert.FromBase64String(body?["jpeg"]?.GetValue<string>() ?? ""); }
            catch (FormatException) { return Results.BadRequest(); }
            if (body?["id"]?.GetValue<int>() is not int id || jpeg.Length == 0) return Results.BadRequest();
            lock (site) r.Images[id] = (body["hash"]?.GetValue<string>() ?? "", jpeg);
            return Results.Json(new { ok = true });
        });
        app.MapGet("/img.php", (string r, int id) =>
        {
            lock (site)
                return site.Restaurants.TryGetValue(r, out var x) && x.Images.TryGetValue(id, out var img)
                    ? Results.Bytes(img.Jpeg, "image/jpeg") : Results.NotFound();
        });
        app.MapGet("/api/tg_orders.php", (HttpRequest req, long after) =>
        {
            var r = site.Pos(req);
            if (r == null) return Results.Unauthorized();
            lock (site) return Results.Json(new { orders = r.TgOrders.Where(o => (long)o["id"]! > after).Select(o => o.DeepClone()).ToList() });
        });

        // ---- Telegram mini-app: the page and its order queue (checked by the POS, which knows the bot token) ----
        app.MapGet("/tg.php", (string r) =>
        {
            lock (site)
                return site.Restaurants.TryGetValue(r, out var x) ? Results.Content(Page(x.Name, "tg", r), "text/html; charset=utf-8") : Results.NotFound();
        });
        app.MapGet("/api/tg_menu.php", (string r) =>
        {
            lock (site)
                return site.Restaurants.TryGetValue(r, out var x) && x.Menu != null
                    ? Results.Json(new { restaurant = x.Name, settings = x.Settings?.DeepClone(), categories = x.Menu["categories"]!.DeepClone() })
                    : Results.NotFound();
        });
        app.MapPost("/api/tg_orders.php", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var code = body?["r"]?.GetValue<string>() ?? "";
            if (body?["init"]?.GetValue<string>() is not { Length: > 0 } init || body["order"] is not JsonObject order) return Results.BadRequest();
            lock (site)
            {
                if (!site.Restaurants.TryGetValue(code, out var r)) return Results.NotFound();
                var id = ++r.LastTgId;
                r.TgOrders.Add(new JsonObject { ["id"] = id, ["init"] = init, ["order"] = order.DeepClone() });
                return Results.Json(new { id });
            }
        });

        // ---- Guest side: a table's QR code opens menu.php?t=TOKEN ----
        app.MapGet("/menu.php", (string t) =>
        {
            lock (site)
                return site.Table(t) is { } x ? Results.Content(Page(x.R.Name, "table", t), "text/html; charset=utf-8") : Results.NotFound();
        });
        app.MapGet("/api/menu.php", (string t) =>
        {
            lock (site)
                return site.Table(t) is { } x
                    ? Results.Json(new { restaurant = x.R.Name, table = x.No, categories = x.R.Menu!["categories"]!.DeepClone() })
                    : Results.NotFound();
        });
        app.MapPost("/api/order.php", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (site)
            {
                if (site.Table(body?["t"]?.GetValue<string>()) is not { } x) return Results.NotFound();
                var items = new JsonArray();
                foreach (var row in body!["items"] as JsonArray ?? [])
                {
                    // Only dishes of the pushed menu that are not on stop, 1..50 each.
                    int id, qty;
                    try { (id, qty) = (row?[0]?.GetValue<int>() ?? 0, row?[1]?.GetValue<int>() ?? 0); }
                    catch (Exception e) when (e is InvalidOperationException or FormatException) { (id, qty) = (0, 0); }
                    var dish = x.R.Menu!["categories"]!.AsArray().SelectMany(c => c!["items"]!.AsArray()).FirstOrDefault(i => (int)i!["id"]! == id);
                    if (dish == null || (bool)dish["stop"]! || qty is < 1 or > 50) return Results.BadRequest(new { error = $"Taom #{id} buyurtma qilib bo'lmaydi" });
                    items.Add(new JsonArray(id, qty));
                }
                if (items.Count == 0) return Results.BadRequest(new { error = "Savat bo'sh" });
                return Results.Json(new { id = x.R.AddEvent("order", x.No, body["t"]!.GetValue<string>(), items) });
            }
        });
        app.MapPost("/api/call.php", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var type = body?["type"]?.GetValue<string>();
            lock (site)
            {
                if (site.Table(body?["t"]?.GetValue<string>()) is not { } x) return Results.NotFound();
                if (type is not ("waiter" or "bill")) return Results.BadRequest();
                return Results.Json(new { id = x.R.AddEvent(type, x.No, body!["t"]!.GetValue<string>(), null) });
            }
        });
        return app;
    }

    private static string Bearer(HttpRequest req)
    {
        var h = req.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..].Trim() : "";
    }

    private static bool Same(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static async Task<JsonNode?> Body(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); }
        catch (JsonException) { return null; }
    }

    private sealed class Site
    {
        public readonly Dictionary<string, Restaurant> Restaurants = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The restaurant named by X-Qr-Restaurant when the Bearer is its secret; else null (401).</summary>
        public Restaurant? Pos(HttpRequest req)
        {
            var secret = Bearer(req);
            lock (this)
                return Restaurants.TryGetValue(req.Headers["X-Qr-Restaurant"].ToString(), out var r) && secret.Length > 0 && Same(r.Secret, secret) ? r : null;
        }

        /// <summary>The restaurant and table number a QR token was last pushed for.</summary>
        public (Restaurant R, int No)? Table(string? token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            foreach (var r in Restaurants.Values)
                foreach (var t in r.Menu?["tables"]?.AsArray() ?? [])
                    if ((string?)t!["token"] == token) return (r, (int)t["no"]!);
            return null;
        }
    }

    private sealed class Restaurant
    {
        public string Code = "", Secret = "", Name = "";
        public JsonNode? Menu, Settings;
        public readonly Dictionary<int, (string Hash, byte[] Jpeg)> Images = new();
        public readonly List<JsonNode> Events = new(), TgOrders = new();
        public long LastEventId, LastTgId;

        public long AddEvent(string type, int table, string token, JsonArray? items)
        {
            var e = new JsonObject { ["id"] = ++LastEventId, ["type"] = type, ["table"] = table, ["token"] = token, ["time"] = DateTime.UtcNow };
            if (items != null) e["items"] = items;
            Events.Add(e);
            return LastEventId;
        }
    }

    /// <summary>A small page for a phone: the menu, a cart and the buttons (table) or the delivery form (mini-app).</summary>
    private static string Page(string name, string kind, string key) => $$"""
        <!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width">
        <title>{{System.Net.WebUtility.HtmlEncode(name)}}</title><script src="https://telegram.org/js/telegram-web-app.js"></script></head>
        <body><h2>{{System.Net.WebUtility.HtmlEncode(name)}}</h2><div id="m"></div><p id="s"></p>
        <div id="f"></div><button onclick="order()">Buyurtma berish</button>
        <script>
        const kind="{{kind}}", key="{{key}}", cart={};
        const post=(u,b)=>fetch(u,{method:"POST",headers:{"Content-Type":"application/json"},body:JSON.stringify(b)}).then(r=>r.json()).then(j=>s.textContent=j.error||"Qabul qilindi #"+j.id);
        fetch(kind=="table"?"api/menu.php?t="+key:"api/tg_menu.php?r="+key).then(r=>r.json()).then(d=>{for(const c of d.categories){m.insertAdjacentHTML("beforeend","<h3>"+c.name+"</h3>");
          for(const i of c.items){const b=document.createElement("button");b.disabled=i.stop;b.textContent=i.name+" — "+i.price;b.onclick=()=>{cart[i.id]=(cart[i.id]||0)+1;s.textContent=JSON.stringify(cart)};m.append(b,document.createElement("br"))} } });
        if(kind=="table"){f.innerHTML='<button onclick="post(\'api/call.php\',{t:key,type:\'waiter\'})">Ofitsiant</button> <button onclick="post(\'api/call.php\',{t:key,type:\'bill\'})">Hisob</button>'}
        else{f.innerHTML='<input id="n" placeholder="Ism"><input id="p" placeholder="Telefon"><input id="a" placeholder="Manzil"><select id="y"><option>cash</option><option>card</option></select>'}
        function order(){const i=Object.entries(cart).map(([k,v])=>[+k,v]);
          if(kind=="table")post("api/order.php",{t:key,items:i});
          else post("api/tg_orders.php",{r:key,init:Telegram.WebApp.initData,order:{i,name:n.value,phone:p.value,addr:a.value,pay:y.value} }) }
        </script></body></html>
        """;
}
