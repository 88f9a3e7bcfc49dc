using System.Net;
using System.Net.Sockets;

namespace Tests;

public class StartScreenTests
{
    [Fact]
    public void UnreachableUpdateServerLeadsToLogin()
    {
        // A port that takes connections and never answers keeps the check pending until it is closed.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = new List<Socket>();
        _ = Task.Run(async () => { try { while (true) accepted.Add(await listener.AcceptSocketAsync()); } catch { } });

        using var player = new PlayerProcess($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        string checking = player.Run("until Preload.statusText Checking 10", "show");
        Assert.DoesNotContain("timeout", checking);
        Assert.DoesNotContain("LoginPanel", checking);

        listener.Stop();
        foreach (var socket in accepted.ToArray()) socket.Close(0);
        string shown = player.Run("until Preload.loginButton Login 20", "show");
        Assert.DoesNotContain("timeout", shown);
        Assert.Contains("LoginPanel", shown);
        Assert.DoesNotContain("LoadingPanel", shown);
    }
}
