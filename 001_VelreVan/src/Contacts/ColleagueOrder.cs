namespace VelreVan.Contacts;

/// <summary>
/// How the colleagues a member saved are arranged. Colleagues are handled by
/// their extension, as a string.
/// </summary>
public static class ColleagueOrder {
	/// <summary>
	/// Saved first, in the order they were saved. A saved colleague no longer in
	/// the directory is left out. Those after keep the directory's order.
	/// </summary>
	public static IReadOnlyList<string> Arrange( IReadOnlyList<string> saved, IReadOnlyList<string> directory ) {
		// Duplicate directory entries collapse to the first, so each extension shows once.
		var rows = directory.Distinct().ToList();
		if ( saved.Count == 0 )
			return rows;
		var keep = rows.ToHashSet( StringComparer.Ordinal );
		// Saved entries missing from the directory are dropped, and repeats keep their first
		// place.
		var head = saved.Distinct().Where( keep.Contains ).ToList();
		var placed = head.ToHashSet( StringComparer.Ordinal );
		// For saved ["7","9"] and directory ["3","7","5"], the result is ["7","3","5"].
		return [ .. head, .. rows.Where( x => !placed.Contains( x ) ) ];
	}

	/// <summary>
	/// The same order as <see cref="Arrange(IReadOnlyList{string},IReadOnlyList{string})"/>,
	/// applied to items keyed by their extension.
	/// </summary>
	public static IReadOnlyList<T> Arrange<T>(
		IReadOnlyList<string> saved, IEnumerable<T> items, Func<T, string> extension ) {
		var byExt = new Dictionary<string, T>( StringComparer.Ordinal );
		var rows = new List<string>();
		foreach ( var item in items ) {
			var key = extension( item );
			// The first item listed under an extension wins.
			if ( byExt.TryAdd( key, item ) )
				rows.Add( key );
		}
		// Every key came from byExt, so the lookup never misses.
		return [ .. Arrange( saved, rows ).Select( k => byExt[ k ] ) ];
	}

	/// <summary>
	/// Where each extension sits in the arranged order. A saved extension not in
	/// the directory has no entry.
	/// </summary>
	public static IReadOnlyDictionary<string, int> Rank( IReadOnlyList<string> saved, IReadOnlyList<string> directory )
		=> Arrange( saved, directory ).Select( ( x, i ) => ( x, i ) ).ToDictionary( p => p.x, p => p.i, StringComparer.Ordinal );

	/// <summary>
	/// The favorite colleagues, in this order (the first per extension wins).
	/// <c>limit</c>, when given, keeps only that many.
	/// </summary>
	public static IReadOnlyList<T> Favorites<T>(
		IReadOnlyList<string> order, IEnumerable<string> favorites, IEnumerable<T> items,
		Func<T, string> extension, int? limit = null ) {
		var chosen = favorites.ToHashSet( StringComparer.Ordinal );
		// The favorites set only filters. Their position comes from the order.
		var rows = Arrange( order, items.Where( x => chosen.Contains( extension( x ) ) ), extension );
		// A limit of zero or less gives an empty list, since Take returns nothing for it.
		return limit is { } n ? [ .. rows.Take( n ) ] : rows;
	}

	/// <summary>One row moved from one place to another, kept within the list.
	/// A start outside the list is no move.</summary>
	public static IReadOnlyList<string> Move( IReadOnlyList<string> rows, int from, int to ) {
		if ( from < 0 || from >= rows.Count )
			return rows;
		// A target past either end lands on the first or last place, so a delta too large stops at
		// the edge.
		var clamped = Math.Clamp( to, 0, rows.Count - 1 );
		if ( from == clamped )
			return rows;
		// The caller's list is never changed. A moved order comes back as a new list.
		var moved = rows.ToList();
		var x = moved[ from ];
		moved.RemoveAt( from );
		moved.Insert( clamped, x );
		return moved;
	}

	/// <summary>The row on this extension, moved by <paramref name="delta"/> places.
	/// An extension outside the order is no move.</summary>
	public static IReadOnlyList<string> MoveBy( IReadOnlyList<string> rows, string extension, int delta ) {
		var list = rows.ToList();
		// IndexOf uses the default string equality, which is ordinal, and it finds only the first
		// match.
		var at = list.IndexOf( extension );
		return at < 0 ? rows : Move( rows, at, at + delta );
	}

	/// <summary>The row on this extension, moved to the first place. An extension
	/// outside the order stays.</summary>
	public static IReadOnlyList<string> ToTop( IReadOnlyList<string> rows, string extension ) {
		var at = rows.ToList().IndexOf( extension );
		return at < 0 ? rows : Move( rows, at, 0 );
	}

	/// <summary>The saved order if there is one, otherwise
	/// <paramref name="favorites"/>.</summary>
	public static IReadOnlyList<string>? Effective( IReadOnlyList<string>? saved, IReadOnlyList<string>? favorites )
		=> saved ?? favorites;
}
