/*
 * Stand-in for the engine's UI package: the events, the controls, the layout groups, and what the
 * console does with them (screen, click, set).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) { listeners.Add(call); }
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T>
    {
        readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) { listeners.Add(call); }
        public void Invoke(T arg) { foreach (var call in listeners.ToArray()) call(arg); }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public class Image : Behaviour
    {
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    /// <summary>
    /// As in the engine, setting isOn from code raises onValueChanged when the state changes.
    /// </summary>
    public class Toggle : Selectable
    {
        bool on;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value)
                    return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) { on = value; }
    }

    public class Slider : Selectable
    {
        float current;
        /// <summary>
        /// Changing minValue or maxValue leaves the value as it is here; Unity's setters clamp the
        /// current value into the new range and raise onValueChanged if it moves.
        /// </summary>
        public float minValue = 0, maxValue = 1;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        float Clamp(float v)
        {
            v = Mathf.Clamp(v, minValue, maxValue);
            return wholeNumbers ? Mathf.Round(v) : v;
        }

        public float value
        {
            get { return current; }
            set
            {
                value = Clamp(value);
                if (current == value)
                    return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(float v) { current = Clamp(v); }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        int current;
        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        int Clamp(int v) { return options.Count == 0 ? v : Math.Clamp(v, 0, options.Count - 1); }

        public int value
        {
            get { return current; }
            set
            {
                value = Clamp(value);
                if (current == value)
                    return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(int v) { current = Clamp(v); }

        // A copy (Instantiate) gets a list and an event of its own.
        internal override object CloneComponent()
        {
            var copy = (Dropdown)base.CloneComponent();
            copy.options = new List<OptionData>(options);
            copy.onValueChanged = new UnityEvent<int>();
            return copy;
        }
    }

    public class InputField : Selectable
    {
        public string text = "";
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
    }

    /// <summary>
    /// Layout groups here only hold the flag and place nothing, where Unity's arrange their
    /// children and can size them.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public bool childControlHeight;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>
    /// What the console shows of the screen and does with the mouse. An object's line holds its
    /// texts and controls and those of its unnamed children; named children get lines of their own.
    /// </summary>
    public static class ConsoleUI
    {
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        static IEnumerable<GameObject> Active(GameObject go)
        {
            if (!go.activeInHierarchy)
                yield break;
            yield return go;
            foreach (Transform child in go.transform)
                foreach (var g in Active(child.gameObject))
                    yield return g;
        }

        static IEnumerable<GameObject> Roots() { return PlayerLoop.AllObjects().Where(go => go.transform.parent == null && go.activeInHierarchy); }

        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var go in Roots())
                Write(sb, go, "");
            return sb.ToString();
        }

        static void Write(StringBuilder sb, GameObject go, string pad)
        {
            var parts = new List<string>();
            var named = new List<GameObject>();
            Collect(go, go.name, parts, named);
            var below = new StringBuilder();
            foreach (var child in named)
                Write(below, child, pad + "  ");
            if (parts.Count == 0 && below.Length == 0)
                return;
            string line = go.name + (parts.Count > 0 && go.name != "" ? ": " : "") + string.Join(" ", parts);
            sb.Append(pad).Append(line.Replace("\n", "\n" + pad + "    ")).Append('\n').Append(below);
        }

        static void Collect(GameObject go, string title, List<string> parts, List<GameObject> named)
        {
            foreach (var c in go.GetComponents<Behaviour>())
            {
                if (c is Text t && t.enabled && t.text != "" && t.text != title)
                    parts.Add(t.text);
                else if (c is Selectable s)
                    parts.Add("[" + State(s) + (s.interactable ? "]" : ", not interactable]"));
                else if (SceneConsole.Describe(c) is string scene)
                    parts.Add(scene);
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf)
                {
                    if (child.gameObject.name == "")
                        Collect(child.gameObject, title, parts, named);
                    else
                        named.Add(child.gameObject);
                }
        }

        static string State(Selectable s)
        {
            switch (s)
            {
                case Toggle t:
                    return t.isOn ? "on" : "off";
                case Slider sl:
                    return "slider " + sl.value.ToString("0.###", inv) + " in " + sl.minValue.ToString(inv) + ".." + sl.maxValue.ToString(inv);
                case Dropdown d:
                    return "dropdown " + (d.value < d.options.Count ? d.options[d.value].text : "") + "; options: "
                        + string.Join(", ", d.options.Select(o => o.text));
                case InputField f:
                    return "input \"" + f.text + "\"";
                default:
                    return "button";
            }
        }

        // The first control of the wanted kind in or under the first active object named NAME
        // that holds one, in tree order.
        static Selectable Find(string name, Func<Selectable, bool> kind)
        {
            name = name.Trim().Trim('"');
            return Roots().SelectMany(Active).Where(go => go.name == name)
                .Select(go => Active(go).SelectMany(g => g.GetComponents<Selectable>()).FirstOrDefault(kind))
                .FirstOrDefault(s => s != null);
        }

        /// <summary>
        /// Presses the button or flips the toggle, as a mouse click would; a control that is not
        /// interactable takes no click.
        /// </summary>
        public static bool Click(string name)
        {
            var s = Find(name, c => c is Button || c is Toggle);
            if (s == null || !s.interactable)
                return false;
            // The event system logs what a handler throws, and play goes on.
            try
            {
                if (s is Toggle t)
                    t.isOn = !t.isOn;
                else
                    ((Button)s).onClick.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return true;
        }

        /// <summary>
        /// Sets the slider (a number), dropdown (an index of an option), input field (the
        /// text, then the end of the edit) or toggle (on/off/true/false) through its own event.
        /// </summary>
        public static bool Set(string name, string value)
        {
            var s = Find(name, c => !(c is Button));
            if (s == null || !s.interactable)
                return false;
            try
            {
                return SetControl(s, value);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return true;
            }
        }

        static bool SetControl(Selectable s, string value)
        {
            switch (s)
            {
                case Slider sl:
                    if (!float.TryParse(value, NumberStyles.Float, inv, out float f))
                        return false;
                    sl.value = f;
                    return true;
                case Dropdown d:
                    if (!int.TryParse(value, out int i) || i < 0 || i >= d.options.Count)
                        return false;
                    d.value = i;
                    return true;
                case InputField input:
                    input.text = value;
                    input.onEndEdit.Invoke(value);
                    return true;
                default:
                    bool on = value == "on" || value == "true";
                    if (!on && value != "off" && value != "false")
                        return false;
                    ((Toggle)s).isOn = on;
                    return true;
            }
        }
    }
}
