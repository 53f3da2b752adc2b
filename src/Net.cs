/*
 * Keeps two values that are resolved lazily and cached for replays: a delegate to FishNet's
 * NetworkObject.SceneId getter, found by reflection through Harmony's AccessTools, and Unity's
 * DontDestroyOnLoad scene.
 */
using FishNet.Object;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Scene = UnityEngine.SceneManagement.Scene;

namespace Streplay
{
	internal static class Net
	{
		// FishNet's scene-object identity, read through the SceneId property getter
		private static Func<NetworkObject, ulong> _getSceneId;
		private static bool _sceneIdLooked;

		private static Func<NetworkObject, ulong> GetSceneId
		{
			get
			{
				// The lookup runs only once. If it failed, later calls return null without logging
				// again.
				if (_sceneIdLooked) return _getSceneId;
				_sceneIdLooked = true;
				try
				{
					var p = AccessTools.PropertyGetter(typeof(NetworkObject), "SceneId");
					// A null target gives an open instance delegate, so one delegate serves any
					// NetworkObject passed in.
					if (p != null) _getSceneId = AccessTools.MethodDelegate<Func<NetworkObject, ulong>>(p, null, true);
				}
				catch (Exception e) { Plugin.Log.LogWarning($"NetworkObject.SceneId not found (FishNet changed?): {e.Message}"); }
				if (_getSceneId == null) Plugin.Log.LogWarning("NetworkObject.SceneId not found: map objects won't be matched in replays");
				return _getSceneId;
			}
		}

		public static ulong SceneId(NetworkObject nob)
		{
			// Returns 0 both for a null object and when the getter couldn't be resolved.
			if (nob == null || GetSceneId == null) return 0;
			return GetSceneId(nob);
		}

		private static Scene _ddol;

		// The DontDestroyOnLoad scene is found through a temporary probe object moved into it
		public static Scene DdolScene()
		{
			// A default Scene is invalid, so the first call creates the probe and later calls
			// reuse the cached scene.
			if (_ddol.IsValid()) return _ddol;
			var go = new GameObject("Streplay DDOL probe");
			UnityEngine.Object.DontDestroyOnLoad(go);
			_ddol = go.scene;
			// Destroy is deferred to the end of the frame, and the Scene value was copied before
			// it runs.
			UnityEngine.Object.Destroy(go);
			return _ddol;
		}
	}
}
