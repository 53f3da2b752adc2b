/*
 * Looks up another BepInEx plugin by its GUID through the chainloader and reads its viewmodel
 * settings from the public entries of its config, so replays can draw the viewmodel the same way.
 * Installed does the lookup once and caches the result. TryGet calls Installed first, then copies
 * the current entry values into a Settings snapshot, so config changes show up on the next call.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Streplay
{
	// Minimal Viewmodels Reborn keeps its settings private, but its config entries are public.
	// Read the viewmodel look straight from its config so replays can use the same one.
	internal static class KestrelViewmodels
	{
		private const string Guid = "kestrel.straftat.minimalviewmodels";
		/// <summary>
		/// _looked makes the lookup run only once. After that, a non-null _fov alone marks success.
		/// </summary>
		private static bool _looked;
		private static ConfigEntry<bool> _hideWeapon, _hideArms, _mirror;
		private static ConfigEntry<float> _fov, _x, _y, _z;

		internal static bool Installed
		{
			get
			{
				if (_looked) return _fov != null;
				_looked = true;
				// If the plugin isn't loaded or has no instance, the cached answer stays false for
				// the rest of the session.
				if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return false;
				var c = info.Instance.Config;

				// Every entry must exist with these sections, keys and value types. The && chain
				// stops at the first miss, so some out fields may already be set when it fails.
				if (c.TryGetEntry("Viewmodels.Visibility", "Invisible Viewmodels", out _hideWeapon)
					&& c.TryGetEntry("Viewmodels.Visibility", "Invisible Arms", out _hideArms)
					&& c.TryGetEntry("Viewmodels.Visibility", "Mirror Viewmodel", out _mirror)
					&& c.TryGetEntry("Viewmodels.Visibility", "Viewmodel FOV", out _fov)
					&& c.TryGetEntry("Viewmodels.Offset", "Viewmodel X Offset", out _x)
					&& c.TryGetEntry("Viewmodels.Offset", "Viewmodel Y Offset", out _y)
					&& c.TryGetEntry("Viewmodels.Offset", "Viewmodel Z Offset", out _z))
				{
					Plugin.Log.LogInfo($"Kestrel's Minimal Viewmodels Reborn {info.Metadata.Version} found: its viewmodel can be used in replays");
					return true;
				}
				Plugin.Log.LogWarning($"Kestrel's Minimal Viewmodels Reborn {info.Metadata.Version} has settings this version of STREPLAY doesn't know; replays use the default viewmodel");
				// Partial matches can leave _fov set. Clearing it is what makes later Installed
				// calls return false.
				_fov = null;
				return false;
			}
		}

		internal struct Settings
		{
			public bool HideWeapon, HideArms, Mirror;
			public float Fov;
			public Vector3 Offset;
		}

		internal static bool TryGet(out Settings s)
		{
			// On failure s stays default: all flags false, Fov 0 and Offset zero.
			s = default;
			if (!Installed) return false;
			s.HideWeapon = _hideWeapon.Value;
			s.HideArms = _hideArms.Value;
			s.Mirror = _mirror.Value;
			s.Fov = _fov.Value;
			s.Offset = new Vector3(_x.Value, _y.Value, _z.Value);
			return true;
		}
	}
}
