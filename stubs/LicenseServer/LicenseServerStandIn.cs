// Stand-in for the licence server, for runs and tests on this machine (127.0.0.1). It answers the
// three endpoints LicenseServerChecker calls and always refuses: fetch finds no code, check
// answers "banned", report is accepted and dropped. It issues and knows no licence.
using System.Net;
using System.Text;

namespace Comfort.Stubs.LicenseServer;

public static class LicenseServerStandIn
{
    public const string DefaultUrl = "http://127.0.0.1:8766/";

    public static void Main(string[] args)
    {
        using var listener = Start(args.Length > 0 ? args[0] : DefaultUrl);
        Console.WriteLine("Licence server stand-in on " + listener.Prefixes.First() + " (always refuses). Enter stops it.");
        Console.ReadLine();
    }

    /// <summary>Listens on baseUrl (e.g. http://127.0.0.1:8766/) until the listener is stopped.</summary>
    public static HttpListener Start(string baseUrl)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl.TrimEnd('/') + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                Answer(context);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        var json = context.Request.Url?.AbsolutePath switch
        {
            "/license/fetch" => """{"found":false}""",
            "/license/check" => """{"status":"banned","launches_used":0,"message":"Licence server stand-in: no licence is valid here."}""",
            "/license/report" => """{"ok":true}""",
            _ => null
        };
        var body = Encoding.UTF8.GetBytes(json ?? """{"error":"not found"}""");
        context.Response.StatusCode = json is null ? 404 : 200;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
