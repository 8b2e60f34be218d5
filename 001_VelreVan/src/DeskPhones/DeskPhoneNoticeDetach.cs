using VelreVan.Api;

namespace VelreVan.DeskPhones;

/// <summary>What came of handling a desk-phone notice, with the label of the phone detached.</summary>
public sealed record DeskPhoneNoticeOutcome( DeskPhoneNoticeResult Result, string? Label = null );

/// <summary>
/// Turns a desk-phone notice into one MyDeskPhoneDetach. An API error comes back
/// as an outcome rather than an exception.
/// </summary>
public static class DeskPhoneNoticeDetach {
	/// <summary>
	/// A notice that cannot be detached fails at once, and no call goes to the API.
	/// </summary>
	public static async Task<DeskPhoneNoticeOutcome> RunAsync( PhoneApi api, DeskPhoneBindPush p, CancellationToken ct = default ) {
		if ( !p.CanDetach )
			return new DeskPhoneNoticeOutcome( DeskPhoneNoticeResult.Failed );
		var ownerId = p.OwnerId!;
		var locationId = p.LocationId!;
		var phone = p.PhoneId!;
		MyDeskPhones? list = null;
		// A failed listing is not an answer. With no list, the phone is detached anyway, and only
		// the detach call decides.
		try {
			list = await api.MyDeskPhonesAsync( ownerId, locationId, ct ).ConfigureAwait( false );
		} catch ( PhoneApiException ) {}
		var mine = list?.Phones.FirstOrDefault( x => x.PhoneId == phone );

		// The desk phones were listed and the line was not in them. Someone else's.
		if ( list is not null && mine is null )
			return new DeskPhoneNoticeOutcome( DeskPhoneNoticeResult.NotMine );
		// Reached when the phone is listed as mine, or when the listing failed. Without a listed
		// label, the phone id stands in.
		try {
			await api.MyDeskPhoneDetachAsync( ownerId, locationId, phone, p.NoticeRequestId, ct )
				.ConfigureAwait( false );
			return new DeskPhoneNoticeOutcome( DeskPhoneNoticeResult.Detached, mine?.Label ?? phone );
		} catch ( PhoneApiException e ) {
			// Only the DphNotMine error key means someone else's phone. Any other API error is a
			// failure.
			return new DeskPhoneNoticeOutcome( MyDeskPhonesRules.ErrorKey( e ) == "DphNotMine"
				? DeskPhoneNoticeResult.NotMine
				: DeskPhoneNoticeResult.Failed );
		}
	}
}
