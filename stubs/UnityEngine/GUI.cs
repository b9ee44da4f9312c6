// Stand-in for the Unity engine (UnityEngine.dll): immediate-mode GUI. Nothing is
// drawn; each OnGUI pass records the text of its labels, buttons and fields in order,
// and takes the player's input: a click on a control named by its visible text, text
// typed into the field drawn after a given label.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    internal static class GuiRecorder
    {
        internal static List<string> lastPass = new List<string>();
        internal static List<KeyValuePair<string, Vector2>> lastSpots = new List<KeyValuePair<string, Vector2>>();
        private static List<string> pass = new List<string>();
        private static List<KeyValuePair<string, Vector2>> spots = new List<KeyValuePair<string, Vector2>>();
        private static string lastLabel = "";
        private static string clickName;
        private static int clickOccurrence;
        private static int clickSeen;
        private static string typeLabel;
        private static string typeText;

        internal static void BeginPass()
        {
            pass = new List<string>();
            spots = new List<KeyValuePair<string, Vector2>>();
            lastLabel = "";
            clickSeen = 0;
        }

        internal static void EndPass()
        {
            lastPass = pass;
            lastSpots = spots;
        }

        // Queues a click for the next pass; it stays Pending when that pass drew no such control.
        internal static void QueueClick(string name, int occurrence)
        {
            clickName = name;
            clickOccurrence = occurrence;
        }

        internal static void QueueType(string label, string text)
        {
            typeLabel = label;
            typeText = text;
        }

        internal static bool Pending { get { return clickName != null || typeLabel != null; } }

        internal static void ClearPending()
        {
            clickName = null;
            typeLabel = null;
        }

        internal static void Label(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                pass.Add(text);
                lastLabel = text;
            }
        }

        // A label placed by a rectangle also records where: its centre in screen pixels
        // from the top left, e.g. a name drawn over a planet.
        internal static void Label(string text, Rect position)
        {
            Label(text);
            if (!string.IsNullOrEmpty(text))
            {
                Vector2 centre = new Vector2(position.x + position.width * 0.5f, position.y + position.height * 0.5f);
                spots.Add(new KeyValuePair<string, Vector2>(text, centre));
            }
        }

        // A button without text (a toggle row) is named by the label drawn on it.
        internal static bool Button(string text)
        {
            string name = string.IsNullOrEmpty(text) ? lastLabel : text;
            pass.Add("[" + name + "]");
            if (clickName != null && clickName == name)
            {
                clickSeen++;
                if (clickSeen == clickOccurrence)
                {
                    clickName = null;
                    return true;
                }
            }
            return false;
        }

        internal static string Field(string value, int maxLength, bool password)
        {
            if (typeLabel != null && typeLabel == lastLabel)
            {
                value = typeText.Length > maxLength && maxLength > 0 ? typeText.Substring(0, maxLength) : typeText;
                typeLabel = null;
            }
            lastLabel = "";
            pass.Add("<" + (password ? new string('*', value.Length) : value) + ">");
            return value;
        }

        internal static float Slider(float value, float min, float max)
        {
            float typed;
            if (typeLabel != null && typeLabel == lastLabel && float.TryParse(typeText, out typed))
            {
                value = Mathf.Clamp(typed, min, max);
                typeLabel = null;
            }
            lastLabel = "";
            pass.Add("<" + value + ">");
            return value;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class RectOffset
    {
        internal int left;
        internal int right;
        internal int top;
        internal int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyle
    {
        private static GUIStyle noStyle;

        internal GUIStyle()
        {
        }

        /// <summary>
        /// Copies only font, size, style, alignment, wrapping, clipping and the normal text colour.
        /// Unity's copy constructor also copies margin, padding, backgrounds and the hover, active
        /// and focused states, which stay at their defaults here.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other != null)
            {
                font = other.font;
                fontSize = other.fontSize;
                fontStyle = other.fontStyle;
                alignment = other.alignment;
                wordWrap = other.wordWrap;
                clipping = other.clipping;
                normal.textColor = other.normal.textColor;
            }
        }

        public static GUIStyle none
        {
            get
            {
                if (noStyle == null)
                {
                    noStyle = new GUIStyle();
                }
                return noStyle;
            }
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset margin { get; set; }
        public RectOffset padding { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
    }

    public class GUISkin : Object
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        internal string text;

        internal GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public static GUIContent none { get { return new GUIContent(); } }
    }

    public class Event
    {
        private static readonly Event currentEvent = new Event();

        // No pointer over the screen: nothing is hovered.
        public Vector2 mousePosition = new Vector2(-1f, -1f);

        public static Event current { get { return currentEvent; } }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        private static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        public static GUISkin skin
        {
            get
            {
                if (defaultSkin == null)
                {
                    defaultSkin = new GUISkin();
                }
                return defaultSkin;
            }
        }

        public static void Label(Rect position, string text)
        {
            GuiRecorder.Label(text, position);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GuiRecorder.Label(text, position);
        }

        public static void Box(Rect position, string text)
        {
            GuiRecorder.Label(text);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GuiRecorder.Label(content.text);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return GuiRecorder.Button(text);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return GuiRecorder.Button(content.text);
        }

        /// <summary>
        /// The mask character is ignored: the recorded pass always shows one '*' per character,
        /// where Unity draws maskChar instead.
        /// </summary>
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            return GuiRecorder.Field(password, maxLength, true);
        }

        /// <summary>
        /// Draws and records nothing, so an image leaves no trace in the pass, unlike Unity, which
        /// renders it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        /// <summary>
        /// Empty here. In Unity a group makes the rectangles of the controls inside it relative to
        /// the group, so spots recorded for labels inside a group stay in group coordinates rather
        /// than screen pixels.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
        }

        public static void EndGroup()
        {
        }
    }

    public static class GUILayout
    {
        private static readonly GUILayoutOption option = new GUILayoutOption();

        /// <summary>
        /// Each option factory returns one shared object and drops its argument, unlike Unity,
        /// which makes an option holding the value, so sizes asked this way have no effect.
        /// </summary>
        public static GUILayoutOption Width(float width) { return option; }
        public static GUILayoutOption Height(float height) { return option; }
        public static GUILayoutOption ExpandWidth(bool expand) { return option; }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GuiRecorder.Label(text);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiRecorder.Label(text);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            return GuiRecorder.Field(text, maxLength, false);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GuiRecorder.Field(text, maxLength, false);
        }

        public static string PasswordField(string password, char maskChar, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GuiRecorder.Field(password, maxLength, true);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GuiRecorder.Slider(value, leftValue, rightValue);
        }

        /// <summary>
        /// Returns the position unchanged, so nothing scrolls, whereas Unity returns the position
        /// after the player's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
    }

    // Layout is not computed: every rectangle is a plain row of the asked height.
    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return new Rect(0f, 0f, 400f, 40f);
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return new Rect(0f, 0f, width, height);
        }
    }
}
