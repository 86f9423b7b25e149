// SKELETON: to be filled
using UnityEngine;

public class InputManager : MonoBehaviour
{
    public enum Keymap
    {
        SketchUp,
        Rhino,
    }

    public UIEnumParam<Keymap> currentKeymap = new UIEnumParam<Keymap>(Keymap.SketchUp);
}

public class ReflectionUpdater : MonoBehaviour
{
}

public class MeasurementTool : MonoBehaviour
{
}
