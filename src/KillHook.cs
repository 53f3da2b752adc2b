using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Streplay
{
	internal static class KillHook
	{
		public static void Apply(Harmony harmony)
		{
			var post = new HarmonyMethod(typeof(KillHook).GetMethod(nameof(Kill), BindingFlags.Static | BindingFlags.NonPublic));

			// Every weapon subclass overrides KillShockWave; patch only the ones declared on
			// the subclass itself (DeclaredOnly), so the inherited base method isn't patched
			// once per subclass.
			var asm = typeof(FirstPersonController).Assembly;
			System.Type[] types;
			// If some types fail to load, the ones that did load are still scanned.
			try { types = asm.GetTypes(); }
			catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

			int n = 0;
			foreach (var t in types)
			{
				// Only a parameterless instance overload declared on the type itself matches;
				// overloads with parameters are ignored.
				var m = t.GetMethod("KillShockWave", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
				if (m == null || m.IsAbstract || m.ContainsGenericParameters) continue;
				// One failing subclass is logged and skipped, so the others stay hooked.
				try { harmony.Patch(m, postfix: post); n++; }
				catch (System.Exception e) { Plugin.Log.LogWarning($"Kill detection: couldn't hook {t.Name}.KillShockWave: {e.Message}"); }
			}

			// Kills counted through Settings also reach the same postfix, so a kill seen on both
			// paths calls OnLocalKill twice.
			harmony.Patch(AccessTools.Method(typeof(Settings), nameof(Settings.IncreaseKillsAmount)), postfix: post);
			Plugin.Log.LogInfo($"Kill detection on {n} weapon kill paths");
		}

		// Kills are only reported to the recorder while no replay is being played back.
		private static void Kill()
		{
			if (!ReplayPlayer.Active) Recorder.Instance?.OnLocalKill();
		}
	}
}
