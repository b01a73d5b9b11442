using System.Net;
using System.Net.Sockets;

namespace BrinoRen.Tests;

/// <summary>Both ends of one TCP connection on 127.0.0.1, for tests that run both sides of a link.</summary>
internal static class Loopback
{
    public static async Task<(TcpClient Client, TcpClient Server)> ConnectAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var client = new TcpClient();
            var accept = listener.AcceptTcpClientAsync();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            return (client, await accept);
        }
        finally
        {
            listener.Stop();
        }
    }
}
