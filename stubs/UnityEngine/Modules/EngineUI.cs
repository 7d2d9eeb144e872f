// Stand-in only (no Unity counterpart), written for this project: the host's access to the UI, as
// a player's mouse and keyboard would reach it. It finds what the screen shows (active objects under
// an enabled root Canvas, plus the immediate-mode GUI of the last frame), clicks and drops on an
// element by its label or name, and types into the focused or only input field.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Engine
    {
        /// <summary>
        /// Left or right click on the visible element that takes clicks whose label text (its own or
        /// a child's) or object name is <paramref name="name"/>. False when nothing matches.
        /// </summary>
        public static bool Click(string name, bool right)
        {
            GameObject target = FindElement(name, g => Has<IPointerClickHandler>(g));
            if (target == null) return !right && GUI.RequestClick(name);
            PointerEventData data = Pointer(target, right);
            foreach (TMP_InputField field in VisibleOf<TMP_InputField>())
                if (field.gameObject != target && field.isFocused) field.DeactivateInputField();
            Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
            Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
            return true;
        }

        /// <summary>
        /// Releases the dragged item over the visible element named (or labelled) <paramref name="name"/>.
        /// Over an element that takes no drops, the drop goes to the last drawn one under the pointer that does.
        /// </summary>
        public static bool Drop(string name)
        {
            GameObject target = FindElement(name, g => Has<IDropHandler>(g));
            GameObject over = target ?? VisibleObjects().Find(g => g.name == name && g.transform is RectTransform);
            if (over == null) return false;
            PointerEventData data = Pointer(over, false);
            if (target == null)
                foreach (GameObject g in VisibleObjects())
                    if (Has<IDropHandler>(g) && g.transform is RectTransform rt && rt.ScreenRect().Contains(data.position)) target = g;
            if (target != null) Send<IDropHandler>(target, h => h.OnDrop(data));
            return true;
        }

        /// <summary>Types into the focused input field, or the only visible one. Focusing selects all, so the first typing replaces the text.</summary>
        public static bool SetFocusedInput(string text)
        {
            var fields = new List<TMP_InputField>();
            foreach (TMP_InputField field in VisibleOf<TMP_InputField>())
                if (field.isActiveAndEnabled && field.IsInteractable() && !field.readOnly) fields.Add(field);
            TMP_InputField chosen = fields.Find(f => f.isFocused) ?? (fields.Count == 1 ? fields[0] : null);
            if (chosen == null) return GUI.RequestText(text);
            string value = chosen.isFocused ? chosen.text + text : text;
            return chosen.Type(value);
        }

        /// <summary>One line per visible text, button and input field, top canvas first, then the immediate-mode GUI.</summary>
        public static List<string> VisibleUI()
        {
            var lines = new List<string>();
            var consumed = new HashSet<Component>();
            foreach (GameObject g in VisibleObjects())
            {
                var selectable = g.GetComponent<Selectable>();
                if (selectable != null && selectable.isActiveAndEnabled)
                {
                    foreach (Component text in Texts(g)) consumed.Add(text);
                    lines.Add(Describe(selectable));
                    continue;
                }
                if (Has<IPointerClickHandler>(g) || Has<IDropHandler>(g))
                {
                    foreach (Component text in Texts(g)) consumed.Add(text);
                    lines.Add("Clickable: " + Label(g));
                    continue;
                }
                foreach (Component c in g.GetComponents<Component>())
                {
                    if (consumed.Contains(c)) continue;
                    string value = TextOf(c);
                    if (!string.IsNullOrEmpty(value)) lines.Add("Text: " + value);
                }
            }
            foreach (GUI.Element e in GUI.Shown())
                if (e.Text.Length > 0 || e.Kind == "TextField") lines.Add("GUI " + e.Kind + ": " + OneLine(e.Text));
            return Collapse(lines);
        }

        /// <summary>Runs of the same line become one line with a count, e.g. "Clickable: Empty (x12)".</summary>
        static List<string> Collapse(List<string> lines)
        {
            var result = new List<string>();
            for (int i = 0; i < lines.Count;)
            {
                int run = 1;
                while (i + run < lines.Count && lines[i + run] == lines[i]) run++;
                result.Add(run > 1 ? lines[i] + " (x" + run + ")" : lines[i]);
                i += run;
            }
            return result;
        }

        /// <summary>True when the mouse is over a visible graphic that takes raycasts.</summary>
        internal static bool PointerOverUI()
        {
            Vector3 mouse = Input.mousePosition;
            var point = new Vector2(mouse.x, mouse.y);
            foreach (Graphic graphic in VisibleOf<Graphic>())
                if (graphic.isActiveAndEnabled && graphic.raycastTarget && graphic.rectTransform != null
                    && graphic.rectTransform.ScreenRect().Contains(point)) return true;
            return false;
        }

        static string Describe(Selectable selectable)
        {
            string state = selectable.IsInteractable() ? "" : " (disabled)";
            if (selectable is TMP_InputField field)
            {
                string shown = field.text.Length > 0 ? "\"" + OneLine(field.text) + "\""
                    : field.placeholder is TMP_Text hint && hint.enabled ? "(" + OneLine(hint.Visible()) + ")" : "\"\"";
                return "Input " + field.name + ": " + shown + (field.isFocused ? " (focused)" : "") + state;
            }
            if (selectable is Toggle toggle) return "Toggle: " + Label(toggle.gameObject) + (toggle.isOn ? " [on]" : " [off]") + state;
            return "Button: " + Label(selectable.gameObject) + state;
        }

        static string Label(GameObject g)
        {
            foreach (Component text in Texts(g))
            {
                string value = TextOf(text);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return g.name;
        }

        /// <summary>The non-empty lines of a text joined by " / ".</summary>
        static string OneLine(string text)
        {
            var lines = new List<string>();
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
                if (line.Trim().Length > 0) lines.Add(line.Trim());
            return string.Join(" / ", lines);
        }

        /// <summary>The visible text of a TMP_Text or UI Text component, else null.</summary>
        static string TextOf(Component c)
        {
            if (c is TMP_Text tmp) return tmp.isActiveAndEnabled ? OneLine(tmp.Visible()) : null;
            if (c is Text text) return text.isActiveAndEnabled ? OneLine(text.supportRichText ? TMP_Text.StripTags(text.text) : text.text) : null;
            return null;
        }

        /// <summary>Text components in the object and its visible children, in hierarchy order.</summary>
        static List<Component> Texts(GameObject g)
        {
            var found = new List<Component>();
            var objects = new List<GameObject>();
            Walk(g.transform, objects);
            foreach (GameObject o in objects)
                foreach (Component c in o.GetComponents<Component>())
                    if (TextOf(c) != null) found.Add(c);
            return found;
        }

        static bool Has<T>(GameObject g) where T : class
        {
            foreach (Component c in g.GetComponents<Component>())
                if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        static void Send<T>(GameObject g, Action<T> call) where T : class
        {
            foreach (Component c in g.GetComponents<Component>())
            {
                if (!(c is T handler) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                try { call(handler); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
        }

        static PointerEventData Pointer(GameObject target, bool right)
        {
            var rt = target.transform as RectTransform;
            Vector2 centre = rt != null ? rt.ScreenRect().center : Vector2.zero;
            Input.SetMousePosition(new Vector3(centre.x, centre.y, 0f));
            return new PointerEventData(EventSystem.current)
            {
                button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left,
                position = centre,
                pressPosition = centre,
                clickCount = 1,
                clickTime = Time.unscaledTime,
                eligibleForClick = true,
                pointerPress = target,
                rawPointerPress = target,
                pointerClick = target,
                pointerEnter = target
            };
        }

        /// <summary>
        /// The first visible object accepted by <paramref name="takes"/> whose label or name matches:
        /// exact label, exact name, then both ignoring case.
        /// </summary>
        static GameObject FindElement(string name, Func<GameObject, bool> takes)
        {
            if (name == null) return null;
            string wanted = name.Trim();
            var candidates = new List<GameObject>();
            foreach (GameObject g in VisibleObjects()) if (takes(g)) candidates.Add(g);
            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                foreach (GameObject g in candidates)
                    foreach (Component text in Texts(g))
                    {
                        string value = TextOf(text);
                        if (string.Equals(value, wanted, comparison) || string.Equals(value?.Replace(" / ", " "), wanted, comparison)) return g;
                    }
                foreach (GameObject g in candidates)
                    if (string.Equals(g.name, wanted, comparison)) return g;
            }
            return null;
        }

        static List<T> VisibleOf<T>() where T : Component
        {
            var found = new List<T>();
            foreach (GameObject g in VisibleObjects())
                foreach (Component c in g.GetComponents<Component>())
                    if (c is T t) found.Add(t);
            return found;
        }

        /// <summary>Active objects under enabled root canvases, highest sorting order first, in hierarchy order.</summary>
        static List<GameObject> VisibleObjects()
        {
            var roots = new List<Canvas>();
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (canvas != null && canvas.isActiveAndEnabled && canvas.isRootCanvas) roots.Add(canvas);
            var ordered = new List<(int, int, Canvas)>();
            for (int i = 0; i < roots.Count; i++) ordered.Add((-roots[i].sortingOrder, i, roots[i]));
            ordered.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            var objects = new List<GameObject>();
            foreach (var (_, _, canvas) in ordered) Walk(canvas.transform, objects);
            return objects;
        }

        static void Walk(Transform t, List<GameObject> objects)
        {
            GameObject g = t.gameObject;
            if (!g.activeInHierarchy) return;
            Canvas nested = g.GetComponent<Canvas>();
            if (nested != null && !nested.enabled) return;
            CanvasGroup group = g.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f) return;
            objects.Add(g);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), objects);
        }
    }
}
