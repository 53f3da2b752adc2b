using System;
using System.Collections.Generic;
using UnityEngine;

namespace Streplay;

internal sealed partial class ReplayPlayer : MonoBehaviour
{
	Vector3 _tpPos, _tpLook;
	float _sweepT0, _sweepYaw;
	float _topYaw, _topYawWant;
	List<List<Vector3>> _flyPaths;
	List<List<float>> _flyTimes;
	int _flyPath;
	float _flyD0, _flyT0;
	Vector3 _flyPos, _flyLook;
	const float FlySpeed = 5f;
	const float FlyStep = 0.25f;
	Vector3 _staticPos, _staticLook;

	public static ReplayPlayer Instance;

	Phase _phase = Phase.Idle;
	ReplayData _data;
	ReplayMeta _meta;
	string _loadError;

	float _t;
	bool _playing;
	int _nextEvent;
	Camera _cam;
	KillCam _sceneKillCam;
	int _curFrameIndex;
	float? _in, _out;            // optional clip bounds (seconds into the replay)
	bool _rendering;
	static bool _returningToMenu;
	static float _returningSince;
	bool _leaveLobbyOnMenu;

	internal static string MenuNotice;
	internal static bool BackToBrowser;

	float _nextUiCheck;
	int _maskWorld, _maskFirstPerson;
	List<(string, float)> _restoreRules;

	const float SettleSeconds = 4f;
	Frame _curFrame;
	RenderJob _job;
	RenderTexture _camRT, _finalRT, _accA, _accB;
	bool _accOnB;
	Camera _uiCam;
	UnityEngine.Rendering.PostProcessing.PropertySheetFactory _sheets;
	UnityEngine.Rendering.PostProcessing.PropertySheet _lerp;
	UnityEngine.Rendering.CommandBuffer _cmd;
	Texture2D _syncReadback;
	bool _renderStepped, _renderHold;
	float _renderDt;
	FrameSink _encoding;
	volatile string _renderDone;
	string _renderSummary;
	int _readbackErrors;
	AudioPass _audioPass;
	string _audioCacheKey;
	float _engineT;

	bool _renderPanel;
	string _wText, _hText, _fpsText, _shutterText;
	bool _startRender;

	CamMode _camMode;
	Puppet _hudBoundTo;
	Vector3 _freePos;
	float _yaw, _pitch;
	Vector3 _origPos;
	Vector3 _smoothPos;
	string _toast;
	float _toastUntil;
	Puppet _slideBody;
	bool _outlines;
	Camera _weaponCam;

	float _weaponNear, _weaponFar, _weaponFov;
	bool _styled;
	Camera _mirrored;
	Puppet _armsOf;
	bool _help;
	Drag _drag;
	float _dragAnchor;
	bool _wasPlaying;
	int _lastScrubFrame;
	float _zoomStart;
	Vector2 _sideScroll;

	void FindLocalKills()
	{
		try { _localKills = Highlights.LocalKills(_data, _meta); }
		catch (Exception e)
		{
			Plugin.Log.LogWarning("Could not read kills: " + e.Message);
			_localKills = new List<(float t, int victim)>();
		}
	}

	// The player whose kill is due at (or just before) t; shortly after the last kill it
	// stays on that one, otherwise the opponent nearest the view direction.
	int VictimKeyAt(float t)
	{
		// _localKills is scanned in order, so it must be sorted by time for this to return the
		// first upcoming kill. A kill up to 0.6s past still counts as due.
		foreach (var (killT, victim) in _localKills)
			if (killT >= t - 0.6f) return victim;

		if (_localKills.Count > 0 && t - _localKills[_localKills.Count - 1].Item1 < 3f)
			return _localKills[_localKills.Count - 1].Item2;

		Puppet best = null;
		float bestScore = float.MaxValue;
		Vector3 face = _origRot * Vector3.forward;
		foreach (var p in _puppets)
		{
			if (p == null || !p.Info.IsPlayer || p.IsLocalPlayer || !p.Seen) continue;
			Vector3 d = p.Go.transform.position + Vector3.up * 1.2f - _origPos;
			float score = Vector3.Angle(face, d) + d.magnitude * 0.2f;   // mild pull towards the near one
			if (score < bestScore) { bestScore = score; best = p; }
		}
		// int.MinValue means no victim; callers test for it before looking one up.
		return best != null ? PlayerKey(best) : int.MinValue;
	}

