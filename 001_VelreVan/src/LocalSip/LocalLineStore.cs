using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Local;

namespace VelreVan.LocalSip;

/// <summary>
/// Хранилище своих SIP‑линий: по JSON‑файлу на линию в каталоге local-lines,
/// пароли лежат отдельно в секретах.
/// </summary>
public sealed class LocalLineStore
{
	public const string DirName = "local-lines";

	private readonly string _dir;
	private readonly object _lock = new();

	/// <summary>Какие файлы своих линий не удалось разобрать при последнем чтении.</summary>
	public IReadOnlyList<UnreadableLine> Unreadable { get; private set; } = Array.Empty<UnreadableLine>();

	public LocalLineStore(string appRoot, LocalLineSecrets secrets)
	{
		_dir = Path.Combine(appRoot, DirName);
		Secrets = secrets;
	}

	public LocalLineSecrets Secrets { get; }

	/// <summary>Каталог линий; в нём же лежат журнал звонков и кэш света.</summary>
	public string Directory => _dir;

	/// <summary>Что‑то изменилось: хост пересоздаёт свет и общий список линий.</summary>
	public event Action? Changed;

	/// <summary>
	/// Все линии по порядку: SortOrder, затем название, затем id.
	/// </summary>
	public IReadOnlyList<LocalLine> List()
	{
		lock (_lock)
		{
			var unreadable = new List<UnreadableLine>();
			var lines = new List<LocalLine>();
			if (System.IO.Directory.Exists(_dir))
				foreach (var file in System.IO.Directory.EnumerateFiles(_dir, "*.json"))
				{
					var name = Path.GetFileName(file);
					// Only GUID-named files are lines. The call log and the lamp cache live in the
					// same directory and must not be read as lines.
					if (Guid.TryParse(Path.GetFileNameWithoutExtension(file), out _) == false) continue;
					// One broken file is recorded in Unreadable with a short code and skipped. Any
					// other exception type aborts the whole listing.
					try { lines.Add(LocalLines.Parse(File.ReadAllText(file))); }
					catch (LocalLineVersionException ex) { unreadable.Add(new(name, "version:" + ex.Version)); }
					catch (Exception ex) when (ex is FormatException or JsonException or IOException or InvalidOperationException)
					{ unreadable.Add(new(name, ex is LocalLineFormatException f ? f.Code : ex.GetType().Name)); }
				}
			// Replaced on every call, so it reflects only the latest read.
			Unreadable = unreadable;
			// Id is the final ordinal tie-breaker, so lines with equal order and title still come
			// out in a stable order.
			return new List<LocalLine>(lines.OrderBy(l => l.SortOrder)
				.ThenBy(l => l.Title, StringComparer.CurrentCultureIgnoreCase)
				.ThenBy(l => l.Id, StringComparer.Ordinal));
		}
	}

	/// <summary>
	/// Re-reads every file on each call.
	/// </summary>
	public LocalLine? Find(string id) => List().FirstOrDefault(l => l.Id == id);

	/// <summary>Есть ли вообще свои линии — для свёртки панели.</summary>
	public bool Any() => List().Count > 0 || Unreadable.Count > 0;

	/// <summary>
	/// Сохранить линию. <paramref name="password"/> трогает секрет: null — не трогает,
	/// строка (в том числе пустая, это «без пароля») — заменяет. Возвращает сохранённую линию.
	/// </summary>
	public LocalLine Save(LocalLine line, string? password = null)
	{
		// The line is checked before the secret is touched, so a rejected line leaves the secret as it was.
		var pre = LocalLineSchema.Check(LocalLineJson.ToJson(password is { Length: 0 } ? line with { SecretRef = null } : line));
		if (!pre.Valid) throw new LocalLineFormatException(pre.Errors[0]);
		// A null password leaves SecretRef exactly as the line carries it.
		if (password != null)
		{
			if (password.Length == 0)
			{
				Secrets.Delete(line.Id);
				line = line with { SecretRef = null };
			}
			else
				line = line with { SecretRef = Secrets.Write(line.Id, password) };
		}

		var json = LocalLineJson.ToJson(line);
		var check = LocalLineSchema.Check(json);
		// Nothing is written when the schema check fails. Only the first error is reported.
		if (!check.Valid) throw new LocalLineFormatException(check.Errors[0]);

		lock (_lock)
		{
			System.IO.Directory.CreateDirectory(_dir);
			var path = PathOf(line.Id);
			// The ".tmp" name does not match "*.json", so a listing never picks up a half-written
			// file. The move then replaces the old file in one step.
			var tmp = path + ".tmp";
			File.WriteAllText(tmp, json!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			File.Move(tmp, path, overwrite: true);
		}
		Changed?.Invoke();
		return line;
	}

	/// <summary>Удалить линию вместе с её секретом и её лампами в кэше света.</summary>
	public void Delete(string id)
	{
		// A missing file is not an error. The secret and the lamps are cleared either way.
		lock (_lock) { var path = PathOf(id); if (File.Exists(path)) File.Delete(path); }
		Secrets.Delete(id);
		new LocalLampStore(_dir).RemoveLine(id);
		Changed?.Invoke();
	}

	/// <summary>Сделать линию основной — ставит её первой и переставляет порядок остальных.</summary>
	public void MakeDefault(string id)
	{
		var lines = List();
		if (lines.All(l => l.Id != id)) return;
		var ordered = lines.Where(l => l.Id == id).Concat(lines.Where(l => l.Id != id)).ToList();
		// Renumbers from zero and saves only the lines whose order changed. For example, orders
		// [0, 3, 3] with the third line made default become 0, 1, 2 for the third, first and
		// second. Each save raises Changed.
		for (var i = 0; i < ordered.Count; i++)
			if (ordered[i].SortOrder != i) Save(ordered[i] with { SortOrder = i });
	}

	/// <summary>Стереть всё: линии и секреты.</summary>
	public void WipeAll()
	{
		// Ids come from the files, so secrets must go before the directory does.
		foreach (var line in List()) Secrets.Delete(line.Id);
		lock (_lock)
		{
			// The recursive delete also removes the call log and the lamp cache kept in this
			// directory.
			if (System.IO.Directory.Exists(_dir)) System.IO.Directory.Delete(_dir, recursive: true);
			Unreadable = Array.Empty<UnreadableLine>();
		}
		Changed?.Invoke();
	}

	private string PathOf(string id)
	{
		// An id must be "local:" followed by a GUID. The "D" format gives every spelling of one
		// GUID the same lowercase hyphenated file name.
		if (LocalLine.IsLocalId(id) == false || Guid.TryParse(id["local:".Length..], out var guid) == false)
			throw new LocalLineFormatException("pattern:$.id");
		return Path.Combine(_dir, guid.ToString("D") + ".json");
	}

	/// <summary>
	/// Новая линия с новым id и значениями по умолчанию; файл не пишется.
	/// </summary>
	public static LocalLine NewLine(int sortOrder = 0)
	{
		// Parsing requires a domain and a username, so placeholders are filled in here.
		var json = new JsonObject
		{
			["schemaVersion"] = 1,
			["id"] = LocalLineJson.NewId(),
			["origin"] = "LOCAL",
			["domain"] = "example.invalid",
			["username"] = "user",
			["sortOrder"] = sortOrder,
		};
		return LocalLines.Parse(json) with { Domain = "", Username = "" }; // заглушки нужны только для разбора — в памяти домен и имя пустые
	}
}
