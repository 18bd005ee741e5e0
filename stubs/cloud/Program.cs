// Stand-in for the vendor's cloud that commands the AldaNex connector, written from the connector's
// call sites (006: ConnectorWebService and its subclasses, SuperMuxListenWorker, CommandMessage,
// ConnectorConfiguration.ApiKey, SelfUpdateCommandHandler, AmazonS3UploadLogsService). It serves the
// REST API under api/adc/v4, the socket.io v3 / engine.io 3 command channel, log uploads and the
// self-update download, and keeps everything in memory. Runs and tests drive it through /_control/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("CLOUD_");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var settings = builder.Configuration;
var urls = (settings["urls"] ?? "http://127.0.0.1:5080").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(u => new Uri(u)).ToList();
foreach (var u in urls)
{
    if (u.Scheme != "http" || !IPAddress.TryParse(u.Host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(ip))
        throw new ArgumentException("--urls takes http://127.x.x.x:port only, not " + u);
}
Cloud.ConfigFile = settings["ConfigFile"] ?? Path.Combine(AppContext.BaseDirectory, "configuration.xml");
Cloud.PageSize = int.Parse(settings["DigestPageSize"] ?? "100");
var httpsPort = int.Parse(settings["HttpsPort"] ?? (urls[0].Port + 1).ToString());
var updateHost = settings["UpdateHost"] ?? "local.aldanex.local";
var certFile = settings["CertFile"] ?? Path.Combine(Path.GetTempPath(), "aldanex-cloud-" + httpsPort + ".crt");
var cert = Cloud.MakeCert(updateHost, certFile);
builder.WebHost.UseUrls(urls.Select(u => u.ToString()).Append($"https://{urls[0].Host}:{httpsPort}").ToArray());
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));

var app = builder.Build();
app.UseWebSockets();
app.Use(async (ctx, next) =>
{
    await next();
    Cloud.Log($"{ctx.Request.Method} {ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.Path}{Cloud.Mask(ctx.Request.QueryString.Value)} -> {ctx.Response.StatusCode}");
});

