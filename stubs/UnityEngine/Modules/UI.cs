// Stand-in for the Unity engine's UI system: Canvas, CanvasGroup, RectTransform and
// RectTransformUtility (UnityEngine) and the UnityEngine.UI components, written for this project.
// Nothing is drawn. RectTransform lays rectangles out plainly on a 1920x1080 screen: a root canvas
// fills the screen, a child's rect follows from its anchors, pivot, sizeDelta and anchoredPosition
// within its parent's rect.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] int m_SortingOrder;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] bool m_PixelPerfect;
        [SerializeField] float m_PlaneDistance = 100f;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public bool pixelPerfect { get => m_PixelPerfect; set => m_PixelPerfect = value; }
        public float planeDistance { get => m_PlaneDistance; set => m_PlaneDistance = value; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public Rect pixelRect => new Rect(0f, 0f, Camera.ScreenWidth, Camera.ScreenHeight);

        /// <summary>True when no ancestor holds a Canvas.</summary>
        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// Empty in this stub, so nothing is rebuilt and nothing runs. In Unity this call forces
        /// layout and canvas updates on all canvases.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_AnchorMin; set => Relayout(() => m_AnchorMin = value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => Relayout(() => m_AnchorMax = value); }
        public Vector2 pivot { get => m_Pivot; set => Relayout(() => m_Pivot = value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => Relayout(() => m_SizeDelta = value); }

        /// <summary>Position of the pivot relative to the anchor reference point in the parent's rect.</summary>
        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 local = localPosition;
                Vector2 reference = AnchorReference();
                return new Vector2(local.x - reference.x, local.y - reference.y);
            }
            set
            {
                Vector2 reference = AnchorReference();
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z);
            }
        }

        public Vector3 anchoredPosition3D
        {
            get { Vector2 a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); Vector3 l = localPosition; l.z = value.z; localPosition = l; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot));
                Vector2 position = anchoredPosition;
                sizeDelta = m_SizeDelta - offset;
                anchoredPosition = position + Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot));
                Vector2 position = anchoredPosition;
                sizeDelta = m_SizeDelta + offset;
                anchoredPosition = position + Vector2.Scale(offset, m_Pivot);
            }
        }

        /// <summary>The rectangle in local space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentRect().size;
            Vector2 next = m_SizeDelta;
            if (axis == Axis.Horizontal) next.x = size - parentSize.x * (m_AnchorMax.x - m_AnchorMin.x);
            else next.y = size - parentSize.y * (m_AnchorMax.y - m_AnchorMin.y);
            sizeDelta = next;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            bool far = edge == Edge.Right || edge == Edge.Top;
            float anchor = far ? 1f : 0f;
            Vector2 min = m_AnchorMin, max = m_AnchorMax, delta = m_SizeDelta, position = anchoredPosition;
            if (horizontal) { min.x = max.x = anchor; delta.x = size; position.x = far ? -inset - size * (1f - m_Pivot.x) : inset + size * m_Pivot.x; }
            else { min.y = max.y = anchor; delta.y = size; position.y = far ? -inset - size * (1f - m_Pivot.y) : inset + size * m_Pivot.y; }
            anchorMin = min; anchorMax = max; sizeDelta = delta; anchoredPosition = position;
        }

        /// <summary>
        /// This stub indexes the array directly, so a null or shorter array throws. Unity instead
        /// logs an error and returns when the array is null or holds fewer than four elements.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        /// <summary>
        /// Empty in this stub, because the rect is derived on every read. In Unity this call
        /// recalculates the rect transforms immediately.
        /// </summary>
        public void ForceUpdateRectTransforms() { }

        internal bool IsRootCanvas
        {
            get
            {
                if (GetComponent<Canvas>() == null) return false;
                for (Transform t = parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        /// <summary>
        /// The parent's rect; a plain Transform holding (or under) a Canvas counts as the whole
        /// screen centred on it, any other plain parent as an empty rect.
        /// </summary>
        Rect ParentRect()
        {
            if (parent is RectTransform p) return p.rect;
            if (UnderCanvas(parent)) return new Rect(-Camera.ScreenWidth / 2f, -Camera.ScreenHeight / 2f, Camera.ScreenWidth, Camera.ScreenHeight);
            return new Rect(0f, 0f, 0f, 0f);
        }

        static bool UnderCanvas(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) return true;
            return false;
        }

        Vector2 Size()
        {
            if (IsRootCanvas) return new Vector2(Camera.ScreenWidth, Camera.ScreenHeight);
            Vector2 parentSize = ParentRect().size;
            return new Vector2(parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        /// <summary>Where the anchors put the pivot, in the parent's local space.</summary>
        Vector2 AnchorReference()
        {
            if (IsRootCanvas) return Vector2.zero;
            Rect p = ParentRect();
            return new Vector2(p.xMin + p.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                p.yMin + p.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }

        /// <summary>Changes layout values keeping the anchored positions of this rect and every rect below it.</summary>
        void Relayout(Action change)
        {
            var kept = new List<(RectTransform, Vector2)>();
            Collect(this, kept);
            change();
            foreach (var (rt, position) in kept) rt.anchoredPosition = position;
        }

        static void Collect(RectTransform rt, List<(RectTransform, Vector2)> kept)
        {
            kept.Add((rt, rt.anchoredPosition));
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform child) Collect(child, kept);
        }

        /// <summary>The pivot's screen position; a root canvas covers the whole screen.</summary>
        internal Vector2 ScreenPivot()
        {
            if (IsRootCanvas) { Rect r = rect; return new Vector2(-r.x, -r.y); }
            if (parent is RectTransform p)
            {
                Vector2 pivotOfParent = p.ScreenPivot();
                Vector3 local = localPosition;
                return new Vector2(pivotOfParent.x + local.x, pivotOfParent.y + local.y);
            }
            if (UnderCanvas(parent))
            {
                Vector3 offset = localPosition;
                return new Vector2(Camera.ScreenWidth / 2f + offset.x, Camera.ScreenHeight / 2f + offset.y);
            }
            Vector3 world = position;
            return new Vector2(world.x, world.y);
        }

        /// <summary>The rectangle in screen pixels (origin at the lower left).</summary>
        internal Rect ScreenRect()
        {
            Vector2 at = ScreenPivot();
            Rect r = rect;
            return new Rect(at.x + r.x, at.y + r.y, r.width, r.height);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => rect != null && rect.ScreenRect().Contains(screenPoint);

        /// <summary>
        /// The camera is ignored here and the screen rect is computed flat. In Unity the camera
        /// projects the rect for Screen Space - Camera and World Space canvases.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => RectangleContainsScreenPoint(rect, screenPoint);

        /// <summary>
        /// Both the camera and the padding offset are ignored, so the tested rect is never grown or
        /// shrunk by the offset, unlike in Unity.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
            => RectangleContainsScreenPoint(rect, screenPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // This stub simply subtracts the pivot's screen position, ignoring the camera and any
            // rotation or scale. It gives true for every non-null rect. Unity projects the point
            // onto the rect's plane and returns false when it cannot.
            localPoint = rect == null ? Vector2.zero : screenPoint - rect.ScreenPivot();
            return rect != null;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            bool ok = ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            worldPoint = ok ? rect.TransformPoint(new Vector3(local.x, local.y, 0f)) : Vector3.zero;
            return ok;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        /// <summary>
        /// The rect comes back unchanged, even on a pixelPerfect canvas. Unity snaps it to whole
        /// pixels there.
        /// </summary>
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public virtual Material materialForRendering => m_Material;
        public virtual Texture mainTexture => null;
        public Vector4 raycastPadding { get; set; }
        public int depth => -1;
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// A new Material is built on every read. Unity returns one shared default UI material.
        /// </summary>
        public static Material defaultGraphicMaterial => new Material(Shader.Find("UI/Default"));

        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }
        /// <summary>
        /// Both cross-fades are empty, so color and alpha never change over time. Unity tweens the
        /// CanvasRenderer's color or alpha toward the target.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;
        [SerializeField] bool m_UseSpriteMesh;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get; set; }
        public Sprite activeSprite => overrideSprite != null ? overrideSprite : m_Sprite;
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public bool fillCenter { get => m_FillCenter; set => m_FillCenter = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get => m_FillClockwise; set => m_FillClockwise = value; }
        public int fillOrigin { get => m_FillOrigin; set => m_FillOrigin = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = value; }
        public bool useSpriteMesh { get => m_UseSpriteMesh; set => m_UseSpriteMesh = value; }
        public bool hasBorder => activeSprite != null && activeSprite.border.sqrMagnitude > 0f;
        public override Texture mainTexture => activeSprite != null ? activeSprite.texture : null;

        public override void SetNativeSize()
        {
            Sprite s = activeSprite;
            RectTransform rt = rectTransform;
            if (s == null || rt == null) return;
            rt.anchorMax = rt.anchorMin;
            // The sprite's rect is copied in raw pixels. Unity divides it by the image's pixels
            // per unit, which comes from the sprite's pixelsPerUnit, the canvas reference pixels
            // per unit and pixelsPerUnitMultiplier. The sizes therefore differ unless that ratio
            // is 1.
            rt.sizeDelta = new Vector2(s.rect.width, s.rect.height);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
        public override Texture mainTexture => m_Texture;
    }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] bool m_RichText = true;
        [SerializeField] bool m_BestFit;
        [SerializeField] int m_MinSize = 10, m_MaxSize = 40;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow;
        [SerializeField] VerticalWrapMode m_VerticalOverflow;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public FontStyle fontStyle { get => m_FontStyle; set => m_FontStyle = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }
        public bool resizeTextForBestFit { get => m_BestFit; set => m_BestFit = value; }
        public int resizeTextMinSize { get => m_MinSize; set => m_MinSize = value; }
        public int resizeTextMaxSize { get => m_MaxSize; set => m_MaxSize = value; }
        public float lineSpacing { get => m_LineSpacing; set => m_LineSpacing = value; }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set => m_HorizontalOverflow = value; }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set => m_VerticalOverflow = value; }
        public bool alignByGeometry { get; set; }
        /// <summary>
        /// Rich-text tags count as characters here, and font style is ignored. For example,
        /// "&lt;b&gt;Hi&lt;/b&gt;" at size 20 gives 9 × 20 × 0.5 = 90.
        /// </summary>
        public float preferredWidth => TextLayout.Width(m_Text, m_FontSize);
        public float preferredHeight => TextLayout.Height(m_Text, m_FontSize, m_LineSpacing);
    }

    /// <summary>Plain text metrics: half an em per character, 1.2 em per line.</summary>
    internal static class TextLayout
    {
        internal static float Width(string text, float fontSize)
        {
            int longest = 0;
            foreach (string line in (text ?? "").Split('\n')) longest = Math.Max(longest, line.Length);
            return longest * fontSize * 0.5f;
        }

        internal static float Height(string text, float fontSize, float lineSpacing = 1f)
            => string.IsNullOrEmpty(text) ? 0f : (text.Split('\n').Length) * fontSize * 1.2f * Math.Max(lineSpacing, 0.01f);
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        [SerializeField] bool m_Interactable = true;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] SpriteState m_SpriteState;
        [SerializeField] Graphic m_TargetGraphic;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public SpriteState spriteState { get => m_SpriteState; set => m_SpriteState = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }

        /// <summary>Interactable, and no CanvasGroup above blocks interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) break;
                }
            }
            return true;
        }

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick ?? (m_OnClick = new ButtonClickedEvent());
            set => m_OnClick = value;
        }

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleEvent m_OnValueChanged = new ToggleEvent();
        public Graphic graphic { get; set; }

        public ToggleEvent onValueChanged { get => m_OnValueChanged ?? (m_OnValueChanged = new ToggleEvent()); set => m_OnValueChanged = value; }

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                // This stub turns the checkmark graphic on or off with enabled. Unity leaves it
                // enabled and fades its CanvasRenderer alpha to 1 or 0.
                if (graphic != null) graphic.enabled = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// Only the field changes here, so the graphic keeps its old state. Unity's version still
        /// updates the graphic and skips only the event.
        /// </summary>
        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;
        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set => m_UseGraphicAlpha = value; }
    }

    public class Outline : Shadow { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] float m_MatchWidthOrHeight;
        [SerializeField] ScreenMatchMode m_ScreenMatchMode;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;

        /// <summary>
        /// These settings are only stored and are never applied to Canvas.scaleFactor. In Unity the
        /// CanvasScaler recomputes and sets the canvas scale factor each frame from these settings.
        /// </summary>
        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
    }
}
