// Stand-in for the maker's intercom page bundle voip-intercom.g.js (not in the tree), embedded into
// 004 as Garvora.Voip.Rtc.voip-intercom.g.js and inlined by RtcMediaFactory.PageHtml at
// <!--garvora:intercom-->. It registers through garvora.on the icom*, icomTk* and icomSolo*
// operations that IcomMedia, TalkMedia and SoloMedia send. The voice is real, on the page's own
// WebRTC and microphone: the office intercom holds one peer connection with the other end, the
// walkie-talkie one per peer, their signals going out as icomSignal / icomTkSignal events; each is
// kept in garvora.sessions ("icom", "icomTk:<peer>") so that the page's stats and output device reach it.
// Recognised text, replies, detected language, translation and usage come from the maker's speech
// service: this stand-in raises none of those events (icomText, icomReply, icomOriginal,
// icomDetected, icomUsage, icomListen, icomTkText, icomTkUsage, icomSoloUsage, solo offers) and asks
// for no speech token; the operations that only feed that service are accepted and change nothing.
"use strict";
(function () {
  const g = window.garvora, post = g.post;
  const errName = e => e && e.name || String(e);
  const stopAll = stream => stream && stream.getTracks().forEach(t => t.stop());
  for (const op of ["icomTarget", "icomListen", "icomTouch", "icomToken", "icomTkPlan", "icomTkToken",
    "icomSoloOffer", "icomSoloDismiss", "icomSoloToken"]) g.on(op, () => {});

  // The microphone with the audio settings: denoise "off" turns noise suppression off, autoVolume false the gain control.
  const micAudio = (a, id) => ({ deviceId: id ? { exact: id } : undefined,
    noiseSuppression: !a || a.denoise !== "off", autoGainControl: !a || a.autoVolume !== false });
  const mic = (a, id) => navigator.mediaDevices.getUserMedia({ audio: micAudio(a, id) });
  const setAudio = (track, a) => track.applyConstraints(micAudio(a)).catch(e => g.log("audio: " + errName(e)));

  // Speaking: the microphone's level above a threshold, held for 500 ms after it falls.
  function speech(stream, changed) {
    const ctx = new AudioContext(), an = ctx.createAnalyser(), buf = new Float32Array(an.fftSize);
    ctx.createMediaStreamSource(stream).connect(an);
    ctx.resume().catch(() => {});
    let at = -1e9, on = false;
    const t = setInterval(() => {
      an.getFloatTimeDomainData(buf);
      let sum = 0;
      for (const v of buf) sum += v * v;
      if (Math.sqrt(sum / buf.length) > 0.02) at = performance.now();
      if ((performance.now() - at < 500) !== on) changed(on = !on);
    }, 100);
    return () => { clearInterval(t); ctx.close(); };
  }

  // One peer connection: an audio sender for the microphone's track (the report functions take it
  // off while it is not sent), the remote audio played, a negotiated data channel; signals go to
  // out(signal, sdp, candidate). addTrack, unlike addTransceiver, lets the answer reuse the sender.
  function peer(key, ice, offer, track, out, on) {
    const pc = new RTCPeerConnection({ iceServers: ice || [] });
    const p = { id: key, pc, ice, out, on, audioEl: new Audio(), early: [], chain: Promise.resolve(), open: false };
    g.sessions.set(key, p);
    p.audioEl.autoplay = true;
    p.sender = pc.addTrack(track);
    p.dc = pc.createDataChannel("icom", { negotiated: true, id: 0 });
    p.dc.onopen = () => { p.open = true; on.dc(true); };
    p.dc.onclose = () => { if (p.open) { p.open = false; on.dc(false); } };
    p.dc.onmessage = e => on.msg(JSON.parse(e.data));
    pc.onicecandidate = e => { if (e.candidate && e.candidate.candidate) out("candidate", undefined, e.candidate.toJSON()); };
    pc.ontrack = e => { p.audioEl.srcObject = new MediaStream([e.track]); p.audioEl.play().catch(() => {}); };
    pc.onconnectionstatechange = () => on.pc(pc.connectionState);
    if (offer) p.chain = pc.setLocalDescription().then(() => out("offer", pc.localDescription.sdp)).catch(e => g.log(key + " offer: " + errName(e)));
    return p;
  }

  // Signals are applied in order; candidates wait for the remote description.
  function signal(p, m) {
    const pc = p.pc;
    p.chain = p.chain.then(async () => {
      if (m.signal === "candidate") {
        if (!m.candidate) return;
        if (pc.remoteDescription) await pc.addIceCandidate(m.candidate); else p.early.push(m.candidate);
        return;
      }
      await pc.setRemoteDescription({ type: m.signal, sdp: m.sdp });
      for (const c of p.early.splice(0)) await pc.addIceCandidate(c);
      if (m.signal === "offer") { await pc.setLocalDescription(); p.out("answer", pc.localDescription.sdp); }
    }).catch(e => g.log(p.id + " " + m.signal + ": " + errName(e)));
  }

  function drop(p) {
    if (!p) return;
    g.sessions.delete(p.id);
    p.dc.onclose = null;
    p.pc.onconnectionstatechange = null;
    p.pc.close();
    p.audioEl.srcObject = null;
    if (p.open) p.on.dc(false);
    p.on.pc("closed");
  }

  const send = (p, track) => { if (p.sender.track !== track) p.sender.replaceTrack(track).catch(e => g.log(p.id + ": " + errName(e))); };
  const tell = (p, text) => { if (!p || !p.open) return false; p.dc.send(text); return true; };

  // ---- office intercom: the point's microphone is sent unless the staff talks, the staff's while it talks ----
  let ic = null, icGen = 0;

  function icReport() {
    const s = ic, sends = s.point ? !s.peerTalk : s.talk, talk = sends && s.speaking;
    if (s.p) send(s.p, sends ? s.track : null);
    const state = sends ? "listening" : s.point ? "mutedPeerTalking" : "off";
    if (state !== s.mic) post({ ev: "icomMic", state: s.mic = state });
    if (talk !== s.said) post({ ev: "icomSpeaking", on: s.said = talk });
    const note = JSON.stringify({ talk, mic: s.point ? (sends ? "on" : "muted") : undefined });
    if (note !== s.told && tell(s.p, note)) s.told = note;
  }

  function icPhase(s, state) {
    const phase = state === "connected" ? "live" : state === "failed" ? "failed" : "connecting";
    if (phase !== s.phase) post({ ev: "icomPhase", phase: s.phase = phase, fail: phase === "failed" ? "network" : undefined });
  }

  function icPeer(s, ice) {
    const ep = s.epoch;
    s.told = null;
    s.p = peer("icom", ice, !s.point, s.track, (signal, sdp, candidate) => post({ ev: "icomSignal", mediaEpoch: ep, signal, sdp, candidate }), {
      pc: state => { post({ ev: "icomPc", state, mediaEpoch: ep }); icPhase(s, state); },
      dc: open => { post({ ev: "icomDc", open }); if (open && ic === s) { s.told = null; icReport(); } },
      msg: d => { post({ ev: "icomPeerTalk", on: !!d.talk }); if (d.mic) post({ ev: "icomPointMic", state: d.mic }); },
    });
  }

  function icStop() {
    icGen++;
    const s = ic;
    if (!s) return;
    ic = null;
    drop(s.p);
    s.quiet();
    stopAll(s.stream);
    if (s.said) post({ ev: "icomSpeaking", on: false });
    post({ ev: "icomMic", state: "off" });
    post({ ev: "icomPhase", phase: "idle" });
  }

  g.on("icomStart", async m => {
    icStop();
    const gen = icGen, cfg = m.cfg || {};
    let stream;
    try { stream = await mic(cfg.audio); }
    catch (e) { post({ ev: "icomMic", state: "off", error: errName(e) }); return false; }
    if (gen !== icGen) { stopAll(stream); return false; }
    const s = ic = { point: cfg.role === "point", stream, track: stream.getAudioTracks()[0], epoch: -1, p: null,
      talk: false, peerTalk: false, speaking: false, said: false, mic: null, phase: null, told: null };
    s.track.onended = () => { if (ic === s) post({ ev: "icomMic", state: "off", error: "ended" }); };
    s.quiet = speech(stream, on => { if (ic === s) { s.speaking = on; icReport(); } });
    icPhase(s, "new");
    icReport();
    return true;
  });
  g.on("icomStop", icStop);

  g.on("icomPeer", m => {
    if (!ic) return;
    drop(ic.p);
    ic.p = null;
    ic.epoch = m.mediaEpoch;
    if (m.present) icPeer(ic, m.ice);
    icReport();
  });

  g.on("icomSignal", m => {
    if (!ic || !ic.p || m.mediaEpoch !== ic.epoch) return;
    // A new offer on a connection that had one: the other end built a new connection.
    if (m.signal === "offer" && ic.p.pc.remoteDescription) { const ice = ic.p.ice; drop(ic.p); icPeer(ic, ice); icReport(); }
    signal(ic.p, m);
  });

  const icSet = f => m => { if (ic) { f(m); icReport(); } };
  g.on("icomTalk", icSet(m => { ic.talk = !!m.on; }));
  g.on("icomPeerTalk", icSet(m => { ic.peerTalk = !!m.on; }));
  g.on("icomAudio", m => { if (ic) setAudio(ic.track, m.audio); });

  // ---- walkie-talkie: one connection per peer; the microphone is sent while this phone holds the floor and talks ----
  let tk = null, tkGen = 0;

  function tkReport() {
    const s = tk, sends = s.floor === s.me && (s.handsfree || s.ptt);
    for (const p of s.peers.values()) send(p, sends ? s.track : null);
    const state = sends ? "talking" : s.ptt && s.busy ? "floorBusy" : s.floor ? "mutedPeerTalking" : s.handsfree ? "listening" : "idle";
    if (state !== s.mic) post({ ev: "icomTkMic", state: s.mic = state });
    if (sends !== s.sends) { s.sends = sends; for (const p of s.peers.values()) tell(p, JSON.stringify({ talk: sends })); }
  }

  function tkPeer(s, id, offer, ice) {
    const ep = s.epoch;
    const p = peer("icomTk:" + id, ice, offer, s.track, (signal, sdp, candidate) => post({ ev: "icomTkSignal", to: id, mediaEpoch: ep, signal, sdp, candidate }), {
      pc: state => post({ ev: "icomTkPc", id, state, mediaEpoch: ep }),
      dc: open => { post({ ev: "icomTkDc", id, open }); if (open) tell(p, JSON.stringify({ talk: s.sends })); },
      msg: d => post({ ev: "icomTkPeerTalk", id, on: !!d.talk }),
    });
    s.peers.set(id, p);
    return p;
  }

  function tkSignal(m, replay) {
    if (!tk || m.mediaEpoch < tk.epoch) return;
    let p = m.mediaEpoch === tk.epoch && tk.peers.get(m.from);
    // A signal ahead of its peer set waits for it.
    if (!p) { if (!replay || m.mediaEpoch > tk.epoch) tk.early.push(m); return; }
    if (m.signal === "offer" && p.pc.remoteDescription) { drop(p); p = tkPeer(tk, m.from, false, p.ice); tkReport(); }
    signal(p, m);
  }

  function tkStop() {
    tkGen++;
    const s = tk;
    if (!s) return;
    tk = null;
    s.peers.forEach(drop);
    s.quiet();
    stopAll(s.stream);
    post({ ev: "icomTkMic", state: "off" });
    post({ ev: "icomTkPhase", lang: s.lang, phase: "idle" });
  }

  g.on("icomTkStart", async m => {
    tkStop();
    const gen = tkGen, cfg = m.cfg || {};
    let stream;
    try { stream = await mic(cfg.audio); }
    catch (e) { g.log("walkie-talkie mic: " + errName(e)); post({ ev: "icomTkMic", state: "off" }); return false; }
    if (gen !== tkGen) { stopAll(stream); return false; }
    const s = tk = { me: cfg.me, lang: cfg.lang, handsfree: !!cfg.handsfree, ptt: false, floor: "", busy: false,
      stream, track: stream.getAudioTracks()[0], epoch: -1, peers: new Map(), early: [], mic: null, sends: false };
    s.quiet = speech(stream, on => { if (tk === s) post({ ev: "icomTkSpeaking", on }); });
    post({ ev: "icomTkPhase", lang: s.lang, phase: "live" });
    tkReport();
    return true;
  });
  g.on("icomTkStop", tkStop);

  g.on("icomTkPeers", m => {
    if (!tk) return;
    const want = new Map((m.peers || []).map(x => [x.id, x]));
    for (const [id, p] of tk.peers) if (m.mediaEpoch !== tk.epoch || !want.has(id)) { drop(p); tk.peers.delete(id); }
    tk.epoch = m.mediaEpoch;
    for (const x of want.values()) if (!tk.peers.has(x.id)) tkPeer(tk, x.id, !!x.offer, m.ice);
    tk.early.splice(0).forEach(e => tkSignal(e, true));
    tkReport();
  });
  g.on("icomTkSignal", m => tkSignal(m, false));

  const tkSet = f => m => { if (tk) { f(m); tkReport(); } };
  g.on("icomTkPtt", tkSet(m => { tk.ptt = !!m.on; }));
  g.on("icomTkFloor", tkSet(m => { tk.floor = m.floor || ""; tk.busy = !!m.busy; }));
  g.on("icomTkMode", tkSet(m => { tk.handsfree = !!m.handsfree; }));
  g.on("icomTkLang", m => { if (tk) post({ ev: "icomTkPhase", lang: tk.lang = m.lang, phase: "live" }); });
  g.on("icomTkAudio", m => { if (tk) setAudio(tk.track, m.audio); });

  // ---- solo: the microphones on the devices given; the plan from the capabilities ----
  let so = null, soGen = 0;

  const soPlan = (c, talk) => {
    c = c || {};
    const dual = !!c.dualCapture;
    return { ok: !!c.headset, reason: c.headset ? "" : "no_headset", meMic: c.headsetMic ? "phone" : "headset",
      capture: dual ? "dual" : "switch", speaker: c.dualOutput ? "live" : "deferred", talk: dual ? talk || "auto" : "ptt", talkChoice: dual };
  };

  function soView(s, stopReason) {
    const route = s.plan.capture === "dual" ? "duplex" : s.ptt ? "me" : "guest";
    post({ ev: "icomSoloView", view: { on: !stopReason, phase: stopReason ? "off" : "live", stopReason, plan: s.plan, route,
      myLang: s.myLang, peerLang: s.peerChosen || s.pointDefault, peerChosen: s.peerChosen, guestFacing: s.facing, meTalking: s.ptt,
      meMic: route === "guest" ? "idle" : "listening", guestMic: route === "me" ? "idle" : "listening" } });
  }

  function soStop(reason) {
    soGen++;
    const s = so;
    if (!s) return;
    so = null;
    Object.values(s.mics).forEach(stopAll);
    soView(s, reason || "stopped");
  }

  g.on("icomSoloProbe", async m => {
    const d = m.dev || {}, list = await navigator.mediaDevices.enumerateDevices();
    // The physical device an id resolves to, as SoloRules.Resolve picks it ("" = the default, else the first).
    const phys = (kind, id) => {
      const rows = list.filter(x => x.kind === kind);
      const r = id ? rows.find(x => x.deviceId === id) : rows.find(x => x.deviceId === "default") || rows[0];
      return r ? (r.groupId ? "g:" + r.groupId : "i:" + r.deviceId) : null;
    };
    const two = (kind, a, b) => { const x = phys(kind, a), y = phys(kind, b); return !!x && !!y && x !== y; };
    return { dualCapture: two("audioinput", d.meIn, d.guestIn), dualOutput: two("audiooutput", d.meOut, d.guestOut), error: null };
  });
  g.on("icomSoloPlan", m => soPlan(m.caps, m.talk));

  g.on("icomSoloStart", async m => {
    soStop();
    const gen = soGen, cfg = m.cfg || {}, d = cfg.dev || {};
    const s = { plan: soPlan(cfg.caps, cfg.talk), caps: cfg.caps, talk: cfg.talk, myLang: cfg.myLang, peerChosen: cfg.peerChosen,
      pointDefault: cfg.pointDefault, facing: cfg.guestFacing !== false, ptt: false, mics: {} };
    if (!s.plan.ok) return false;
    for (const [who, id] of s.plan.capture === "dual" ? [["me", d.meIn], ["guest", d.guestIn]] : [["me", d.meIn]]) {
      try { s.mics[who] = await mic(null, id); }
      catch (e) { post({ ev: "icomSoloMic", who, error: errName(e) }); Object.values(s.mics).forEach(stopAll); return false; }
      s.mics[who].getAudioTracks()[0].onended = () => { if (so === s) post({ ev: "icomSoloLost", who }); };
    }
    if (gen !== soGen) { Object.values(s.mics).forEach(stopAll); return false; }
    so = s;
    soView(s);
    return true;
  });
  g.on("icomSoloStop", () => soStop());

  g.on("icomSoloCaps", m => {
    if (!so) return;
    so.caps = m.caps;
    so.plan = soPlan(m.caps, so.talk);
    // The last headset gone ends the run.
    if (so.plan.ok) soView(so); else soStop("no_headset");
  });
  const soSet = f => m => { if (so) { f(m); soView(so); } };
  g.on("icomSoloPtt", soSet(m => { so.ptt = !!m.down; }));
  g.on("icomSoloTalk", soSet(m => { so.talk = m.want; so.plan = soPlan(so.caps, m.want); }));
  g.on("icomSoloMyLang", soSet(m => { so.myLang = m.lang; }));
  g.on("icomSoloPeerLang", soSet(m => { so.peerChosen = m.lang; }));
  g.on("icomSoloFacing", soSet(m => { so.facing = !!m.on; }));
})();
