/*
 * Places the camera each frame for the selected mode, then after animation applies recorded bone,
 * held-item and viewmodel poses, and draws the immediate-mode replay interface. UpdateCamera sets
 * the camera transform from _camMode, LateUpdateInner poses puppets and then picks culling masks,
 * HUD binding, post effects and weapon-camera styling, and OnGUIInner draws panels for the current
 * phase. _uiRects links the two halves: OnGUI refills it with claimed panel rectangles, and
 * PointerOverUi reads it on the next camera update so the scroll wheel over a panel does not
 * change free-camera speed. While a render job runs, LateUpdate and OnGUI add their elapsed
 * stopwatch ticks to that job even when the inner work throws.
 */
using System.Linq;
using UnityEngine;

namespace Streplay
{
    internal sealed partial class ReplayPlayer
    {
        private void UpdateCamera()
        {
            if (_cam == null)
            {
                return;
            }

            // Unscaled time keeps camera motion and zoom at real-time speed whatever
            // Time.timeScale the replay playback uses.
            var dt = Time.unscaledDeltaTime;

            if (_camMode != CamMode.TopDown)
            {
                // Only top-down keeps its own near clip.
                _cam.nearClipPlane = _baseNear;
            }

            // Mouse-look is active while the right button is held or the UI is hidden, and never
            // during a render. The cursor is locked in that state so mouse deltas drive the view;
            // while rendering, the cursor is left as it is.
            var free = !_rendering && (UnityEngine.Input.GetMouseButton(1) || !_uiVisible);
            if (!_rendering)
            {
                Cursor.lockState = free ? CursorLockMode.Locked : CursorLockMode.None;
                Cursor.visible   = !free;
            }

            switch (_camMode)
            {
                case CamMode.Original:
                    _cam.transform.SetPositionAndRotation(_origPos, _origRot);
                    // A stored FOV of 1 or less, such as an unset 0, falls back to the configured
                    // default.
                    _cam.fieldOfView = _origFov > 1f ? _origFov : Plugin.DefaultFov.Value;
                    // Moving the mouse more than 0.01 on either axis while mouse-look is active
                    // leaves the recorded view for the free camera.
                    if (free && (Mathf.Abs(UnityEngine.Input.GetAxisRaw("Mouse X")) > 0.01f || Mathf.Abs(UnityEngine.Input.GetAxisRaw("Mouse Y")) > 0.01f))
                    {
                        SetFree();
                    }
                    break;

                case CamMode.Free:
                {
                    if (free)
                    {
                        var s = Plugin.MouseSensitivity.Value;
                        // Yaw grows without bound. Pitch is clamped to ±89 degrees so the view
                        // never reaches straight up or down, where yaw would flip.
                        _yaw   += UnityEngine.Input.GetAxisRaw("Mouse X") * s;
                        _pitch = Mathf.Clamp(_pitch - UnityEngine.Input.GetAxisRaw("Mouse Y") * s, -89f, 89f);
                    }

                    var wheel = PointerOverUi() ? 0f : UnityEngine.Input.mouseScrollDelta.y;
                    if (Mathf.Abs(wheel) > 0.01f)
                    {
                        // Each wheel notch scales the speed multiplier by 1.25 up or 0.8 down,
                        // within 0.05 to 20; one notch each way returns the same value, and three
                        // notches up from 1 give about 1.95.
                        _speedMul = Mathf.Clamp(_speedMul * (wheel > 0f ? 1.25f : 0.8f), 0.05f, 20f);
                    }

                    // Z narrows and X widens the FOV at 40 degrees per second, kept between 5 and
                    // 150.
                    if (UnityEngine.Input.GetKey(KeyCode.Z)) _fov = Mathf.Clamp(_fov - 40f * dt, 5f, 150f);
                    if (UnityEngine.Input.GetKey(KeyCode.X)) _fov = Mathf.Clamp(_fov + 40f * dt, 5f, 150f);

                    var rot = Quaternion.Euler(_pitch, _yaw, 0f);
                    var move = Vector3.zero;
                    if (!_rendering)
                    {
                        // The move vector is in camera-local axes and is turned into world space
                        // by rot in the position update below.
                        if (UnityEngine.Input.GetKey(KeyCode.W)) move += Vector3.forward;
                        if (UnityEngine.Input.GetKey(KeyCode.S)) move += Vector3.back;
                        if (UnityEngine.Input.GetKey(KeyCode.A)) move += Vector3.left;
                        if (UnityEngine.Input.GetKey(KeyCode.D)) move += Vector3.right;
                        if (UnityEngine.Input.GetKey(KeyCode.E)) move += Vector3.up;
                        if (UnityEngine.Input.GetKey(KeyCode.Q)) move += Vector3.down;
                    }

                    // Example: FreeCamSpeed 10 and _speedMul 1.25 give 12.5 units per second, 50
                    // with Shift, 3.125 with Ctrl, and 12.5 again with both held.
                    var spd = Plugin.FreeCamSpeed.Value * _speedMul;
                    if (UnityEngine.Input.GetKey(KeyCode.LeftShift)) spd *= 4f;
                    if (UnityEngine.Input.GetKey(KeyCode.LeftControl)) spd *= 0.25f;  // precision move
                    _freePos += rot * move * spd * dt;

                    _cam.transform.SetPositionAndRotation(_freePos, rot);
                    _cam.fieldOfView = _fov;
                    break;
                }

                case CamMode.Pov:
                {
                    var p = CurrentOf(_povPlayer);
                    if (p == null)
                    {
                        // With no current puppet for the POV player, the mode drops back to
                        // Original; the camera is not moved this frame.
                        _camMode = CamMode.Original;
                        break;
                    }

                    // When the POV target is the local recorded player, the recorded camera pose
                    // is used instead of the puppet's head pose.
                    if (p.Info.Player != null && p.Info.Player.IsLocal)
                    {
                        _cam.transform.SetPositionAndRotation(_origPos, _origRot);
                        _cam.fieldOfView = _origFov > 1f ? _origFov : Plugin.DefaultFov.Value;
                        break;
                    }

                    // Exponential easing stays frame-rate independent: at dt of 1/60, ease = 1 −
                    // e^(−0.333) ≈ 0.28 per frame. Renders use _renderDt rather than wall-clock
                    // time, and with smoothing off ease is 1, so the camera snaps to the target.
                    var ease = _smoothPov ? 1f - Mathf.Exp(-20f * (_rendering ? _renderDt : dt)) : 1f;
                    _smoothPos = Vector3.Lerp(_smoothPos, p.PovPos, ease);
                    _smoothRot = Quaternion.Slerp(_smoothRot, p.PovRot, ease);
                    _cam.transform.SetPositionAndRotation(_smoothPos, _smoothRot);
                    _cam.fieldOfView = Plugin.DefaultFov.Value;
                    break;
                }

                case CamMode.Chase:
                case CamMode.Orbit:
                case CamMode.VictimCam:
                case CamMode.Drone:
                case CamMode.Low:
                case CamMode.Sweep:
                case CamMode.TopDown:
                case CamMode.Static:
                    UpdateAngleCamera(); break;

                case CamMode.Flyby:
                    UpdateFlyby(); break;

                default:
                    return;
            }
        }

