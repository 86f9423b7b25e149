/*
 * Stand-in for the engine's UI package: the controls, and what the console does with them
 * (screen, click, set).
 */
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

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public bool childControlHeight;
        public bool childControlWidth;
        public float spacing;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public static class ConsoleUI
    {
        public static string Screen() => "";
        public static bool Click(string name) => false;
        public static bool Set(string name, string value) => false;
    }
}
