/*
 * Turns a timestamp into a day bucket relative to now plus a culture-formatted time, both judged
 * in the given zone; LastCall applies this to a device's recorded last call and drops times in the
 * future.
 */
using System;
using VelreVan.Api;

namespace VelreVan.Home;

public static class DeviceTime
{
	/// <summary>
	/// Tolerance for clock drift: with pastOnly, a time up to one minute ahead of now still counts.
	/// </summary>
	public static readonly TimeSpan FutureSkew = TimeSpan.FromMinutes(1);

	public static (DeviceDay day, string time)? Of(string? iso, TimeZoneInfo zone, DateTimeOffset now, System.Globalization.CultureInfo culture, bool pastOnly)
	{
		// Strings without an offset are read as UTC; blank or unparsable input yields null.
		if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
			return null;
		return Of(at, zone, now, culture, pastOnly);
	}

	public static (DeviceDay day, string time)? Of(DateTimeOffset at, TimeZoneInfo zone, DateTimeOffset now, System.Globalization.CultureInfo culture, bool pastOnly)
	{
		if (pastOnly && at > now + FutureSkew)
			return null;

		var tz = zone ?? TimeZoneInfo.Local;
		var local = TimeZoneInfo.ConvertTime(at, tz);
		var localNow = TimeZoneInfo.ConvertTime(now, tz);
		var time = local.ToString("t", culture);

		// Counts calendar days, not elapsed hours: 23:50 yesterday against 00:10 today gives -1,
		// so Yesterday.
		var days = (local.Date - localNow.Date).Days;
		return days switch
		{
			0 => (DeviceDay.Today, time),
			-1 => (DeviceDay.Yesterday, time),
			1 => (DeviceDay.Tomorrow, time),
			_ => (DeviceDay.Other, local.Year == localNow.Year
				? local.ToString(culture.DateTimeFormat.MonthDayPattern, culture) + ", " + time
				: local.ToString("d",culture) + ", " + time)
		};
	}

	#region LastCall

	/// <summary>Derives the last-call state of a device: whether it is known, when it
	/// happened and its direction.</summary>
	public static (bool Known, (DeviceDay day, string time)? at, string? direction) LastCall(PhoneInventoryItem it, TimeZoneInfo zone, DateTimeOffset now, System.Globalization.CultureInfo culture)
	{
		if (!it.LastCallKnown)
			return (false, null, null);
		if (it.LastCallAt is not null)
			return (true, Of(it.LastCallAt, zone, now, culture, pastOnly: true), it.LastCallDirection);
		// A known call without a timestamp keeps Known true but reports no time or direction.
		return (true, null, null);
	}

	#endregion
}
