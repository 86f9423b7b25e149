/*
 * The panel kit's containers: the component factory, panels with rows tagged by group, rows with
 * a label, simple rows, rollouts that fold their rows, and the loading panel. They are built on
 * the engine's UI controls; layout is left to the layout groups.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VUI
{
    /// <summary>
    /// Creates a UI object holding a component of type T under a parent object.
    /// </summary>
    public class ComponentFactory
    {
        readonly GameObject parent;

        public ComponentFactory(GameObject parent)
        {
            this.parent = parent;
        }

        public T Create<T>(string name) where T : Component
        {
            return Create<T>(parent, name);
        }

        public static T Create<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }
    }

    public class UIComponent : MonoBehaviour
    {
        public GameObject MainGO
        {
            get { return gameObject; }
        }

        /// <summary>
        /// Switches every control in the component, hidden ones too.
        /// </summary>
        public void SetInteractable(bool on)
        {
            foreach (var s in GetComponentsInChildren<Selectable>(true))
                s.interactable = on;
        }
    }

    /// <summary>
    /// A vertical panel of rows; each row is tagged with a group that SetInteractable switches.
    /// </summary>
    public class Panel : UIComponent
    {
        public GameObject Container;
        readonly List<(string group, UIComponent row)> rows = new List<(string, UIComponent)>();

        public Panel Init(int width)
        {
            var rt = GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
            Container = gameObject;
            Container.AddComponent<VerticalLayoutGroup>();
            return this;
        }

        public T AddChild<T>(string name, string group = "main") where T : Component
        {
            var child = ComponentFactory.Create<T>(Container, name);
            if (child is UIComponent row)
                AddToGroup(row, group);
            return child;
        }

        internal void AddToGroup(UIComponent row, string group)
        {
            rows.Add((group, row));
        }

        public void AddSeparator()
        {
            ComponentFactory.Create<Image>(Container, "");
        }

        public void SetInteractable(bool on, string group)
        {
            foreach (var entry in rows)
                if (entry.group == group)
                    entry.row.SetInteractable(on);
        }
    }

    /// <summary>
    /// A row named by its title: a label with the title, then the control.
    /// </summary>
    public class RowWithLabel : UIComponent
    {
        public RowWithLabel Init(UIComponent control, string icon = null, string tooltip = null, bool showLabel = true)
        {
            gameObject.AddComponent<HorizontalLayoutGroup>();
            if (showLabel)
                ComponentFactory.Create<Text>(gameObject, "").text = name;
            control.transform.SetParent(transform, false);
            return this;
        }

        // Tooltips show on hover, which the console has not.
        public RowWithLabel SetTooltip(string tooltip)
        {
            return this;
        }
    }

    public class RowSimple : UIComponent
    {
        public RowSimple Init()
        {
            gameObject.AddComponent<HorizontalLayoutGroup>();
            return this;
        }

        public T AddItem<T>(string name) where T : Component
        {
            return ComponentFactory.Create<T>(gameObject, name);
        }
    }

    public class IconsRow : RowSimple
    {
        public new IconsRow Init()
        {
            base.Init();
            return this;
        }
    }

    /// <summary>
    /// A titled section of a panel: its header toggle, named by the title, shows or hides its rows.
    /// </summary>
    public class Rollout : UIComponent
    {
        Panel panel;
        GameObject content;

        public Rollout Init(Panel panel, bool expanded, string title)
        {
            this.panel = panel;
            var header = ComponentFactory.Create<Toggle>(gameObject, title);
            header.gameObject.AddComponent<Text>().text = title;
            content = new GameObject("", typeof(RectTransform), typeof(VerticalLayoutGroup));
            content.transform.SetParent(transform, false);
            content.SetActive(expanded);
            header.SetIsOnWithoutNotify(expanded);
            header.onValueChanged.AddListener(content.SetActive);
            return this;
        }

        public RowWithLabel AddRowWithLabel(string title, string group, UIComponent control, string icon, string tooltip)
        {
            var row = ComponentFactory.Create<RowWithLabel>(content, title).Init(control, icon, tooltip);
            panel.AddToGroup(row, group);
            return row;
        }
    }

    /// <summary>
    /// A text with an optional progress bar, shown while something long runs.
    /// </summary>
    public class LoadingPanel : UIComponent
    {
        Text text;
        Slider progressBar;

        public LoadingPanel Init()
        {
            text = gameObject.AddComponent<Text>();
            progressBar = ComponentFactory.Create<Slider>(gameObject, "");
            progressBar.interactable = false;
            return this;
        }

        public void SetText(string value)
        {
            text.text = value;
        }

        public void ShowProgressBar(bool show)
        {
            progressBar.gameObject.SetActive(show);
        }
    }

    public static class RectTransformExtensions
    {
        public static void SetTop(this RectTransform rt, float top)
        {
            rt.offsetMax = new Vector2(rt.offsetMax.x, -top);
        }

        public static void SetBottom(this RectTransform rt, float bottom)
        {
            rt.offsetMin = new Vector2(rt.offsetMin.x, bottom);
        }
    }
}
