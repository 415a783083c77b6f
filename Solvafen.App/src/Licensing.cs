/*
 * Keeps the license state of this machine. Load reads and verifies the stored license file and
 * picks up any pending note. Activate either installs a pasted license string directly or asks the
 * server for one by email. Every network call goes through Server, which shares one lookup task:
 * that task first honours a hand-written address file and otherwise fetches and decrypts the
 * address from a discovery page. Post sends form fields and sorts each reply into an outcome,
 * recording LastError and a log line on failure. StartPing and StartHeartbeat run in the
 * background, and the heartbeat can replace the license, leave a note for the next Load, or revoke
 * the license by deleting its file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Solvafen.Core.Licensing;
using Solvafen.Core.Lingue;

namespace Solvafen.App;

/// <summary>Licenza per questo computer: vede se c'è, chiede l'indirizzo del server, attiva per posta o con un serial, e avvisa quando viene revocata.</summary>
public sealed class Licensing
{
    /// <summary>
    /// Product number bound into each license check and used as the base name of the license and
    /// note files.
    /// </summary>
    public const long ProductId = 7300005;

    private const string DiscoveryUrl = "https://www.licenze.example/update-info.json";

    /// <summary>
    /// Port appended when an address, from either source, carries no colon.
    /// </summary>
    private const int DefaultPort = 32406;

    /// <summary>
    /// One client shared by discovery and server calls; its 15-second timeout surfaces as an
    /// exception that Why turns into LastError. It is also the lock object used in Server.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Resolved host:port, cached after the first successful lookup so that later lookups return at
    /// once.
    /// </summary>
    private string server;
    /// <summary>
    /// Lookup task shared by concurrent callers; Server replaces it only when it has never been
    /// started or has finished with null.
    /// </summary>
    private Task<string> finding;

    /// <summary>
    /// Single instance, since the constructor is private.
    /// </summary>
    public static readonly Licensing Instance = new();

    /// <summary>
    /// Per-user application data folder holding every file this class reads or writes.
    /// </summary>
    private static string Dir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen");

    private static string LicFile => System.IO.Path.Combine(Dir, ProductId + ".lic");
    private static string NoteFile => System.IO.Path.Combine(Dir, ProductId + ".note");
    private static string ServerFile => System.IO.Path.Combine(Dir, "server.txt");
    private static string LogFile => System.IO.Path.Combine(Dir, "license.log");

    /// <summary>
    /// Appends a timestamped line with the app version. Once the log passes 200000 bytes it is
    /// deleted and started afresh, so it cannot grow without limit.
    /// </summary>
    public static void Log(string line)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Dir);
            if (System.IO.File.Exists(LogFile) && new System.IO.FileInfo(LogFile).Length > 200000)
                System.IO.File.Delete(LogFile);
            System.IO.File.AppendAllText(LogFile,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {GameApp.AppVersion}  {line}{Environment.NewLine}");
        }
        catch (Exception) { } // il rapporto non fallisce mai
    }

    /// Un indirizzo IPv4 nel rapporto resta solo col primo numero
    private static string Mask(string addr)
        => System.Text.RegularExpressions.Regex.Replace(addr, @"^(\d+)\.\d+\.\d+\.\d+", "$1.x.x.x");

    /// <summary>
    /// Returns the outer message, adding the innermost exception's message in parentheses when the
    /// chain is deeper. For example, an HTTP failure caused by a socket error yields both texts.
    /// </summary>
    private static string Why(Exception e)
    {
        var root = e;
        while (root.InnerException != null) root = root.InnerException;
        return root == e ? e.Message : $"{e.Message} ({root.Message})";
    }

    /// La "nota" lasciata dal server o da una revoca, se c'è: da mostrare al giocatore
    public string PendingMessage { get; private set; }

    /// <summary>
    /// Starts as an unlicensed free-tier record until Load runs.
    /// </summary>
    public LicenseInfo Info { get; private set; } =
        new(LicenseStatus.None, "", "", 0, false, null, LicenseTier.Free);

    /// <summary>
    /// Computed once from MakeSystemId and reused for verification, activation, ping and heartbeat.
    /// </summary>
    public string SystemId { get; } = MakeSystemId();

    /// Cosa si è inceppato nell'ultima richiesta al server: entra nell'avviso e nel rapporto
    public string LastError { get; private set; } = "";

    private Licensing() { }

    /// <summary>
    /// Should run before Summary, StartPing or StartHeartbeat so that Info reflects the stored
    /// file. A missing file gives status None, and a read error gives Unreadable.
    /// </summary>
    public void Load()
    {
        try
        {
            Info = System.IO.File.Exists(LicFile)
                ? License.Verify(System.IO.File.ReadAllText(LicFile), LicenseKeys.SigningPublicKey, ProductId, SystemId, DateTime.UtcNow)
                : new LicenseInfo(LicenseStatus.None, "", "", 0, false, null, LicenseTier.Free);
        }
        catch (IOException)
        {
            Info = new LicenseInfo(LicenseStatus.Unreadable, "", "", 0, false, null, LicenseTier.Free);
        }
        try
        {
            if (System.IO.File.Exists(NoteFile))
            {
                // The note is shown once: it is read and then deleted, so it does not reappear on
                // the next start.
                PendingMessage = System.IO.File.ReadAllText(NoteFile).Trim();
                System.IO.File.Delete(NoteFile);
            }
        }
        catch (IOException) { }
        // An empty or whitespace-only note becomes null, so callers only need a null test.
        if (PendingMessage?.Length == 0) PendingMessage = null;
    }

    /// <summary>
    /// Returns the raw health body. It returns null when no server address is known or when the
    /// request fails, and in the latter case LastError is set.
    /// </summary>
    public async Task<string> Health()
    {
        var addr = await Server();
        if (addr == null) return null;
        try
        {
            var body = await Http.GetStringAsync($"http://{addr}/api/v1/health");
            Log($"health: {body}");
            return body;
        }
        catch (Exception ex)
        {
            LastError = $"server {Mask(addr)}: {Why(ex)}";
            Log($"health: {LastError}");
            return null;
        }
    }

    private enum Outcome { Ok, Refused, NoServer, BadReply }

    /// <summary>
    /// Locks so that two callers starting together share one lookup. A finished lookup that
    /// produced null is retried on the next call, while a successful or still-running one is
    /// reused.
    /// </summary>
    private Task<string> Server()
    {
        lock (Http)
        {
            if (finding == null || (finding.IsCompleted && finding.Result == null))
                finding = FindServer();
            return finding;
        }
    }

    /// <summary>
    /// Checks in order the cached address, then server.txt, then the discovery page. A discovery
    /// failure sets LastError, logs and returns null without caching, so a later call tries again.
    /// </summary>
    private async Task<string> FindServer()
    {
        if (server != null) return server;

        // Un indirizzo scelto a mano vince su tutto
        try
        {
            if (System.IO.File.Exists(ServerFile))
            {
                var forced = System.IO.File.ReadAllText(ServerFile).Trim();
                if (forced.Length > 0)
                {
                    Log($"server da server.txt: {Mask(forced)}");
                    // A bare host gets the default port appended, so a file holding only a dotted
                    // address becomes that address followed by :32406.
                    return server = forced.Contains(':') ? forced : $"{forced}:{DefaultPort}";
                }
            }
        }
        catch (IOException) { }

        string body;
        try { body = await Http.GetStringAsync(DiscoveryUrl); }
        catch (Exception ex) 
        {
            LastError = $"www.licenze.example: {Why(ex)}";
            Log($"indirizzo: {LastError}");
            return null; 
        }
        try
        {
            using var info = JsonDocument.Parse(body);
            // The serverAddress property holds Base64 text of an AES-CBC ciphertext; a missing
            // property or bad Base64 throws and lands in the catch below.
            var sealedAddr = Convert.FromBase64String(info.RootElement.GetProperty("serverAddress").GetString() ?? "");
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = global::Solvafen.Core.Licensing.LicenseKeys.DiscoveryKey;
            // Decrypts with PKCS7 padding, then strips surrounding whitespace and trailing NUL
            // characters from the text.
            var plain = System.Text.Encoding.UTF8.GetString(
                aes.DecryptCbc(sealedAddr, new byte[16], System.Security.Cryptography.PaddingMode.PKCS7))
                .Trim().TrimEnd('\0');
            // Only digits, dots and colons are accepted, so any decrypted text containing letters,
            // such as a hostname, is rejected rather than used.
            if (plain.Length == 0 || !plain.All(c => char.IsAsciiDigit(c) || c == '.' || c == ':'))
            {
                LastError = "www.licenze.example: indirizzo del server non leggibile";
                Log($"indirizzo: {LastError} ({body.Length} byte)");
                return null;
            }
            server = plain.Contains(':') ? plain : $"{plain}:{DefaultPort}";
            Log($"indirizzo dal sito: {Mask(server)}");
            return server;
        }
        catch (Exception ex) 
        {
            LastError = $"www.licenze.example: indirizzo del server non leggibile: {Why(ex)}";
            Log($"indirizzo: {LastError}");
            return null;
        }
    }

    /// <summary>
    /// Drops empty-valued fields before encoding. A non-success status gives Refused, unparsable
    /// JSON gives BadReply, and any other exception, including a timeout, gives NoServer. On Ok the
    /// root element is cloned so that it outlives the disposed document.
    /// </summary>
    private async Task<(Outcome outcome, JsonElement json)> Post(string endpoint, params (string, string)[] fields)
    {
        var addr = await Server();
        if (addr == null) return (Outcome.NoServer, default);
        try
        {
            using var content = new FormUrlEncodedContent(
                fields.Where(f => !string.IsNullOrEmpty(f.Item2)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
            using var reply = await Http.PostAsync($"http://{addr}/api/v1/{endpoint}", content);
            var body = await reply.Content.ReadAsStringAsync();
            if (!reply.IsSuccessStatusCode)
            {
                LastError = $"HTTP {(int)reply.StatusCode}";
                // Only the first 200 characters of an error body go into the log.
                Log($"{endpoint}: HTTP {(int)reply.StatusCode} {(body.Length > 200 ? body[..200] : body)}");
                return (Outcome.Refused, default);
            }
            Log($"{endpoint}: HTTP 200");
            using var doc = JsonDocument.Parse(body);
            return (Outcome.Ok, doc.RootElement.Clone());
        }
        catch (JsonException) { LastError = "risposta del server non leggibile"; Log($"{endpoint}: {LastError}"); return (Outcome.BadReply, default); }
        catch (Exception ex) { LastError = $"server {Mask(addr)}: {Why(ex)}"; Log($"{endpoint}: {LastError}"); return (Outcome.NoServer, default); }
    }

    /// <summary>
    /// Returns the named string property, or an empty string when the element is not an object,
    /// lacks the property or holds a non-string value.
    /// </summary>
    private static string Field(JsonElement j, string name)
        => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "") : "";

    private string NoServerText => L.T(
        "Il server delle licenze non risponde ({0}). Controlla la connessione a internet (o un firewall che blocca Solvafen) e riprova.", LastError);

    /// <summary>
    /// Identifying fields sent with activation and heartbeat; SystemId fills both systemId and
    /// userId.
    /// </summary>
    private (string name, string id)[] Identity() =>
    [
        ("systemId", SystemId), ("userId", SystemId), ("userName", Environment.UserName),
        ("platform", PlatformName),
    ];

    private static string PlatformName =>
        OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "mac" : "linux";

    /// <summary>
    /// Verifies the license for this machine before writing it, returning null on success or a
    /// message to show. The text goes to a temporary file that is then moved over the real one, so
    /// the license file is replaced whole.
    /// </summary>
    private string Install(string lic)
    {
        var info = Solvafen.Core.Licensing.License.Verify(lic, LicenseKeys.SigningPublicKey, ProductId, SystemId, DateTime.UtcNow);
        if (!info.Usable) { Log($"licenza rifiutata: {info.Status}"); return L.T("Il server ha mandato una licenza non valida su questo computer ({0}).", info.Status); }

        System.IO.Directory.CreateDirectory(Dir);
        var tmp = LicFile + ".tmp"; // intera o nulla
        System.IO.File.WriteAllText(tmp, lic.Trim());
        System.IO.File.Move(tmp, LicFile, overwrite: true);
        Info = info;
        return null;
    }

    /// <summary>
    /// Input starting with PLIC1. is installed directly without the server; anything else is sent
    /// as a lower-cased email. No server leads to the connection message and a refusal to the
    /// no-license message. A BadReply ends at the "no license" text, because Field returns an empty
    /// string for its default element, and otherwise Install decides the result.
    /// </summary>
    public async Task<(bool ok, string message)> Activate(string typed)
    {
        typed = typed.Trim();

        if (typed.StartsWith("PLIC1."))
        {
            var fatto = Install(typed);
            return fatto != null ? (false, fatto)
                : (true, L.T("Grazie. {0}.", Summary()));
        }

        var (outcome, reply) = await Post("activate/email",
            [("product", ProductId.ToString()), ("email", typed.ToLowerInvariant()), .. Identity()]);
        if (outcome == Outcome.NoServer) return (false, NoServerText);

        if (outcome == Outcome.Refused)
            return (false, L.T("Nessuna licenza per questo indirizzo. Controlla come l'hai scritto, o chiedi a Lucio l'invito."));

        var lic = Field(reply, "lic");
        if (lic.Length == 0) return (false, L.T("Il server ha risposto senza licenza."));
        var done = Install(lic);
        return done != null ? (false, done)
            : (true, L.T("Grazie. {0}.", Summary()));
    }

    /// <summary>
    /// Fire-and-forget report whose outcome is not awaited. The licensed field is none, trial or
    /// full, taken from the current Info.
    /// </summary>
    public void StartPing()
    {
        Task.Run(() => Post("ping",
            ("product", ProductId.ToString()), ("systemId", SystemId), ("version", GameApp.AppVersion),
            ("os", RuntimeInformation.OSDescription),
            ("licensed", Info.Usable ? Info.IsTrial ? "trial" : "full" : "none")));
    }

    /// <summary>
    /// Skipped when there is no license id, as before Load finds a license or after a revocation.
    /// </summary>
    public void StartHeartbeat()
    {
        if (Info.LicenseId.Length == 0) return;
        Task.Run(async () =>
        {
            var (outcome, reply) = await Post("heartbeat",
                [("product", ProductId.ToString()), ("lid", Info.LicenseId), ("versionType", "10"),
                 ("pluginVersion", GameApp.AppVersion), .. Identity()]);
            if (outcome != Outcome.Ok) return;
            try
            {
                // When revoked is true, the in-memory Info is reset, the license file is deleted,
                // and the text is stored both in PendingMessage and in the note file for the next
                // start.
                if (reply.TryGetProperty("revoked", out var revoked) && revoked.ValueKind == JsonValueKind.True)
                {
                    var text = L.T("La tua licenza di Solvafen è stata revocata. Scrivi a Lucio se è un errore.");
                    Log("battito: licenza revocata");
                    PendingMessage = text;
                    Info = new LicenseInfo(LicenseStatus.None, "", "", 0, false, null, LicenseTier.Free);
                    System.IO.File.Delete(LicFile);
                    System.IO.File.WriteAllText(NoteFile, text);
                    return;
                }
                var lic = Field(reply, "lic");
                // A non-empty lic in the reply goes through the same per-machine check as
                // activation before it replaces the current file.
                if (lic.Length > 0) Install(lic);
                var message = Field(reply, "message");
                // A server message is only written to the note file, so it reaches the player
                // after the next Load.
                if (message.Length > 0) System.IO.File.WriteAllText(NoteFile, message);
            }
            catch (IOException) { }
        });
    }

    /// <summary>
    /// Turns Info.Status into one line for the player; statuses other than the four listed, such as
    /// Unreadable, fall to the invalid-file text.
    /// </summary>
    public string Summary() => Info.Status switch
    {
        LicenseStatus.Valid => Info.Expires is { } e ? L.T("Licenza di {0} fino al {1:dd/MM/yyyy}", Info.Email, e) : L.T("Licenza di {0}", Info.Email),
        LicenseStatus.Expired => L.T("La licenza è scaduta"),
        LicenseStatus.WrongMachine => L.T("Questa licenza è di un altro computer"),
        LicenseStatus.None => L.T("Non attivato"),
        _ => L.T("Il file della licenza non è valido")
    };

    /// <summary>
    /// Prefers the OS machine id: the MachineGuid registry value on Windows, or /etc/machine-id on
    /// Linux. Otherwise, macOS included, it uses a random id saved in machine.id so that the id
    /// stays stable across runs, or "unknown" if that file cannot be used. The raw value is hashed
    /// with SHA-256, and the first 16 bytes are kept as 32 lowercase hex characters.
    /// </summary>
    private static string MakeSystemId()
    {
        string raw = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                raw = key?.GetValue("MachineGuid") as string;
            }
            catch (Exception) { }
        }
        else if (OperatingSystem.IsLinux())
        {
            try { raw = File.ReadAllText("/etc/machine-id").Trim(); }
            catch (Exception) { }
        }
        if (string.IsNullOrEmpty(raw))
        {
            var machineFile = Path.Combine(Dir, "machine.id");
            try
            {
                if (File.Exists(machineFile)) raw = File.ReadAllText(machineFile).Trim();
                else { raw = Guid.NewGuid().ToString("N"); Directory.CreateDirectory(Dir); File.WriteAllText(machineFile, raw); }
            }
            catch (IOException) { raw = "unknown"; }
        }
        // Il prefisso tiene il valore legato al prodotto
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes("Solvafen:" + raw)), 0, 16).ToLowerInvariant();
    }
}
