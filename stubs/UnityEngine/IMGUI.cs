// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): a two-pass GUILayout, controls that react to the
// queued mouse and key events, and a record of what each Repaint drew. All rects are absolute screen coordinates
// (origin top-left, y downwards, as Event.mousePosition).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI so that OnGUI code runs without the engine. For each
    /// frame, GUIRunner.Run first sends a Layout event, then the queued mouse and key events, then
    /// a Repaint event, to every behaviour's OnGUI. The Layout pass records each root's tree of
    /// groups and controls and gives them sizes. The later passes walk that stored tree in the same
    /// order to hand out rects and react to input, and on Repaint they list what was drawn in
    /// EngineHost.Drawn. Control ids, focus, hot control and the layout stack are static state
    /// shared across all of these calls.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum FontStyle { Bold = 1 }
    public enum TextClipping { Clip = 1 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true;
        public float fixedWidth, fixedHeight;
        internal bool stretchWidth = true;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            foreach (FieldInfo f in typeof(GUIStyle).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object v = f.GetValue(other);
                f.SetValue(this, v is GUIStyleState s ? new GUIStyleState { background = s.background, textColor = s.textColor }
                    : v is RectOffset o ? o.Copy() : v);
            }
        }

        public static GUIStyle none { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get; } = new GUIContent();
    }

    public class GUISkin
    {
        static GUIStyle Make(int m, int p, float fixedW = 0f, float fixedH = 0f) =>
            new GUIStyle { margin = new RectOffset(m, m, m, m), padding = new RectOffset(p, p, p, p), fixedWidth = fixedW, fixedHeight = fixedH };

        public GUIStyle window = Make(0, 8), box = Make(4, 4), label = Make(4, 2), button = Make(4, 3), textField = Make(4, 3);
        public GUIStyle horizontalSlider = Make(4, 0, 0f, 12f), horizontalSliderThumb = Make(0, 0, 10f, 12f);
        public GUIStyle verticalScrollbar = Make(1, 0, 15f), scrollView = Make(0, 0);
    }

    public class Font : Object
    {
        public int fontSize { get; private set; }
        /// <summary>
        /// Only the first name and the size are stored and no system font is loaded, so nothing can
        /// be measured with it; Unity builds a dynamic font from the named OS fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames.Length > 0 ? fontnames[0] : "", fontSize = size };
    }

    public sealed class GUILayoutOption
    {
        internal readonly int Kind;
        internal readonly float Value;
        internal GUILayoutOption(int kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_skin;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get => s_skin ??= new GUISkin(); set => s_skin = value; }

        public static void SetNextControlName(string name) => GUIRunner.NextName = name;

        public static void FocusControl(string name)
        {
            GUIRunner.PendingFocus = null;
            if (name == null) GUIUtility.keyboardControl = 0;
            else if (GUIRunner.Names.TryGetValue(name, out int id)) GUIUtility.keyboardControl = id;
            else GUIRunner.PendingFocus = name;
        }

        /// <summary>Runs the window function with the window as the layout root; returns the rect after any drag.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            GUIRunner.Record("Window", text, clientRect);
            var saved = GUIRunner.Save();
            GUIRunner.WindowRect = clientRect;
            GUIRunner.Clip = clientRect;
            GUIRunner.BeginRoot(id, clientRect, style);
            try { func(id); }
            finally
            {
                clientRect = GUIRunner.WindowRect;
                GUIRunner.EndRoot();
                GUIRunner.Restore(saved);
            }
            return clientRect;
        }

        /// <summary>position is relative to the window; a left drag that starts inside it moves the window.</summary>
        public static void DragWindow(Rect position)
        {
            int id = GUIRunner.NewId();
            Event e = Event.current;
            position.position += GUIRunner.WindowRect.position;
            if (e.type == EventType.MouseDown && e.button == 0 && GUIRunner.Hit(position))
            {
                GUIUtility.hotControl = id;
                GUIRunner.DragLast = e.mousePosition;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
            {
                GUIRunner.WindowRect.position += e.mousePosition - GUIRunner.DragLast;
                GUIRunner.DragLast = e.mousePosition;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIRunner.NewId();
            Event e = Event.current;
            bool down = e.type == EventType.MouseDown && e.button == 0 && GUIRunner.Hit(position);
            if (enabled && (down || (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)))
            {
                if (down) GUIUtility.hotControl = id;
                float tw = thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
                float t = Mathf.Clamp01((e.mousePosition.x - position.x - tw / 2f) / Mathf.Max(1f, position.width - tw));
                value = leftValue + t * (rightValue - leftValue);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            GUIRunner.Record("Slider", value.ToString("0.###", CultureInfo.InvariantCulture), position);
            return value;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRunner.Leaf(content.text, style, options);
        public static Rect GetLastRect() => GUIRunner.LastRect;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(2, minWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(3, expand ? 1f : 0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRunner.Record("Label", text, GUIRunner.Leaf(text, style, options));

        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRunner.Record("Box", content.text, GUIRunner.Leaf(content.text, style, options));

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GUIRunner.Leaf(text, style, options);
            GUIRunner.NewId();
            Event e = Event.current;
            GUIRunner.Record("Button", text, r);
            // Returns true on the left press itself. Unity's button instead takes hot control on
            // the press and returns true only when the release lands inside it.
            if (!GUI.enabled || e.type != EventType.MouseDown || e.button != 0 || !GUIRunner.Hit(r)) return false;
            e.Use();
            return true;
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GUIRunner.Leaf(text, style, options);
            int id = GUIRunner.NewId();
            Event e = Event.current;
            if (GUI.enabled && e.type == EventType.MouseDown && e.button == 0 && GUIRunner.Hit(r))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (GUI.enabled && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Editing only appends printable characters at the end and removes the last
                // character on Backspace. Unlike Unity's text field, there is no caret, selection,
                // arrow-key movement, copy or paste.
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character >= ' ' && e.character != '\x7f')
                {
                    if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            GUIRunner.Record("TextField", text, r);
            return text;
        }

        public static void Space(float pixels) => GUIRunner.Spacer(pixels, false);
        public static void FlexibleSpace() => GUIRunner.Spacer(0f, true);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUIRunner.BeginGroup(true, false, GUIStyle.none, options);
        public static void EndHorizontal() => GUIRunner.EndGroup();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUIRunner.BeginGroup(false, false, style, options);
        public static void EndVertical() => GUIRunner.EndGroup();

        /// <summary>A vertical group that fills the height left in its parent; the wheel scrolls it.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            // No scrollbars are drawn or dragged, and the two scrollbar styles and both
            // always-show flags are ignored. The horizontal position is always reset to 0, and
            // only the wheel scrolls vertically. Unity draws scrollbars and can scroll both ways.
            GUIRunner.Entry g = GUIRunner.BeginGroup(false, true, background, options);
            Event e = Event.current;
            if (e.type == EventType.Layout) return scrollPosition;
            Rect view = GUIRunner.LastRect;
            if (e.type == EventType.ScrollWheel && GUIRunner.Hit(view))
            {
                scrollPosition.y += e.delta.y * 20f;
                e.Use();
            }
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, g.ContentH - view.height));
            scrollPosition.x = 0f;
            GUIRunner.Offset -= scrollPosition;
            GUIRunner.Clip = Intersect(GUIRunner.Clip, view);
            return scrollPosition;
        }

        public static void EndScrollView() => GUIRunner.EndGroup();

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }
    }

    /// <summary>
    /// Runs OnGUI for one frame and holds the layout: the Layout event records each root's group/control tree and
    /// computes its rects; later events walk the same tree and hand the rects out in order (a mismatch gets empty rects).
    /// </summary>
    internal static class GUIRunner
    {
        internal sealed class Entry
        {
            internal bool Group, Horizontal, Scroll;
            internal List<Entry> Children;
            internal int Cursor;
            internal string Text;
            internal RectOffset Margin, Padding;
            internal int FontSize;
            internal bool Wrap, StretchW, StretchH;
            internal float FixW = -1f, FixH = -1f, MinW, Weight = 1f, PW, PH, ContentH;
            internal Rect Rect;
            internal Vector2 SavedOffset;
            internal Rect SavedClip;
        }

        internal static readonly List<Event> Queue = new List<Event>();
        static readonly Dictionary<(object, int), Entry> Trees = new Dictionary<(object, int), Entry>();
        static readonly Dictionary<MonoBehaviour, int> IdBases = new Dictionary<MonoBehaviour, int>();
        internal static readonly Dictionary<string, int> Names = new Dictionary<string, int>();
        static List<Entry> s_stack = new List<Entry>();
        static object s_owner;
        static int s_nextId;
        internal static string NextName, PendingFocus;
        internal static Rect Clip, LastRect, WindowRect;
        internal static Vector2 Offset, DragLast;

        static bool Recording => Event.current.type == EventType.Layout;

        internal static void Run(IList<MonoBehaviour> behaviours, KeyCode[] keysDown)
        {
            var passes = new List<Event> { new Event { type = EventType.Layout } };
            passes.AddRange(Queue);
            Queue.Clear();
            foreach (KeyCode k in keysDown) passes.Add(new Event { type = EventType.KeyDown, keyCode = k, character = Input.CharOf(k) });
            passes.Add(new Event { type = EventType.Repaint });
            foreach (Event e in passes)
            {
                EventType type = e.type;
                if (type == EventType.Repaint) EngineHost.Drawn.Clear();
                foreach (MonoBehaviour b in behaviours)
                {
                    MethodInfo m = EngineHost.Find(b.GetType(), "OnGUI");
                    if (m == null || !b.isActiveAndEnabled || (type == EventType.Layout && !b.useGUILayout)) continue;
                    if (type != EventType.Layout && e.type == EventType.Used) break;
                    if (!IdBases.TryGetValue(b, out int idBase)) IdBases[b] = idBase = (IdBases.Count + 1) * 100000;
                    Invoke(b, m, e, idBase);
                }
                if (type == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            Event.current = null;
        }

        /// <summary>Forgets queued events, layouts, focus and the drawn list (for EngineHost.Reset).</summary>
        internal static void Reset()
        {
            Queue.Clear();
            Trees.Clear();
            IdBases.Clear();
            Names.Clear();
            EngineHost.Drawn.Clear();
            PendingFocus = NextName = null;
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            GUI.enabled = true;
        }

        static void Invoke(MonoBehaviour b, MethodInfo m, Event e, int idBase)
        {
            Event.current = e;
            s_owner = b;
            s_nextId = idBase;
            Names.Clear();
            NextName = null;
            GUI.enabled = true;
            Clip = new Rect(0f, 0f, Screen.width, Screen.height);
            Offset = Vector2.zero;
            s_stack = new List<Entry>();
            BeginRoot(-1, Clip, GUIStyle.none);
            try { m.Invoke(b, null); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
            finally { EndRoot(); }
        }

        internal static (List<Entry>, Vector2, Rect, Rect) Save() => (s_stack, Offset, Clip, LastRect);
        internal static void Restore((List<Entry>, Vector2, Rect, Rect) s) => (s_stack, Offset, Clip, LastRect) = s;

        internal static void BeginRoot(int id, Rect rect, GUIStyle style)
        {
            if (Recording || !Trees.TryGetValue((s_owner, id), out Entry root))
            {
                root = NewEntry(true, false, style, null, null);
                root.Rect = rect;
                if (Recording) Trees[(s_owner, id)] = root;
            }
            root.Cursor = 0;
            Offset = rect.position - root.Rect.position;
            s_stack = new List<Entry> { root };
        }

        internal static void EndRoot()
        {
            Entry root = s_stack[0];
            if (!Recording) return;
            CalcW(root);
            SetW(root, root.Rect.x, root.Rect.width);
            CalcH(root);
            SetH(root, root.Rect.y, root.Rect.height);
        }

        internal static int NewId()
        {
            int id = ++s_nextId;
            if (NextName == null) return id;
            Names[NextName] = id;
            if (PendingFocus == NextName) { GUIUtility.keyboardControl = id; PendingFocus = null; }
            NextName = null;
            return id;
        }

        internal static bool Hit(Rect r) => r.Contains(Event.current.mousePosition) && Clip.Contains(Event.current.mousePosition);

        internal static void Record(string kind, string text, Rect rect)
        {
            if (Event.current.type == EventType.Repaint && rect.Overlaps(Clip))
                EngineHost.Drawn.Add(new EngineHost.DrawnControl(kind, text, rect, GUI.enabled));
        }

        static Entry NewEntry(bool group, bool horizontal, GUIStyle style, string text, GUILayoutOption[] options)
        {
            var e = new Entry
            {
                Group = group, Horizontal = horizontal, Children = group ? new List<Entry>() : null, Text = text,
                Margin = style.margin, Padding = style.padding, FontSize = style.fontSize > 0 ? style.fontSize : 12, Wrap = style.wordWrap,
                StretchW = style.stretchWidth,
                FixW = style.fixedWidth > 0f ? style.fixedWidth : -1f, FixH = style.fixedHeight > 0f ? style.fixedHeight : -1f,
            };
            foreach (GUILayoutOption o in options ?? Array.Empty<GUILayoutOption>())
            {
                if (o.Kind == 0) e.FixW = o.Value;
                else if (o.Kind == 1) e.FixH = o.Value;
                else if (o.Kind == 2) e.MinW = o.Value;
                else e.StretchW = o.Value != 0f;
            }
            return e;
        }

        /// <summary>Layout: adds the entry to the current group. Other events: takes the next recorded entry.</summary>
        static Entry Next(Entry made)
        {
            Entry g = s_stack[s_stack.Count - 1];
            if (Recording) { g.Children.Add(made); return made; }
            Entry e = g.Cursor < g.Children.Count ? g.Children[g.Cursor] : null;
            g.Cursor++;
            if (e == null || e.Group != made.Group) e = made;
            e.Cursor = 0;
            return e;
        }

        static Rect Place(Entry e)
        {
            Rect r = Recording ? new Rect(0f, 0f, 1f, 1f) : new Rect(e.Rect.position + Offset, e.Rect.size);
            return LastRect = r;
        }

        internal static Rect Leaf(string text, GUIStyle style, GUILayoutOption[] options) =>
            Place(Next(NewEntry(false, false, style, text ?? "", options)));

        internal static void Spacer(float pixels, bool flexible)
        {
            bool h = s_stack[s_stack.Count - 1].Horizontal;
            Entry e = NewEntry(false, false, GUIStyle.none, null, null);
            e.StretchW = flexible && h;
            e.StretchH = flexible && !h;
            e.Weight = flexible ? 10000f : 1f;
            if (h) { e.FixW = flexible ? -1f : pixels; e.FixH = 0f; }
            else { e.FixH = flexible ? -1f : pixels; e.FixW = 0f; }
            Next(e);
        }

        internal static Entry BeginGroup(bool horizontal, bool scroll, GUIStyle style, GUILayoutOption[] options)
        {
            Entry e = Next(NewEntry(true, horizontal, style, null, options));
            e.Scroll = scroll;
            e.StretchW = true;
            e.StretchH = scroll;
            Place(e);
            e.SavedOffset = Offset;
            e.SavedClip = Clip;
            s_stack.Add(e);
            return e;
        }

        internal static void EndGroup()
        {
            if (s_stack.Count < 2) return;
            Entry e = s_stack[s_stack.Count - 1];
            s_stack.RemoveAt(s_stack.Count - 1);
            Offset = e.SavedOffset;
            Clip = e.SavedClip;
            LastRect = Recording ? new Rect(0f, 0f, 1f, 1f) : new Rect(e.Rect.position + Offset, e.Rect.size);
        }

        // Text measure: a fixed width per character and a line height from the font size.
        static float TextW(Entry e) => e.Text == null ? 0f : e.Text.Length * e.FontSize * 0.55f + e.Padding.horizontal;

        static float TextH(Entry e, float width)
        {
            if (e.Text == null) return 0f;
            float inner = width - e.Padding.horizontal;
            int lines = e.Wrap && inner > 0f ? Math.Max(1, (int)Math.Ceiling((TextW(e) - e.Padding.horizontal) / inner)) : 1;
            return lines * (e.FontSize + 4f) + e.Padding.vertical;
        }

        // Gaps between the children of a group along its direction: adjacent margins collapse to the larger one.
        static float[] Gaps(Entry g, bool horizontal)
        {
            int n = g.Children.Count;
            var gaps = new float[n + 1];
            for (int i = 0; i <= n; i++)
            {
                RectOffset a = i > 0 ? g.Children[i - 1].Margin : null, b = i < n ? g.Children[i].Margin : null;
                float end = a == null ? 0f : horizontal ? a.right : a.bottom, start = b == null ? 0f : horizontal ? b.left : b.top;
                gaps[i] = Math.Max(end, start);
            }
            return gaps;
        }

        static float Sum(float[] v) { float s = 0f; foreach (float x in v) s += x; return s; }

        static void CalcW(Entry e)
        {
            float w = e.Group ? 0f : TextW(e);
            if (e.Group)
            {
                foreach (Entry c in e.Children)
                {
                    CalcW(c);
                    w = e.Horizontal ? w + c.PW : Math.Max(w, c.PW + c.Margin.horizontal);
                }
                if (e.Horizontal) w += Sum(Gaps(e, true));
                w += e.Padding.horizontal;
            }
            e.PW = Math.Max(e.FixW >= 0f ? e.FixW : w, e.MinW);
        }

        static void SetW(Entry e, float x, float w)
        {
            e.Rect.x = x;
            e.Rect.width = w;
            if (!e.Group) return;
            x += e.Padding.left;
            w -= e.Padding.horizontal;
            if (!e.Horizontal)
            {
                foreach (Entry c in e.Children)
                {
                    float avail = w - c.Margin.horizontal;
                    SetW(c, x + c.Margin.left, c.StretchW && c.FixW < 0f ? Math.Max(avail, c.MinW) : Math.Min(c.PW, Math.Max(avail, c.MinW)));
                }
                return;
            }
            float[] gaps = Gaps(e, true);
            float extra = w - Sum(gaps), weights = 0f;
            int stretchers = 0;
            foreach (Entry c in e.Children)
            {
                extra -= c.PW;
                if (c.StretchW && c.FixW < 0f) { weights += c.Weight; stretchers++; }
            }
            for (int i = 0; i < e.Children.Count; i++)
            {
                Entry c = e.Children[i];
                float cw = c.PW;
                if (c.StretchW && c.FixW < 0f) cw = Math.Max(c.MinW, cw + (extra > 0f ? extra * c.Weight / weights : extra / stretchers));
                x += gaps[i];
                SetW(c, x, cw);
                x += cw;
            }
        }

        static void CalcH(Entry e)
        {
            float h = e.Group ? 0f : TextH(e, e.Rect.width);
            if (e.Group)
            {
                foreach (Entry c in e.Children)
                {
                    CalcH(c);
                    h = e.Horizontal ? Math.Max(h, c.PH + c.Margin.vertical) : h + c.PH;
                }
                if (!e.Horizontal) h += Sum(Gaps(e, false));
                e.ContentH = h;
                h += e.Padding.vertical;
            }
            e.PH = e.FixH >= 0f ? e.FixH : h;
        }

        static void SetH(Entry e, float y, float h)
        {
            e.Rect.y = y;
            e.Rect.height = h;
            if (!e.Group) return;
            y += e.Padding.top;
            h = e.Scroll ? e.ContentH : h - e.Padding.vertical;
            if (e.Horizontal)
            {
                foreach (Entry c in e.Children)
                    SetH(c, y + c.Margin.top, c.StretchH && c.FixH < 0f ? h - c.Margin.vertical : c.PH);
                return;
            }
            float[] gaps = Gaps(e, false);
            float extra = h - Sum(gaps), weights = 0f;
            foreach (Entry c in e.Children)
            {
                extra -= c.PH;
                if (c.StretchH && c.FixH < 0f) weights += c.Weight;
            }
            for (int i = 0; i < e.Children.Count; i++)
            {
                Entry c = e.Children[i];
                float ch = c.StretchH && c.FixH < 0f && weights > 0f ? Math.Max(0f, c.PH + extra * c.Weight / weights) : c.PH;
                y += gaps[i];
                SetH(c, y, ch);
                y += ch;
            }
        }
    }

    public static partial class EngineHost
    {
        /// <summary>One thing the last Repaint drew: Kind is Window, Label, Box, Button, TextField or Slider.</summary>
        public sealed class DrawnControl
        {
            public readonly string Kind, Text;
            public readonly Rect Rect;
            public readonly bool Enabled;
            public DrawnControl(string kind, string text, Rect rect, bool enabled) { Kind = kind; Text = text; Rect = rect; Enabled = enabled; }
            public override string ToString() => $"{Kind} '{Text}' {Rect}{(Enabled ? "" : " disabled")}";
        }

        /// <summary>What the last Repaint drew, in drawing order.</summary>
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        /// <summary>The rect of the first thing drawn with this text on the last Repaint, or null.</summary>
        public static Rect? FindDrawn(string text) => Drawn.Find(d => d.Text == text)?.Rect;

        /// <summary>Queues a mouse press and release at a GUI position (top-left origin) for the next Step.</summary>
        public static void Click(Vector2 pos, int button = 0)
        {
            GUIRunner.Queue.Add(new Event { type = EventType.MouseDown, mousePosition = pos, button = button });
            GUIRunner.Queue.Add(new Event { type = EventType.MouseUp, mousePosition = pos, button = button });
        }

        /// <summary>Clicks the centre of what was drawn with this text; false when nothing was.</summary>
        public static bool ClickText(string text, int button = 0)
        {
            Rect? r = FindDrawn(text);
            if (r.HasValue) Click(r.Value.center, button);
            return r.HasValue;
        }

        /// <summary>Queues a left press at from, a drag to to, and a release there.</summary>
        public static void Drag(Vector2 from, Vector2 to)
        {
            GUIRunner.Queue.Add(new Event { type = EventType.MouseDown, mousePosition = from });
            GUIRunner.Queue.Add(new Event { type = EventType.MouseDrag, mousePosition = to, delta = to - from });
            GUIRunner.Queue.Add(new Event { type = EventType.MouseUp, mousePosition = to });
        }

        /// <summary>Queues one KeyDown event per character ('\b' is Backspace, '\n' Return); these reach only OnGUI, not Input.</summary>
        public static void TypeText(string text)
        {
            foreach (char ch in text)
            {
                char lower = char.ToLowerInvariant(ch);
                KeyCode key = ch == '\b' ? KeyCode.Backspace : ch == '\n' ? KeyCode.Return
                    : lower < 127 && Enum.IsDefined(typeof(KeyCode), (int)lower) ? (KeyCode)lower : KeyCode.None;
                GUIRunner.Queue.Add(new Event { type = EventType.KeyDown, keyCode = key, character = ch });
            }
        }
    }
}