        private void ClipHere()
        {
            // Sets a five-second clip centred on the playhead and clamped to the replay: at _t = 1
            // with a 60-second duration, in is 0 and out is 3.5.
            _in  = Mathf.Max(0f, _t - 2.5f);
            _out = Mathf.Min(_data.Duration, _t + 2.5f);
            Toast($"Clip {Fmt(_in.Value)} - {Fmt(_out.Value)}", 4f);
        }

        private void ApplyPovHiding()
        {
            // The viewed puppet is the POV target in Pov mode or the local player in Original
            // mode; in any other mode none is viewed, so every hat may show and no body or items
            // are hidden.
            Puppet me = null;
            if (_camMode == CamMode.Pov) me = CurrentOf(_povPlayer);
            else if (_camMode == CamMode.Original) me = CurrentLocal();

            foreach (var p in _puppets)
            {
                if (p?.HatRoot == null)
                {
                    continue;
                }

                // A hat shows unless its puppet is the viewed one or its body graphics object
                // exists and is inactive.
                var showHat = p != me && (p.Health == null || p.Health.graphics == null || p.Health.graphics.activeSelf);
                if (p.HatRoot.activeSelf != showHat)
                {
                    p.HatRoot.SetActive(showHat);
                }
            }

            // Only a seen, viewed puppet that is sliding gets the partial slide body; passing null
            // restores anything an earlier slide body hid.
            var slid = me != null && me.Seen && Sliding(me);
            ShowSlideBody(slid ? me : null);

            if (me == null || !me.Seen)
            {
                return;
            }

            // The viewed puppet's body graphics are turned off unless it is sliding, in which case
            // ShowSlideBody's partial body stays on screen.
            if (!slid && me.Health != null && me.Health.graphics != null)
            {
                me.Health.graphics.SetActive(false);
            }

            // With first-person viewmodel transforms the held items are left alone; otherwise both
            // held-item puppets are deactivated.
            if (InFirstPerson(me))
            {
                return;
            }

            HideItem(me.HeldRight);
            HideItem(me.HeldLeft);
        }

