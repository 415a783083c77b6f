using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Solvafen.App.Net;

/// <summary>
/// Indirizzo del multiplayer ricavato da update-info.json, cifrato in AES:
/// cosi' non compare in chiaro sul sito.
/// </summary>
internal static class ServerAddress
{
    private const string InfoUrl = "https://updates.example/gioco/update-info.json";
    private const string Key = "REPLACE_WITH_32_CHAR_SECRET_KEY!";

    private static string ServerFile => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "gameserver.txt");

    public static async Task<Uri> ResolveAsync()
    {
        // Un indirizzo scelto a mano (host o host:porta) vince sul sito, come server.txt per le licenze
        var forced = System.IO.File.Exists(ServerFile) ? System.IO.File.ReadAllText(ServerFile).Trim() : "";
        if (forced.Length > 0)
            return new Uri($"ws://{(forced.Contains(':') ? forced : $"{forced}:{32412}")}/ws");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        using var doc = JsonDocument.Parse(await http.GetStringAsync(InfoUrl));
        // The field must hold base64 text; the decrypted host is trimmed so stray whitespace or
        // newlines around it do not end up in the URI.
        var host = Decrypt(doc.RootElement.GetProperty("serverAddress").GetString()! ).Trim();
        // tollera un eventuale "host:porta", usa solo l'host + la porta fissa
        if (host.Count(c => c == ':') == 1)
            host = host.Split(':')[0];
        // The port is always 32412. A host with two or more colons, such as an IPv6 literal, is
        // left whole rather than split.
        return new Uri($"ws://{host}:{32412}/ws");
    }

    private static string Decrypt(string cipher)
    {
        using var aes = Aes.Create();
        // The key string must encode to 32 UTF-8 bytes, so AES runs with a 256-bit key.
        aes.Key = Encoding.UTF8.GetBytes(Key);
        aes.IV = new byte[16];
        var bytes = Convert.FromBase64String(cipher);
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes, aes.IV, PaddingMode.PKCS7));
    }
}
