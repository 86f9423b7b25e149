// SKELETON: to be filled
using System;
using UnityEngine;

namespace VUI
{
    public class ComponentFactory
    {
        GameObject parent;
        public ComponentFactory(GameObject parent) { this.parent = parent; }
        public T Create<T>(string name) where T : Component => Create<T>(parent, name);
        public static T Create<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }
    }

    public class UIComponent : MonoBehaviour
    {
        public GameObject MainGO => gameObject;
        public virtual void SetInteractable(bool on) { }
    }

    public class Panel : UIComponent
    {
        public GameObject Container;
        public Panel Init(int width) { Container = gameObject; return this; }
        public T AddChild<T>(string name, string group = "main") where T : Component => ComponentFactory.Create<T>(gameObject, name);
        public void AddSeparator() { }
        public void SetInteractable(bool on, string group) { }
    }

    public class RowWithLabel : UIComponent
    {
        public RowWithLabel Init(UIComponent control, string icon = null, string tooltip = null, bool showLabel = true) => this;
        public RowWithLabel SetTooltip(string tooltip) => this;
    }

    public class RowSimple : UIComponent
    {
        public RowSimple Init() => this;
        public T AddItem<T>(string name) where T : Component => ComponentFactory.Create<T>(gameObject, name);
    }

    public class IconsRow : RowSimple
    {
        public new IconsRow Init() => this;
    }

    public class Rollout : UIComponent
    {
        public Rollout Init(Panel panel, bool expanded, string title) => this;
        public RowWithLabel AddRowWithLabel(string title, string group, UIComponent control, string icon, string tooltip) => null;
    }

    public class Label : UIComponent
    {
        public string Text { get; set; }
        public Label Init(string text, bool a = true, int fontSize = 16, int padding = 0, TextAnchor anchor = TextAnchor.MiddleLeft, UIParam<string> param = null) => this;
    }

    public class IconButton : UIComponent
    {
        public IconButton Init(Action onClick, string icon, bool interactable, int size, string label = null, string tooltip = null) => this;
    }

    public class IconToggle : UIComponent
    {
        public IconToggle Init(bool a, string icon, UIParam<bool> param, Action<bool> onChange, bool b, bool c, int size, string tooltip, string label, bool d, bool e) => this;
        public IconToggle InitCheckbox(bool a, UIParam<bool> param, Action<bool> onChange = null) => this;
    }

    public class DropDown : UIComponent
    {
        public DropDown Init(string[][] options, UIParam<int> param, int width = 200, int height = 24) => this;
        public void EnableOption(int index, bool enable) { }
        public void EnableAllOptions(bool enable) { }
    }

    public class NumberSlider : UIComponent
    {
        public NumberSlider Init(UIParam<float> param, Action<float> onChange, float resetValue, float min, float max,
            bool a = true, bool forceIntMode = false, bool b = true, bool fillRow = false, bool showAsPercentage = false) => this;
    }

    public class TimeSlider : UIComponent
    {
        public TimeSlider Init(UIParam<float> param, Action<float> onChange, float resetValue, float min, float max, bool a, string b, bool c) => this;
    }

    public class FilePicker : UIComponent
    {
        public string[][] Extensions;
        public FilePicker Init(UIParam<string> param, int width, int height, string buttonLabel) => this;
    }

    public class LoadingPanel : UIComponent
    {
        public LoadingPanel Init() => this;
        public void SetText(string text) { }
        public void ShowProgressBar(bool show) { }
    }

    public static class RectTransformExtensions
    {
        public static void SetTop(this RectTransform rt, float top) { }
        public static void SetBottom(this RectTransform rt, float bottom) { }
    }
}
