/*
 * Tests the Core's outward-facing pieces: expansion modules loaded from disk, Ed25519-signed
 * licences, JSON network messages, OBJ import with glTF export, a sound bank read from a folder,
 * and shot replay. Each test builds its own objects, and the ones that touch the file system first
 * get a fresh temporary directory from Temp. The only state the tests share is the static
 * GameCatalog, which the module-loading test reads and extends.
 */
using System.Numerics;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Solvafen.Core.Audio;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Licensing;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Net;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>Il Core verso l'esterno: moduli da file, licenze, rete, modelli, suoni, replay.</summary>
public class CoreIoTests
{
    /// <summary>
    /// Each call creates a new, uniquely named subdirectory of the system temp path with this
    /// prefix and returns its full path.
    /// </summary>
    private static string Temp() => Directory.CreateTempSubdirectory("solvafen-core-").FullName;

    [Fact]
    public void Catalogo_SaltaERegistraUnaDllCheNonSiCarica()
    {
        // Reading the member and discarding it forces its evaluation and the static initialisation
        // of Moduli before the catalogue loads anything from the temporary folder.
        _ = Moduli.Folder;
        string dir = Temp();
        // The file has a .dll name but text content, so it cannot load as an assembly; the
        // catalogue must log the failure under the file name and register nothing from it.
        File.WriteAllText(Path.Combine(dir, "Solvafen.Modulo.Rotto.dll"), "non è un assembly");
        GameCatalog.LoadExpansions(dir);
        Assert.Contains(GameCatalog.LoadLog, l => l.StartsWith("Solvafen.Modulo.Rotto.dll: non caricato"));
        // FileOf can return null, so the result is compared with true instead of being used as a
        // plain bool.
        Assert.DoesNotContain(GameCatalog.Modules, m => GameCatalog.FileOf(m)?.StartsWith(dir) == true);
    }

    [Theory]
    [InlineData("valida", LicenseStatus.Valid)]
    [InlineData("scaduta", LicenseStatus.Expired)]
    [InlineData("altro prodotto", LicenseStatus.WrongProduct)]
    [InlineData("prova su altro computer", LicenseStatus.WrongMachine)]
    [InlineData("firmata da altri", LicenseStatus.BadSignature)]
    [InlineData("non json", LicenseStatus.Unreadable)]
    [InlineData("testo", LicenseStatus.Unreadable)]
    [InlineData("chiave del programma", LicenseStatus.BadSignature)]
    public void Licenza_Verifica(string caso, LicenseStatus atteso)
    {
        // A fresh random key pair for each case; the payload is signed with it unless the case
        // chooses another signer.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        string payload = caso switch
        {
            "scaduta" => """{"prod":7,"exp":"2001-01-01T00:00:00Z"}""",
            "altro prodotto" => """{"prod":8}""",
            "prova su altro computer" => """{"prod":7,"kind":"trial","sys":"PC-2"}""",
            "non json" => "non json",
            _ => """{"lid":"L1","email":"a@b.it","prod":7,"tier":"plus","exp":"2099-01-01T00:00:00Z"}""",
        };
        // The second random key signs, but verification still uses the first key's public half, so
        // the signature cannot match.
        var signer = caso == "firmata da altri" ? new Ed25519PrivateKeyParameters(new SecureRandom()) : key;
        // The "testo" case skips signing entirely, so Verify gets plain text and must report it as
        // Unreadable, like a signed non-JSON payload.
        string text = caso == "testo" ? "non è una licenza" : License.Sign(signer.GetEncoded(), payload);
        // La chiave del programma è quella consegnata, tutta zeri: non deve accettare niente.
        byte[] pub = caso == "chiave del programma" ? LicenseKeys.SigningPublicKey : key.GeneratePublicKey().GetEncoded();

        // Verification expects product 7 and machine "PC-1" at the current UTC time, so the
        // payloads tell the cases apart by product, machine and expiry.
        var info = License.Verify(text, pub, 7, "PC-1", DateTime.UtcNow);
        Assert.Equal(atteso, info.Status);
        // Only the default payload carries the "plus" tier, so every status other than Valid must
        // fall back to Free.
        Assert.Equal(atteso == LicenseStatus.Valid ? LicenseTier.Plus : LicenseTier.Free, info.Tier);
    }

    [Fact]
    public void Rete_MessaggioETiroInJson()
    {
        // All six shot fields are set to distinct values, so record equality after Unpack proves
        // that each field survives the round trip.
        var shot = new CueShot(0.5, 0.1, -0.2, 0.3, 2.5, 0.05);
        var m = new NetMessage
        {
            Type = "g.shot", Shot = NetMessage.Pack(shot), Place = [0.1, -0.2], Seat = 1,
            Rooms = [new RoomInfo("Sala", "Ada", "", true, 2, false, true)],
        };
        string json = m.ToJson();
        // Type is serialised under the short key "t" and written first; the message sets no token,
        // so none may appear in the output.
        Assert.StartsWith("{\"t\":\"g.shot\"", json);
        Assert.DoesNotContain("token", json);

        var back = NetMessage.Parse(json)!;
        Assert.True(back.IsGame);
        Assert.Equal(shot, NetMessage.Unpack(back.Shot!));
        Assert.Equal(m.Place, back.Place);
        Assert.Equal(1, back.Seat);
        Assert.Equal(m.Rooms[0], back.Rooms![0]);
        // Malformed JSON makes Parse return null instead of throwing.
        Assert.Null(NetMessage.Parse("{rotto"));
    }