	// Third-person angles: each picks a camera position, a look point and a field of view;
	// the position is pulled in front of anything in the way, then eased towards.
	void UpdateAngleCamera()
	{
		float fov = 75;
		Vector3 me = _origPos;
		Quaternion myRot = _origRot;
		Quaternion yawRot = Quaternion.Euler(0f, myRot.eulerAngles.y, 0f);
		Vector3 pos = me, look = me;
		Vector3 origin = me;                      // where the sight test towards the camera starts

		switch (_camMode)
		{
			case CamMode.Chase:                   // over-the-shoulder, your own forward
				pos = me + yawRot * new Vector3(0.5f, 0.35f, -2.1f);
				look = me + myRot * Vector3.forward * 12f;
				break;

			case CamMode.Sweep:                   // victory lap: settle in behind, then swing round through the face
				{
					float k = Mathf.Clamp01((_t - _sweepT0) / 4.5f);
					float e = k * k * (3f - 2f * k);          // smoothstep
					float yaw = _sweepYaw + 180f - 110f * e;
					Vector3 pivot = me - Vector3.up * 0.3f;
					pos = pivot + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * Mathf.Lerp(3.2f, 2.4f, e)
					         + Vector3.up * Mathf.Lerp(0.9f, 0.45f, e);
					look = pivot + yawRot * Vector3.forward * 2.5f;   // ahead of the subject's back, not through it
					origin = pivot;
					fov = 72;
					break;
				}

			case CamMode.Static:                  // a planned vantage
				pos = _staticPos;
				look = _staticLook;
				origin = pos;
				fov = _staticFov;
				break;

			case CamMode.TopDown:                 // over the action, straight down
				{
					Vector3 eye = me - Vector3.up * 1.5f, anchor = eye;
					float anchorDist = 0f;
					int key = VictimKeyAt(_t);
					var vic = key != int.MinValue ? CurrentOf(key) : null;
					if (vic != null && vic.Seen && vic.Health != null && vic.Health.graphics != null && vic.Health.graphics.activeSelf)
						_lastEye[key] = vic.PovPos;

					if (key != int.MinValue && _lastEye.TryGetValue(key, out var ve))
					{
						Vector3 vEye = ve - Vector3.up * 1.5f;
						Vector3 d = vEye - eye; d.y = 0f;
						if (d.magnitude < 35f)              // a victim far away is nothing to crop in on
						{
							anchor = Vector3.Lerp(eye, vEye, 0.5f); anchor.y = eye.y;   // the pair's middle, at their height
							anchorDist = d.magnitude;
							// Within 3m the direction between the pair is too unstable to steer
							// by, so the previous heading is kept.
							if (anchorDist > 3f)
							{
								float want = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg - 90f;
								// A straight-down view reads the same when turned half a turn, so
								// whichever of the two headings is closer to the current yaw is
								// taken. This avoids swinging 180°.
								if (Mathf.Abs(Mathf.DeltaAngle(_topYaw, want + 180f)) < Mathf.Abs(Mathf.DeltaAngle(_topYaw, want)))
									want += 180f;                                  // the nearer way round
								_topYawWant = want;
							}
						}
					}
					// The height is chosen so the pair's spread, plus margin, fits. For example,
					// anchorDist 20 gives (10 + 2.5)/0.8 = 15.6m, clamped to 8–30m.
					float height = Mathf.Clamp((anchorDist * 0.5f + 2.5f) / 0.8f, 8f, 30f);
					pos = anchor + Vector3.up * height;
					look = anchor;
					origin = pos;                         // straight down needs no sight test
					fov = 50;
					break;
				}
			case CamMode.Drone:                   // a hovering shot above and behind
				pos = me + yawRot * new Vector3(0f, 5.5f, -4.8f);
				look = me + yawRot * Vector3.forward * 4f - Vector3.up * 0.8f;
				fov = 62;
				break;

			case CamMode.Low:                     // low, beside the subject
				pos = me + yawRot * new Vector3(2.4f, -1.1f, 0.4f);
				look = me + yawRot * Vector3.forward * 3f + Vector3.up * 0.2f;
				fov = 82;
				break;

			case CamMode.Orbit:                   // circling the subject
				{
					float from = _in ?? 0f;
					Quaternion q = _data.Frames[FrameAt(from)].CamRot;
					float yaw = q.eulerAngles.y + 90f + 20f * (_t - from);
					Vector3 pivot = me - Vector3.up * 0.35f;
					pos = pivot + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 3.2f + Vector3.up * 0.4f;
					look = pivot + myRot * Vector3.forward * 1.5f;
					origin = pivot;
					break;
				}

			default:                              // VictimCam (and the live VictimPov fallback)
				{
					int key = VictimKeyAt(_t);
					var v = key != int.MinValue ? CurrentOf(key) : null;
					if (v != null && v.Seen && v.Health != null && v.Health.graphics != null && v.Health.graphics.activeSelf)
						_lastEye[key] = v.PovPos;

					// With no eye position ever seen for this key (including int.MinValue), this
					// falls back to the chase framing.
					if (!_lastEye.TryGetValue(key, out Vector3 ve)) goto case CamMode.Chase;
					Vector3 pivot = me - Vector3.up * 0.3f;
					Vector3 face = ve - Vector3.up * 0.45f;           // their torso/head
					Vector3 dir = pivot - ve;
					dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
					Vector3 flat = new Vector3(dir.x, 0f, dir.z);
					Vector3 right = flat.sqrMagnitude > 1e-4f ? Vector3.Cross(Vector3.up, flat.normalized) : Vector3.right;
					pos = VictimSpot(ve, dir, right);
					fov = 60;
					look = pivot;
					// Slide the look point towards their face until both face and eyes are in frame.
					for (float l = 0f; l < 0.95f; l += 0.1f) // nine float steps of 0.1 sum to just over 0.9
					{
						look = Vector3.Lerp(pivot, face, l);
						if (InFrame(pos, look, fov, face) && InFrame(pos, look, fov, ve)) break;
					}
					origin = pos;
					break;
				}
		}

		pos = Unblocked(origin, pos);             // pull the camera in front of anything in the way
		float dt = _t - _tpT;
		// A backwards jump (scrub), a gap over 0.3s, or the reseed from SetAngle snaps straight to
		// the target instead of easing from a stale pose.
		if (dt < 0f || dt > 0.3f || float.IsInfinity(_tpT)) { _tpPos = pos; _tpLook = look; _tpFov = fov; }
		else
		{
			// The exponential factor keeps the easing independent of frame rate. At dt = 1/60, 1 -
			// e^(-20/60) is about 0.28 per frame; top-down uses -8 and moves more slowly.
			float s1 = 1f - Mathf.Exp((_camMode == CamMode.TopDown ? -8f : -20f) * dt);
			_tpPos = Vector3.Lerp(_tpPos, pos, s1);
			_tpLook = Vector3.Lerp(_tpLook, look, 1f - Mathf.Exp(-28f * dt));
			_tpFov = Mathf.Lerp(_tpFov, fov, s1);
		}
		_tpT = _t;

		if (_camMode == CamMode.TopDown)
		{
			// The same snap rule as the position applies, so the heading does not spin across a
			// scrub.
			_topYaw = dt < 0f || dt > 0.3f ? _topYawWant
			        : Mathf.LerpAngle(_topYaw, _topYawWant, 1f - Mathf.Exp(-2.5f * dt));
			_cam.transform.SetPositionAndRotation(_tpPos, Quaternion.Euler(90f, _topYaw, 0f));
			_cam.fieldOfView = _tpFov;
			// Clip away whatever sits between the camera and the action.
			_topNear = Mathf.Max(_baseNear, _tpPos.y - _tpLook.y - 4.5f);
			_cam.nearClipPlane = _topNear;
		}
		else
		{
			Vector3 f = _tpLook - _tpPos;
			_cam.transform.SetPositionAndRotation(_tpPos,
				f.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(f) : _origRot);
			_cam.fieldOfView = _tpFov;
		}
	}