// REST API (relative to ApiBaseUrl). GET replies that the connector reads are XML.
const string V4 = "/api/adc/v4/";
app.MapGet(V4 + "configuration", () => Results.Text(File.ReadAllText(Cloud.ConfigFile), Cloud.Xml));
app.MapPut(V4 + "fields", async (HttpRequest r) =>
{
    var form = QueryHelpers.ParseQuery(await Cloud.Body(r));
    Cloud.Add(r, "fields", new JsonObject { ["fields"] = Cloud.Array(form["fields"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(f => (JsonNode)f)) });
    return Results.Ok();
});
app.MapPut(V4 + "ous", async (HttpRequest r) =>
{
    var x = XElement.Parse(await Cloud.Body(r));
    Cloud.Add(r, "ous", new JsonObject
    {
        ["directory_id"] = (string)x.Attribute("directory-id"),
        ["subtree"] = (string)x.Element("subtree"),
        ["ous"] = Cloud.Array(x.Elements("ou").Select(o => (JsonNode)new JsonObject { ["guid"] = (string)o.Attribute("guid"), ["dn"] = o.Value })),
    });
    return Results.Ok();
});
app.MapPost(V4 + "events", async (HttpRequest r) => { Cloud.Add(r, "events", Cloud.Flat(XElement.Parse(await Cloud.Body(r))).AsObject()); return Results.Ok(); });
app.MapPut(V4 + "health", async (HttpRequest r) => { Cloud.Add(r, "health", new JsonObject { ["xml"] = await Cloud.Body(r) }); return Results.Ok(); });

// Users: upsert keyed by external-id, digest list paged by id, deletes, batches.
app.MapPut(V4 + "users", async (HttpRequest r) =>
{
    var user = Cloud.Flat(XElement.Parse(await Cloud.Body(r))).AsObject();
    Cloud.Add(r, "upserts", user.DeepClone().AsObject());
    return Cloud.Upsert(user) ? Results.Ok() : Results.StatusCode(422);
});
app.MapGet(V4 + "users", (HttpRequest r) =>
{
    var from = int.TryParse(r.Query["from_id"], out var f) ? f : 0;
    XElement page;
    lock (Cloud.Lock)
    {
        page = new XElement("users", Cloud.Users.Values.Where(u => (int)u["id"] > from).OrderBy(u => (int)u["id"]).Take(Cloud.PageSize)
            .Select(u => new XElement("user", new XElement("id", (int)u["id"]), new XElement("external_id", (string)u["external_id"]),
                new XElement("digest", (string)u["digest"]), new XElement("dn", (string)u["dn"]), new XElement("hash_algorithm", "sha1"))));
    }
    return Results.Text(page.ToString(SaveOptions.DisableFormatting), Cloud.Xml);
});
app.MapPut(V4 + "users/destroy", (HttpRequest r) =>
{
    var found = Cloud.Remove(r.Query["id"]);
    Cloud.Add(r, "destroyed", new JsonObject { ["external_id"] = r.Query["id"].ToString(), ["reason"] = r.Query["reason"].ToString(), ["gone"] = !found });
    return found ? Results.Ok() : Results.StatusCode(410);
});
app.MapPut(V4 + "users/delete_candidate", async (HttpRequest r) =>
{
    var user = Cloud.Flat(XElement.Parse(await Cloud.Body(r))).AsObject();
    var found = Cloud.Remove(Cloud.Str(user["external-id"]));
    user["reason"] = r.Query["reason"].ToString();
    user["gone"] = !found;
    Cloud.Add(r, "delete_candidates", user);
    return found ? Results.Ok() : Results.StatusCode(410);
});
app.MapPut(V4 + "users/batch", async (HttpRequest r) =>
{
    var items = JsonNode.Parse(await Cloud.Body(r)).AsArray();
    var results = new JsonArray();
    foreach (var item in items)
    {
        var user = item["user"].AsObject();
        var opr = Cloud.Str(item["opr"]);
        var ext = Cloud.Str(user["external-id"]);
        // BatchRecordResult: Failed = 0, Gone = 1, Ok = 2.
        int result = Cloud.UpsertOps.Contains(opr) ? (Cloud.Upsert(user.DeepClone().AsObject()) ? 2 : 0) : (Cloud.Remove(ext) ? 2 : 1);
        results.Add(new JsonObject { ["external-id"] = ext, ["result"] = result, ["reason"] = result == 0 ? "external-id is missing" : null });
    }
    Cloud.Add(r, "batches", new JsonObject { ["items"] = items.DeepClone(), ["results"] = results.DeepClone() });
    return Results.Text(results.ToJsonString(), "application/json; charset=utf-8");
});

// Provisioning: pending request ids, one request, results.
app.MapGet(V4 + "users/updates", () =>
{
    lock (Cloud.Lock)
        return Results.Text(new XElement("users", Cloud.Pending.Select(id => new XElement("user", new XElement("user_id", id)))).ToString(SaveOptions.DisableFormatting), Cloud.Xml);
});
app.MapGet(V4 + "users/{id}", (string id) =>
{
    lock (Cloud.Lock)
        return Cloud.Requests.TryGetValue(id, out var xml) ? Results.Text(xml, Cloud.Xml) : Results.NotFound();
});
app.MapPut(V4 + "users/updates", async (HttpRequest r) =>
{
    foreach (var user in XElement.Parse(await Cloud.Body(r)).Elements("user"))
    {
        var result = Cloud.Flat(user).AsObject();
        lock (Cloud.Lock) Cloud.Pending.Remove(Cloud.Str(result["user_id"]));
        Cloud.Add(r, "provisioning_results", result);
    }
    return Results.Ok();
});

// socket.io v3 / engine.io 3: polling handshake, then the websocket the connector keeps open.
app.Map("/socket.io", async (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    if (q["EIO"] != "3") { ctx.Response.StatusCode = 400; return; }
    // Every polling request starts a new session here, even one that carries a sid, and gets a
    // fresh open packet. An engine.io server would instead exchange packets on that sid's session.
    // So only the handshake and the websocket upgrade work.
    if (q["transport"] == "polling")
    {
        var sid = Convert.ToBase64String(RandomNumberGenerator.GetBytes(15)).Replace('+', '-').Replace('/', '_');
        Mux.Sessions[sid] = DateTime.UtcNow;
        var open = "0" + new JsonObject { ["sid"] = sid, ["upgrades"] = new JsonArray("websocket"), ["pingInterval"] = 25000, ["pingTimeout"] = 60000 }.ToJsonString();
        ctx.Response.ContentType = "text/plain; charset=UTF-8";
        await ctx.Response.WriteAsync(open.Length + ":" + open);
        return;
    }
    if (q["transport"] == "websocket" && ctx.WebSockets.IsWebSocketRequest && Mux.Sessions.TryRemove(q["sid"].ToString(), out _))
    {
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        await Mux.Run(new Link { Sid = q["sid"], Ws = ws });
        return;
    }
    ctx.Response.StatusCode = 400;
});

// Log uploads (the url handed out goes base64-encoded into upload_files_req) and the self-update zip.
app.MapPut("/_upload/{token}/{name}", async (HttpRequest r, string token, string name) =>
{
    var ms = new MemoryStream();
    await r.Body.CopyToAsync(ms);
    lock (Cloud.Lock) Cloud.Files["upload/" + token] = ms.ToArray();
    Cloud.Add(r, "uploads", new JsonObject { ["token"] = token, ["name"] = name, ["size"] = ms.Length, ["sha"] = BitConverter.ToString(SHA1.HashData(ms.ToArray())) });
    return Results.Ok();
});
app.MapGet("/update/{name}", (HttpRequest r, string name) =>
{
    lock (Cloud.Lock)
        return r.IsHttps && Cloud.Files.TryGetValue("update/" + name, out var zip) ? Results.Bytes(zip, "application/zip") : Results.NotFound();
});

// Control API for runs and tests.
app.MapPost("/_control/command", async (HttpRequest r) =>
{
    var link = Mux.Current;
    if (link == null || link.Ws.State != WebSocketState.Open) return Results.Json(new { error = "no connector registered" }, statusCode: 409);
    var fields = new JsonObject();
    foreach (var kv in JsonNode.Parse(await Cloud.Body(r)).AsObject()) fields[kv.Key] = Cloud.Str(kv.Value);
    if (string.IsNullOrEmpty(Cloud.Str(fields["cmd"]))) return Results.Json(new { error = "cmd is required" }, statusCode: 400);
    var messageId = Interlocked.Increment(ref Mux.LastId).ToString();
    if (fields["id"] == null) fields["id"] = messageId;
    if (r.Query["encrypt"] == "1" || r.Query["encrypt"] == "true")
    {
        // CommandMessage.Deserialize decrypts user/pass/newpass/dn when a base64 iv is present:
        // AES-256-CBC, PKCS7, key = ASCII of the first 32 lowercase hex chars of SHA1(api_key).
        var key = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(SHA1.HashData(Encoding.ASCII.GetBytes(Cloud.ApiKey()))).Substring(0, 32));
        var iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = key;
        foreach (var k in new[] { "user", "pass", "newpass", "dn" }.Where(k => !string.IsNullOrEmpty(Cloud.Str(fields[k]))))
            fields[k] = Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(Cloud.Str(fields[k])), iv));
        fields["iv"] = Convert.ToBase64String(iv);
    }
    // The connector flattens the body to k:v|k:v and drops the link on any frame containing
    // "registration".
    if (fields.Any(kv => Cloud.Str(kv.Value).IndexOfAny(new[] { ':', '|' }) >= 0)) return Results.Json(new { error = "field values may not contain ':' or '|'" }, statusCode: 400);
    var frame = "42" + new JsonArray("command", new JsonObject { ["message-id"] = messageId, ["payload"] = new JsonObject { ["body"] = fields.ToJsonString(Cloud.Json) } }).ToJsonString(Cloud.Json);
    if (frame.Contains("registration", StringComparison.OrdinalIgnoreCase)) return Results.Json(new { error = "frame may not contain 'registration'" }, statusCode: 400);
    var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
    Mux.Waiting[messageId] = reply;
    await link.Send(frame);
    Cloud.Add(r, "commands", new JsonObject { ["message-id"] = messageId, ["frame"] = frame });
    var timeout = TimeSpan.FromSeconds(int.TryParse(r.Query["timeout"], out var t) ? t : 30);
    var done = await Task.WhenAny(reply.Task, Task.Delay(timeout)) == reply.Task;
    Mux.Waiting.TryRemove(messageId, out _);
    var answer = new JsonObject { ["message-id"] = messageId, ["sent"] = frame, ["reply"] = done ? reply.Task.Result.DeepClone() : null };
    return Results.Text(answer.ToJsonString(Cloud.Json), "application/json", statusCode: done ? 200 : 504);
});
app.MapGet("/_control/connector", () =>
{
    var link = Mux.Current;
    return Results.Json(new { registered = link != null && link.Ws.State == WebSocketState.Open, token = link?.Token, sid = link?.Sid, registeredAt = link?.RegisteredAt });
});
app.MapPost("/_control/provisioning", async (HttpRequest r) =>
{
    // Body: the <user> request as GET users/{id} serves it; a missing or empty <user_id> is assigned.
    var x = XElement.Parse(await Cloud.Body(r));
    string id;
    lock (Cloud.Lock)
    {
        id = x.Element("user_id")?.Value;
        if (string.IsNullOrEmpty(id))
        {
            id = (++Cloud.LastRequestId).ToString();
            x.Element("user_id")?.Remove();
            x.AddFirst(new XElement("user_id", id));
        }
        Cloud.Requests[id] = x.ToString(SaveOptions.DisableFormatting);
        Cloud.Pending.Add(id);
    }
    return Results.Json(new { user_id = id });
});
app.MapGet("/_control/provisioning", () =>
{
    lock (Cloud.Lock)
        return Results.Text(Cloud.Array(Cloud.Requests.Select(kv => (JsonNode)new JsonObject { ["user_id"] = kv.Key, ["pending"] = Cloud.Pending.Contains(kv.Key), ["xml"] = kv.Value })).ToJsonString(Cloud.Json), "application/json");
});
app.MapPost("/_control/upload-url", (HttpRequest r) =>
{
    var url = $"{r.Scheme}://{r.Host}/_upload/{Guid.NewGuid():N}/{(string.IsNullOrEmpty(r.Query["name"]) ? "logs.zip" : r.Query["name"].ToString())}";
    return Results.Json(new { url, url_base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(url)) });
});
app.MapGet("/_control/uploads/{token}", (string token) =>
{
    lock (Cloud.Lock)
        return Cloud.Files.TryGetValue("upload/" + token, out var data) ? Results.Bytes(data, "application/octet-stream") : Results.NotFound();
});
app.MapPut("/_control/update", async (HttpRequest r) =>
{
    var name = string.IsNullOrEmpty(r.Query["name"]) ? "update.zip" : r.Query["name"].ToString();
    var ms = new MemoryStream();
    await r.Body.CopyToAsync(ms);
    lock (Cloud.Lock) Cloud.Files["update/" + name] = ms.ToArray();
    var url = $"https://{updateHost}:{httpsPort}/update/{name}";
    // update_req carries the url with ':' written as "-----" and the sha as BitConverter's "XX-XX-..".
    return Results.Json(new { url, url_field = url.Replace(":", "-----"), sha = BitConverter.ToString(SHA1.HashData(ms.ToArray())), cert = certFile });
});
app.MapGet("/_control/cert", () => Results.Text(File.ReadAllText(certFile), "application/x-pem-file"));
app.MapPost("/_control/reset", () =>
{
    lock (Cloud.Lock) { Cloud.Lists.Clear(); Cloud.Users.Clear(); Cloud.Requests.Clear(); Cloud.Pending.Clear(); Cloud.Files.Clear(); }
    return Results.Ok();
});
app.MapGet("/_control/{name}", (string name) =>
{
    lock (Cloud.Lock)
    {
        var list = name == "users" ? Cloud.Array(Cloud.Users.Values.OrderBy(u => (int)u["id"]).Select(u => u.DeepClone()))
            : Cloud.Lists.TryGetValue(name, out var l) ? Cloud.Array(l.Select(n => n.DeepClone())) : null;
        return list == null ? Results.NotFound() : Results.Text(list.ToJsonString(Cloud.Json), "application/json");
    }
});

