// Stand-in for the marketplace's seller chat (web page, chat API, MQTT-over-WebSocket push),
// the chatbot engine and the CRM's file store, for local runs and tests. Not the real services.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

namespace LazadaStandIn;

public static class StandIn
{
    record Seller(string Id, string Name, string Image);
    record Media(byte[] Bytes, string ContentType, string Name);
    record SentEntry(string Seller, string To, string Type, string? Text, string? Name, string? Caption,
        string? ContentType, long Size, string MessageId, string Time);
    record BuyerMessage(string? SellerId, string? SenderId, string? Name, string? Photo, string? Type, string? Text,
        string? MediaUrl, string? ReplyId, string? Username, string? Displayname, string? PostUrl, string? ThumbUrl,
        string? ProfileUrl);
    record Login(string? Username, string? Password);
    record Converse(string? UserId, string? Name, string? Text);

    static readonly JsonSerializerOptions Plain = new();

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var config = app.Configuration;

        var sellers = config.GetSection("Sellers").GetChildren()
            .Select(s => new Seller(s.Key, s["Name"] ?? s.Key, s["Image"] ?? "")).ToList();
        var files = Path.GetFullPath(config["Files"] ?? "files");

        var gate = new object();
        var buyers = new Dictionary<string, (string Name, string Photo)>();
        var sockets = new Dictionary<string, List<WebSocket>>();
        var sent = new List<SentEntry>();
        var media = new Dictionary<long, Media>();
        var tokens = new HashSet<string>();
        long lastId = 1000;
        var sendLock = new SemaphoreSlim(1, 1);

        Seller? FindSeller(string? id) => sellers.FirstOrDefault(s => s.Id == id);
        Seller? SignedIn(HttpContext ctx) => FindSeller(ctx.Request.Cookies["sid"]);
        string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        IResult Error(int code, string msg) => Results.Json(new { code, msg }, statusCode: code);
        IResult NotLoggedIn() => Error(401, "not logged in");

        // Push a frame about buyerId and seller to every socket the seller has open; returns how many got it.
        async Task<int> Push(Seller seller, string buyerId, string[] message)
        {
            (string Name, string Photo) buyer;
            WebSocket[] list;
            lock (gate)
            {
                buyer = buyers.GetValueOrDefault(buyerId, ("", ""));
                list = sockets.TryGetValue(seller.Id, out var l) ? l.ToArray() : [];
            }
            string[][] step = [["user", buyerId, buyer.Name, buyer.Photo], ["user", seller.Id, seller.Name, seller.Image], message];
            var frame = Frame(seller.Id, step);
            var n = 0;
            await sendLock.WaitAsync();
            try
            {
                foreach (var ws in list)
                {
                    try { await ws.SendAsync(frame, WebSocketMessageType.Binary, true, default); n++; }
                    catch (Exception) { }
                }
            }
            finally { sendLock.Release(); }
            return n;
        }

        app.UseWebSockets();

        app.MapGet("/", (HttpContext ctx, string? seller) =>
        {
            var s = seller is null ? sellers.FirstOrDefault() : FindSeller(seller);
            if (s is null) return Results.NotFound();
            ctx.Response.Cookies.Append("sid", s.Id, new CookieOptions { Path = "/" });
            return Results.Content(Page, "text/html; charset=utf-8");
        });

