/*
 * Stand-in for the engine's camera and light components.
 */
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area,
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Directional;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
    }
}
