/*
 * Loads the provider templates from an embedded JSON resource once, and overlays a chosen template
 * onto a line. Find matches a template by id. Apply turns the line into JSON, merges the
 * template's fields into it, stamps presetId, and parses the result back while keeping the line's
 * own domain and username.
 */
using System.Text.Json.Nodes;
using Garvora.Voip.Local;

namespace VelreVan.LocalSip;

/// <summary>Один шаблон из встроенного ресурса.</summary>
public sealed record ProviderPreset(string Id, string Title, string Kind, string DomainHint, JsonObject Line, IReadOnlyList<string> Warnings);

/// <summary>
/// Встроенные шаблоны провайдеров: только данные, которые накладываются поверх линии,
/// и предупреждения к ним.
/// </summary>
public static class ProviderPresets
{
	/// <summary>
	/// The resource is read on the first access of All. If it is missing, Load throws, and Lazy
	/// caches that exception for later accesses.
	/// </summary>
	private static readonly Lazy<IReadOnlyList<ProviderPreset>> AllLazy = new(Load);
	public static IReadOnlyList<ProviderPreset> All => AllLazy.Value;

	public static ProviderPreset? Find(string? id) => All.FirstOrDefault(p => p.Id == id);

	private static IReadOnlyList<ProviderPreset> Load()
	{
		using var stream = System.Reflection.Assembly.GetExecutingAssembly()
			.GetManifestResourceStream("VelreVan.provider-presets.json")
			?? throw new InvalidOperationException("ресурс provider-presets.json не встроен");
		var json = (JsonObject)JsonNode.Parse(stream)!;
		// A missing kind becomes "custom", a missing domainHint becomes empty, and a missing line
		// becomes an empty object.
		return json["presets"]!.AsArray().OfType<JsonObject>().Select(p => new ProviderPreset(
			p["id"]!.GetValue<string>(), p["title"]!.GetValue<string>(),
			p["kind"]?.GetValue<string>() ?? "custom", p["domainHint"]?.GetValue<string>() ?? "",
			(JsonObject)(p["line"]?.DeepClone() ?? new JsonObject()),
			new List<string>((p["warnings"] as JsonArray)?.Select(w => w!.GetValue<string>()) ?? Array.Empty<string>()))).ToList();
	}

	/// <summary>
	/// Наложить шаблон на линию: вложенные объекты сливаются по полям, прочие значения
	/// заменяются. Домен и имя пользователя остаются от линии.
	/// </summary>
	public static LocalLine Apply(LocalLine line, ProviderPreset preset)
	{
		var json = LocalLineJson.ToJson(line)!;
		foreach (var (key, node) in preset.Line)
		{
			// If both sides hold objects under a key, only the template's fields are overwritten
			// and the line's other fields stay. Any other value replaces the line's value whole.
			// Nodes are cloned because a JsonNode can have only one parent.
			if (node is JsonObject obj && json[key] is JsonObject mine)
			{
				foreach (var (field, value) in obj) mine[field] = value?.DeepClone();
				continue;
			}
			json[key] = node?.DeepClone();
		}
		json["presetId"] = preset.Id;
		var keepDomain = line.Domain;
		var keepUser = line.Username;
		// Empty values get placeholders so the parse succeeds. The with-expression then puts the
		// line's own values back.
		if (string.IsNullOrEmpty(line.Domain)) json["domain"] = "example.invalid";
		if (string.IsNullOrEmpty(line.Username)) json["username"] = "user";
		return LocalLines.Parse(json) with { Domain = keepDomain, Username = keepUser };
	}
}
