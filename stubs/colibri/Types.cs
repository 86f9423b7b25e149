// Stand-in for the native library: the interop types it hands over and the handler interface.
// Math names end in f/i so they never clash with the engine's Vector3, Vector4 and Matrix4x4.
// Scene units, directions and matrices are the scene's own (the camera's upAxis says which is up).
// Colours are linear RGBA. Matrices are row-major (m<row><col>), translation in m03, m13, m23.
using System;

namespace colibri
{
    public enum Action { Create, Update, Delete }

    public enum PluginChangeResult { Success, Retry, Fail }

    public enum LogLevel { Debug, Info, Warning, Error }

    public struct Vector2i
    {
        public int x, y;
    }

    public struct Vector3f
    {
        public float x, y, z;
    }

    public struct Vector4f
    {
        public float x, y, z, w;
    }

    public struct Matrix3f
    {
        public float m00, m01, m02, m10, m11, m12, m20, m21, m22;

        public static Matrix3f Identity => new Matrix3f { m00 = 1, m11 = 1, m22 = 1 };
    }

    public struct Matrix4f
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4f Identity => new Matrix4f { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
    }

    /// <summary>
    /// Raw pixels in native memory, rows as the file gives them. data is IntPtr.Zero when the
    /// bitmap carries no pixels (a texture already loaded under fileName is meant). With
    /// numMipmaps above 0 the block holds the base level plus half of it again for the mips.
    /// </summary>
    public struct ColibriBitmap
    {
        public enum ColorType { R, RG, RGB, RGBA, RGBAF, BGRA, RGBAHalf, RFloat }

        public string fileName;
        public IntPtr data;
        public ColorType type;
        public uint width, height;
        public int numMipmaps;
    }

    /// <summary>
    /// One texture slot. Color: a plain colour (color). Bitmap: bitmap times white. TriPlanar:
    /// bitmap projected along the three axes, tinted by color. Procedural: made by the shader from
    /// proceduralParams, tinted by color. channel picks what a scalar slot reads.
    /// new ColibriTexture() is a white colour with identity uvMatrix, gamma 1 and colorBlend 1.
    /// </summary>
    public struct ColibriTexture
    {
        public enum Type { Color, Bitmap, TriPlanar, Procedural }

        public enum Channel { Color, Red, Green, Blue, Alpha, Intensity }

        public Type type;
        public Vector4f color;
        public ColibriBitmap bitmap;
        public Matrix3f uvMatrix;
        public Matrix4f proceduralParams;
        public Vector4f colorBlend;
        public float postCcGamma;
        public Channel channel;
        /// <summary>1 when the UVs come from a randomizer, 0 otherwise.</summary>
        public float uvGenIsRandomizer;
        /// <summary>x mode, y seed, z blend of the randomizer.</summary>
        public Vector3f randomizerModeSeedBlend;
        public Matrix4f randomizerVarianceParams;

        public ColibriTexture()
        {
            type = Type.Color;
            color = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
            bitmap = default;
            uvMatrix = Matrix3f.Identity;
            proceduralParams = default;
            colorBlend = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
            postCcGamma = 1;
            channel = Channel.Color;
            uvGenIsRandomizer = 0;
            randomizerModeSeedBlend = default;
            randomizerVarianceParams = default;
        }

        public static ColibriTexture Solid(float r, float g, float b, float a = 1)
        {
            return new ColibriTexture { color = new Vector4f { x = r, y = g, z = b, w = a } };
        }
    }

    /// <summary>
    /// A material: every slot is a texture; scalar slots (roughness, metalness, opacity) read
    /// the texture's channel. Slots a record leaves out keep the defaults below.
    /// </summary>
    public class ColibriMaterial
    {
        public string name;
        public ColibriTexture diffuse = ColibriTexture.Solid(0.5f, 0.5f, 0.5f);
        public ColibriTexture reflection = ColibriTexture.Solid(0, 0, 0);
        public ColibriTexture roughness = ColibriTexture.Solid(0, 0, 0);
        public ColibriTexture metalness = ColibriTexture.Solid(0, 0, 0);
        public ColibriTexture refraction = ColibriTexture.Solid(0, 0, 0);
        public ColibriTexture opacity = ColibriTexture.Solid(1, 1, 1);
        public ColibriTexture emission = ColibriTexture.Solid(0, 0, 0);
        /// <summary>A normal map (Bitmap) or none (Color).</summary>
        public ColibriTexture bump = ColibriTexture.Solid(0, 0, 0);
        public float bumpAmount = 1;
        public float ior = 1.6f;
    }

    /// <summary>
    /// A triangle mesh: vertices and normals are x,y,z triples, uvs u,v pairs (one per vertex,
    /// or empty), indices three per triangle.
    /// </summary>
    public class ColibriGeometry
    {
        public string name;
        public float[] vertices = new float[0];
        public float[] normals = new float[0];
        public float[] uvs = new float[0];
        public int[] indices = new int[0];
    }

    /// <summary>
    /// A placed object. geometry is the full mesh; previewGeometry, when set, a lighter one the
    /// viewer may draw instead. clipper 1: the node is a clipping plane through its translation,
    /// facing its Z axis, and draws nothing.
    /// </summary>
    public class ColibriNode
    {
        public string name;
        public string geometry;
        public string previewGeometry;
        public string material;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public int clipper;
        public bool visible = true;
    }

    /// <summary>
    /// Projects material onto what lies in its box: the unit cube (-0.5..0.5) scaled by size
    /// and placed by worldMatrix, projecting along its -Z axis.
    /// </summary>
    public class ColibriDecal
    {
        public string name;
        public string material;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector3f size = new Vector3f { x = 1, y = 1, z = 1 };
    }

