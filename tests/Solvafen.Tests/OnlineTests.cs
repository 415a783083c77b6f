using System.Net;
using System.Net.Sockets;
using Solvafen.App.Net;
using Solvafen.Core.Net;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>
/// Il gioco in rete come lo fa il programma: l'indirizzo da gameserver.txt nella cartella delle impostazioni
/// (ApplicationData, che su Linux segue XDG_CONFIG_HOME), due NetClient attraverso il server sostitutivo.
/// XDG_CONFIG_HOME vale per tutto il processo: questi test e quelli delle licenze non girano insieme.
/// </summary>
[Collection("Impostazioni")]
public class OnlineTests
{
    [Theory]
    [InlineData("127.0.0.1", "ws://127.0.0.1:32412/ws")]
    [InlineData(" gioco.esempio:4000\n", "ws://gioco.esempio:4000/ws")]
    public async Task ServerAddress_LoSceglieIlFileDelleImpostazioni(string setting, string expected)
    {
        using var _ = new Settings(setting);
        Assert.Equal(new Uri(expected), await ServerAddress.ResolveAsync());
    }

    [Fact]
    public async Task UnTiroMandatoDaUnGiocatoreArrivaAllAltroIntatto()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var _ = new Settings($"127.0.0.1:{port}");
        await using var server = Solvafen.Stubs.GameServer.Start(port);
        Uri uri = await ServerAddress.ResolveAsync();
        using var host = new NetClient();
        using var guest = new NetClient();
        await host.ConnectAsync(uri);
        await guest.ConnectAsync(uri);
        host.Send(new NetMessage { Type = "hello", Name = "Anna", Version = NetProtocol.Version });
        host.Send(new NetMessage { Type = "create", Code = "Sala", Password = "segreta" });
        await Next(host, "created");
        guest.Send(new NetMessage { Type = "hello", Name = "Bruno", Version = NetProtocol.Version });
        guest.Send(new NetMessage { Type = "join", Code = "Sala", Password = "segreta" });
        Assert.Equal("Anna", (await Next(guest, "start")).Opponent);

        var shot = new CueShot(0.75, 0.1, -0.2, 0.35, 2.5, 0);
        host.Send(new NetMessage { Type = "g.shot", Shot = NetMessage.Pack(shot), Place = [-0.71, 0.12] });
        var got = await Next(guest, "g.shot");
        Assert.Equal(shot, NetMessage.Unpack(got.Shot!));
        Assert.Equal([-0.71, 0.12], got.Place!);
    }

    /// <summary>Il primo messaggio del tipo dato, saltando gli altri (elenchi delle stanze e simili).</summary>
    private static async Task<NetMessage> Next(NetClient client, string type)
    {
        for (int i = 0; i < 600; i++)
        {
            while (client.Inbox.TryDequeue(out var m))
                if (m.Type == type) return m;
            await Task.Delay(100);
        }
        throw new TimeoutException($"nessun messaggio {type}");
    }

    /// <summary>Una cartella delle impostazioni temporanea con gameserver.txt; alla fine torna quella di prima.</summary>
    private sealed class Settings : IDisposable
    {
        private readonly string? _before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public Settings(string server)
        {
            string dir = Directory.CreateTempSubdirectory("solvafen-online-").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "Solvafen"));
            File.WriteAllText(Path.Combine(dir, "Solvafen", "gameserver.txt"), server);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _before);
    }
}
