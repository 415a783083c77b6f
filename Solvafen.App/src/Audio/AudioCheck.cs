using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solvafen.App.Audio;
using Solvafen.Core.Audio;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;

namespace Solvafen.App.Audio;

/// <summary>
/// Collaudo senza la finestra: apre OpenAL, legge il banco dei suoni e
/// prova che ogni file si carichi. Il codice di uscita dice se l'audio
/// fa il proprio dovere.
/// </summary>
internal static class AudioCheck
{
    public static int Run()
    {
        using var audio = new AudioEngine();
        Console.WriteLine(audio.Status);

        var catalog = new AssetCatalog(AssetCatalog.LocateDefault());
        // The base folder comes first, then one "suoni" folder per module directory.
        var roots = new List<string> { Path.Combine(catalog.Directory, "suoni") };
        roots.AddRange(GameCatalog.Modules.SelectMany(catalog.DirectoriesFor)
            .Select(d => Path.Combine(d, "suoni")));
        var bank = SoundBank.Load(roots.ToArray());
        foreach (var line in bank.Log) Console.WriteLine(line);
        audio.SetBank(bank);
        // Preload reports how many files got a buffer. It is zero when OpenAL did not start.
        var (_, loaded) = audio.Preload();
        // This counts files the same way Preload does: distinct paths across all event sets plus
        // each loop's file.
        var wanted = bank.Events.Values.SelectMany(e => e.Files.SelectMany(f => f))
            .Concat(bank.Loops.Values.Select(l => l.Path)).Distinct().Count();
        Console.WriteLine($"{bank.Events.Count} eventi, {bank.Loops.Count} loop, " +
                          $"{(audio.Available ? loaded : 0)}/{wanted} file caricati");

        // An empty bank also fails, because wanted must be above zero.
        var ok = audio.Available && wanted > 0 && loaded == wanted;
        Console.WriteLine(ok ? "audio OK" : "audio con problemi");
        return ok ? 0 : 1;
    }
}