Cloud.Log($"cloud stand-in: http on {string.Join(", ", urls)}, https on {urls[0].Host}:{httpsPort} (cert {certFile}), config {Cloud.ConfigFile}");
app.Run();

/// <summary>In-memory state of the stand-in and the helpers the endpoints share.</summary>
static class Cloud
{
    public const string Xml = "application/xml; charset=utf-8";
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static readonly object Lock = new();
    public static string ConfigFile;
    public static int PageSize;
    public static readonly Dictionary<string, List<JsonNode>> Lists = new();
    public static readonly Dictionary<string, JsonObject> Users = new();
    public static int LastUserId, LastRequestId;
    public static readonly Dictionary<string, string> Requests = new();
    public static readonly SortedSet<string> Pending = new(StringComparer.Ordinal);
    public static readonly Dictionary<string, byte[]> Files = new();
    // Batch operations that carry a full user (SyncUserAccountExtensions.ToJson); every other opr deletes.
    public static readonly HashSet<string> UpsertOps = new() { "Create", "Update", "Upsert", "CreateUpdate", "UpsertUserAccount" };

    public static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");

    public static string Mask(string query) => System.Text.RegularExpressions.Regex.Replace(query ?? "", "((?:api_key|directory_token)=)[^&]*", "$1***");

    public static async Task<string> Body(HttpRequest r)
    {
        using var reader = new StreamReader(r.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    public static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString();

    public static JsonArray Array(IEnumerable<JsonNode> items) => new(items.ToArray());

    public static string ApiKey() => XDocument.Load(ConfigFile).Root.Element("api_key").Value;

    /// <summary>Element with child elements becomes an object, any other element its text.</summary>
    public static JsonNode Flat(XElement x)
    {
        if (!x.HasElements) return JsonValue.Create(x.Value);
        var o = new JsonObject();
        foreach (var e in x.Elements()) o[e.Name.LocalName] = Flat(e);
        return o;
    }

    public static void Add(HttpRequest r, string list, JsonObject item)
    {
        var query = new JsonObject();
        foreach (var kv in r.Query.Where(kv => kv.Key != "api_key" && kv.Key != "directory_token")) query[kv.Key] = kv.Value.ToString();
        item["query"] = query;
        Add(list, item);
    }

    public static void Add(string list, JsonObject item)
    {
        item["at"] = DateTime.UtcNow.ToString("o");
        lock (Lock)
        {
            if (!Lists.TryGetValue(list, out var l)) Lists[list] = l = new List<JsonNode>();
            l.Add(item);
        }
    }

    /// <summary>Keeps a user from PUT users or a batch item, keyed by external-id, with the id the digest list pages by.</summary>
    public static bool Upsert(JsonObject user)
    {
        var ext = Str(user["external-id"]);
        if (string.IsNullOrEmpty(ext)) return false;
        lock (Lock)
        {
            var id = Users.TryGetValue(ext, out var old) ? (int)old["id"] : ++LastUserId;
            Users[ext] = new JsonObject { ["id"] = id, ["external_id"] = ext, ["dn"] = Str(user["distinguished-name"]), ["digest"] = Digest(user), ["user"] = user };
        }
        return true;
    }

    public static bool Remove(string externalId)
    {
        lock (Lock) return !string.IsNullOrEmpty(externalId) && Users.Remove(externalId);
    }

    /// <summary>
    /// The digest the connector compares with (SyncUserAccountExtensions.CreateDigest, standard mode):
    /// lowercase hex SHA1 of the values each followed by '#'; custom attributes in sorted name order.
    /// </summary>
    static string Digest(JsonObject u)
    {
        string F(string k) => Str(u[k]) ?? "";
        var parts = new List<string> { F("firstname"), F("lastname"), F("email").ToLower(), F("distinguished-name"), F("member-of"),
            F("samaccountname").ToLower(), F("userprincipalname").ToLower(), F("status"), F("manager_guid"), F("company"), F("department"), F("title") };
        if (u["custom"] is JsonObject custom)
            parts.AddRange(custom.OrderBy(kv => kv.Key, StringComparer.CurrentCulture).Select(kv => (Str(kv.Value) ?? "").Replace("\\r\\n", "__newline__")));
        return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(string.Concat(parts.Select(p => p + "#")))));
    }

