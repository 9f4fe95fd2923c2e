// Stand-in for the FastWind licence server. It serves on loopback only and ALWAYS refuses:
//   POST .../api/v1/licenses/validate -> 200 {"status":"not_found","message":...}
//   POST .../api/v1/licenses/trial    -> 403 {"message":...}
// Usage: dotnet run --project stubs/LicenseServer -- http://127.0.0.1:5077/
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public static class RefusingLicenseServer
{
    public static int Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5077/";
        using var listener = Start(prefix);
        Console.WriteLine("Licence server stand-in (always refuses) listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // Starts answering on the prefix, which must name a loopback host.
    public static HttpListener Start(string prefix)
    {
        var uri = new Uri(prefix);
        if (!uri.IsLoopback)
        {
            throw new ArgumentException("The licence server stand-in serves loopback addresses only: " + prefix);
        }

        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(() => Serve(listener));
        return listener;
    }

    private static async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            var path = context.Request.Url?.AbsolutePath ?? string.Empty;
            var (status, body) = context.Request.HttpMethod != "POST"
                ? (405, (object)new { message = "Use POST." })
                : path.EndsWith("/api/v1/licenses/validate", StringComparison.Ordinal)
                    ? (200, new { status = "not_found", message = "License key was not found on this server." })
                    : path.EndsWith("/api/v1/licenses/trial", StringComparison.Ordinal)
                        ? (403, new { message = "Trial licenses are not issued by this server." })
                        : (404, new { message = "Not found." });
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}
