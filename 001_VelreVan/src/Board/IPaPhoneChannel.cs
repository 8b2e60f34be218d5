using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Board;

/// <summary>
/// Link to the phone instance that the board and monitor code rely on.
/// </summary>
public interface IPaPhoneChannel
{
	bool Has(string feature);

	/// <summary>False once the connection is lost.</summary>
	bool HasSession { get; }

	/// <summary>The instance's running clock at this instant, or <c>null</c> while none is established.</summary>
	long? PbxWallMs { get; }

	/// <summary>
	/// Disposing the returned handle gives the hold back.
	/// </summary>
	IDisposable Hold();

	void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener);

	void WatchLine(string key, IReadOnlySet<string> topics, IPaTopicListener listener);

	void Request(string op, JsonObject a, Action<PaOutcome> cb);

	/// <summary>Uploads one opaque diagnostic blob.</summary>
	void UploadDiag(string kind, byte[] bytes, Action<PaOutcome> cb);

	/// <summary>
	/// Count of uploads, with no further meaning beyond the name.
	/// </summary>
	int Uploads { get; }

	/// <summary>
	/// Downloads one reference by range into <c>sink</c>. Without an implementation it is never sent.
	/// </summary>
	void Download(string fileRef, long offset, IPaDownloadSink sink, Action<PaOutcome> cb)
		=> cb(new PaOutcome.NotSent("unavailable"));

	/// <summary>
	/// Default body does nothing, so cancelling is safe on any implementation.
	/// </summary>
	void CancelDownload(uint streamId)
	{
	}

	event Action<string>? Changed;
}
