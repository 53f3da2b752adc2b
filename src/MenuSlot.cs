using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Streplay
{
	// Locates the renderer named "lobbyname", the camera that draws it and, if that camera
	// renders to a texture, the RawImage showing it, and projects it to a screen rectangle.
	internal static class MenuSlot
	{
		const string Name = "lobbyname";
		private static Renderer _slot;
		private static Camera _cam;
		// The UI image showing the camera's render texture, if any
		private static RawImage _image;
		private static float _nextLookup;

		// Slot bounds projected through the slot's own rendering camera into viewport space.
		// The camera renders to a texture (RawImage) or straight to the screen.
		public static Rect? ScreenRect()
		{
			if (!Find()) return null;
			if (!_slot.enabled || !_slot.gameObject.activeInHierarchy || !_cam.isActiveAndEnabled) return null;
			if (_image != null && !_image.isActiveAndEnabled) return null;

			var b = _slot.bounds;
			// Seeded inverted (min 1, max 0) so the first corner sets both bounds.
			float minX = 1, minY = 1, maxX = 0, maxY = 0;
			for (int i = 0; i < 8; i++)
			{
				var corner = b.center + Vector3.Scale(b.extents, new Vector3(
					(i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
				var v = _cam.WorldToViewportPoint(corner);
				// A corner at or behind the camera plane projects to meaningless coordinates, so
				// the whole rect is dropped.
				if (v.z <= 0) return null; // straddling/behind the camera
				minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
				minY = Mathf.Min(minY, v.y); maxY = Mathf.Max(maxY, v.y);
			}

			// Viewport -> screen pixels: the rect of the image the camera's texture is drawn in,
			// or the whole screen when the camera renders to the screen.
			var view = new Rect(0, 0, Screen.width, Screen.height);
			if (_image != null)
			{
				var c = new Vector3[4];
				_image.rectTransform.GetWorldCorners(c);
				// GetWorldCorners returns bottom-left, top-left, top-right, bottom-right; 0 and 2
				// are opposite corners. These are taken as screen pixels, so this holds for a
				// screen-space overlay canvas.
				view = Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
			}
			float left = view.x + minX * view.width, right = view.x + maxX * view.width;
			float bottom = view.y + minY * view.height, top = view.y + maxY * view.height;
			// Viewport y grows upward and Rect y here downward, so y is flipped: on a 1080-high
			// screen, top 800 and bottom 700 become yMin 280 and yMax 380.
			var r = Rect.MinMaxRect(left, Screen.height - top, right, Screen.height - bottom);

			// Crop to the panel's interior.
			var inner = Rect.MinMaxRect(
				r.x + r.width * 0.075f, r.y + r.height * 0.45f,
				r.x + r.width * 0.955f, r.y + r.height * 0.78f);
			// Rejects rects under 20x8 px, off screen, or wider than 60% or taller than 20% of the
			// screen.
			bool ok = inner.width > 20 && inner.height > 8
				&& inner.xMin >= 0 && inner.yMin >= 0 && inner.xMax <= Screen.width && inner.yMax <= Screen.height
				&& inner.width < Screen.width * 0.6f && inner.height < Screen.height * 0.2f; // sanity
			return ok ? inner : (Rect?)null;
		}

		internal static string Diag()
		{
			var found = Find();
			return $"found={found} "
				+ $"slot={(_slot ? $"{_slot.name} enabled={_slot.enabled} active={_slot.gameObject.activeInHierarchy} bounds={_slot.bounds}" : "null")} "
				+ $"cam={(_cam ? $"{_cam.name} active={_cam.isActiveAndEnabled} rt={(_cam.targetTexture ? _cam.targetTexture.name : "screen")}" : "null")} "
				+ $"image={(_image ? $"{Recorder.ScenePath(_image.transform)} active={_image.isActiveAndEnabled}" : "null")} "
				+ $"rect={ScreenRect()}";
		}

		/// <summary>
		/// Unlike ScreenRect, this doesn't check _slot.enabled, so a disabled renderer stays cached
		/// and ScreenRect just returns null.
		/// </summary>
		private static bool Live() =>
			_slot != null && _slot.gameObject.activeInHierarchy
				&& _cam != null && _cam.isActiveAndEnabled
				&& (_image == null || _image.isActiveAndEnabled);

		// Resolve the slot's renderer/camera/image lazily, and keep them until they go stale
		// (deactivated, destroyed). Lookups walk every renderer, so only retry once a second
		// while nothing is found.
		private static bool Find()
		{
			if (Live()) return true;
			if (Time.unscaledTime < _nextLookup) return false;
			// The throttle is set before searching, so a failed search isn't retried for one
			// second of unscaled time, even while the game is paused.
			_nextLookup = Time.unscaledTime + 1;
			_slot = null; _cam = null; _image = null;

			foreach (var r in Resources.FindObjectsOfTypeAll<Renderer>())
			{
				if (r == null || r.name != Name) continue;
				// FindObjectsOfTypeAll also returns prefabs and other assets, which have no valid
				// scene.
				if (!r.gameObject.scene.IsValid()) continue; // asset, not in a scene
				if (!r.gameObject.activeInHierarchy) continue;

				// The camera whose culling mask includes the slot's layer draws it; prefer
				// cameras that render to a texture.
				int layer = 1 << r.gameObject.layer;
				var cam = Resources.FindObjectsOfTypeAll<Camera>()
					.Where(c => c != null && c.isActiveAndEnabled && (c.cullingMask & layer) != 0)
					.OrderByDescending(c => c.targetTexture != null)
					.FirstOrDefault();
				if (cam == null) continue;

				// If no RawImage shows the texture, _image stays null and the rect is mapped to
				// the whole screen.
				_image = cam.targetTexture == null ? null
					: Resources.FindObjectsOfTypeAll<RawImage>()
						.FirstOrDefault(i => i != null && i.isActiveAndEnabled && i.texture == cam.targetTexture);

				_slot = r; _cam = cam;
				return true;
			}
			return false;
		}
	}
}
