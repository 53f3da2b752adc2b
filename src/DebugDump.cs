/*
 * Writes a text snapshot of the object hierarchy to a timestamped file in the replay folder
 * whenever the dump key is pressed. While a client is connected and no replay is running, it lists
 * root canvases, then the local player's cameras, then each root spawned network object with its
 * hierarchy. Otherwise it walks the active scene's root objects. Any exception is logged, and no
 * file is written in that case.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Streplay;

internal sealed class DebugDump : MonoBehaviour
{
    private void Update()
    {
        if (!Plugin.DumpKey.Value.IsDown()) { return; }
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Scene: {0}  replay={1}  time={2}", SceneManager.GetActiveScene().name, ReplayPlayer.Active, DateTime.Now));
            var cm = InstanceFinder.ClientManager;
            // The network listing is used only for a started client outside replay. Every other
            // state falls back to a plain scene walk.
            if (!ReplayPlayer.Active && cm != null && cm.Started)
            {
                DumpCanvases(sb);
                var lp = Settings.Instance != null ? Settings.Instance.localPlayer : null;
                var ps = lp != null ? lp.GetComponent<PlayerSetup>() : null;
                if (ps != null)
                {
                    // Reads a non-public field by reflection. The result is null if the field is
                    // absent or not a Camera array, and then the camera lines are skipped.
                    var cams = HarmonyLib.AccessTools.Field(typeof(PlayerSetup), "cameras")?.GetValue(ps) as Camera[];
                    if (cams != null)
                    {
                        for (int ci = 0; ci < cams.Length; ci++)
                        {
                            if (cams[ci] != null)
                                sb.AppendLine(string.Format("player camera[{0}] {1} enabled={2} fov={3} depth={4} ", ci, cams[ci].name, cams[ci].enabled, cams[ci].fieldOfView, cams[ci].depth)
                                    + string.Format("clear={0} mask={1:X8} near={2} path={3}", cams[ci].clearFlags, cams[ci].cullingMask, cams[ci].nearClipPlane, Recorder.ScenePath(cams[ci].transform)));
                        }
                    }
                }
                // Only parentless network objects are listed, because nested ones already appear
                // in their parent's recursive Dump. Sorting by ObjectId keeps the order stable
                // between dumps.
                foreach (var n in cm.Objects.Spawned.Values
                    .Where(n => n != null && n.ParentNetworkObject == null)
                    .OrderBy(n => n.ObjectId))
                {
                    sb.AppendLine(string.Format("=== #{0} {1} prefab={2}:{3} scene={4} owner={5}", n.ObjectId, n.name, n.SpawnableCollectionId, n.PrefabId, Net.SceneId(n), n.IsOwner));
                    Dump(sb, n.transform, 1);
                }
            }
            else
            {
                foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
                    Dump(sb, root.transform, 0);
            }
            // The timestamp has one-second resolution, so two dumps within the same second
            // overwrite each other.
            string p = Path.Combine(Plugin.ReplayFolder.Value, "dump_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");
            File.WriteAllText(p, sb.ToString());
            Plugin.Log.LogInfo("Wrote " + p);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Dump failed: {e}");
        }
    }

    // Root canvases are not network objects, so they are listed separately.
    private static void DumpCanvases(StringBuilder sb)
    {
        // This search also returns assets that are not in a scene. The scene.IsValid check drops
        // those, and nested canvases are skipped too.
        foreach (var c in Resources.FindObjectsOfTypeAll<Canvas>())
        {
            if (c == null || !c.gameObject.scene.IsValid() || !c.isRootCanvas) { continue; }
            // Passing true counts inactive children as well.
            int graphics = c.GetComponentsInChildren<Graphic>(true).Length;
            int groups = c.GetComponentsInChildren<CanvasGroup>(true).Length;
            sb.AppendLine(string.Format("canvas {0} scene={1} active={2} ", Recorder.ScenePath(c.transform), c.gameObject.scene.name, c.isActiveAndEnabled)
                + string.Format("mode={0} cam={1} order={2} graphics={3} groups={4}", c.renderMode, c.worldCamera != null ? c.worldCamera.name : "-", c.sortingOrder, graphics, groups));
        }
        sb.AppendLine();
    }

    private static void Dump(StringBuilder sb, Transform t, int depth)
    {
        // Nodes deeper than 14 levels, and everything below them, are left out.
        if (depth > 14) { return; }
        // Transform is excluded from the list. Null entries are dropped, and disabled Behaviours
        // are tagged "(off)".
        var comps = t.GetComponents<Component>().Where(c => c != null && c is not Transform).Select(c => c is Behaviour b && !b.enabled ? c.GetType().Name + "(off)" : c.GetType().Name);
        sb.Append(' ', depth * 2).Append(t.gameObject.activeSelf ? "" : "[inactive] ").Append(t.name)
          .Append(" layer=").Append(t.gameObject.layer).Append("  ").AppendLine(string.Join(", ", comps));
        for (int i = 0; i < t.childCount; i++) { Dump(sb, t.GetChild(i), depth + 1); }
    }
}
