using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Streplay;

/// <summary>
/// Post-processing of the replay cameras. Each replay camera gets its native twin's layer; the
/// recorded lens distortion and saturation are replayed on the scene's volumes while the view is
/// the recording player's; the game's own motion blur can be switched off for a render.
/// Dispose puts everything back. Every member is safe to call when Setup never ran.
/// </summary>
internal sealed class ReplayPostFx
{
    // The layer's resources are only reachable through its private field; Init sets them.
    static readonly FieldInfo F_Resources = AccessTools.Field(typeof(PostProcessLayer), "m_Resources");

    /// <summary>A layer that was on a replay camera before Setup, with the settings it had.</summary>
    sealed class Kept
    {
        public PostProcessLayer Layer;
        public LayerMask VolumeLayer;
        public Transform VolumeTrigger;
        public PostProcessLayer.Antialiasing Aa;
        public PostProcessResources Res;
    }

    readonly List<PostProcessLayer> _added = new();
    readonly List<Kept> _kept = new();
    // The scene's lens distortion and colour grading settings, with the values they had.
    readonly List<(LensDistortion Fx, float Was)> _lens = new();
    readonly List<(ColorGrading Fx, float Was)> _grading = new();
    readonly List<MotionBlur> _blurOff = new();

    /// <summary>The native main camera's post-processing resources (null before Setup).</summary>
    public PostProcessResources Resources { get; private set; }

    /// <summary>Gives each replay camera the layer of its native twin, and finds the settings Apply drives.</summary>
    public void Setup(List<(Camera Native, Camera Clone)> pairs)
    {
        foreach (var (native, clone) in pairs)
        {
            var src = native != null ? native.GetComponent<PostProcessLayer>() : null;
            if (src == null || clone == null) continue;
            var res = F_Resources?.GetValue(src) as PostProcessResources;
            if (Resources == null) Resources = res;
            var dst = clone.GetComponent<PostProcessLayer>();
            if (dst == null)
            {
                dst = clone.gameObject.AddComponent<PostProcessLayer>();
                _added.Add(dst);
            }
            else _kept.Add(new Kept { Layer = dst, VolumeLayer = dst.volumeLayer, VolumeTrigger = dst.volumeTrigger, Aa = dst.antialiasingMode, Res = F_Resources?.GetValue(dst) as PostProcessResources });
            dst.volumeLayer = src.volumeLayer;
            // A trigger on the native camera itself follows the replay camera instead.
            dst.volumeTrigger = src.volumeTrigger == native.transform ? clone.transform : src.volumeTrigger;
            dst.antialiasingMode = src.antialiasingMode;
            if (res != null) dst.Init(res);
        }

        foreach (var p in Profiles())
        {
            if (p.TryGetSettings(out LensDistortion lens)) _lens.Add((lens, lens.intensity.value));
            if (p.TryGetSettings(out ColorGrading grading)) _grading.Add((grading, grading.saturation.value));
        }
    }

    /// <summary>
    /// The recorded lens distortion and saturation while the view is the recording player's;
    /// neutral (0) for any other view or before the first recorded view state.
    /// </summary>
    public void Apply(bool isRecordingPlayersView, ViewState? view)
    {
        float lens = isRecordingPlayersView && view.HasValue ? view.Value.Lens : 0f;
        float saturation = isRecordingPlayersView && view.HasValue ? view.Value.Saturation : 0f;
        foreach (var (fx, _) in _lens) if (fx != null) fx.intensity.value = lens;
        foreach (var (fx, _) in _grading) if (fx != null) fx.saturation.value = saturation;
    }

    /// <summary>Switches the game's own motion blur off (true) for a render, and back on (false) after it.</summary>
    public void SuppressMotionBlur(bool suppress)
    {
        if (suppress)
        {
            foreach (var p in Profiles())
                if (p.TryGetSettings(out MotionBlur blur) && blur.enabled.value)
                {
                    blur.enabled.value = false;
                    _blurOff.Add(blur);
                }
            return;
        }
        foreach (var blur in _blurOff) if (blur != null) blur.enabled.value = true;
        _blurOff.Clear();
    }

    /// <summary>Undoes Setup, Apply and SuppressMotionBlur, ready for the next Setup.</summary>
    public void Dispose()
    {
        SuppressMotionBlur(false);
        foreach (var (fx, was) in _lens) if (fx != null) fx.intensity.value = was;
        foreach (var (fx, was) in _grading) if (fx != null) fx.saturation.value = was;
        _lens.Clear();
        _grading.Clear();
        foreach (var l in _added) if (l != null) Object.Destroy(l);
        _added.Clear();
        foreach (var k in _kept)
        {
            if (k.Layer == null) continue;
            k.Layer.volumeLayer = k.VolumeLayer;
            k.Layer.volumeTrigger = k.VolumeTrigger;
            k.Layer.antialiasingMode = k.Aa;
            if (k.Res != null) k.Layer.Init(k.Res);
        }
        _kept.Clear();
        Resources = null;
    }

    /// <summary>The profiles of the volumes in loaded scenes (prefabs excluded), each once.</summary>
    static IEnumerable<PostProcessProfile> Profiles() =>
        UnityEngine.Resources.FindObjectsOfTypeAll<PostProcessVolume>()
            .Where(v => v != null && v.gameObject.scene.IsValid() && v.sharedProfile != null)
            .Select(v => v.sharedProfile)
            .Distinct();
}
