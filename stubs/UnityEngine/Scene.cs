/*
 * Stand-in for the engine's scene components: camera (its render: the sky, then the target),
 * light, mesh with its filter and renderer, and HDRP's decal projector; and the player loop's
 * rendering step, which renders every active camera that draws to the screen.
 */
using System;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int pixelWidth { get { return targetTexture?.width ?? Screen.width; } }
        public int pixelHeight { get { return targetTexture?.height ?? Screen.height; } }
        public float aspect { get { return (float)pixelWidth / pixelHeight; } }
        public static Camera main { get { return Object.FindObjectOfType<Camera>(); } }

        public void Render()
        {
            RenderTarget(DrawSky(false));
        }

        partial void RenderTarget(Color colour);

        /// <summary>
        /// Has the sky system draw the global volume's sky, with the matrix that turns a pixel
        /// (x, y, 1) into its world view direction; returns the colour of the image.
        /// </summary>
        internal Color DrawSky(bool forCubemap)
        {
            float t = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2), a = aspect;
            var toView = new Matrix4x4(new Vector4(2 * t * a / pixelWidth, 0, 0, 0), new Vector4(0, 2 * t / pixelHeight, 0, 0),
                new Vector4(-t * a, -t, 1, 0), new Vector4(0, 0, 0, 1));
            return SkyManager.Render(this, Matrix4x4.Rotate(transform.rotation) * toView, forCubemap);
        }
    }

    public static partial class PlayerLoop
    {
        static partial void RenderCameras()
        {
            foreach (var camera in Object.FindObjectsOfType<Camera>())
                if (camera.enabled && camera.targetTexture == null)
                    camera.Render();
        }
    }

    /// <summary>
    /// What the console's screen shows of a scene component, null for none: the mesh and the
    /// material that a renderer draws and where, a decal's material, a light's kind and intensity,
    /// its shadow map, a camera's place and view.
    /// </summary>
    public static class SceneConsole
    {
        public static string Describe(Behaviour c)
        {
            if (c is MeshRenderer r)
                return "[mesh " + r.GetComponent<MeshFilter>()?.sharedMesh?.name + ", material " + r.sharedMaterial?.name + ", at " + r.transform.position + "]";
            if (c is Light l)
                return "[" + l.type + " light " + l.intensity.ToString("0.###") + (l.enabled ? "" : ", off") + "]";
            if (c is HDAdditionalLightData data)
                return "[shadow map " + data.shadowResolution + "]";
            if (c is DecalProjector d)
                return "[decal, material " + d.material?.name + "]";
            if (c is Camera cam)
                return "[camera at " + cam.transform.position + " looking " + cam.transform.forward + ", fov " + cam.fieldOfView.ToString("0.#") + "]";
            return null;
        }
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
        public Vector2 areaSize = Vector2.one;
    }

    /// <summary>
    /// As in the engine, the arrays are copied in and out, and triangles that index past the
    /// vertices are refused with an error.
    /// </summary>
    public class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        int[] triangleArray = new int[0];
        public Bounds bounds;

        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normalArray.Clone(); } set { normalArray = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvArray.Clone(); } set { uvArray = (Vector2[])value.Clone(); } }

        public int[] triangles
        {
            get { return (int[])triangleArray.Clone(); }
            set
            {
                if (Array.Exists(value, i => i < 0 || i >= vertexArray.Length))
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                else
                    triangleArray = (int[])value.Clone();
            }
        }

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertexArray.Length > 0 ? vertexArray[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertexArray)
                bounds.Encapsulate(v);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Behaviour
    {
        public Material sharedMaterial;

        /// <summary>
        /// The world box around the mesh's eight corners, as the engine's.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var b = mesh == null ? new Bounds() : mesh.bounds;
                var m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)));
                return world;
            }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class DecalProjector : Behaviour
    {
        public Material material;
        public Vector3 size = Vector3.one;
    }
}
