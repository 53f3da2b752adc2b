/*
 * Drives replay playback each frame. It advances a time cursor, fires the recorded events that the
 * cursor crosses, and poses puppets by blending the two recorded frames around the current time.
 * Seek clears the objects spawned by events, re-fires persistent effects through RestoreEffects,
 * moves the event cursor and poses again. Events are replayed by reflection: Invoke finds an
 * RpcLogic___ method with FindLogic, converts its arguments with ConvertArg, and collects whatever
 * the call instantiated so it can be destroyed later. The methods share _t, _nextEvent, _restored
 * and the _nextLookup scratch array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Streplay
{
    internal sealed partial class ReplayPlayer : MonoBehaviour
    {
        // setupCameras[0] is the player's main camera; [1..n] are viewmodel cameras.
        private void SetupPostFx()
        {
            // Each link is optional: without a local puppet, its PlayerSetup, the reflected
            // F_SetupCameras field or a non-empty camera array, the post effects are not set up.
            var lp = _puppets.FirstOrDefault(p => p != null && p.IsLocalPlayer);
            var setup = lp != null ? lp.Go.GetComponent<PlayerSetup>() : null;
            var native = setup != null ? F_SetupCameras?.GetValue(setup) as Camera[] : null;
            if (native == null || native.Length == 0)
            {
                return;
            }

            // The main camera pairs with the replay camera _cam. Each other native camera pairs
            // with the clone whose name ends in its index, so native[2] goes with "Streplay
            // Viewmodel Cam 2". Cameras without a clone are left out, so pairs can be shorter than
            // the native array.
            var pairs = new List<(Camera Native, Camera Clone)> { (native[0], _cam) };
            for (var i = 1; i < native.Length; i++)
            {
                var clone = _vmCams.FirstOrDefault(c => c != null
                    && c.name == "Streplay Viewmodel Cam " + i);
                if (clone != null)
                {
                    pairs.Add((native[i], clone));
                }
            }

            _postFx.Setup(pairs);
        }

        /// <summary>
        /// Binary search for the last view entry whose frame number is at or below frame.
        /// ViewFrames must be sorted and parallel to ViewStates. For ViewFrames [0, 30, 90] and
        /// frame 45, mid 1 matches (found 1, lo 2) and mid 2 fails (hi 1), so ViewStates[1] is
        /// returned. The result is null when the list is empty or frame comes before its first
        /// entry.
        /// </summary>
        private ViewState? ViewAt(int frame)
        {
            var frames = _data.ViewFrames;
            var lo = 0;
            var hi = frames.Count - 1;
            var found = -1;
            while (lo <= hi)
            {
                var mid = (lo + hi) >> 1;
                if (frames[mid] <= frame)
                {
                    found = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            return found < 0 ? (ViewState?)null : _data.ViewStates[found];
        }

        private void LogPuppetDiagnostics()
        {
            // Writes one debug line per puppet name and changes no state. It samples an active
            // instance if there is one. Renderers count as culled when the bit for their layer is
            // missing from the replay camera's culling mask.
            foreach (var group in _puppets.Where(p => p?.Go != null).GroupBy(p => p.Info.Name))
            {
                var sample = group.FirstOrDefault(x => x.Go.activeInHierarchy) ?? group.First();
                var renderers = sample.Go.GetComponentsInChildren<Renderer>(true);
                var visible = renderers.Count(r => r.enabled && r.gameObject.activeInHierarchy);
                var culled = renderers.Count(r => (_cam.cullingMask & (1 << r.gameObject.layer)) == 0);
                var layers = string.Join(",", renderers.Select(r => r.gameObject.layer).Distinct());
                Plugin.Log.LogDebug($"[diag] {group.Key} x{group.Count()} owned={sample.Owned} " +
                    $"active={sample.Go.activeInHierarchy} pos={sample.Go.transform.position} " +
                    $"scale={sample.Go.transform.lossyScale} renderers={visible}/{renderers.Length} " +
                    $"culledByCam={culled} layers={layers}");
            }
        }

        private void Update()
        {
            // Elapsed Stopwatch ticks, not milliseconds, are added to the render job's TUpdate.
            // The finally block records the time even if UpdateInner throws, but only while
            // rendering with a job.
            var start = Stopwatch.GetTimestamp();
            try
            {
                UpdateInner();
            }
            finally
            {
                if (_rendering && _job != null)
                {
                    _job.TUpdate += Stopwatch.GetTimestamp() - start;
                }
            }
        }

        private void UpdateInner()
        {
            // These two calls come before the phase check, so they run whatever the phase is.
            PollRenderDone();
            if (Active)
            {
                GuardLobby();
            }

            if (_phase != Phase.Ready || _data == null)
            {
                return;
            }

            KeepUiHidden();
            HandleInput();
            // The same check repeats after HandleInput so nothing below runs on a phase or on data
            // that input handling changed.
            if (_phase != Phase.Ready || _data == null)
            {
                return;
            }

            if (_startRender)
            {
                // The flag is cleared before StartRender, so a render request starts at most once.
                _startRender = false;
                StartRender();
            }

            if (_audioPass != null)
            {
                TickAudioPass();
            }

            // prev keeps the time before this frame's advance. Events and audio then cover the
            // interval after prev up to and including the new _t.
            var prev = _t;
            if (_rendering)
            {
                StepRender();
            }
            else if (_playing)
            {
                // While an audio pass is recording with a speed ramp, the ramp sets the speed at
                // the current time; otherwise Speed does. Time.timeScale gets the same value so
                // game time matches replay time. For example, Speed 0.5 at 60 fps advances _t by
                // about 0.0083 s per frame.
                var speed = _audioPass?.Job.Ramp != null && _audioPass.Recording
                    ? _audioPass.Job.SpeedAt(_t)
                    : Speed;
                _t += Time.unscaledDeltaTime * speed;
                Time.timeScale = speed;
            }
            else
            {
                Time.timeScale = 0f;
            }

            // Time is clamped and playback stops only when not rendering; during a render
            // StepRender owns _t.
            if (!_rendering && _t >= _data.Duration)
            {
                _t = _data.Duration;
                _playing = false;
            }

            // Nothing fires unless time moved forward, so pausing or stepping backwards replays no
            // events. During a render only events fire, not the live audio one-shots.
            if (_t > prev)
            {
                FireEvents(prev, _t);
                if (!_rendering)
                {
                    _audio.Fire(prev, _t);
                }
            }

            // Apply runs even while paused, so a seek or a render step shows at once. The listener
            // is paused whenever playback is stopped or a render is running.
            Apply(_t);
            AudioListener.pause = !_playing || _rendering;
            if (_playing && !_rendering)
            {
                _audio.ApplySources(_curFrameIndex, _t);
            }

            UpdateCamera();
        }

        /// <summary>
        /// Order matters here. Spawned objects and audio are cleared first. RestoreEffects then
        /// calls Apply at earlier event times. The event cursor then moves past every event at or
        /// before the target, so FireEvents does not repeat them. The last Apply puts the puppets
        /// back at the target time. A failure while restoring effects is only logged, so the seek
        /// still completes.
        /// </summary>
        public void Seek(float t)
        {
            if (_data == null)
            {
                return;
            }

            _t = Mathf.Clamp(t, 0f, _data.Duration);
            ClearEventSpawned();
            _audio.Seek(_t);
            try
            {
                RestoreEffects(_t);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Restoring effects after seek failed: " + e.Message);
            }

            // LowerBoundEvent gives the first event strictly after _t.
            _nextEvent = LowerBoundEvent(_t);
            Apply(_t);
        }

        private bool RestoreRule(ReplayEvent ev, out float maxAge)
        {
            // The SeekRestoreEffects setting is parsed once into (method, age) pairs and reused on
            // later calls. Entries are comma-separated "Method:age" strings. A missing or
            // unparseable age becomes 0, which RestoreEffects treats as no age limit. For example
            // "ExplodeForAll:5, Foo" gives (ExplodeForAll, 5) and (Foo, 0). Empty entries, such as
            // one after a trailing comma, are skipped.
            if (_restoreRules == null)
            {
                _restoreRules = new List<(string Method, float Age)>();
                foreach (var entry in Plugin.SeekRestoreEffects.Value.Split(','))
                {
                    var parts = entry.Trim().Split(':');
                    if (parts[0].Length == 0)
                    {
                        continue;
                    }

                    var age = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f;
                    _restoreRules.Add((parts[0], age));
                }
            }

            // Method names must match exactly, and the first matching rule decides the age.
            foreach (var (method, age) in _restoreRules)
            {
                if (ev.Method == method)
                {
                    maxAge = age;
                    return true;
                }
            }

            maxAge = 0f;
            return false;
        }

        private bool Replayable(ReplayEvent ev)
        {
            // Three conditions must all hold: the global effects toggle is on, the method matches
            // the allowlist and it does not match the denylist. The denylist therefore wins over
            // the allowlist.
            return Plugin.ReplayEffects.Value
                && Plugin.ContainsAny(ev.Method, Plugin.EffectAllowlist.Value)
                && !Plugin.ContainsAny(ev.Method, Plugin.EffectDenylist.Value);
        }

        /// <summary>
        /// Rebuilds the set of persistent effects that should exist at time t. Events already kept
        /// in _restored stay as they are. Kept events that are no longer wanted have their objects
        /// destroyed. Wanted events not yet kept are re-fired in time order. For example, seeking
        /// from 20 s back to 10 s destroys an effect fired at 15 s. Seeking to 25 s with a rule age
        /// of 5 drops an effect fired at 18 s.
        /// </summary>
        private void RestoreEffects(float t)
        {
            var evs = _data.Events;
            var want = new List<int>();
            var exploded = new HashSet<int>();
            // The loop stops at the first event after t, so Events must be sorted by T.
            for (var i = 0; i < evs.Count && evs[i].T <= t; i++)
            {
                if (!RestoreRule(evs[i], out var maxAge))
                {
                    continue;
                }

                if (maxAge > 0f && t - evs[i].T > maxAge)
                {
                    continue;
                }

                if (!Replayable(evs[i]))
                {
                    continue;
                }

                // Only the first explosion per player is restored.
                if (evs[i].Method == "ExplodeForAll" && !exploded.Add(evs[i].Obj))
                {
                    continue;
                }

                want.Add(i);
            }

            var wantSet = new HashSet<int>(want);
            // ToList copies the keys first, because the loop removes entries from _restored.
            foreach (var idx in _restored.Keys.Where(k => !wantSet.Contains(k)).ToList())
            {
                foreach (var g in _restored[idx])
                {
                    if (g != null)
                    {
                        UnityEngine.Object.Destroy(g);
                    }
                }

                _restored.Remove(idx);
            }

            foreach (var p in _puppets)
            {
                // Each puppet's ragdoll flag is set from the kept ExplodeForAll events before any
                // re-firing. A player that is about to explode again therefore reads false, which
                // is what Invoke checks before putting the hat back.
                if (p?.Health != null && PuppetFactory.F_SpawnedRagdoll != null)
                {
                    PuppetFactory.F_SpawnedRagdoll.SetValue(p.Health,
                        _restored.Keys.Any(k => evs[k].Obj == p.Info.Index && evs[k].Method == "ExplodeForAll"));
                }
            }

            var fire = want.Where(i => !_restored.ContainsKey(i)).ToList();
            if (fire.Count == 0)
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            var autoSim = Physics.autoSimulation;
            // Automatic physics is turned off so that only the manual Simulate steps below advance
            // it. The finally block restores the previous setting even if an effect throws.
            Physics.autoSimulation = false;
            var spawned = new List<(GameObject Go, float Age)>();
            try
            {
                for (var r = 0; r < fire.Count; r++)
                {
                    var ev = evs[fire[r]];
                    // The puppets are posed at the event's own time so the effect spawns where it
                    // was recorded.
                    Apply(ev.T);
                    var fresh = new List<GameObject>();
                    Invoke(ev, fresh);
                    _restored[fire[r]] = fresh;
                    foreach (var g in fresh)
                    {
                        // The age is the time from the event to the seek target. It is used below
                        // to fast-forward particles.
                        spawned.Add((g, t - ev.T));
                    }

                    // Let physics run until the next re-fired effect, at most a few seconds.
                    var until = r + 1 < fire.Count ? Mathf.Min(evs[fire[r + 1]].T, t) : t;
                    // For example, effects at 2.0 s and 2.5 s with a target of 10 s give the first
                    // one min(SettleSeconds, 0.5) of physics. With a 0.02 s fixed step that is
                    // about 25 Simulate calls. The last effect settles up to the target, again
                    // capped at SettleSeconds.
                    var span = Mathf.Min(SettleSeconds, until - ev.T);
                    for (var s = 0f; s < span; s += Time.fixedDeltaTime)
                    {
                        Physics.Simulate(Time.fixedDeltaTime);
                    }
                }
            }
            finally
            {
                Physics.autoSimulation = autoSim;
            }

            // Objects destroyed during the settle steps are skipped.
            foreach (var (go, age) in spawned)
            {
                if (go == null)
                {
                    continue;
                }

                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Nested systems are simulated through their root system.
                    if (ps.transform.parent != null
                        && ps.transform.parent.GetComponentInParent<ParticleSystem>() != null)
                    {
                        continue;
                    }

                    // Particles are fast-forwarded by the effect's age, capped at 30 s, including
                    // child systems, without restarting and using fixed steps. Only systems still
                    // alive after that are played again, so effects that have finished stay
                    // finished.
                    ps.Simulate(Mathf.Min(age, 30f), true, false, true);
                    if (ps.IsAlive(true))
                    {
                        ps.Play(true);
                    }
                }

                foreach (var src in go.GetComponentsInChildren<AudioSource>(true))
                {
                    // Sounds of re-fired effects are stopped so a seek does not replay their
                    // audio.
                    src.Stop();
                }
            }

            if (ReplayAudio.LogEach)
            {
                Plugin.Log.LogDebug($"[restore] t={t:0.00} re-fired {fire.Count} effects " +
                    $"({string.Join(", ", fire.Select(i => evs[i].Method).Distinct())}), " +
                    $"{_restored.Count} kept, {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Binary search for the last frame whose T is at or below t. The upper middle is used so
        /// the loop always shrinks when lo and hi are adjacent. For T [0, 0.1, 0.2] and t 0.15: mid
        /// 1 matches (lo 1), then mid 2 fails (hi 1), giving 1. A t before the first frame gives 0.
        /// </summary>
        private int FrameAt(float t)
        {
            var frames = _data.Frames;
            var lo = 0;
            var hi = frames.Count - 1;
            while (lo < hi)
            {
                var mid = (lo + hi + 1) >> 1;
                if (frames[mid].T <= t)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            return lo;
        }

        /// <summary>
        /// Returns the index of the first event with T strictly greater than t, or Count if there
        /// is none. For T [1, 2, 2, 3] and t 2: mid 2 matches (lo 3), then mid 3 fails (hi 3),
        /// giving 3. Both events at 2 therefore count as already past.
        /// </summary>
        private int LowerBoundEvent(float t)
        {
            var evs = _data.Events;
            var lo = 0;
            var hi = evs.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (evs[mid].T <= t)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        private void Apply(float t)
        {
            var idx = FrameAt(t);
            _curFrameIndex = idx;
            var cur = _data.Frames[idx];
            // At the last frame next is cur, and alpha is 0.
            var next = idx + 1 < _data.Frames.Count ? _data.Frames[idx + 1] : cur;
            // Alpha is the fraction of the way from cur to next. For cur.T 1.0, next.T 1.1 and t
            // 1.025 it is 0.25. Equal timestamps give 0 instead of dividing by zero.
            var alpha = next.T > cur.T ? Mathf.Clamp01((t - cur.T) / (next.T - cur.T)) : 0f;
            _curFrame = cur;
            _origPos = Vector3.Lerp(cur.CamPos, next.CamPos, alpha);
            _origRot = Quaternion.Slerp(cur.CamRot, next.CamRot, alpha);
            _origFov = Mathf.Lerp(cur.CamFov, next.CamFov, alpha);

            // _nextLookup maps an object index to its position in next.Objects and is reset on
            // every call. It must be at least as long as the largest object index.
            for (var i = 0; i < _nextLookup.Length; i++)
            {
                _nextLookup[i] = -1;
            }

            for (var i = 0; i < next.Objects.Length; i++)
            {
                _nextLookup[next.Objects[i].Obj] = i;
            }

            // Seen is cleared here so the pass below can find owned puppets that the current frame
            // does not mention.
            foreach (var p in _puppets)
            {
                if (p != null)
                {
                    p.Seen = false;
                }
            }

            foreach (var s in cur.Objects)
            {
                var p = _puppets[s.Obj];
                if (p == null || p.Go == null)
                {
                    continue;
                }

                var ni = _nextLookup[s.Obj];
                // An object missing from the next frame blends toward its own state, so it holds
                // still.
                var n = ni >= 0 ? next.Objects[ni] : s;
                p.Seen = true;
                ApplyState(p, s, n, alpha);
            }

            foreach (var p in _puppets)
            {
                // Only owned puppets are hidden when absent from the frame; others keep their
                // active state.
                if (p != null && p.Owned && !p.Seen && p.Go != null && p.Go.activeSelf)
                {
                    p.Go.SetActive(false);
                }
            }

            ApplyPovHiding();
        }

        private void ApplyState(Puppet p, ObjState s, ObjState n, float alpha)
        {
            var go = p.Go;
            // An inactive state only switches the object off; all posing below is skipped.
            if (go.activeSelf != s.Active)
            {
                go.SetActive(s.Active);
            }

            if (!s.Active)
            {
                return;
            }

            var tr = go.transform;
            tr.SetPositionAndRotation(Vector3.Lerp(s.Pos, n.Pos, alpha), Quaternion.Slerp(s.Rot, n.Rot, alpha));
            // Bodies are forced kinematic so physics cannot move them away from the recorded
            // transforms.
            foreach (var rb in p.Bodies)
            {
                if (rb != null && !rb.isKinematic)
                {
                    rb.isKinematic = true;
                }
            }

            // Scale is written only for owned puppets at the scene root, where local scale is the
            // world scale.
            if (p.Owned && tr.parent == null)
            {
                tr.localScale = Vector3.Lerp(s.Scale, n.Scale, alpha);
            }

            // Children are paired with the recording by index, up to the shorter list. They are
            // blended only when the next frame recorded the same number of child poses; otherwise
            // they snap to the current pose. An entry that is the root itself is skipped so its
            // world pose is not overwritten with local values.
            var count = Math.Min(p.Children.Length, s.ChildPos.Length);
            var lerp = n.ChildPos.Length == s.ChildPos.Length;
            for (var i = 0; i < count; i++)
            {
                var child = p.Children[i];
                if (child == null || child == tr)
                {
                    continue;
                }

                child.localPosition = lerp ? Vector3.Lerp(s.ChildPos[i], n.ChildPos[i], alpha) : s.ChildPos[i];
                child.localRotation = lerp ? Quaternion.Slerp(s.ChildRot[i], n.ChildRot[i], alpha) : s.ChildRot[i];
            }

            if (s.HasPlayer && p.Health != null && p.Health.graphics != null
                && p.Health.graphics.activeSelf != s.GraphicsActive)
            {
                p.Health.graphics.SetActive(s.GraphicsActive);
            }

            // Animators pair with recorded states by index. The next state is null when the next
            // frame recorded fewer animators.
            var anims = Math.Min(p.Anims.Length, s.Anims.Length);
            for (var k = 0; k < anims; k++)
            {
                ApplyAnimator(p, k, s.Anims[k], k < n.Anims.Length ? n.Anims[k] : null, alpha);
            }

            // The current state, the next state and alpha are kept on the puppet for later
            // per-frame work. Held items are taken from the current frame only, not blended.
            p.CurState = s;
            p.NextState = n;
            p.CurAlpha = alpha;
            if (s.HasPlayer)
            {
                p.PovPos = Vector3.Lerp(s.PovPos, n.PovPos, alpha);
                p.PovRot = Quaternion.Slerp(s.PovRot, n.PovRot, alpha);
                p.HeldRight = s.HeldRight;
                p.HeldLeft = s.HeldLeft;
            }
        }

        // A disabled animator reports no parameters, so enable it briefly.
        private static AnimatorControllerParameter[] AnimatorParameters(Animator a)
        {
            if (a.enabled)
            {
                return a.parameters;
            }

            // The finally block disables the animator again even if reading the parameters throws.
            a.enabled = true;
            try
            {
                return a.parameters;
            }
            finally
            {
                a.enabled = false;
            }
        }

        private static void ApplyAnimator(Puppet p, int k, AnimState s, AnimState n, float alpha)
        {
            var a = p.Anims[k];
            if (a == null)
            {
                return;
            }

            // The parameter list is cached per animator. It is read only while the cache is empty,
            // the recording has parameters and the animator is active with a controller.
            // Parameters are applied only when their count equals the recorded count, and they are
            // matched by position.
            var pars = p.AnimParams[k];
            if ((pars == null || pars.Length == 0) && s.Params.Length != 0
                && a.gameObject.activeInHierarchy && a.runtimeAnimatorController != null)
            {
                pars = p.AnimParams[k] = AnimatorParameters(a);
            }

            if (!s.Enabled || !a.isActiveAndEnabled || a.runtimeAnimatorController == null)
            {
                return;
            }

            if (pars != null && pars.Length == s.Params.Length)
            {
                for (var i = 0; i < pars.Length; i++)
                {
                    // Only float parameters are blended. Ints are rounded and bools use a 0.5
                    // threshold, both from the current frame, so 0.7 becomes true. Trigger
                    // parameters are not touched.
                    var value = n != null && n.Params.Length == s.Params.Length
                        ? Mathf.Lerp(s.Params[i], n.Params[i], alpha)
                        : s.Params[i];
                    switch (pars[i].type)
                    {
                        case AnimatorControllerParameterType.Float:
                            a.SetFloat(pars[i].nameHash, value);
                            break;
                        case AnimatorControllerParameterType.Int:
                            a.SetInteger(pars[i].nameHash, Mathf.RoundToInt(s.Params[i]));
                            break;
                        case AnimatorControllerParameterType.Bool:
                            a.SetBool(pars[i].nameHash, s.Params[i] > 0.5f);
                            break;
                    }
                }
            }

            // Layers are matched by index, and states the controller does not have are skipped.
            // Normalized time is blended only when the next frame shows the same state with a
            // later time. A wrap from 0.9 to 0.1 therefore keeps 0.9 instead of running backwards.
            // Weight is always blended, but the base layer's weight is never set.
            var layers = Math.Min(a.layerCount, s.Layers.Length);
            for (var h = 0; h < layers; h++)
            {
                var layer = s.Layers[h];
                if (!a.HasState(h, layer.Hash))
                {
                    continue;
                }

                var time = layer.Time;
                var weight = layer.Weight;
                if (n != null && h < n.Layers.Length)
                {
                    var nextLayer = n.Layers[h];
                    if (nextLayer.Hash == layer.Hash && nextLayer.Time >= layer.Time)
                    {
                        time = Mathf.Lerp(layer.Time, nextLayer.Time, alpha);
                    }

                    weight = Mathf.Lerp(layer.Weight, nextLayer.Weight, alpha);
                }

                if (h > 0)
                {
                    a.SetLayerWeight(h, weight);
                }

                a.Play(layer.Hash, h, time);
            }

            // A zero-length update applies the Play and parameter calls at once without advancing
            // the animation, so the pose shows even while paused.
            a.Update(0f);
        }

        /// <summary>
        /// Places an owned item puppet on the player's hand point with unit scale and activates it.
        /// An item index out of range, an item that is not owned or a missing hand point leaves
        /// everything unchanged.
        /// </summary>
        private void SeatHeld(Puppet player, int itemIndex, int hand)
        {
            if (itemIndex < 0 || itemIndex >= _puppets.Length)
            {
                return;
            }

            var item = _puppets[itemIndex];
            if (item == null || item.Go == null || !item.Owned)
            {
                return;
            }

            var points = player.HandPoints;
            if (points.Length <= hand || points[hand] == null)
            {
                return;
            }

            if (!item.Go.activeSelf)
            {
                item.Go.SetActive(true);
            }

            item.Seen = true;
            item.Go.transform.SetPositionAndRotation(points[hand].position, points[hand].rotation);
            item.Go.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Consumes events up to and including to, advancing _nextEvent. Events at or before from
        /// are consumed without firing. From 1.0 to 1.05, an event at 1.0 is skipped and one at
        /// 1.05 fires. Effects with a restore rule go into _restored under their event index, so a
        /// later Seek sees them as kept. Other effects go into _eventSpawned, which a Seek clears.
        /// </summary>
        private void FireEvents(float from, float to)
        {
            var evs = _data.Events;
            while (_nextEvent < evs.Count && evs[_nextEvent].T <= to)
            {
                var ev = evs[_nextEvent++];
                if (ev.T <= from)
                {
                    continue;
                }

                // Collect only the clips this event's rpc plays.
                AudioCapture.ReplayClips.Clear();
                if (Replayable(ev))
                {
                    if (RestoreRule(ev, out var maxAge))
                    {
                        // Effect that is re-fired at each seek target: play it
                        // out once now, replacing any earlier copy.
                        var fresh = new List<GameObject>();
                        Invoke(ev, fresh);
                        // _nextEvent was already advanced past this event, so its own index is one
                        // less.
                        var evIdx = _nextEvent - 1;
                        if (_restored.TryGetValue(evIdx, out var prev))
                        {
                            foreach (var g in prev)
                            {
                                if (g != null)
                                {
                                    UnityEngine.Object.Destroy(g);
                                }
                            }
                        }
                        _restored[evIdx] = fresh;
                    }
                    else
                    {
                        Invoke(ev, _eventSpawned);
                    }
                }

                // Recorded sounds play even for events that are not replayed as effects, but not
                // during a render.
                if (ev.Sounds != null && !_rendering)
                {
                    _audio.PlayForRpc(ev, AudioCapture.ReplayClips);
                }
            }
        }

        /// <summary>
        /// Resolves the puppet, the child transform, the component type from GameAsm, the component
        /// and the method in turn. If any link is missing it returns without effect. FindLogic
        /// matches by argument count, so ev.Args has as many entries as the method has parameters.
        /// </summary>
        private void Invoke(ReplayEvent ev, List<GameObject> spawnedInto)
        {
            if (ev.Obj < 0 || ev.Obj >= _puppets.Length)
            {
                return;
            }

            var p = _puppets[ev.Obj];
            if (p == null || p.Go == null || !p.Go.activeInHierarchy)
            {
                return;
            }

            var target = string.IsNullOrEmpty(ev.ChildPath)
                ? p.Go.transform
                : p.Go.transform.Find(ev.ChildPath);
            if (target == null)
            {
                return;
            }

            var type = GameAsm.GetType(ev.ComponentType);
            if (type == null)
            {
                return;
            }

            var comp = target.GetComponent(type);
            if (comp == null)
            {
                return;
            }

            var mi = FindLogic(type, ev.Method, ev.Args.Length);
            if (mi == null)
            {
                return;
            }

            var pars = mi.GetParameters();
            var args = new object[pars.Length];
            for (var i = 0; i < pars.Length; i++)
            {
                args[i] = ConvertArg(ev.Args[i], pars[i].ParameterType);
            }

            // ExplodeForAll removes the player's hat: put it back first while
            // the player is not yet ragdolled.
            if (ev.Method == "ExplodeForAll" && p.HatPrefab != null
                && p.HatRoot != null && p.Health != null
                && PuppetFactory.F_SpawnedRagdoll?.GetValue(p.Health) is bool ragdolled
                && !ragdolled)
            {
                var setup = p.Go.GetComponent<PlayerSetup>();
                if (setup != null)
                {
                    // The new hat's bodies are made non-kinematic, so physics moves them rather
                    // than the recorded transforms.
                    setup.hat = PuppetFactory.Wear(p.HatPrefab, p.HatRoot.transform, 18);
                    foreach (var rb in setup.hat.GetComponentsInChildren<Rigidbody>(true))
                    {
                        rb.isKinematic = false;
                    }
                }
            }

            // Snapshot every transform root the game might spawn the effect under.
            var roots = new List<(Transform P, int Mark)>();
            foreach (var arg in args)
            {
                var tr = arg is Component c && c != null ? c.transform
                    : arg is GameObject g && g != null ? g.transform : null;
                if (tr != null)
                {
                    roots.Add((tr, tr.childCount));
                }
            }

            var scene = SceneManager.GetActiveScene();
            // Root objects beyond this count after the call are treated as spawned by the effect.
            var sceneRootsBefore = scene.rootCount;

            try
            {
                // Failures are logged only once per method name through _warned. Objects spawned
                // before a throw are still collected, because collection runs after the catch
                // blocks.
                mi.Invoke(comp, args);
            }
            catch (TargetInvocationException e)
            {
                if (_warned.Add(ev.Method))
                {
                    Plugin.Log.LogDebug($"Effect {ev.ComponentType}.{ev.Method} partially failed during replay: " +
                        $"{e.InnerException?.Message}");
                }
            }
            catch (Exception e)
            {
                if (_warned.Add(ev.Method))
                {
                    Plugin.Log.LogDebug($"Effect {ev.ComponentType}.{ev.Method} could not be replayed: {e.Message}");
                }
            }

            // Attribute anything the invoked effect instantiated.
            if (scene.rootCount > sceneRootsBefore)
            {
                // The puppets and the replay camera are excluded so that cleanup never destroys
                // them.
                var all = scene.GetRootGameObjects();
                for (var i = sceneRootsBefore; i < all.Length; i++)
                {
                    if (all[i] != null && !IsPuppet(all[i]))
                    {
                        spawnedInto.Add(all[i]);
                    }
                }
            }

            foreach (var (parent, mark) in roots)
            {
                if (parent == null)
                {
                    continue;
                }

                // Children past a parent's recorded count are new. Contains prevents adding an
                // object twice when the same parent appears in more than one argument.
                for (var i = mark; i < parent.childCount; i++)
                {
                    var go = parent.GetChild(i).gameObject;
                    if (!IsPuppet(go) && !spawnedInto.Contains(go))
                    {
                        spawnedInto.Add(go);
                    }
                }
            }
        }

        /// <summary>
        /// A linear scan over the puppets. It also returns true for the replay camera's object.
        /// </summary>
        private bool IsPuppet(GameObject go)
        {
            foreach (var p in _puppets)
            {
                if (p != null && p.Go == go)
                {
                    return true;
                }
            }

            return go == (_cam != null ? _cam.gameObject : null);
        }

        private MethodInfo FindLogic(Type type, string name, int argc)
        {
            // Failed lookups are cached as null too, so a missing method is not searched for
            // again.
            var key = type.FullName + "|" + name + "|" + argc;
            if (_methodCache.TryGetValue(key, out var mi))
            {
                return mi;
            }

            // Method present on this type or on a base the component inherits.
            var prefix = "RpcLogic___" + name + "_";
            // The search walks up the base types, looking only at methods each type declares. The
            // most derived type with a match wins. For the name "Foo" and an argument count of 2,
            // it takes the first method starting with "RpcLogic___Foo_" that has 2 parameters.
            for (var t = type; t != null && mi == null; t = t.BaseType)
            {
                mi = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name.StartsWith(prefix, StringComparison.Ordinal) &&
                        m.GetParameters().Length == argc);
            }

            _methodCache[key] = mi;
            return mi;
        }


        private object ConvertArg(object v, Type pt)
        {
            switch (v)
            {
                case null:
                    // Null becomes the default value for value types, such as 0 for int, and null
                    // otherwise.
                    return pt.IsValueType ? Activator.CreateInstance(pt) : null;
                case ArgObjRef oref:
                {
                    // An object reference is resolved to a puppet by index, optionally through a
                    // child path, then converted to the parameter type. A bad index or a missing
                    // puppet gives null.
                    if (oref.Obj < 0 || oref.Obj >= _puppets.Length ||
                        _puppets[oref.Obj]?.Go == null)
                    {
                        return null;
                    }

                    var root = _puppets[oref.Obj].Go.transform;
                    return FromTransform(string.IsNullOrEmpty(oref.Path) ? root : root.Find(oref.Path), pt);
                }
                case ArgSceneRef sref:
                    return FromTransform(FindScenePath(sref.Path), pt);
            }

            if (pt.IsInstanceOfType(v))
            {
                return v;
            }

            try
            {
                // Enums go through Convert.ToInt32 and Enum.ToObject. Other types use
                // Convert.ChangeType, which turns a double 3.0 into an int 3. Any conversion
                // failure falls back to the type's default value.
                return pt.IsEnum ? Enum.ToObject(pt, Convert.ToInt32(v)) : Convert.ChangeType(v, pt);
            }
            catch
            {
                return pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }
        }
    }
}
