/*
 * An observable value holder that stores a value with its starting default and calls OnChange only
 * when a set actually changes it. It also works as a serializable setting, converting to and from
 * strings. It can create string-typed params that pass each change on in text form.
 */
using System;
using UnityEngine;
using Colibri = colibri;

// utility class for managing UI state
// provides primitive types wrapped with listeners

// actual value holder and basic state management
public class UIParam<T> : Colibri.settings.ISetting
{
    // default value to reset 
    private readonly T defaultValue;

    // actual value, stored internally
    private T value;

    // callback to call when value is changed (optional)
    public Action<T> OnChange;

    public UIParam(T defaultValue)
    {
        this.defaultValue = defaultValue;
        this.value = defaultValue;
    }

    public T GetValue()
    {
        return this.value;
    }

    public T Value
    {
        get { return this.value; }
        set { this.SetValue(value); }
    }

    public void SetValue(T newValue)
    {

        // Equality goes through Equals, so setting an equal value fires nothing.
        if (!Equals(value, newValue))
        {
            value = newValue;
            this.OnChange?.Invoke(newValue);
        }
    }

    public void SetValue(float newValue)
    {
        // A float caller holding a UIParam<float> gets this overload, which ignores changes of
        // 0.000001 or less: 1.0 to 1.0000005 fires nothing. For any other T the unboxing cast
        // throws. The Value setter and Deserialize use the T overload instead.
        if (Mathf.Abs(newValue - (float)(object)value) > 0.000001f)
        {
            value = (T)(object)newValue;
            this.OnChange?.Invoke(value);
        }

    }

    public UIParam<string> ToStringListener()
    {
        // The returned param only relays changes: its OnChange fires with the new text, but its
        // stored value stays the starting text.
        UIParam<string> res = new UIParam<string>(Value.ToString());
        OnChange += (newVal) => res.OnChange?.Invoke(newVal.ToString());
        return res;
    }

    public UIParam<string> ToStringListener(Func<T, string> formatter = null)
    {
        // The formatter gives the starting text and each later change.
        UIParam<string> res = new UIParam<string>(formatter(Value));
        OnChange += (newVal) => res.OnChange?.Invoke(formatter(newVal));
        return res;
    }

    // implement "colibri.settings.ISetting"
    public string Serialize()
    {
        return value.ToString();
    }

    public void Deserialize(string newValue)
    {
        // Parses the text into T with Convert.ChangeType, then goes through SetValue so listeners
        // fire as for any other change.
        this.SetValue((T)System.Convert.ChangeType(newValue, typeof(T)));
    }

    public void ResetToDefault()
    {
        this.SetValue(this.defaultValue);
    }
}
