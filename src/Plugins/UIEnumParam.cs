/*
 * Keeps an enum-typed setting in an integer UIParam, so integer-based controls bound to IntParam
 * and enum-typed code share one stored value. Every change to IntParam, from either side, raises
 * IntParam.OnChange, which the constructor forwards as an enum through this class's OnChange.
 * Serialize writes the integer, and Enum.Parse in Deserialize accepts that numeric string.
 */
using System;
using colibri.settings;

public class UIEnumParam<T> : ISetting where T : Enum
{
    private readonly T defaultValue;
    private readonly int NumNamesInEnum = Enum.GetNames(typeof(T)).Length;
    public UIParam<int> IntParam = new(0);

    public UIEnumParam(T defaultValue)
    {
        this.defaultValue = defaultValue;
        IntParam.SetValue(ToInt(defaultValue));
        IntParam.OnChange += (newValue) => { OnChange?.Invoke(FromInt(newValue)); };
    }

    public void SetValue(T newValue)
    {
        int intVal = ToInt(newValue);
        // SetValue is skipped when the integer already matches, so re-setting the current value
        // goes no further.
        if (intVal != IntParam.Value)
            IntParam.SetValue(intVal);
    }

    public T Value
    {
        get => FromInt(IntParam.Value);
        set => SetValue(value);
    }

    public string Serialize()
    {
        return ToInt(Value).ToString();
    }

    public void Deserialize(string newValue)
    {
        SetValue((T)Enum.Parse(typeof(T), newValue));
    }

    public void ResetToDefault()
    {
        SetValue(defaultValue);
    }

    public Action<T> OnChange;

    private int ToInt(T v)
    {
        return Convert.ToInt32(v);
    }

    private T FromInt(int v)
    {
        // Integers outside 0 to name count minus one fall back to 0: with three names, 3 or -1
        // both read as the value 0.
        if (v < 0 || v > NumNamesInEnum - 1)
            v = 0;

        return (T)Enum.ToObject(typeof(T), v);
    }
}
