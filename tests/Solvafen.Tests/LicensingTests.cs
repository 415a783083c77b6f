/*
 * Tests for the licensing client, run against servers on 127.0.0.1. The static constructor points
 * the settings folder at a temporary directory, picks a free loopback port, and writes server.txt
 * so every client call goes to that port. The tests cover four cases: a stub server that refuses
 * activation, no server listening, a code without a valid signature, and a heartbeat that revokes
 * the license. All of them share Licensing.Instance, the settings folder and license.log.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Solvafen.App;
using Solvafen.Core.Licensing;
using Xunit;

namespace Solvafen.Tests;

/// <summary>
/// Il client delle licenze come lo usa il programma: server.txt nella cartella delle impostazioni lo manda a
/// un server su 127.0.0.1. La cartella è ApplicationData, che su Linux segue XDG_CONFIG_HOME: qui una cartella
/// temporanea, perché il test non tocchi ~/.config/Solvafen.
/// </summary>
[Collection("Impostazioni")]
public class LicensingTests
{
    private static readonly string Dir;
    private static readonly int Port;

    static LicensingTests()
    {
        // XDG_CONFIG_HOME has to be set before GetFolderPath on the next line, because
        // ApplicationData on Linux follows it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("solvafen-lic-").FullName);
        Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen");
        // Port 0 makes the OS choose a free loopback port; the listener is stopped at once so a
        // test server can bind that port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Directory.CreateDirectory(Dir);
        // In the test without a server nothing listens on this port, which gives the "does not
        // respond" message.
        File.WriteAllText(Path.Combine(Dir, "server.txt"), $"127.0.0.1:{Port}");
    }

    private static string LicFile => Path.Combine(Dir, Licensing.ProductId + ".lic");
    private static string NoteFile => Path.Combine(Dir, Licensing.ProductId + ".note");
    /// <summary>
    /// license.log builds up across all tests in the class, so the tests check it with Contains and
    /// never with equality.
    /// </summary>
    private static string LogText => File.ReadAllText(Path.Combine(Dir, "license.log"));

    [Fact]
    public async Task Attiva_IlServerSostitutivoRifiutaELaLicenzaResta()
    {
        // The stub server lives only for this test; await using stops it when the test ends.
        await using var server = Solvafen.Stubs.LicenseServer.Start(Port);
        var (ok, message) = await Licensing.Instance.Activate(" Mario.Rossi@esempio.it ");
        Assert.False(ok);
        Assert.StartsWith("Nessuna licenza per questo indirizzo", message);
        Assert.False(Licensing.Instance.Info.Usable);
        Assert.False(File.Exists(LicFile));
        Assert.Contains("activate/email: HTTP 403", LogText);
    }

    [Fact]
    public async Task Attiva_SenzaServerDiceCheNonRisponde()
    {
        var (ok, message) = await Licensing.Instance.Activate("mario.rossi@esempio.it");
        Assert.False(ok);
        Assert.StartsWith("Il server delle licenze non risponde (server 127.x.x.x:", message);
        Assert.Contains("activate/email: server 127.x.x.x:", LogText);
    }

    [Fact]
    public async Task Attiva_UnCodiceNonFirmatoDallaChiaveDelProgrammaNonScriveLaLicenza()
    {
        string payload = License.ToBase64Url(System.Text.Encoding.UTF8.GetBytes(
            $$"""{"prod":{{Licensing.ProductId}},"lid":"L-1","email":"mario.rossi@esempio.it"}"""));
        // The payload names this product, but the 64-byte signature is not made with the program's
        // key.
        var (ok, message) = await Licensing.Instance.Activate($"PLIC1.{payload}.{License.ToBase64Url(new byte[64])}");
        Assert.False(ok);
        Assert.Contains(nameof(LicenseStatus.BadSignature), message);
        Assert.False(File.Exists(LicFile));
        Assert.Contains("licenza rifiutata: BadSignature", LogText);
    }

    [Fact]
    public async Task Battito_UnaRevocaTogliLaLicenzaELasciaLaNota()
    {
        // Nessuna licenza firmata può esserci (zero chiavi): il battito parte da una licenza letta con il suo id
        File.WriteAllText(LicFile, "PLIC1.x.y");
        // Info is set through reflection because Activate cannot produce a license here.
        typeof(Licensing).GetProperty(nameof(Licensing.Info))!
            .SetValue(Licensing.Instance, new LicenseInfo(LicenseStatus.BadSignature, "L-1"));
        var app = WebApplication.Create();
        app.Urls.Add($"http://127.0.0.1:{Port}");
        // Every heartbeat gets the answer revoked = true.
        app.MapPost("/api/v1/heartbeat", () => Results.Json(new { revoked = true }));
        await using var _ = app;
        await app.StartAsync();

        Licensing.Instance.StartHeartbeat();
        // Polls every 100 ms, up to 600 times (about 60 s), until the note file shows the
        // revocation was handled.
        for (int i = 0; i < 600 && !File.Exists(NoteFile); i++) await Task.Delay(100);

        Assert.False(File.Exists(LicFile));
        Assert.Contains("revocata", File.ReadAllText(NoteFile));
        Assert.Equal("", Licensing.Instance.Info.LicenseId);
        Assert.Contains("battito: licenza revocata", LogText);
    }
}
