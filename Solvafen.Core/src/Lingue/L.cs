/*
 * Translates Italian source strings into the chosen language from JSON resources embedded in
 * registered assemblies. AddSource and Set rebuild the map under a lock, while T reads it unlocked
 * because Reload replaces the whole dictionary at once. For Italian the map is empty, so T returns
 * its input.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Solvafen.Core.Lingue;

public static class L
{
	private static readonly List<Assembly> _sources = new();
	
	private static Dictionary<string, string> _map = new();
	
	private static readonly object _lock = new();
	
	public static IReadOnlyList<(string Code, string Name)> Languages { get; } = new[]
	{
		("it", "Italiano"),
		("en", "English"),
		("de", "Deutsch"),
		("fr", "Français"),
		("sl", "Slovenščina"),
		("fur", "Furlan")
	};

	public static string Current { get; private set; } = "it";
	
	public static void AddSource(Assembly assembly)
	{
		lock (_lock)
		{
			if (_sources.Contains(assembly))
				return;
			
			_sources.Add(assembly);
			Reload();
		}
	}
	
	public static void Set(string code)
	{
		lock (_lock)
		{
			// Unknown codes fall back to Italian.
			Current = Languages.Any(l => l.Code == code) ? code : "it";
			Reload();
		}
	}
	
	public static string SystemLanguage()
	{
		string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		return Languages.Any(l => l.Code == code) ? code : "it";
	}

	private static void Reload()
	{
		Dictionary<string, string> map = new();

		if (Current != "it")
		{
			foreach (Assembly asm in _sources)
			{
				// Every source's resources ending in .Lingue.<code>.json merge into one map, with
				// later ones overriding earlier keys. Keys starting with '_' and non-string values
				// are skipped, and malformed JSON is ignored.
				foreach (string name in asm.GetManifestResourceNames()
					.Where(n => n.EndsWith($".Lingue.{Current}.json", StringComparison.Ordinal)))
				{
					try
					{
						using Stream stream = asm.GetManifestResourceStream(name)!;
						using JsonDocument doc = JsonDocument.Parse(stream);
						foreach (JsonProperty p in doc.RootElement.EnumerateObject())
						{
							if (p.Value.ValueKind == JsonValueKind.String && !p.Name.StartsWith('_'))
							{
								map[p.Name] = p.Value.GetString()!;
							}
						}
					}
					catch (JsonException) { }
				}
			}
		}
		
		_map = map;
	}
	
	public static string T(string it)
	{
		// Text from "##" onward stays untranslated: "Save##2" looks up "Save" and appends "##2".
		// When "##" is at index 0, the whole string is looked up.
		int i = it.IndexOf("##", StringComparison.Ordinal);
		if (i > 0)
		{
			return T(it[..i]) + it[i..];
		}
		
		return _map.TryGetValue(it, out string? s) ? s : it;
	}
	
	public static string T(string it, params object[] args)
	{
		return string.Format(CultureInfo.CurrentCulture, T(it), args);
	}
	
	public static int Count => _map.Count;
}
