// Stand-in for the outside servers DeskProfiles talks to, which cannot be had here: the product
// site's contact endpoint and release page, the telemetry collector and the licence verify
// endpoint. Not the real servers: it keeps what it receives in a folder and answers the way the
// app's callers expect. The licence endpoint always refuses: no key is ever accepted.
using System.Net;
using System.Text;

namespace DeskProfiles.StandIn;

public sealed class SiteStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private readonly string _latestVersion;
    private int _received;

    public string BaseUrl { get; }
    public string ContactDir => Path.Combine(_dataDir, "contact");
    public string PingDir => Path.Combine(_dataDir, "pings");

    public SiteStandIn(int port, string dataDir, string latestVersion)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _dataDir = dataDir;
        _latestVersion = latestVersion;
        _listener.Prefixes.Add(BaseUrl);
    }

    public void Start()
    {
        Directory.CreateDirectory(ContactDir);
        Directory.CreateDirectory(PingDir);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { Handle(ctx); } catch { ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch { }
            }
        });
    }

    private void Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath;
        var form = ReadForm(ctx.Request);
        switch ((ctx.Request.HttpMethod, path))
        {
            case ("POST", "/contact.php"):
                // The site refuses a message without text or with a malformed reply address.
                string email = form.GetValueOrDefault("email", "");
                if (string.IsNullOrWhiteSpace(form.GetValueOrDefault("text")))
                    Answer(ctx, 400, "text/plain", "message vide");
                else if (email.Length > 0 && !email.Contains('@'))
                    Answer(ctx, 400, "text/plain", "adresse e-mail invalide");
                else
                {
                    Keep(ContactDir, form);
                    Answer(ctx, 200, "text/plain", "ok");
                }
                break;
            case ("GET", "/release.html"):
                Answer(ctx, 200, "text/html",
                    $"<html><head><meta name=\"latest-version\" content=\"{_latestVersion}\"></head>" +
                    $"<body>DeskProfiles {_latestVersion}</body></html>");
                break;
            case ("POST", "/ping.php"):
                Keep(PingDir, form);
                Answer(ctx, 200, "text/plain", "ok");
                break;
            case ("POST", "/v2/licenses/verify"):
                Answer(ctx, 404, "application/json", "{\"success\":false}");
                break;
            default:
                Answer(ctx, 404, "text/plain", "not found");
                break;
        }
    }

    private static Dictionary<string, string> ReadForm(HttpListenerRequest req)
    {
        var form = new Dictionary<string, string>();
        if (!req.HasEntityBody) return form;
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        foreach (var pair in reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            form[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
        }
        return form;
    }

    /// <summary>One file per request: a "name: value" line per field, values on their own lines.</summary>
    private void Keep(string dir, Dictionary<string, string> form)
    {
        int n = Interlocked.Increment(ref _received);
        var sb = new StringBuilder();
        foreach (var (name, value) in form) sb.Append(name).Append(": ").AppendLine(value);
        File.WriteAllText(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{n:D4}.txt"), sb.ToString());
    }

    private static void Answer(HttpListenerContext ctx, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