        private static bool Sliding(Puppet p)
        {
            // Reads the controller's animator through F_FpcAnimator, finds its slot in p.Anims,
            // and looks up the recorded parameter values for that slot in the current state. Any
            // missing piece or a parameter-count mismatch returns false.
            var fpc = p.Go.GetComponent<FirstPersonController>();
            if (fpc == null || p.CurState?.Anims == null)
            {
                return false;
            }

            var anim = F_FpcAnimator?.GetValue(fpc) as Animator;
            if (anim is null)
            {
                return false;
            }

            var idx = System.Array.IndexOf(p.Anims, anim);
            if (idx < 0 || idx >= p.CurState.Anims.Length)
            {
                return false;
            }

            var pars = p.AnimParams[idx];
            var vals = p.CurState.Anims[idx].Params;
            if (pars == null || pars.Length != vals.Length)
            {
                return false;
            }

            var slide = false;
            var grounded = false;
            for (var i = 0; i < pars.Length; i++)
            {
                // Recorded parameters are floats, so a value above 0.5 counts as set; the result
                // needs both the slide and the grounded parameters set.
                if (pars[i].nameHash == SlideParam) slide = vals[i] > 0.5f;
                else if (pars[i].nameHash == GroundedParam) grounded = vals[i] > 0.5f;
            }

            return slide & grounded;
        }

        private void ShowSlideBody(Puppet p)
        {
            // Calling again with the same puppet only re-hides recorded objects that were turned
            // back on and keeps its outline off; null with no current slide body does nothing.
            if (ReferenceEquals(p, _slideBody))
            {
                if (p == null)
                {
                    return;
                }

                foreach (var go in _slideHidden)
                {
                    if (go != null && go.activeSelf) go.SetActive(false);
                }

                if (_outlines) PuppetFactory.ApplyOutline(p, false);
                return;
            }

            // Switching puppets first re-enables everything hidden for the previous one and gives
            // it back the outline state chosen by _outlines.
            foreach (var go in _slideHidden)
            {
                if (go != null) go.SetActive(true);
            }
            _slideHidden.Clear();

            if (_slideBody != null && _slideBody.Go != null)
            {
                PuppetFactory.ApplyOutline(_slideBody, _outlines);
            }

            _slideBody = p;
            if (p == null)
            {
                return;
            }

            var fpc = p.Go.GetComponent<FirstPersonController>();
            // Slide parts are the objects read from the controller through each F_SlideParts
            // field, skipping nulls.
            var parts = F_SlideParts
                .Select(f => f?.GetValue(fpc) as GameObject)
                .Where(g => g != null)
                .ToList();

            // Only objects in the PlayerSetup disable list that are active now, and not slide
            // parts, are hidden and recorded, so restoring never turns on something that was
            // already off.
            var disable = F_DisableForMe?.GetValue(p.Go.GetComponent<PlayerSetup>()) as GameObject[];
            if (disable != null)
            {
                foreach (var go in disable)
                {
                    if (go != null && go.activeSelf && !parts.Contains(go))
                    {
                        go.SetActive(false);
                        _slideHidden.Add(go);
                    }
                }
            }

            foreach (var go in parts)
            {
                if (!go.activeSelf) go.SetActive(true);
            }

            PuppetFactory.ApplyOutline(p, false);
        }

