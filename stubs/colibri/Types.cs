/*
 * Stand-in for the native library: the types it hands over and the handler interface.
 * Math names end in f/i, apart from the engine's. Scene units and axes (Camera.upAxis tells up);
 * matrices row-major (m<row><col>), translation in m03, m13, m23; colours linear RGBA.
 */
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

        public Vector3f(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    public struct Vector4f
    {
        public float x, y, z, w;

        public Vector4f(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }
    }

    public struct Matrix3f
    {
        public float m00, m01, m02, m10, m11, m12, m20, m21, m22;
    }

    public struct Matrix4f
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4f Identity { get { return new Matrix4f { m00 = 1, m11 = 1, m22 = 1, m33 = 1 }; } }
    }

    // Pixels in native memory, bottom row first, and half as much again with mipmaps;
    // IntPtr.Zero for none (the texture already loaded under fileName is meant).
    public struct ColibriBitmap
    {
        public enum ColorType { R, RG, RGB, RGBA, RGBAF, BGRA, RGBAHalf, RFloat }

        public string fileName;
        public IntPtr data;
        public ColorType type;
        public uint width, height;
        public int numMipmaps;
    }

    // Color: color alone; Bitmap: bitmap; TriPlanar: bitmap along three axes, times color;
    // Procedural: the shader's, from proceduralParams. new ColibriTexture() is plain white.
    public struct ColibriTexture
    {
        public enum Type { Color, Bitmap, TriPlanar, Procedural }

        public enum Channel { Color, Red, Green, Blue, Alpha, Intensity }

        public Type type = Type.Color;
        public Vector4f color = new Vector4f(1, 1, 1, 1);
        public ColibriBitmap bitmap;
        public Matrix3f uvMatrix = new Matrix3f { m00 = 1, m11 = 1, m22 = 1 };
        public Matrix4f proceduralParams;
        public Vector4f colorBlend = new Vector4f(1, 1, 1, 1);
        public float postCcGamma = 1;
        public Channel channel;
        public float uvGenIsRandomizer;
        public Vector3f randomizerModeSeedBlend;
        public Matrix4f randomizerVarianceParams;

        public ColibriTexture()
        {
        }

        public static ColibriTexture Solid(float r, float g, float b)
        {
            return new ColibriTexture { color = new Vector4f(r, g, b, 1) };
        }
    }

    // Slots a record leaves out keep these; scalar slots read the texture's channel.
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
        public ColibriTexture bump = ColibriTexture.Solid(0, 0, 0);
        public float bumpAmount = 1;
        public float ior = 1.6f;
    }

    // x,y,z triples, u,v pairs (or none), three indices a triangle.
    public class ColibriGeometry
    {
        public string name;
        public float[] vertices = new float[0];
        public float[] normals = new float[0];
        public float[] uvs = new float[0];
        public int[] indices = new int[0];
    }

    // previewGeometry: a lighter mesh the viewer may draw instead. clipper 1: a clipping plane
    // through the translation, facing Z.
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

    // Projects material along -Z in its box, the unit cube scaled by size.
    public class ColibriDecal
    {
        public string name;
        public string material;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector3f size = new Vector3f(1, 1, 1);
    }

    public class Instancer
    {
        public string name;
        public string geometry;
        public string material;
        public Matrix4f[] matrices = new Matrix4f[0];
    }

    // environment: the dome (a colour or a lat-long bitmap). sunDirection points to the sun.
    public struct SceneSettings
    {
        public Vector2i outputSize = new Vector2i { x = 1920, y = 1080 };
        public float gamma = 1;
        public ColibriTexture environment = ColibriTexture.Solid(0, 0, 0);
        public Matrix4f environmentRotation = Matrix4f.Identity;
        public float environmentIntensity = 1;
        public bool sunEnabled;
        public Vector3f sunDirection = new Vector3f(0, 0, 1);
        public Vector4f sunColor = new Vector4f(1, 1, 1, 1);
        public float sunIntensity = 1;

        public SceneSettings()
        {
        }
    }

    // fov: horizontal degrees. metersScale: meters a unit; photometricScale: for intensities.
    public class Camera
    {
        public Vector3f position;
        public Vector3f target = new Vector3f(0, 0, -1);
        public Vector3f up = new Vector3f(0, 1, 0);
        public float fov = 60;
        public Vector3f upAxis = new Vector3f(0, 1, 0);
        public float metersScale = 1;
        public float photometricScale = 1;
    }

    // Lights shine along -Z of worldMatrix.
    public class ColibriLight
    {
        public string name;
        public Matrix4f worldMatrix = Matrix4f.Identity;
        public Vector4f color = new Vector4f(1, 1, 1, 1);
        public float intensity = 1;
    }

    public class RectAreaLight : ColibriLight
    {
        public float width = 1, height = 1;
        public bool visible = true;
    }

    public class SpotLight : ColibriLight
    {
        // Degrees: the full cone and the soft edge inside it.
        public float coneAngle = 45, penumbraAngle;
    }

    public class OmniLight : ColibriLight
    {
    }

    public class DirectLight : ColibriLight
    {
    }

    public class IESLight : ColibriLight
    {
        public string iesFile;
    }

    public struct AnimationKey
    {
        public float time;
        public Matrix4f worldMatrix;
    }

    // One node's keys in time order (seconds); totalTime: the whole animation's length.
    public class Animation
    {
        public string node;
        public AnimationKey[] keys = new AnimationKey[0];
        public float totalTime;
    }

    public class CustomExporterData
    {
        public string name;
        public string data;
    }

    // A texture for a slot of a material handed before (named CB|REMAP_LUT: the remap LUT).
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
        // 0: full geometry; 1 (the start): the preview geometry where there is one.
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
