using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.OpenAL;
using Solvafen.App;
using Solvafen.App.Audio;
using Solvafen.App.Rendering;
using Solvafen.Core.Audio;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>I suoni del gioco senza scheda audio: OpenAL Soft con il driver nullo.</summary>
public class AudioTests
{
    // OpenAL Soft legge l'ambiente del processo con getenv: Environment.SetEnvironmentVariable
    // su Linux non ci arriva, setenv sì.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Il banco spedito si carica tutto e il colpo di stecca di un tiro, passato dal programma
    /// (UpdateSounds), finisce in una sorgente del motore con il suo buffer e parte.
    /// </summary>
    [Fact]
    public void NullDriverLoadsTheShippedBankAndPlaysTheShotsCue()
    {
        setenv("ALSOFT_DRIVERS", "null", 1);
        using var audio = new AudioEngine();
        Assert.True(audio.Available, audio.Status);
        audio.SetBank(SoundBank.Load(Path.Combine(AssetCatalog.LocateDefault(), "suoni")));
        var (wanted, loaded) = audio.Preload();
        Assert.True(wanted > 0 && loaded == wanted, $"{loaded}/{wanted} file caricati");

        var app = (GameApp)RuntimeHelpers.GetUninitializedObject(typeof(GameApp));
        void Set(string field, object value) =>
            typeof(GameApp).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(app, value);
        IGameSession session = GameCatalog.Modules.Single(m => m.Id == "solvafen")
            .CreateSession(new TableEnvironment(), new PhysicsParams());
        Set("_audio", audio);
        Set("_session", session);
        Set("_camera", new OrbitCamera());
        session.Shoot(new CueShot(0, 0, 0, 0, 2.5));
        typeof(GameApp).GetMethod("UpdateSounds", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app, null);

        var al = AL.GetApi(soft: true);
        var pool = (List<uint>)typeof(AudioEngine).GetField("_pool", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(audio)!;
        Assert.Contains(pool, s =>
        {
            al.GetSourceProperty(s, GetSourceInteger.Buffer, out int buffer);
            al.GetSourceProperty(s, GetSourceInteger.SourceState, out int state);
            return buffer != 0 && state is (int)SourceState.Playing or (int)SourceState.Stopped;
        });
    }
}
