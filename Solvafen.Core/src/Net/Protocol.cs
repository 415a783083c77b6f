using System.Linq;
using System.Text.Json.Serialization;
using Solvafen.Core.Physics;

namespace Solvafen.Core.Net;

/// <summary>One message of the wire protocol, serialized as a JSON object.</summary>
public sealed record NetMessage
{
    /// <summary>
    /// The type goes over the wire under the short key "t"; every other field uses its camelCase
    /// name.
    /// </summary>
    [JsonPropertyName("t")]
    public string Type { get; init; } = "";

    /// <summary>
    /// Every field but the type is optional and nullable, so each message kind fills only the
    /// fields it needs and null ones are left out of the JSON.
    /// </summary>
    public string? Name { get; init; }
    public string? Token { get; init; }
    public string? Version { get; init; }
    public string? Code { get; init; }
    public string? Password { get; init; }
    public RoomInfo[]? Rooms { get; init; }
    public string? Text { get; init; }
    public string? Opponent { get; init; }
    public int? Seat { get; init; }
    public string? Module { get; init; }
    public int[]? Options { get; init; }
    public int? Target { get; init; }
    public bool? Lag { get; init; }
    public int? Seed { get; init; }
    public double[]? Env { get; init; }
    public string? Physics { get; init; }
    public double[]? Shot { get; init; }
    public double[]? Place { get; init; }

    public int? Assist { get; init; }

    public string? State { get; init; }
    public int? Index { get; init; }
    public int? Starter { get; init; }
    public int[]? Scores { get; init; }
    public int? Winner { get; init; }
    public string[]? Players { get; init; }
    /// <summary>
    /// Game messages are told apart only by the ordinal "g." prefix on the type.
    /// </summary>
    public bool IsGame => Type.StartsWith("g.", StringComparison.Ordinal);

    /// <summary>camelCase keys, null fields dropped.</summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    public static NetMessage? Parse(string json)
    {
        // Malformed JSON gives null instead of throwing, so callers must check the result.
        try { return System.Text.Json.JsonSerializer.Deserialize<NetMessage>(json, Json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The six shot numbers over the wire, in order.</summary>
    public static double[] Pack(CueShot s) => [s.Yaw, s.Elevation, s.TipSide, s.TipHeight, s.CueSpeed, s.ReleaseHeight];

    /// <summary>Reads a shot back from the wire array; a missing number reads as 0.</summary>
    public static CueShot Unpack(double[] a) =>
        new(At(a, 0), At(a, 1), At(a, 2), At(a, 3), At(a, 4), At(a, 5));

    /// <summary>
    /// A null array or a short array reads as 0 past its end, so a peer sending fewer than six
    /// numbers still yields a shot.
    /// </summary>
    private static double At(double[] a, int i) => a is not null && i < a.Length ? a[i] : 0;
}

/// <summary>A room as the lobby sees it.</summary>
public sealed record RoomInfo(string Name, string Host, string Guest, bool Private, int Spectators, bool Playing, bool Free);

/// <summary>Protocol constants the lobby and the room server agree on.</summary>
public static class NetProtocol
{
    public const int DefaultPort = 32412;
    public const string Version = "2";
    public const int MaxRoomName = 24;

    /// <summary>Keeps letters, digits, space, hyphen, apostrophe, dot and underscore, collapses runs of
    /// spaces and bounds the result to <see cref="MaxRoomName"/> characters.</summary>
    public static string CleanRoomName(string? name)
    {
        char[] keep = [.. (name ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '\'' or '.' or '_')];
        // Splitting on spaces and rejoining drops leading and trailing spaces and turns each run
        // of spaces into one.
        string clean = string.Join(' ', new string(keep).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Cutting at the limit can leave a trailing space from a collapsed run, so the result is
        // trimmed again and may come out shorter than the limit.
        return clean.Length <= MaxRoomName ? clean : clean[..MaxRoomName].Trim();
    }
}