        app.MapGet("/ws", async (HttpContext ctx) =>
        {
            var seller = SignedIn(ctx);
            if (seller is null) { ctx.Response.StatusCode = 401; return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            lock (gate)
            {
                if (!sockets.TryGetValue(seller.Id, out var l)) sockets[seller.Id] = l = [];
                l.Add(ws);
            }
            var buf = new byte[4096];
            try
            {
                while ((await ws.ReceiveAsync(buf, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception) { }
            lock (gate) sockets[seller.Id].Remove(ws);
            await sendLock.WaitAsync();
            try { if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default); }
            catch (Exception) { }
            finally { sendLock.Release(); ws.Dispose(); }
        });

        app.MapGet("/api/user", (HttpContext ctx) => SignedIn(ctx) is { } s
            ? Results.Json(new { s.Id, Displayname = s.Name, s.Image }, Plain)
            : NotLoggedIn());

        app.MapPost("/api/send", async (HttpContext ctx) =>
        {
            if (SignedIn(ctx) is not { } seller) return NotLoggedIn();
            var form = await ctx.Request.ReadFormAsync();
            string to = form["to"].ToString(), text = form["message"].ToString();
            lock (gate) if (!buyers.ContainsKey(to)) return Error(404, $"unknown buyer {to}");
            var id = Interlocked.Increment(ref lastId);
            var time = Now();
            lock (gate) sent.Add(new SentEntry(seller.Id, to, "text", text, null, null, null, 0, id.ToString(), time));
            var reply = Results.Json(new
            {
                code = 0,
                data = new
                {
                    message_id = id, message = text, from = seller.Id, from_user_name = seller.Name, start_time = time,
                    parent_reply = (object?)null, source = "api", local_id = Guid.NewGuid().ToString(),
                },
            });
            await Push(seller, to, ["Text", id.ToString(), seller.Id, to, text, "", "", "", "", "", "", ""]);
            return reply;
        });

        app.MapPost("/api/upload", async (HttpContext ctx) =>
        {
            if (SignedIn(ctx) is not { } seller) return NotLoggedIn();
            var form = await ctx.Request.ReadFormAsync();
            string to = form["to"].ToString(), type = form["type"].ToString(), caption = form["caption"].ToString();
            lock (gate) if (!buyers.ContainsKey(to)) return Error(404, $"unknown buyer {to}");
            var file = form.Files["file"];
            if (file is null) return Error(400, "no file");
            var kind = type switch { "image" => 1, "video" => 2, "file" => 3, _ => 0 };
            if (kind == 0) return Error(400, $"bad type {type}");
            var name = form["name"].ToString() is { Length: > 0 } n ? n : file.FileName;
            var contentType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var id = Interlocked.Increment(ref lastId);
            var time = Now();
            lock (gate)
            {
                media[id] = new Media(ms.ToArray(), contentType, name);
                sent.Add(new SentEntry(seller.Id, to, type, null, name, caption, contentType, ms.Length, id.ToString(), time));
            }
            var reply = Results.Json(new
            {
                code = 0,
                data = new
                {
                    attachment_type = kind, file_path = $"/media/{id}", message = name, message_id = id, start_time = time,
                    parent_reply = (object?)null,
                },
            });
            var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/media/{id}";
            string[] types = ["", "Image", "Video", "File"];
            await Push(seller, to, [types[kind], id.ToString(), seller.Id, to, name, url, "", "", "", "", "", ""]);
            return reply;
        });

        app.MapGet("/media/{id:long}", (long id) =>
        {
            Media? m;
            lock (gate) m = media.GetValueOrDefault(id);
            return m is null ? Results.NotFound() : Results.Bytes(m.Bytes, m.ContentType);
        });

        app.MapPost("/buyer/message", async (BuyerMessage b) =>
        {
            var seller = b.SellerId is null ? sellers.FirstOrDefault() : FindSeller(b.SellerId);
            if (seller is null) return Error(404, $"unknown seller {b.SellerId}");
            if (string.IsNullOrEmpty(b.SenderId)) return Error(400, "no senderId");
            lock (gate) buyers[b.SenderId] = (b.Name ?? "", b.Photo ?? "");
            var id = Interlocked.Increment(ref lastId);
            var type = string.IsNullOrEmpty(b.Type) ? "Text" : b.Type;
            string[] message = [type, id.ToString(), b.SenderId, seller.Id, b.Text ?? "", b.MediaUrl ?? "", b.ReplyId ?? "",
                b.Username ?? "", b.Displayname ?? "", b.PostUrl ?? "", b.ThumbUrl ?? "", b.ProfileUrl ?? ""];
            var n = await Push(seller, b.SenderId, message);
            return Results.Json(new { messageId = id.ToString(), sockets = n });
        });

        app.MapGet("/sent", (string? to) =>
        {
            lock (gate) return Results.Json(sent.Where(e => to is null || e.To == to).ToList());
        });

        app.MapPost("/bot/login", (Login l) =>
        {
            if (l.Username != config["Bot:Username"] || l.Password != config["Bot:Password"] || l.Username is null)
                return Results.Json(new { error = "bad credentials" }, statusCode: 401);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (gate) tokens.Add(token);
            return Results.Json(new { token });
        });

        app.MapPost("/bot/converse", (HttpContext ctx, Converse c) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            bool ok;
            lock (gate) ok = auth.StartsWith("Bearer ") && tokens.Contains(auth["Bearer ".Length..]);
            if (!ok) return Results.Json(new { error = "invalid token" }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(c.Text)) return Results.Json(new { error = "no text" }, statusCode: 400);
            var words = c.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            return Results.Json(new { reply = $"Halo {c.Name}, kami terima pesan \"{c.Text}\" ({words} kata)." });
        });

        app.MapGet("/file/{name}", (string name) =>
        {
            var path = Path.Combine(files, Path.GetFileName(name));
            if (!File.Exists(path)) return Results.NotFound();
            if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var type)) type = "application/octet-stream";
            return Results.File(path, type);
        });

        return app;
    }

    // One MQTT 3.1.1 PUBLISH packet, QoS 0, topic lazada/im/<seller>, payload {"topic","payload":{"step":<step>}}
    // with payload and step each serialized as a JSON string.
    static byte[] Frame(string sellerId, string[][] step)
    {
        var topic = "lazada/im/" + sellerId;
        var inner = JsonSerializer.Serialize(new { step = JsonSerializer.Serialize(step) });
        var outer = JsonSerializer.Serialize(new { topic, payload = inner });
        var topicBytes = Encoding.UTF8.GetBytes(topic);
        var payload = Encoding.UTF8.GetBytes(outer);
        var ms = new MemoryStream();
        ms.WriteByte(0x30);
        var length = 2 + topicBytes.Length + payload.Length;
        do
        {
            var b = length % 128;
            length /= 128;
            ms.WriteByte((byte)(length > 0 ? b | 0x80 : b));
        } while (length > 0);
        ms.WriteByte((byte)(topicBytes.Length >> 8));
        ms.WriteByte((byte)(topicBytes.Length & 0xFF));
        ms.Write(topicBytes);
        ms.Write(payload);
        return ms.ToArray();
    }

    const string Page = """
        <!DOCTYPE html>
        <html>
        <head><meta charset="utf-8"><title>Seller chat</title></head>
        <body>
        <h1>Seller chat</h1>
        <p>Frames received: <span id="frames">0</span></p>
        <script>
        let frames = 0;
        function connect() {
          const ws = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/ws');
          ws.binaryType = 'arraybuffer';
          ws.onmessage = () => { document.getElementById('frames').textContent = ++frames; };
          ws.onclose = () => setTimeout(connect, 1000);
        }
        connect();
        </script>
        </body>
        </html>
        """;
}
