// Stand-in for the Photino.NET.Server package, which is not served here: the one member that the
// Launcher calls, a static file server on ASP.NET Core.
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Photino.NET.Server;

public static class PhotinoServer
{
    /// <summary>
    /// Serves webRootFolder, relative to the program's folder, on localhost at the first free port
    /// from startPort within portRange.
    /// </summary>
    public static WebApplication CreateStaticFileServer(string[] args, int startPort, int portRange, string webRootFolder, out string baseUrl)
    {
        int port = Enumerable.Range(startPort, portRange).First(IsFree);
        baseUrl = $"http://localhost:{port}";

        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, webRootFolder),
        });
        builder.WebHost.UseUrls(baseUrl);
        WebApplication app = builder.Build();
        app.UseStaticFiles();
        app.UseRouting();
        return app;
    }

    private static bool IsFree(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
