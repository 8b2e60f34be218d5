using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;

namespace VelreVan.NumberCard;

/// <summary>
/// Что известно об имени номера по его карточке: названное имя или отметка, что имени нет.
/// </summary>
public abstract record NumberShown
{
   /// <summary>
   /// The private constructor keeps Name and Cleared as the only two cases, so type tests over
   /// NumberShown cover every value.
   /// </summary>
   NumberShown() { }

   public sealed record Name(string Value) : NumberShown;

   /// <summary>Карточка номера опрошена, но имени она не назвала.</summary>
   public sealed record Cleared : NumberShown
   {
      public static readonly Cleared Value = new();
   }
}

/// <summary>
/// Имя контакта, узнанное по карточкам номеров. Ключ — нормализованный номер
/// (<see cref="Key"/>), старые записи вытесняются сверх <see cref="Capacity"/>.
/// </summary>
public sealed class NumberNameMemo
{
   /// <summary>
   /// Past 500 keys, Set drops the oldest keys first, following the order list.
   /// </summary>
   public const int Capacity = 500;

   /// <summary>Операция удаления в <c>PhoneNumberSaveResult.Op</c> — по ней имя номера сбрасывают явно.</summary>
   public const string OpDelete = "delete";

   readonly IReadOnlyDictionary<string, NumberShown> _entries; // ключ → имя контакта, которое заявил этот номер
   readonly IReadOnlyList<string> _order;                      // от давних к свежим — по нему вытесняют
   readonly IReadOnlySet<string> _pending; // ключи, карточки которых ещё в полёте

   NumberNameMemo(
      IReadOnlyDictionary<string, NumberShown> entries,
      IReadOnlyList<string> order,
      IReadOnlySet<string> pending = null)
   {
      _entries = entries;
      _order = order;
      _pending = pending ?? new HashSet<string>();
   }

   public int Count => _entries.Count;

   /// <summary>Ключ номера ждёт ответа карточки.</summary>
   public bool IsPending(string phone)
   {
      var k = Key(phone);
      return k is not null && _pending.Contains(k);
   }

   /// <summary>
   /// Записывает для каждого номера переданное имя (или отметку, что имени нет)
   /// и помечает эти номера как ожидающие ответа карточки.
   /// </summary>
   public NumberNameMemo With(IEnumerable<(string Number, string Name)> pending)
   {
      var es = new Dictionary<string, NumberShown>(_entries);
      var p = new HashSet<string>();
      foreach (var (number, name) in pending)
         if (Key(number) is { } kk)
         {
            var n = Clean(name);
            es[kk] = n is null ? NumberShown.Cleared.Value : new NumberShown.Name(n);
            p.Add(kk);
         }
      // With no usable keys the same instance comes back; the new pending set replaces the old one
      // rather than joining it. Keys written here are not added to the order list, so they are
      // never evicted.
      return p.Count == 0 ? this : new NumberNameMemo(es, _order, p);
   }

   /// <summary>Что известно об имени номера, если его карточка уже опрошена.</summary>
   public NumberShown Shown(string phone) =>
      Key(phone) is { } k && _entries.TryGetValue(k, out var x) ? x : null;

   /// <summary>Имя контакта, заявленное этим номером, — или null, если имени нет или карточку ещё не опрашивали.</summary>
   public string Name(string phone) => Shown(phone) is NumberShown.Name n ? n.Value : null;

   /// <summary>Карточка этого номера опрошена, и имени она не назвала.</summary>
   public bool IsCleared(string phone) => Shown(phone) is NumberShown.Cleared;

   /// <summary>Имя из карточки номера: из книги, иначе показанное имя. Без имени память не меняется.</summary>
   public NumberNameMemo Learn(string phone, PhoneNumberCard card)
   {
      var raw = card.Book?.Name ?? card.ShownName?.Name;
      var n = Clean(raw);
      if (n is null)
         return this;
      return Set(phone, new NumberShown.Name(n));
   }

   /// <summary>Имя из результата сохранения записи. При удалении или пустой книге имя номера сбрасывается.</summary>
   public NumberNameMemo Learn(string phone, PhoneNumberSaveResult saved)
   {
      var raw = saved.Book?.Name ?? saved.ShownName?.Name;
      var n = Clean(raw);
      if (n is not null)
         return Set(phone, new NumberShown.Name(n));
      // A save that keeps a book entry without a name leaves the memo alone; only a delete, or a
      // save with no book, clears the name.
      if (saved.Op != OpDelete && saved.Book is not null)
         return this;
      return Set(phone, NumberShown.Cleared.Value);
   }

   NumberNameMemo Set(string phone, NumberShown value)
   {
      var k = Key(phone);
      if (k is null)
         return this;
      // A key that is already known keeps its place, so overwriting it does not make it newer for
      // eviction. For example, with 501 keys in order, drop is 1 and the oldest key goes.
      var order = _entries.ContainsKey(k) ? _order : [.._order, k];
      var entries = new Dictionary<string, NumberShown>(_entries) { [k] = value };
      // Вытеснение по числу записей: иначе память росла бы вместе с историей.
      var drop = System.Math.Max(0, order.Count - Capacity);
      foreach (var o in order.Take(drop))
         entries.Remove(o);
      // The pending set is not passed on, so every Set clears all pending marks.
      return new NumberNameMemo(entries, [.. order.Skip(drop)]);
   }

   /// <summary>
   /// Ключ номера — как у журнала звонков; слишком короткий номер ключа не получает.
   /// </summary>
   public static string Key(string phone)
   {
      var k = Calllog.LogPeer.Key(phone);
      // Keys shorter than 6 characters are refused, so short internal numbers never share a
      // remembered name.
      return k is null || k.Length < 6 ? null : k;
   }

   /// <summary>
   /// Trimmed, with empty or whitespace text turned into null, so a blank name is never stored as a
   /// Name.
   /// </summary>
   static string Clean(string s) => s?.Trim() is { Length: > 0 } v ? v : null;

   public static readonly NumberNameMemo Empty = new(
      new Dictionary<string, NumberShown>(),
      []);
}
