/*
 * Stand-in for the Input System package: Keyboard.current and Mouse.current, held and moved by
 * the console's key, drag and scroll lines and stepped once a frame; and the engine's
 * OnDemandRendering, whose interval the player loop renders by.
 */
using System;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        A,
        D,
        S,
        W,
        LeftShift,
        RightShift,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
    }

    public class Keyboard
    {
        /// <summary>
        /// Keyboard.current, like Mouse.current below, is never null in this stub, unlike the Input
        /// System, where each is null while no such device is connected.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();
        internal readonly KeyControl[] keys = Enum.GetValues<Key>().Select(k => new KeyControl()).ToArray();
        public KeyControl this[Key key]
        {
            get { return keys[(int)key]; }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        internal Vector2 dragStep;
        internal int dragFrames, wheel;

        // Steps the mouse and the keyboard to the next frame.
        internal void Step()
        {
            foreach (var button in new[] { leftButton, middleButton, rightButton }.Concat(Keyboard.current.keys))
            {
                button.isPressed = button.heldFrames > 0;
                button.heldFrames = Math.Max(button.heldFrames - 1, 0);
            }
            delta.value = dragFrames > 0 ? dragStep : new Vector2(0, 0);
            dragFrames = Math.Max(dragFrames - 1, 0);
            scroll.value = new Vector2(0, wheel);
            wheel = 0;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal int heldFrames;
        public bool isPressed { get; internal set; }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue()
        {
            return value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public static class OnDemandRendering
    {
        public static int renderFrameInterval { get; set; } = 1;

        public static bool willCurrentFrameRender
        {
            get { return Time.frameCount % renderFrameInterval == 0; }
        }
    }
}
