/*
 * Small scene scripts: the input manager (the navigation keymap; mouse and keyboard navigation
 * can't be typed on the console), the reflection updater and the measurement tool, which the
 * files name and nothing else of theirs uses here.
 */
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
