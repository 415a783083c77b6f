// Sostituto del server delle licenze, perché il programma abbia qualcuno a cui chiedere: risponde alle
// richieste di Licensing.cs (activate/email, ping, heartbeat, health) su 127.0.0.1:32406, ma non rilascia,
// rinnova né revoca mai una licenza. L'attivazione è sempre rifiutata (HTTP 403 con il motivo).
// Il programma lo trova scrivendo "127.0.0.1" (o "127.0.0.1:32406") in server.txt nella cartella delle impostazioni.

namespace Solvafen.Stubs;

public static class LicenseServer
{
    public const int DefaultPort = 32406;

    /// <summary>Avvia il server nel processo (anche da un test) e lo restituisce già in ascolto; si ferma con StopAsync o DisposeAsync.</summary>
    public static WebApplication Start(int port = DefaultPort)
    {
        var app = WebApplication.Create();
        app.Urls.Add($"http://127.0.0.1:{port}");
        app.MapGet("/api/v1/health", () => Results.Json(new { status = "ok", licenses = false }));
        app.MapPost("/api/v1/activate/email", () => Results.Json(
            new { error = "Nessuna licenza per questo indirizzo: questo è il server sostitutivo, non rilascia licenze." },
            statusCode: StatusCodes.Status403Forbidden));
        // Ping e battito: risposta vuota, cioè nessuna licenza nuova, nessuna revoca, nessun messaggio
        app.MapPost("/api/v1/ping", () => Results.Json(new { }));
        app.MapPost("/api/v1/heartbeat", () => Results.Json(new { }));
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static void Main() => Start().WaitForShutdown();
}