        private bool IsViewTarget(Puppet p)
        {
            // True for the local player in Original mode, or for the puppet whose key matches
            // _povPlayer in Pov mode.
            return p != null && ((_camMode == CamMode.Original && p.IsLocalPlayer) || (_camMode == CamMode.Pov && PlayerKey(p) == _povPlayer));
        }

        // True only on the player being viewed in first person, and only when it carries
        // viewmodel transforms.
        private bool InFirstPerson(Puppet p)
        {
            // Unlike IsViewTarget, the Pov branch also needs IsLocalPlayer, so a POV on any other
            // player never counts as first person.
            return p != null && p.IsLocalPlayer && p.Vm.Length != 0 && ((_camMode == CamMode.Original) || (_camMode == CamMode.Pov && PlayerKey(p) == _povPlayer));
        }

        private void LateUpdate()
        {
            // Ticks are added in finally, so frames whose inner work throws are still counted in
            // the job's late-update time.
            var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                LateUpdateInner();
            }
            finally
            {
                if (_rendering && _job != null)
                {
                    _job.TLate += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                }
            }
        }

        private void LateUpdateInner()
        {
            // Nothing is posed until the replay is loaded and data exists.
            if (_phase != Phase.Ready || _data == null)
            {
                return;
            }

            // Recorded bone poses are applied first in the frame, before held items are seated and
            // viewmodels placed.
            foreach (var p in _puppets)
            {
                if (p == null || p.Bones.Length == 0 || !p.Seen)
                {
                    continue;
                }

                if (p.CurState?.BoneRot != null)
                {
                    ApplyBones(p);
                }
            }

            foreach (var p in _puppets)
            {
                // The view target's held items are not seated.
                if (p == null || !p.Seen || p.Pickup == null || IsViewTarget(p))
                {
                    continue;
                }

                SeatHeld(p, p.HeldRight, 0);
                SeatHeld(p, p.HeldLeft, 1);
            }

            foreach (var p in _puppets)
            {
                if (p == null || p.Vm.Length == 0)
                {
                    continue;
                }

                // The viewmodel is shown only for the first-person puppet with a recorded, active
                // viewmodel this frame. Hiding runs only once it was shown, so the recorded
                // activations are undone a single time.
                if (InFirstPerson(p) && p.Seen && p.CurState != null && p.CurState.VmPos != null && p.CurState.VmActive)
                {
                    ShowViewmodel(p);
                }
                else if (p.VmShown)
                {
                    HideViewmodel(p);
                }
            }

            // A zero _maskWorld leaves the culling mask and viewmodel cameras untouched.
            if (_cam != null && _maskWorld != 0)
            {
                var me = CurrentLocal();
                // First person follows whether the local puppet's viewmodel is shown: the main
                // camera swaps masks and the viewmodel cameras are on only then.
                var fp = me != null && me.VmShown;
                _cam.cullingMask = fp ? _maskFirstPerson : _maskWorld;

                foreach (var vc in _vmCams)
                {
                    if (vc != null) vc.enabled = fp;
                }

                // Held items move to the viewmodel layer only when a viewmodel camera exists;
                // otherwise every tracked item is returned to layer 0.
                UpdateViewmodelItems(fp && _vmCams.Count > 0 ? me : null);
            }

            var view = CurrentLocal();
            // The HUD is rebound only when the local puppet changes to a non-null one; a null view
            // keeps the old binding.
            if (!ReferenceEquals(view, _hudBoundTo) && view != null)
            {
                _hudBoundTo = view;
                _hud.Bind(_data, view.Go.transform);
            }

            // The HUD shows only when enabled and when the seen local puppet is also the view
            // target.
            if (_hudEnabled && view != null && view.Seen && IsViewTarget(view))
            {
                _hud.Show();
                _hud.Apply(_curFrameIndex);
            }
            else
            {
                _hud.Hide();
            }

            // ViewAt may return no value; post effects receive it along with whether the view is
            // the local player's own.
            var pv = ViewAt(_curFrameIndex);
            _postFx.Apply(view != null && IsViewTarget(view), pv);

            // A VmFov of 1 or less, such as a recorded 0, keeps the current weapon-camera FOV.
            if (pv.HasValue && pv.Value.VmFov > 1f && _vmCams.Count > 0 && _vmCams[0] != null)
            {
                // replayed zoom on the weapon pass
                _vmCams[0].fieldOfView = pv.Value.VmFov;
            }

            ApplyViewmodelStyle(view);

            // Outlines are re-applied only when the setting changes. The slide body is skipped
            // because ShowSlideBody keeps its outline off and restores it when released.
            if (_outlines != Plugin.PlayerOutlines.Value)
            {
                _outlines = Plugin.PlayerOutlines.Value;
                foreach (var p in _puppets)
                {
                    if (p != null && p.Owned && p.Info.IsPlayer && !ReferenceEquals(p, _slideBody))
                    {
                        PuppetFactory.ApplyOutline(p, _outlines);
                    }
                }
            }
        }

