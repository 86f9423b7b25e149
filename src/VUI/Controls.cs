/*
 * The panel kit's controls, each bound both ways to the UIParam handed in: the control shows the
 * param's value and follows its OnChange, and a user's change sets the param.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VUI
{
    public class Label : UIComponent
    {
        Text text;

        public string Text
        {
            get { return text.text; }
            set { text.text = value; }
        }

        /// <summary>
        /// With a param, each of its changes becomes the text.
        /// </summary>
        public Label Init(string text, bool wordWrap = true, int fontSize = 16, int padding = 0, TextAnchor anchor = TextAnchor.MiddleLeft, UIParam<string> param = null)
        {
            this.text = gameObject.AddComponent<Text>();
            this.text.text = text;
            this.text.fontSize = fontSize;
            this.text.alignment = anchor;
            if (param != null)
                param.OnChange += value => Text = value;
            return this;
        }
    }

    public class IconButton : UIComponent
    {
        public IconButton Init(Action onClick, string icon, bool interactable, int size, string label = null, string tooltip = null)
        {
            if (label != null)
                gameObject.AddComponent<Text>().text = label;
            var button = gameObject.AddComponent<Button>();
            button.interactable = interactable;
            button.onClick.AddListener(onClick);
            return this;
        }
    }

    public class IconToggle : UIComponent
    {
        /// <summary>
        /// The toggle shows param; onChange runs on each change of param, by the user or by code.
        /// </summary>
        public IconToggle Init(bool resetValue, string icon, UIParam<bool> param, Action<bool> onChange, bool interactable, bool showBackground,
            int size, string tooltip, string label, bool highlightOn, bool fillRow)
        {
            var toggle = gameObject.AddComponent<Toggle>();
            toggle.interactable = interactable;
            toggle.SetIsOnWithoutNotify(param.Value);
            toggle.onValueChanged.AddListener(on => param.Value = on);
            param.OnChange += on =>
            {
                toggle.SetIsOnWithoutNotify(on);
                onChange?.Invoke(on);
            };
            if (label != null)
                gameObject.AddComponent<Text>().text = label;
            return this;
        }

        public IconToggle InitCheckbox(bool resetValue, UIParam<bool> param, Action<bool> onChange = null)
        {
            return Init(resetValue, null, param, onChange, true, false, 24, null, null, false, false);
        }
    }

    /// <summary>
    /// A drop-down list made from the UI prefab; an option's title is element 0 of its entry (the
    /// panels' element 1 is a tooltip or a bold short name, which the list doesn't show).
    /// </summary>
    public class DropDown : UIComponent
    {
        Dropdown dropdown;
        readonly HashSet<int> disabledOptions = new HashSet<int>();

        public DropDown Init(string[][] options, UIParam<int> param, int width = 200, int height = 24)
        {
            var copy = GameObject.Find("UI").GetComponent<UIPrefabs>().GetPrefab(UIPrefabType.DropDown, gameObject);
            copy.name = "";
            copy.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            dropdown = copy.GetComponent<Dropdown>();
            dropdown.options = options.Select(o => new Dropdown.OptionData(o[0])).ToList();
            dropdown.SetValueWithoutNotify(param.Value);
            dropdown.onValueChanged.AddListener(i =>
            {
                // A pick of a disabled option is undone.
                if (disabledOptions.Contains(i))
                    dropdown.SetValueWithoutNotify(param.Value);
                else
                    param.Value = i;
            });
            param.OnChange += dropdown.SetValueWithoutNotify;
            return this;
        }

        /// <summary>
        /// A disabled option can't be picked by the user.
        /// </summary>
        public void EnableOption(int index, bool enable)
        {
            if (enable)
                disabledOptions.Remove(index);
            else
                disabledOptions.Add(index);
        }

        public void EnableAllOptions(bool enable)
        {
            for (int i = 0; i < dropdown.options.Count; i++)
                EnableOption(i, enable);
        }
    }

    /// <summary>
    /// A slider with its number beside it, whole numbers in int mode, "25%" in percentage mode.
    /// onChange runs on each change of param.
    /// </summary>
    public class NumberSlider : UIComponent
    {
        public NumberSlider Init(UIParam<float> param, Action<float> onChange, float resetValue, float min, float max,
            bool showSlider = true, bool forceIntMode = false, bool showNumber = true, bool fillRow = false, bool showAsPercentage = false)
        {
            var number = gameObject.AddComponent<Text>();
            var slider = gameObject.AddComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = forceIntMode;
            string format = showAsPercentage ? "0'%'" : forceIntMode ? "0" : "0.###";
            Action<float> show = v =>
            {
                slider.SetValueWithoutNotify(v);
                number.text = v.ToString(format, CultureInfo.InvariantCulture);
            };
            show(param.Value);
            slider.onValueChanged.AddListener(v => param.SetValue(v));
            param.OnChange += v =>
            {
                show(v);
                onChange?.Invoke(v);
            };
            return this;
        }
    }

    /// <summary>
    /// A timeline slider; onChange runs when the user moves it.
    /// </summary>
    public class TimeSlider : UIComponent
    {
        public TimeSlider Init(UIParam<float> param, Action<float> onChange, float resetValue, float min, float max, bool showValue, string format, bool fillRow)
        {
            var slider = gameObject.AddComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            slider.SetValueWithoutNotify(param.Value);
            slider.onValueChanged.AddListener(v =>
            {
                param.SetValue(v);
                onChange?.Invoke(v);
            });
            param.OnChange += slider.SetValueWithoutNotify;
            return this;
        }
    }

    /// <summary>
    /// A path in an input field, and a button that asks for one with the save dialog, filtered by
    /// Extensions (element 0 of each entry is the bare extension). A cancel changes nothing.
    /// </summary>
    public class FilePicker : UIComponent
    {
        public string[][] Extensions;

        public FilePicker Init(UIParam<string> param, int width, int height, string buttonLabel)
        {
            var input = gameObject.AddComponent<InputField>();
            input.text = param.Value;
            input.onEndEdit.AddListener(text => param.Value = text);
            param.OnChange += text => input.text = text;
            var button = ComponentFactory.Create<Text>(gameObject, "").gameObject.AddComponent<Button>();
            button.GetComponent<Text>().text = buttonLabel;
            button.onClick.AddListener(() =>
            {
                var filters = (Extensions ?? new string[0][]).SelectMany(e => new[] { e[0].ToUpperInvariant() + " (*." + e[0] + ")", "*." + e[0] }).ToArray();
                string path = colibri.NativeAPI.SaveFile(buttonLabel, "", filters);
                if (path != "")
                    param.Value = path;
            });
            return this;
        }
    }
}