	// Your movement paths from the recording, for the free-flight shots.
	void BuildFlyPaths()
	{
		_flyPaths = new List<List<Vector3>>();
		_flyTimes = new List<List<float>>();
		var fr = _data.Frames;
		var raw = new List<(float t, Vector3 p)>();
		for (int i = 0; i < fr.Count; i++) raw.Add((fr[i].T, fr[i].CamPos));

		// One continuous path per stretch: a jump of more than 3m or a gap of more than a
		// second starts a new one.
		var segs = new List<(float t, Vector3 p)>();
		var parts = new List<List<(float t, Vector3 p)>>();
		for (int i = 0; i < raw.Count; i++)
		{
			// Split on a teleport or a recording gap, so smoothing never blends across the jump.
			if (segs.Count > 0 && (Vector3.Distance(segs[segs.Count - 1].p, raw[i].p) > 3f || raw[i].t - segs[segs.Count - 1].t > 1f))
			{ parts.Add(segs); segs = new List<(float t, Vector3 p)>(); }
			segs.Add(raw[i]);
		}
		if (segs.Count > 0) parts.Add(segs);

		foreach (var seg in parts)
		{
			// 20 frames is also enough for the 0.7s window to have neighbours on both sides.
			if (seg.Count < 20) continue;             // too short for a path

			// Moving average over 0.7s either side.
			var sm = new List<(float t, Vector3 p)>();
			int lo = 0, hi = 0; Vector3 acc = Vector3.zero;
			for (int i = 0; i < seg.Count; i++)
			{
				while (hi < seg.Count && seg[hi].t <= seg[i].t + 0.7f) { acc += seg[hi].p; hi++; }
				// Only lo needs a bound check: hi has already moved past i, so lo never passes i
				// and hi - lo is at least 1.
				while (seg[lo].t < seg[i].t - 0.7f) { acc -= seg[lo].p; lo++; }
				sm.Add((seg[i].t, acc / (hi - lo)));
			}

			// One sample every quarter metre of travel, the time written alongside.
			var path = new List<Vector3> { sm[0].p };
			var ts = new List<float> { sm[0].t };
			float carry = 0f;
			for (int i = 1; i < sm.Count; i++)
			{
				Vector3 a = sm[i - 1].p, b = sm[i].p;
				float d = Vector3.Distance(a, b);
				// carry is the distance already covered since the last sample, so spacing stays a
				// quarter metre across frame boundaries; a frame with d below what is still needed
				// adds no sample and grows carry.
				float at = FlyStep - carry;
				for (; at <= d; at += FlyStep)
				{
					path.Add(Vector3.Lerp(a, b, at / d));
					// The max guards the time lerp against a zero-length step; the position lerp
					// above never runs with d = 0 because at starts above zero.
					ts.Add(Mathf.Lerp(sm[i - 1].t, sm[i].t, at / Mathf.Max(1e-5f, d)));
				}
				// After the loop at is one step past the last sample, so this is how far b lies
				// beyond it. For example, with d = 0.6 and carry 0, samples fall at 0.25 and 0.5,
				// and carry becomes 0.1.
				carry = d - (at - FlyStep);
			}
			if (path.Count * FlyStep >= 8f) { _flyPaths.Add(path); _flyTimes.Add(ts); }
		}
	}