    [Fact]
    public void Modelli_ObjImportatoEScenaInGltf()
    {
        string dir = Temp();
        string obj = Path.Combine(dir, "cubo.obj");
        // Cubo di 100 mm: sei quadrilatero senza normali, due materiali, l'ultima faccia a indici negativi.
        File.WriteAllText(obj, """
            # cubo
            v 0 0 0
            v 100 0 0
            v 100 100 0
            v 0 100 0
            v 0 0 100
            v 100 0 100
            v 100 100 100
            v 0 100 100
            usemtl Legno
            f 1 4 3 2
            f 5 6 7 8
            f 1 2 6 5
            usemtl Panno
            f 2 3 7 6
            f 3 4 8 7
            f -8 -4 -1 -5
            """);
        // ExpectedSize 0.1 m against a model 100 units wide yields 1000 units per metre, so the
        // cube is scaled down to 0.1 m across.
        var r = ObjImporter.Load(obj, n => new Material(n ?? "?", Vector4.One, 0.5f), new ObjImporter.Options { ExpectedSize = 0.1 });
        Assert.Equal(1000, r.UnitsPerMeter);
        Assert.Equal(new[] { "Legno", "Panno" }, r.Parts.Select(p => p.Material.Name));
        // Six quads, each split into two triangles: 6 × 2 × 3 = 36 indices.
        Assert.Equal(36, r.Mesh.Indices.Count);
        var (lo, hi) = r.Mesh.Bounds();
        Assert.Equal(0.1f, (hi - lo).X, 5);
        // Spigoli a 90°, oltre la piega: ogni vertice ha la normale della sua faccia, verso fuori.
        var centre = (lo + hi) / 2;
        for (int i = 0; i < r.Mesh.Positions.Count; i++)
        {
            var n = r.Mesh.Normals[i];
            // For a unit vector, the absolute components sum to 1 only when a single component is
            // ±1, so each normal must lie along an axis.
            Assert.Equal(1f, MathF.Abs(n.X) + MathF.Abs(n.Y) + MathF.Abs(n.Z), 4);
            Assert.True(Vector3.Dot(n, r.Mesh.Positions[i] - centre) > 0);
        }

        // The last of the five files is only checked to be valid JSON; the other four are checked
        // as glTF with an embedded buffer.
        var files = SceneExport.ExportAll(Path.Combine(dir, "export"));
        Assert.Equal(5, files.Count);
        using (JsonDocument.Parse(File.ReadAllText(files[^1]))) { }
        foreach (var f in files.SkipLast(1))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            var root = doc.RootElement;
            var buf = root.GetProperty("buffers")[0];
            // The buffer uri is a data URI, and the text after the comma is the base64 payload,
            // whose decoded length must equal byteLength.
            byte[] bin = Convert.FromBase64String(buf.GetProperty("uri").GetString()!.Split(',')[1]);
            Assert.Equal(buf.GetProperty("byteLength").GetInt32(), bin.Length);
            var views = root.GetProperty("bufferViews");
            var acc = root.GetProperty("accessors");
            // Resolves an accessor to the byte span of its buffer view and returns the accessor's
            // element count through count.
            Span<byte> View(int a, out int count)
            {
                var v = views[acc[a].GetProperty("bufferView").GetInt32()];
                count = acc[a].GetProperty("count").GetInt32();
                return bin.AsSpan(v.GetProperty("byteOffset").GetInt32(), v.GetProperty("byteLength").GetInt32());
            }
            foreach (var mesh in root.GetProperty("meshes").EnumerateArray())
            {
                var prim = mesh.GetProperty("primitives")[0];
                var attr = prim.GetProperty("attributes");
                // A position is three floats (12 bytes) and a texture coordinate two floats (8
                // bytes), so 24 vertices need views of 288 and 192 bytes.
                Assert.Equal(View(attr.GetProperty("POSITION").GetInt32(), out int verts).Length, verts * 12);
                Assert.Equal(View(attr.GetProperty("TEXCOORD_0").GetInt32(), out int uvs).Length, verts * 8);
                Assert.Equal(verts, uvs);
                var idx = View(prim.GetProperty("indices").GetInt32(), out int count);
                Assert.Equal(count * 4, idx.Length);
                // Indices are 32-bit unsigned values read at 4-byte steps, and each must address
                // an existing vertex.
                for (int i = 0; i < count; i++) Assert.True(BitConverter.ToUInt32(idx[(4 * i)..]) < verts);
            }
            // Each mesh must be placed by exactly one node.
            Assert.Equal(root.GetProperty("nodes").GetArrayLength(), root.GetProperty("meshes").GetArrayLength());
        }
        // Scena di riferimento: le sei parti del tavolo, i nove birilli e le tre bilie.
        using var scene = JsonDocument.Parse(File.ReadAllText(files[3]));
        // Six table parts, nine pins and three balls add up to 6 + 9 + 3 = 18 nodes.
        Assert.Equal(18, scene.RootElement.GetProperty("nodes").GetArrayLength());
    }

    [Fact]
    public void Suoni_BancaDaCartellaESceltaPerVelocita()
    {
        string dir = Temp();
        // The manifest gives bilia_bilia three speed levels and a gain of -6 dB; no file exists
        // for its medio level.
        File.WriteAllText(Path.Combine(dir, "suoni.json"),
            """{"bilia_bilia": {"livelli": {"piano": 0.2, "medio": 1.0, "forte": 3.0}, "gain_db": -6}}""");
        // The files are empty, because only their names matter: event_level_index names become
        // events, and sala_loop is registered as a loop.
        foreach (var f in new[] { "bilia_bilia_piano_1", "bilia_bilia_forte_2", "bilia_bilia_forte_1", "bilia_sponda_medio_1", "sala_loop", "nota" })
            File.WriteAllBytes(Path.Combine(dir, f + ".wav"), []);
        // The second folder does not exist, and loading must still succeed from the first.
        var bank = SoundBank.Load(dir, Path.Combine(dir, "manca"));
        Assert.Equal(new[] { "bilia_bilia", "bilia_sponda" }, bank.Events.Keys.Order());
        Assert.True(bank.Loops.ContainsKey("sala_loop"));

        var e = bank.Events["bilia_bilia"];
        // Speeds 0.25, 1.1 and 3.0 must map to levels 0, 1 and 2 for the levels 0.2, 1.0 and 3.0.
        var (piano, _) = SoundBank.Choose(e, 0.25);
        var (medio, _) = SoundBank.Choose(e, 1.1);
        var (forte, gain) = SoundBank.Choose(e, 3.0);
        Assert.Equal((0, 1, 2), (piano, medio, forte));
        Assert.EndsWith("bilia_bilia_piano_1.wav", e.Files[medio][0]); // il medio manca: suona il piano
        Assert.Equal(new[] { "bilia_bilia_forte_1.wav", "bilia_bilia_forte_2.wav" }, e.Files[forte].Select(Path.GetFileName));
        // A gain of -6 dB becomes the linear factor 10^(-6/20) ≈ 0.501.
        Assert.Equal(Math.Pow(10, -6 / 20.0), gain, 6);
        // Senza voce nel manifesto: le velocità predefinite.
        Assert.Equal(new[] { 0.3, 1.2, 3.5 }, bank.Events["bilia_sponda"].Speeds);
    }

    [Fact]
    public void Replay_CercaUnIstanteEMostraICorpiDovErano()
    {
        var sim = new Simulation(pinLayout: []);
        // The second ball sits 0.02 off the white's line of travel, so the white hits it
        // off-centre; the third ball stays out of the way.
        sim.PlaceBall(0, -0.5, 0); sim.PlaceBall(1, 0.5, 0.02); sim.PlaceBall(2, 0.5, 0.5);
        sim.BeginShot();
        // The replay attaches after BeginShot and before Strike, so its recording starts with the
        // cue strike, as the sound check below expects.
        var replay = new ShotReplay(sim);
        sim.Strike(0, new CueShot(0, 0, 0, 0, 1.0));
        (double T, Vec3 White, Vec3 Yellow)? mid = null;
        // The loop steps manually so it can capture the positions at the first step past 1 s.
        while (sim.IsMoving)
        {
            sim.Step();
            if (mid is null && sim.Time >= 1.0) mid = (sim.Time, sim.Balls[0].Position, sim.Balls[1].Position);
        }
        replay.Stop();

        // Seeking back to the captured time must rebuild the view within 1 mm; seeking to Duration
        // must reproduce the rest position within 1e-5.
        replay.Seek(mid!.Value.T);
        Assert.True((replay.View.Balls[0].Position - mid.Value.White).Length < 1e-3);
        Assert.True((replay.View.Balls[1].Position - mid.Value.Yellow).Length < 1e-3);
        replay.Seek(replay.Duration);
        Assert.True((replay.View.Balls[1].Position - sim.Balls[1].Position).Length < 1e-5);
        // The recorded sounds must begin with the cue strike and then the first ball-on-ball
        // contact.
        Assert.Equal(new[] { "stecca_bilia", "bilia_bilia" }, replay.Sounds.Select(s => s.Cue.Event).Take(2));
    }
}
