// Stand-in for Unity's canvas and uGUI components (UnityEngine.UI) and EventSystems (engine stand-in: component state and rect maths; nothing is drawn).
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f, scaleFactor = 1f;
        public int sortingOrder;

        /// <summary>The topmost Canvas among this one and its ancestors.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public bool isRootCanvas => rootCanvas == this;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull;

        /// <summary>The product of the alphas of the enabled CanvasGroups on this object and its ancestors.</summary>
        public float GetInheritedAlpha()
        {
            float a = 1f;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled) a *= g.alpha;
            }
            return a;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The rect's world corners are taken as screen pixels (no camera: an overlay canvas) or projected
        /// through the camera; the point is inside when it lies on the same side of all four edges.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            float[] x = new float[4], y = new float[4];
            for (int i = 0; i < 4; i++)
            {
                var v = cam == null ? c[i] : cam.WorldToViewportPoint(c[i]);
                x[i] = cam == null ? v.x : v.x * cam.pixelWidth;
                y[i] = cam == null ? v.y : v.y * cam.pixelHeight;
            }
            int side = 0;
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                int s = Math.Sign((x[j] - x[i]) * (screenPoint.y - y[i]) - (y[j] - y[i]) * (screenPoint.x - x[i]));
                if (s == 0) continue;
                if (side == 0) side = s;
                else if (s != side) return false;
            }
            return side != 0;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultMaterial;
        public Color color = new(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;

        public static Material defaultGraphicMaterial =>
            defaultMaterial != null ? defaultMaterial : defaultMaterial = new Material { name = "Default UI Material", shader = Shader.Find("UI/Default") };

        public Material materialForRendering => defaultGraphicMaterial;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>The nearest Canvas above (or on) this object.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>Added on first use (Unity requires one next to every Graphic).</summary>
        public CanvasRenderer canvasRenderer
        {
            get
            {
                var r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Sprite sprite;
        public Type type;
        public float fillAmount = 1f;
        public bool preserveAspect;
        public Sprite overrideSprite => sprite;
        public override Texture mainTexture => sprite != null && sprite.texture != null ? sprite.texture : base.mainTexture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public override Texture mainTexture => texture != null ? texture : base.mainTexture;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }
}