        private void ApplyViewmodelStyle(Puppet me)
        {
            // Runs every frame. The projection is reset before the optional mirror so the x-flip
            // never compounds, and mirroring goes through SetMirrored because a negative x scale
            // reverses triangle winding.
            var wc = _weaponCam;
            if (wc == null)
            {
                return;
            }

            if (Plugin.Viewmodel.Value != ViewmodelStyle.Kestrel || !KestrelViewmodels.TryGet(out var s))
            {
                ClearViewmodelStyle();
                return;
            }

            _styled = true;
            wc.transform.localPosition = -s.Offset;
            wc.fieldOfView = s.Fov;
            wc.nearClipPlane = 0.1f;
            wc.farClipPlane = 100f;
            wc.ResetProjectionMatrix();
            if (s.Mirror)
            {
                wc.projectionMatrix *= Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
            }

            SetMirrored(s.Mirror ? wc : null);
            if (s.HideWeapon)
            {
                wc.enabled = false;
            }

            SetArmsHidden(me, s.HideArms);
        }

        private void ClearViewmodelStyle()
        {
            // Mirroring and arm hiding are cleared on each call; the weapon camera gets its saved
            // FOV and clip planes back only once after a styled frame, tracked by _styled.
            SetMirrored(null);
            SetArmsHidden(null, false);
            if (!_styled)
            {
                return;
            }

            _styled = false;
            var wc = _weaponCam;
            if (wc == null)
            {
                return;
            }

            wc.transform.localPosition = Vector3.zero;
            wc.fieldOfView = _weaponFov;
            wc.nearClipPlane = _weaponNear;
            wc.farClipPlane = _weaponFar;
            wc.ResetProjectionMatrix();
        }

        private void SetArmsHidden(Puppet me, bool hide)
        {
            // Turning hiding off is treated as targeting no puppet; when the target is unchanged
            // nothing is done, so repeated frames cost nothing.
            if (!hide)
            {
                me = null;
            }

            if (ReferenceEquals(me, _armsOf))
            {
                return;
            }

            // Renderers hidden for the previous target are re-enabled before the new target's arm
            // renderers are disabled and recorded.
            foreach (var r in _hiddenArms)
            {
                if (r != null) r.enabled = true;
            }
            _hiddenArms.Clear();
            _armsOf = me;

            if (me == null)
            {
                return;
            }

            var arms = F_FpArms?.GetValue(me.Go.GetComponent<PlayerSetup>()) as GameObject[];
            if (arms == null)
            {
                return;
            }

            foreach (var go in arms)
            {
                if (go == null)
                {
                    continue;
                }

                var smr = go.GetComponent<SkinnedMeshRenderer>();
                if (!(smr is null))
                {
                    smr.enabled = false;
                    _hiddenArms.Add(smr);
                }
            }
        }

