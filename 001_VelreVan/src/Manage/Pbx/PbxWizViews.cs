/*
 * Immutable records carrying wizard state for a voicemail setup, a business-hours schedule and an
 * away-test dial-in hint; the voicemail view nests its editable draft, while the hours view's
 * draft and most fields may be null.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace VelreVan.Manage.Pbx
{
	/// <summary>Wizard view of the voicemail stack.</summary>
	public sealed record PbxWizVmView(bool Supported, string Box, string GroupName,
		bool Enabled, string Greeting, PbxWizVmDraft Draft, bool GroupOverflow,
		IReadOnlyList<int> MaxSecChoices, string Problem);

	/// <summary>
	/// Editable voicemail settings held apart from the view's current state.
	/// </summary>
	public sealed record PbxWizVmDraft(PbxWizOff Overflow, int MaxSec, PbxWizGreeting Greeting)
	{
		/// <summary>
		/// Builds a fresh draft on every read (voicemail overflow, 60 seconds, default TTS
		/// greeting); being a record, each copy compares equal to the others.
		/// </summary>
		public static PbxWizVmDraft Default => new(PbxWizOff.Voicemail, 60, PbxWizGreeting.DefaultTts);
	}

	/// <summary>Wizard view of the business-hours schedule.</summary>
	public sealed record PbxWizHoursView(PbxWizHoursDraft? Draft, string? Schedule,
		bool CanKeep, int MaxWindows, string? Problem,
		bool? OpenNow, string? SwitchAt);

	/// <summary>Wizard away-test dial-in hint.</summary>
	public sealed record PbxWizTestNumber(string LineId, string Number, string Label);
}