	void StartFlyby(float t)
	{
		if (_flyPaths == null) BuildFlyPaths();
		_flyT0 = t;
		_flyLastT = float.NegativeInfinity;
		_flyPath = -1;
		if (_flyPaths.Count == 0) return;
		for (int i = 0; i < _flyTimes.Count; i++)
			if (_flyTimes[i][0] <= t && _flyTimes[i][_flyTimes[i].Count - 1] >= t) _flyPath = i;

		if (_flyPath < 0)
		{
			// No path covers t: take the longest one.
			int best = 0;
			for (int i = 1; i < _flyPaths.Count; i++) if (_flyPaths[i].Count > _flyPaths[best].Count) best = i;
			_flyPath = best;
		}

		// Start 3m before the point the path reached at t.
		var ts = _flyTimes[_flyPath];
		// j is the first sample at or after t, clamped to the last one. The 3m lead is clamped at
		// the path start.
		int j = 0; while (j < ts.Count - 1 && ts[j] < t) j++;
		_flyD0 = Mathf.Max(0f, j * FlyStep - 3f);
	}

	Vector3 FlyAt(float d)
	{
		var p = _flyPaths[_flyPath];
		// The upper bound stays just below the last index, so k + 1 is always a valid index. A
		// path with a single point would make this range empty, but only paths of at least 8m (32
		// samples) are kept.
		float f = Mathf.Clamp(d / FlyStep, 0f, p.Count - 1.001f);
		int k = (int)f;
		return Vector3.Lerp(p[k], p[k + 1], f - k);
	}