        private void UpdateViewmodelItems(Puppet holder)
        {
            // Keeps _vmItems as the set of held-item puppets on layer 8. A null holder returns
            // every tracked item to layer 0.
            var right = holder != null ? HeldItem(holder.HeldRight) : null;
            var left  = holder != null ? HeldItem(holder.HeldLeft) : null;

            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (var i = _vmItems.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(_vmItems[i], right) && !ReferenceEquals(_vmItems[i], left))
                {
                    SetItemLayer(_vmItems[i], 0);
                    _vmItems.RemoveAt(i);
                }
            }

            if (right != null && !_vmItems.Contains(right))
            {
                SetItemLayer(right, 8);
                _vmItems.Add(right);
            }

            if (left != null && !_vmItems.Contains(left))
            {
                SetItemLayer(left, 8);
                _vmItems.Add(left);
            }
        }

        private Puppet HeldItem(int idx)
        {
            // Held indices are slots in _puppets; out-of-range values such as −1, a missing object
            // or a puppet that is not owned yield null.
            if (idx < 0 || idx >= _puppets.Length || _puppets[idx]?.Go == null || !_puppets[idx].Owned)
            {
                return null;
            }

            return _puppets[idx];
        }

        private static void SetItemLayer(Puppet item, int layer)
        {
            if (item.Go == null)
            {
                return;
            }

            // Includes inactive children in depth-first order. The loop stops at the first
            // transform tagged "vfx", so it and every transform after it keep their layer.
            foreach (var t in item.Go.GetComponentsInChildren<Transform>(true))
            {
                if (t.tag == "vfx")
                {
                    break;
                }

                t.gameObject.layer = layer;
            }
        }

        private void SetMirrored(Camera c)
        {
            // The global render hooks are added when going from no mirrored camera to one and
            // removed when set back to null, so they are never added twice.
            if (c == _mirrored)
            {
                return;
            }

            if (_mirrored == null)
            {
                Camera.onPreRender += MirrorPre;
                Camera.onPostRender += MirrorPost;
            }

            _mirrored = c;
            if (c == null)
            {
                Camera.onPreRender -= MirrorPre;
                Camera.onPostRender -= MirrorPost;
                // Clears inversion in case a render ended between the two hooks.
                GL.invertCulling = false;
            }
        }

        private void MirrorPre(Camera c)
        {
            // Culling is inverted only while the mirrored camera renders and reset right after, so
            // other cameras draw normally.
            if (c == _mirrored) GL.invertCulling = true;
        }

        private void MirrorPost(Camera c)
        {
            if (c == _mirrored) GL.invertCulling = false;
        }

        private static void ApplyBones(Puppet p)
        {
            var cur = p.CurState;
            // The next state is used only when it has the same bone count; otherwise the current
            // pose is held. With CurAlpha 0.25 a bone sits a quarter of the way from the current
            // to the next rotation.
            var next = p.NextState != null && p.NextState.BoneRot != null && p.NextState.BoneRot.Length == cur.BoneRot.Length ? p.NextState : cur;
            var alpha = p.CurAlpha;
            var isRoot = p.Info.BoneIsRoot;

            // The shorter of the two lengths bounds the loop, so mismatched rigs do not index out
            // of range.
            var n = System.Math.Min(p.Bones.Length, cur.BoneRot.Length);
            for (var i = 0; i < n; i++)
            {
                var bone = p.Bones[i];
                if (bone == null)
                {
                    continue;
                }

                bone.localRotation = Quaternion.Slerp(cur.BoneRot[i], next.BoneRot[i], alpha);
                // Positions are interpolated only for bones flagged as roots; the rest keep their
                // local position.
                if (i < isRoot.Length && isRoot[i])
                {
                    bone.localPosition = Vector3.Lerp(cur.BonePos[i], next.BonePos[i], alpha);
                }
            }
        }

        private void ShowViewmodel(Puppet p)
        {
            var root = p.Vm[0];
            if (root == null)
            {
                return;
            }

            // On first show, the root and the arm objects are activated up the hierarchy and
            // recorded, and the viewmodel drivers are disabled while recorded poses are applied;
            // HideViewmodel undoes both.
            if (!p.VmShown)
            {
                p.VmShown = true;
                Activate(p, root);

                var arms = F_FpArms?.GetValue(p.Go.GetComponent<PlayerSetup>()) as GameObject[];
                if (arms != null)
                {
                    foreach (var go in arms)
                    {
                        if (go != null) Activate(p, go.transform);
                    }
                }

                foreach (var driver in p.VmDrivers)
                {
                    if (driver != null) driver.enabled = false;
                }
            }

            var cur = p.CurState;
            // As for bones, the next state is used only when its viewmodel array matches the
            // current one.
            var next = p.NextState != null && p.NextState.VmPos != null && p.NextState.VmPos.Length == cur.VmPos.Length ? p.NextState : cur;
            var alpha = p.CurAlpha;

            var n = System.Math.Min(p.Vm.Length, cur.VmPos.Length);
            for (var i = 0; i < n; i++)
            {
                var t = p.Vm[i];
                if (t == null)
                {
                    continue;
                }

                var pos = Vector3.Lerp(cur.VmPos[i], next.VmPos[i], alpha);
                var rot = Quaternion.Slerp(cur.VmRot[i], next.VmRot[i], alpha);
                // The first viewmodel transform is placed in world space, the rest relative to
                // their parents.
                if (i == 0)
                {
                    t.SetPositionAndRotation(pos, rot);
                }
                else
                {
                    t.localPosition = pos;
                    t.localRotation = rot;
                }
            }
        }

        private static void Activate(Puppet p, Transform t)
        {
            // Climbs from t up to, but not including, the puppet's parent, so the puppet's own
            // object is included; each inactive object turned on is recorded so only those are
            // turned off later.
            for (; t != null && t != p.Go.transform.parent; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(true);
                    p.VmActivated.Add(t.gameObject);
                }
            }
        }

        private void HideViewmodel(Puppet p)
        {
            p.VmShown = false;
            // Deactivates in reverse of the order Activate recorded, then forgets the list.
            for (var i = p.VmActivated.Count - 1; i >= 0; i--)
            {
                if (p.VmActivated[i] != null) p.VmActivated[i].SetActive(false);
            }
            p.VmActivated.Clear();

            foreach (var driver in p.VmDrivers)
            {
                if (driver != null) driver.enabled = true;
            }
        }

        private void HideItem(int idx)
        {
            // Negative or out-of-range indices mean no held item.
            if (idx < 0 || idx >= _puppets.Length)
            {
                return;
            }

            var item = _puppets[idx];
            if (item?.Go != null && item.Owned)
            {
                item.Go.SetActive(false);
            }
        }

        private bool PointerOverUi()
        {
            if (!_uiVisible)
            {
                return false;
            }

            // Converts the bottom-left pixel position to the top-left, scaled GUI space of the
            // claimed rectangles: with Scale 2 and height 1080, mouse (100, 1000) maps to (50,
            // 40).
            var m = UnityEngine.Input.mousePosition;
            var pt = new Vector2(m.x / Ui.Scale, (Screen.height - m.y) / Ui.Scale);
            foreach (var r in _uiRects)
            {
                if (r.Contains(pt)) return true;
            }

            return false;
        }

        private void OnGUI()
        {
            // Like LateUpdate, GUI time is added to the render job even when drawing throws.
            var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                OnGUIInner();
            }
            finally
            {
                if (_rendering && _job != null)
                {
                    _job.TGui += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                }
            }
        }

        private void OnGUIInner()
        {
            if (!Active)
            {
                return;
            }

            Ui.Begin();
            Ui.EnsureIcons();
            // Lower GUI depth draws on top, so this interface draws over OnGUI callers with higher
            // depth.
            GUI.depth = -1000;
            if (Event.current.type == UnityEngine.EventType.Layout)
            {
                // Claimed rectangles are rebuilt every GUI pass, starting at the Layout event.
                _uiRects.Clear();
            }

            // The finally block keeps Ui.Begin and Ui.End paired on every early return.
            try
            {
                switch (_phase)
                {
                    case Phase.Loading : DrawLoading(); return;
                    case Phase.Ready   : break;
                    default            : return;
                }

                if (_data == null)
                {
                    return;
                }

                // During a render or audio pass only a progress view is drawn and no rectangles
                // are claimed, so PointerOverUi finds none.
                if (_rendering)
                {
                    DrawRenderProgress();
                    return;
                }

                if (_audioPass != null)
                {
                    DrawAudioPassProgress();
                    return;
                }

                if (!_uiVisible)
                {
                    return;
                }

                DrawTimeline();

                // could have vanished mid-draw
                if (!Active || _data == null)
                {
                    return;
                }

                DrawSidePanel();
                if (_renderPanel) DrawRenderPanel();
                if (_help) DrawHelp();
                DrawToast();
            }
            finally
            {
                Ui.End();
            }
        }

        private void Claim(Rect r)
        {
            // Rectangles are recorded during Layout and Repaint, so one may appear twice; the
            // containment test is unaffected.
            if (Event.current.type == UnityEngine.EventType.Layout || Event.current.type == UnityEngine.EventType.Repaint) _uiRects.Add(r);
        }

        private void DrawLoading()
        {
            var panel = new Rect(Ui.W / 2 - 190, Ui.H / 2 - 46, 380, 92);
            Ui.Panel(panel, 0);
            Ui.Text(new Rect(panel.x + 24, panel.y + 14, panel.width - 48, 28), "Loading replay".ToUpperInvariant(), 18, null, true);
            Ui.Text(new Rect(panel.x + 24, panel.y + 40, panel.width - 48, 20), _meta != null ? _meta.Scene : "", 12, Ui.Dim);

            var bar = new Rect(panel.x + 24, panel.y + 68, panel.width - 48, 4);
            Ui.Fill(bar, Ui.Wash(0.08f));
            // p cycles from −0.3 to 1.0 every 1.625 seconds. At p = 0.9 the segment starts at 90%
            // of the bar and is 10% wide; for negative p it stays at the left edge, 30% wide.
            var p = Mathf.Repeat(UnityEngine.Time.unscaledTime * 0.8f, 1.3f) - 0.3f;
            Ui.Fill(new Rect(bar.x + bar.width * Mathf.Clamp01(p), bar.y, bar.width * Mathf.Clamp(0.3f, 0f, 1f - Mathf.Clamp01(p)), 4), Ui.Accent);
        }

        private void DrawToast()
        {
            if (_toast == null || UnityEngine.Time.unscaledTime >= _toastUntil)
            {
                return;
            }

            // Alpha is 1 until the last third of a second, then fades linearly to 0.
            var fade = Mathf.Clamp01((_toastUntil - UnityEngine.Time.unscaledTime) * 3f);
            // Width is the text plus 60 pixels, capped at 40 less than the screen width.
            var w = Mathf.Min(Ui.Measure(_toast, 14, true) + 60, Ui.W - 40);
            var r = new Rect(Ui.W / 2 - w / 2, 18, w, 38);

            var old = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new Color(1f, 1f, 1f, fade);
            Ui.Slant(r, new Color(0f, 0f, 0f, 0.95f), Ui.SlantTan);
            Ui.Slant(new Rect(r.x + 10, r.y + 10, 7, r.height - 20), Ui.Accent, Ui.SlantTan);
            Ui.Text(new Rect(r.x + 28, r.y, r.width - 40, r.height), _toast, 14, Ui.Bright, true);
            UnityEngine.GUI.color = old;
        }

        /// <summary>
        /// A negative _zoomEnd means no zoom, so the timeline view spans the whole replay.
        /// </summary>
        private float ViewStart => _zoomEnd < 0f ? 0f : _zoomStart;

        private float ViewEnd => _zoomEnd < 0f ? _data.Duration : _zoomEnd;
    }
}