    /// <summary>
    /// Draws geometry with material once for each matrix.
    /// </summary>
    public class Instancer
    {
        public string name;
        public string geometry;
        public string material;
        public Matrix4f[] matrices = new Matrix4f[0];
    }

    /// <summary>
    /// Scene-wide settings. environment is the dome (a colour or an HDRI bitmap, latitude-longitude)
    /// turned by environmentRotation; sunDirection points from the scene towards the sun.
    /// </summary>
    public struct SceneSettings
    {
        public Vector2i outputSize;
        public float gamma;
        public ColibriTexture environment;
        public Matrix4f environmentRotation;
        public float environmentIntensity;
        public bool sunEnabled;
        public Vector3f sunDirection;
        public Vector4f sunColor;
        public float sunIntensity;

        public SceneSettings()
        {
            outputSize = new Vector2i { x = 1920, y = 1080 };
            gamma = 1;
            environment = ColibriTexture.Solid(0, 0, 0);
            environmentRotation = Matrix4f.Identity;
            environmentIntensity = 1;
            sunEnabled = false;
            sunDirection = new Vector3f { z = 1 };
            sunColor = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
            sunIntensity = 1;
        }
    }

    /// <summary>
    /// The view: eye position, the point looked at, the up vector, the horizontal field of view
    /// in degrees. upAxis is the scene's up axis ((0,0,1) for Z-up); metersScale converts scene
    /// units to meters; photometricScale converts light intensities.
    /// </summary>
    public class Camera
    {
        public Vector3f position;
        public Vector3f target = new Vector3f { z = -1 };
        public Vector3f up = new Vector3f { y = 1 };
        public float fov = 60;
        public Vector3f upAxis = new Vector3f { y = 1 };
        public float metersScale = 1;
        public float photometricScale = 1;
    }

    /// <summary>
    /// Lights: placed by worldMatrix and shining along its -Z axis; color is linear RGBA,
    /// intensity in the scene's photometric units.
    /// </summary>
    public class RectAreaLight
    {
        public string name;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector4f color = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
        public float intensity = 1;
        /// <summary>Sides along the matrix's X and Y axes, in scene units.</summary>
        public float width = 1, height = 1;
        /// <summary>Whether the lit rectangle itself is seen.</summary>
        public bool visible = true;
    }

    public class SpotLight
    {
        public string name;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector4f color = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
        public float intensity = 1;
        /// <summary>Full cone angle and the soft edge inside it, in degrees.</summary>
        public float coneAngle = 45, penumbraAngle = 0;
    }

    public class OmniLight
    {
        public string name;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector4f color = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
        public float intensity = 1;
    }

    public class DirectLight
    {
        public string name;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector4f color = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
        public float intensity = 1;
    }

    public class IESLight
    {
        public string name;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector4f color = new Vector4f { x = 1, y = 1, z = 1, w = 1 };
        public float intensity = 1;
        /// <summary>Path of the .ies profile.</summary>
        public string iesFile;
    }

    public struct AnimationKey
    {
        public float time;
        public Matrix4f worldMatrix;
    }

    /// <summary>
    /// The keyed world matrices of one node (keys in time order, seconds); totalTime is the
    /// length of the scene's animation.
    /// </summary>
    public class Animation
    {
        public string node;
        public AnimationKey[] keys = new AnimationKey[0];
        public float totalTime;
    }

    /// <summary>Text the exporter stored in the scene under a name.</summary>
    public class CustomExporterData
    {
        public string name;
        public string data;
    }

    /// <summary>
    /// A texture that goes into one slot of a material already handed over (the reserved name
    /// CB|REMAP_LUT carries the global remap LUT instead).
    /// </summary>
    public class CbTextureAction
    {
        public enum Slot { Diffuse, Reflection, Roughness, Metalness, Refraction, Opacity, Emission, Bump }

        public string name;
        public string material;
        public Slot slot;
        public ColibriTexture tex = new ColibriTexture();
    }

    public struct CbCommand
    {
        public enum Command { CmdClearScene, CmdReadFileStart, CmdReadFileEnd }

        public Command command;
    }

    public struct PluginChangeProgress
    {
        public int current, total;
        public string loadingMessage;
    }

    public struct CbSettings
    {
        /// <summary>0 loads full geometry; 1 (the starting value) hands preview geometry.</summary>
        public int cosmosHighestLodLevel;
    }

    public class CbVideoConfig
    {
        public enum Codec { WebM }

        public string outputFile;
        public int fps = 30;
        public int width, height;
        public Codec codec;
    }

    public interface IPluginChangeHandler
    {
        PluginChangeResult Handle(Action action, ColibriMaterial material);
        PluginChangeResult Handle(Action action, ColibriGeometry geometry);
        PluginChangeResult Handle(Action action, ColibriNode node);
        PluginChangeResult Handle(Action action, ColibriDecal decal);
        PluginChangeResult Handle(Action action, SceneSettings settings);
        PluginChangeResult Handle(Action action, Camera camera);
        PluginChangeResult Handle(Action action, CbCommand command);
        PluginChangeResult Handle(Action action, CbTextureAction texAction);
        PluginChangeResult Handle(Action action, PluginChangeProgress progress);
        PluginChangeResult Handle(Action action, RectAreaLight light);
        PluginChangeResult Handle(Action action, SpotLight light);
        PluginChangeResult Handle(Action action, OmniLight light);
        PluginChangeResult Handle(Action action, DirectLight light);
        PluginChangeResult Handle(Action action, IESLight light);
        PluginChangeResult Handle(Action action, Animation animation);
        PluginChangeResult Handle(Action action, Instancer instancer);
        PluginChangeResult Handle(Action action, CustomExporterData data);
        void LogMessage(string message, LogLevel level);
    }
}