	// Camera flying along your real path at 5m/s, back and forth, looking 5m ahead.
	void UpdateFlyby()
	{
		if (_flyPaths == null || _flyPath < 0 || _flyPath >= _flyPaths.Count)
		{
			_camMode = CamMode.Chase;
			UpdateAngleCamera();
			return;
		}

		float L = (_flyPaths[_flyPath].Count - 1) * FlyStep;
		float d = _flyD0 + FlySpeed * Mathf.Max(0f, _t - _flyT0);
		// Ping-pong: with L = 20 and d = 50, r = 10 is on the way out; with d = 30, r = 30 gives
		// 40 - 30 = 10 on the way back. Paths of 1m or less are left to clamp at their end.
		if (L > 1f) { float r = d % (2f * L); d = r <= L ? r : 2f * L - r; }

		Vector3 p = FlyAt(d) + Vector3.up * 0.7f;
		Vector3 l = FlyAt(d + 5f) + Vector3.up * 0.25f;   // 5m ahead
		float dt = _t - _flyLastT;
		if (dt < 0f || dt > 0.3f || float.IsInfinity(_flyLastT)) { _flyPos = p; _flyLook = l; }
		else
		{
			float s1 = 1f - Mathf.Exp(-12f * dt), s2 = 1f - Mathf.Exp(-5f * dt);
			_flyPos = Vector3.Lerp(_flyPos, p, s1);
			_flyLook = Vector3.Lerp(_flyLook, l, s2);
		}
		_flyLastT = _t;
		Vector3 f = _flyLook - _flyPos;
		_cam.transform.SetPositionAndRotation(_flyPos,
			f.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(f) : _cam.transform.rotation);
		_cam.fieldOfView = 80f;
	}

	// A spot behind the victim that frames them: the first offset the ray from their eyes
	// reaches almost unblocked, otherwise the one it got nearest to.
	Vector3 VictimSpot(Vector3 vEye, Vector3 dir, Vector3 right)
	{
		Vector3 best = vEye - dir * 1.2f + Vector3.up * 0.6f;
		float bestClear = -1f;
		foreach (var off in VictimSpots)
		{
			Vector3 p = vEye + right * off.x + Vector3.up * off.y - dir * off.z;
			// Keeps the camera from sinking more than 0.3m below the victim's eyes, e.g. into the
			// floor.
			p.y = Mathf.Max(p.y, vEye.y - 0.3f);
			Vector3 u = Unblocked(vEye, p);
			// This is the fraction of the intended distance that is reachable: 1 means clear, and
			// small values mean a wall is close behind the victim.
			float clear = Vector3.Distance(u, vEye) / Vector3.Distance(p, vEye);
			if (clear >= 0.85f) return u;                       // essentially unobstructed
			if (clear > bestClear) { bestClear = clear; best = u; }
		}
		return best;
	}

	// Victim-cam diagnostics: camera pose plus key positions projected into the viewport
	// (x 0-1 screen, y 0-1 screen, z = depth).
	internal string TestVictimDiag()
	{
		string where(Vector3 p)
		{
			Vector3 v = _cam.WorldToViewportPoint(p);
			return $"vp=({v.x:0.00},{v.y:0.00},{v.z:0.0})";
		}
		int key = VictimKeyAt(_t);
		var victim = key != int.MinValue ? CurrentOf(key) : null;
		var tr = _cam.transform;
		return $"t={_t:0.00} key={key} victim={victim?.DisplayName ?? "none"} seen={victim?.Seen} gfx={(victim?.Health?.graphics != null ? victim.Health.graphics.activeSelf.ToString() : "?")} "
		     + $"pov={victim?.PovPos} root={victim?.Go.transform.position} cam={tr.position} fov={_cam.fieldOfView:0} me={_origPos} "
		     + $"victimRoot {(victim != null ? where(victim.Go.transform.position + Vector3.up) : "")} victimPov {(victim != null ? where(victim.PovPos) : "")} me {where(_origPos)}";
	}

