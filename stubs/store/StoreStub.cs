/*
 * STAND-IN for the shop's API (the licence server FrameLab activates keys with and learns of new
 * versions from). It is not the shop: it serves the same two paths on a loopback port so that
 * FrameLab's LicenseClient and UpdateCheck can run against something real in the tests.
 *
 *   POST /api/framelab/activate  {"key","fingerprint","version"} - always refuses the key, as a
 *        licence server's stand-in must ("rejected", 403); a version below the minimum it was given
 *        gets "outdated" (426); more than MaxTries tries from one address within Window get 429
 *        with Retry-After (seconds until the oldest try leaves the window).
 *   GET  /api/framelab/latest    - {"version","url"} read from the data file it was given (a JSON
 *        object with those two fields) at each request; 404 while the file is missing.
 *
 * Started in-process on a free 127.0.0.1 port; Url is its root, Requests counts activation requests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FrameLab.Stubs;

/// <summary>Stand-in for the shop's licence and update API, on loopback.</summary>
public sealed class StoreStub : IDisposable
{
    private const int MaxTries = 5;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly Version _minVersion;
    private readonly string _latestFile;
    private readonly Dictionary<string, Queue<DateTime>> _tries = new();
    private int _requests;

    public StoreStub(string minVersion, string latestFile)
    {
        _minVersion = Version.Parse(minVersion);
        _latestFile = latestFile;
        Url = "http://127.0.0.1:" + FreePort();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string Url { get; }

    public int Requests => Volatile.Read(ref _requests);

    public void Dispose() => _listener.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try
            {
                Answer(context);
                context.Response.Close();
            }
            catch (Exception) { context.Response.Abort(); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        switch (request.HttpMethod, request.Url!.AbsolutePath)
        {
            case ("POST", "/api/framelab/activate"):
                Interlocked.Increment(ref _requests);
                Activate(context);
                break;
            case ("GET", "/api/framelab/latest") when File.Exists(_latestFile):
                Write(context.Response, 200, JsonSerializer.Deserialize<Latest>(File.ReadAllText(_latestFile), JsonOptions)!);
                break;
            default:
                context.Response.StatusCode = 404;
                break;
        }
    }

    private void Activate(HttpListenerContext context)
    {
        var response = context.Response;
        var wait = Try(context.Request.RemoteEndPoint.Address.ToString());
        if (wait > TimeSpan.Zero)
        {
            response.AddHeader("Retry-After", ((int)Math.Ceiling(wait.TotalSeconds)).ToString());
            Write(response, 429, new Reply("rate_limited", "rate_limited",
                "Слишком много попыток подряд. Подождите немного и повторите."));
            return;
        }
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        Activation? body = null;
        try { body = JsonSerializer.Deserialize<Activation>(reader.ReadToEnd(), JsonOptions); }
        catch (JsonException) { }
        if (body is not { Key.Length: > 0, Fingerprint.Length: > 0 })
            Write(response, 400, new Reply("rejected", "bad_request", "Запрос без ключа или без отпечатка компьютера."));
        else if (!Version.TryParse(body.Version, out var version) || version < _minVersion)
            Write(response, 426, new Reply("outdated", "outdated",
                $"Эта версия FrameLab устарела: нужна {_minVersion} или новее. Ключ подойдёт тот же."));
        else
            Write(response, 403, new Reply("rejected", "key_unknown", "Ключ не найден. Проверьте, что он введён без ошибок."));
    }

    /// <summary>Records a try from this address; how long to wait when it is one too many, else zero.</summary>
    private TimeSpan Try(string address)
    {
        lock (_tries)
        {
            var now = DateTime.UtcNow;
            if (!_tries.TryGetValue(address, out var tries))
                _tries[address] = tries = new Queue<DateTime>();
            while (tries.Count > 0 && now - tries.Peek() >= Window)
                tries.Dequeue();
            if (tries.Count >= MaxTries)
                return tries.Peek() + Window - now;
            tries.Enqueue(now);
            return TimeSpan.Zero;
        }
    }

    private static void Write(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.OutputStream.Write(bytes);
    }

    private sealed record Activation(string? Key, string? Fingerprint, string? Version);
    private sealed record Reply(string Status, string Code, string Message);
    private sealed record Latest(string? Version, string? Url);
}
