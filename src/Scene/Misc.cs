/*
 * Small scene scripts: the input manager (navigates the camera by the keymap, as
 * keyboardShortcuts lists it), the reflection updater and the measurement tool, which the files
 * name and nothing else of theirs uses here.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class InputManager : MonoBehaviour
{
    public enum Keymap
    {
        SketchUp,
        Rhino,
    }

    public UIEnumParam<Keymap> currentKeymap = new UIEnumParam<Keymap>(Keymap.SketchUp);

    CameraController cameraController;

    void Start()
    {
        cameraController = GameObject.Find("Camera").GetComponent<CameraController>();
    }

    /// <summary>
    /// SketchUp orbits on a middle drag, Rhino on a right drag; Shift pans.
    /// </summary>
    void Update()
    {
        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        if (keyboard == null || mouse == null)
            return;
        var button = currentKeymap.Value == Keymap.SketchUp ? mouse.middleButton : mouse.rightButton;
        var drag = button.isPressed ? mouse.delta.ReadValue() : new Vector2();
        bool shift = keyboard[Key.LeftShift].isPressed || keyboard[Key.RightShift].isPressed;
        var walk = new Vector3();
        if (keyboard[Key.D].isPressed || keyboard[Key.RightArrow].isPressed)
            walk.x++;
        if (keyboard[Key.A].isPressed || keyboard[Key.LeftArrow].isPressed)
            walk.x--;
        if (keyboard[Key.W].isPressed || keyboard[Key.UpArrow].isPressed)
            walk.z++;
        if (keyboard[Key.S].isPressed || keyboard[Key.DownArrow].isPressed)
            walk.z--;
        cameraController.Navigate(shift ? new Vector2() : drag, shift ? drag : new Vector2(), mouse.scroll.ReadValue().y, walk);
    }
}

public class ReflectionUpdater : MonoBehaviour
{
}

public class MeasurementTool : MonoBehaviour
{
}
