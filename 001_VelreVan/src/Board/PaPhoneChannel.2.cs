/*
 * Fronts an optional phone session and an RPC adapter, forwarding requests, diagnostic uploads and
 * downloads to the session or answering "unavailable" when there is none. A holder count taken by
 * Hold and given back by each release decides when the session runs, and capability readiness
 * restarts it while held. Line watches are remembered and replayed onto each new line, and state
 * changes are reported through Changed with a reason string.
 */
using VelreVan;
using VelreVan.Api;
using VelreVan.Board;
using Garvora.Voip;
using System.Text.Json.Nodes;

namespace VelreVan.Board;
public sealed class PaPhoneChannel:IPaPhoneChannel {
	private readonly Lock _lock = new();
	private PaPhoneSession? _session;
	private PaRpcAdapter? _pa;
	private int _holders;
	public event Action<string>? Changed;
	public void Attach(PaPhoneSession? session,PaRpcAdapter pa) {
		List<KeyValuePair<string,(IReadOnlySet<string>,IPaTopicListener)>> lw;
		lock(_lock) {
			_session=session;
			_pa=pa;
			// A Hold taken before Attach had no session to start, so the session is started here.
			if(_holders>0) session?.Start();
		}
		pa.CapabilitiesChanged+=c => {
			if(c.State==PaCapabilities.Kind.Ready)
				lock(_lock)if(_holders>0) _session?.Start();
			Raise("caps");
		};
		pa.LineChanged+=line => {
			List<KeyValuePair<string,(IReadOnlySet<string>,IPaTopicListener)>> snap;
			// Copy under the lock and watch outside it, so the dictionary is never enumerated
			// while WatchLine changes it.
			lock(_lock)snap=_lineWatch.ToList();
			foreach(var (key,(topics,listener)) in snap) line.Watch(key,topics,listener);
		};
		lock(_lock)lw=_lineWatch.ToList();
		foreach(var (key,(topics,listener)) in lw) pa.Line.Watch(key,topics,listener);
		if(session!=null)session.StateChanged+=s => Raise($"session:{s}:{session.Reason}");

		Raise("caps");
	}
	private void Raise(string why) {
		try {
			Changed?.Invoke(why);
		} catch { }
	}
	public bool Has(string feature) => _pa?.Capabilities.Has(feature)==true;
	public bool HasSession => _session!=null;
	public long? PbxWallMs => _pa is { Capabilities.State:PaCapabilities.Kind.Ready } ? _pa.Line.ServerWallMs : null;
	public IDisposable Hold() {
		lock(_lock) {
			// Only the first holder starts the session: the count going from 0 to 1 starts it, and
			// 1 to 2 does nothing.
			if((++_holders)==1) _session?.Start();
		}
		return new Release(this);
	}
	private sealed class Release(PaPhoneChannel low):IDisposable {
		private int _done;
		public void Dispose() {
			// A second Dispose returns here, so one release never lowers the count twice.
			if(Interlocked.Exchange(ref _done,1)!=0) return;
			lock(low._lock) {
				if((--low._holders)==0)
					low._session?.Stop();
			}
		}
	}
	public void Watch(string key,IReadOnlySet<string> topics,IPaTopicListener listener) => _session?.Watch(key,topics,listener);
	public void WatchLine(string key,IReadOnlySet<string> topics,IPaTopicListener listener) {
		PaRpcAdapter? pa;
		lock(_lock) {
			// An empty topic set drops the remembered watch so it is not replayed, though it is
			// still passed to the current line.
			if(topics.Count==0)
				_lineWatch.Remove(key);
			else
				_lineWatch[key]=(topics,listener);
			pa=_pa;
		}
		pa?.Line.Watch(key,topics,listener);
	}

	private readonly Dictionary<string,(IReadOnlySet<string> Topics,IPaTopicListener Listener)>
		_lineWatch=new(StringComparer.Ordinal);
	public void Request(string op,JsonObject a,Action<PaOutcome> cb) {
		// The field is read once, so the null check and the call see the same session.
		var s=_session;
		if(s!=null)
			s.Request(op,a,cb);
		else
			cb(new PaOutcome.NotSent("unavailable"));
	}
	public void UploadDiag(string kind,byte[] bytes,Action<PaOutcome> cb) {
		var s=_session;
		if(s!=null)
			s.UploadDiag(kind,bytes,cb);
		else
			cb(new PaOutcome.NotSent("unavailable"));
	}
	public int Uploads=>_session?.Streams.Uploads??0;
	public void Download(string fileRef,long offset,IPaDownloadSink sink,Action<PaOutcome> cb) {
		var s=_session;
		if(s!=null)
			s.Download(fileRef,offset,sink,cb);
		else
			cb(new PaOutcome.NotSent("unavailable"));
	}
	public void CancelDownload(uint streamId)=>_session?.CancelDownload(streamId);

}