    public static X509Certificate2 MakeCert(string host, string file)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var dns in new[] { host, "localhost" }.Distinct()) san.AddDnsName(dns);
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(file, cert.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>One engine.io websocket session.</summary>
class Link
{
    public string Sid, Token;
    public DateTime? RegisteredAt;
    public WebSocket Ws;
    readonly SemaphoreSlim _send = new(1);

    public async Task Send(string text)
    {
        await _send.WaitAsync();
        try { await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _send.Release(); }
        Cloud.Log($"ws {Sid} => {text}");
    }
}

/// <summary>The command channel as SuperMuxListenWorker.SocketIOwrapper speaks it.</summary>
static class Mux
{
    public static readonly ConcurrentDictionary<string, DateTime> Sessions = new();
    public static readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> Waiting = new();
    public static volatile Link Current;
    public static int LastId;

    public static async Task Run(Link link)
    {
        Cloud.Log($"ws {link.Sid} open");
        var buffer = new byte[8192];
        var message = new MemoryStream();
        try
        {
            // The pingTimeout sent in the handshake is not enforced, because the receive has no
            // deadline. A client that stops pinging stays linked until the websocket closes,
            // whereas an engine.io server closes the session once pingInterval plus pingTimeout
            // pass without a ping.
            while (link.Ws.State == WebSocketState.Open)
            {
                var read = await link.Ws.ReceiveAsync(buffer, CancellationToken.None);
                if (read.MessageType == WebSocketMessageType.Close)
                {
                    await link.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, read.Count);
                if (!read.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray()).Trim();
                message.SetLength(0);
                Cloud.Log($"ws {link.Sid} <= {text}");
                // Engine.io close packets ("1"), socket.io disconnects ("41") and acks are
                // ignored. Only the websocket closing ends the link, whereas an engine.io server
                // ends the session on a close packet.
                if (text == "2probe") await link.Send("3probe");
                else if (text == "5") await link.Send("40");
                else if (text == "2") await link.Send("3");
                else if (text.StartsWith("42")) Event(link, JsonNode.Parse(text.Substring(2)).AsArray());
            }
        }
        catch (Exception e) when (e is WebSocketException || e is JsonException || e is InvalidOperationException)
        {
            Cloud.Log($"ws {link.Sid} error: {e.Message}");
        }
        if (Current == link) Current = null;
        Cloud.Log($"ws {link.Sid} closed");
    }

    static void Event(Link link, JsonArray packet)
    {
        var name = Cloud.Str(packet[0]);
        if (name == "register")
        {
            link.Token = Cloud.Str(packet[1]);
            link.RegisteredAt = DateTime.UtcNow;
            Current = link;
            Cloud.Add("registrations", new JsonObject { ["sid"] = link.Sid, ["token"] = link.Token });
        }
        else if (name == "message" && packet[packet.Count - 1] is JsonObject reply)
        {
            Cloud.Add("replies", reply.DeepClone().AsObject());
            if (Waiting.TryRemove(Cloud.Str(reply["message-id"]) ?? "", out var waiter)) waiter.TrySetResult(reply);
        }
    }
}
