// Stands in for the plugin vendor's licence server: it listens on 127.0.0.1 and refuses every request.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NopHost;

public static class LicenceServerStandIn
{
    public const string Refusal = "The licence server refuses to renew the trial.";

    /// <summary>Starts listening on a free port of 127.0.0.1 until the host stops</summary>
    /// <returns>The server's address</returns>
    public static string Start(IHostApplicationLifetime lifetime)
    {
        var portFinder = new TcpListener(IPAddress.Loopback, 0);
        portFinder.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}/";
        portFinder.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        lifetime.ApplicationStopping.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Refusal));
                context.Response.Close();
            }
        });

        return url;
    }
}
