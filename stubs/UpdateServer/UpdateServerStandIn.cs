// Stand-in for the update server, for runs and tests on this machine (127.0.0.1). It serves the
// files of one folder under their relative paths: Comfort/version.json (Comfort/version-debug.json
// for the debug channel) and the installer that version.json names in "url".
using System.Net;

namespace Comfort.Stubs.UpdateServer;

public static class UpdateServerStandIn
{
    public const string DefaultUrl = "http://127.0.0.1:8765/";

    /// <summary>Arguments: the folder to serve, then optionally the URL to listen on.</summary>
    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: UpdateServer <folder> [" + DefaultUrl + "]");
            return;
        }

        using var listener = Start(args[0], args.Length > 1 ? args[1] : DefaultUrl);
        Console.WriteLine("Update server stand-in on " + listener.Prefixes.First() + " serving " + Path.GetFullPath(args[0]) + ". Enter stops it.");
        Console.ReadLine();
    }

    /// <summary>Serves folder on baseUrl (e.g. http://127.0.0.1:8765/) until the listener is stopped.</summary>
    public static HttpListener Start(string folder, string baseUrl)
    {
        var root = Path.GetFullPath(folder);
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
                Answer(context, root);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string root)
    {
        var relative = Uri.UnescapeDataString(context.Request.Url?.AbsolutePath ?? "").TrimStart('/');
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path))
        {
            using var file = File.OpenRead(path);
            context.Response.ContentLength64 = file.Length;
            file.CopyTo(context.Response.OutputStream);
        }
        else
        {
            context.Response.StatusCode = 404;
        }

        context.Response.Close();
    }
}