	static bool InFrame(Vector3 pos, Vector3 look, float vFov, Vector3 p)
	{
		// This finds p in camera space: x is right, y is up and z is forward. look must differ
		// from pos, because LookRotation needs a non-zero direction.
		Vector3 v = Quaternion.Inverse(Quaternion.LookRotation(look - pos)) * (p - pos);
		if (v.z <= 0.1f) return false;                               // behind the lens
		// At least four degrees inside the edges of a 16:9 picture.
		float vL = vFov * 0.5f - 4f;
		// The horizontal half-angle comes from the vertical one through the 16:9 aspect: tan(h) =
		// tan(v) × 16/9. For 60° that gives about 45.7°, minus 4.
		float hL = Mathf.Atan(Mathf.Tan(vFov * 0.5f * Mathf.Deg2Rad) * 16f / 9f) * Mathf.Rad2Deg - 4f;
		return Mathf.Abs(Mathf.Atan2(v.y, v.z) * Mathf.Rad2Deg) < vL
		    && Mathf.Abs(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg) < hL;
	}

	// The point on the way from `from` to `to` just short of the nearest blocker that is
	// not a player body.
	Vector3 Unblocked(Vector3 from, Vector3 to)
	{
		Vector3 dir = to - from;
		float dist = dir.magnitude;
		if (dist < 0.01f) return to;
		dir /= dist;

		// The ray reaches 0.2m past the target, so a wall just behind it still pulls the camera
		// in. Triggers are ignored.
		int hits = Physics.RaycastNonAlloc(from, dir, _hits, dist + 0.2f, ~0, QueryTriggerInteraction.Ignore);
		float stop = dist;
		for (int k = 0; k < hits; k++)
		{
			var h = _hits[k];
			if (h.collider == null || IsPlayerCollider(h.collider)) continue;
			// Stop a quarter metre short of the hit, but never closer than 0.2m to the origin.
			stop = Mathf.Min(stop, Mathf.Max(0.2f, h.distance - 0.25f));
		}
		return from + dir * stop;
	}

	// Player bodies never count as blockers.
	bool IsPlayerCollider(Collider c)
	{
		var root = c.transform.root;
		foreach (var p in _puppets)
			if (p != null && p.Go != null && (p.Info.IsPlayer || p.Owned) && p.Go.transform.root == root) return true;
		return false;
	}

	void SetAngle(Angle a, float clipStart, float clipEnd = -1f)
	{
		_tpT = float.NegativeInfinity;        // re-seed the smoothed camera on the next Update
		switch (a)
		{
			case Angle.FirstPerson: _camMode = CamMode.Original; break;
			case Angle.Chase: _camMode = CamMode.Chase; break;
			case Angle.Orbit: _camMode = CamMode.Orbit; break;
			case Angle.VictimCam: _camMode = CamMode.VictimCam; break;
			case Angle.Drone: _camMode = CamMode.Drone; break;
			case Angle.Low: _camMode = CamMode.Low; break;
			case Angle.Flyby: StartFlyby(clipStart); _camMode = CamMode.Flyby; break;

			// With no usable end time, the static vantage is planned over four seconds from the
			// start.
			case Angle.Static: PlanStatic(clipStart, clipEnd > clipStart ? clipEnd : clipStart + 4f); _camMode = CamMode.Static; break;
			case Angle.TopDown: _topYaw = _topYawWant = _data.Frames[FrameAt(clipStart)].CamRot.eulerAngles.y; _camMode = CamMode.TopDown; break;
			case Angle.Sweep: _sweepT0 = clipStart; _sweepYaw = _data.Frames[FrameAt(clipStart)].CamRot.eulerAngles.y; _camMode = CamMode.Sweep; break;
			case Angle.VictimPov:
				{
					// Looks 1.5s ahead so the chosen victim is the one about to be killed. With no
					// candidate it falls back to the victim cam.
					int vk = VictimKeyAt(clipStart + 1.5f);
					if (vk != int.MinValue) { SetPov(vk); _smoothPov = true; }
					else _camMode = CamMode.VictimCam;
					break;
				}
		}
	}
}
