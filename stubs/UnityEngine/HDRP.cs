/*
 * Stand-in for the engine's scriptable render pipeline (HDRP): volumes, their profiles and
 * parameters, the volume components that the project sets (plain data), the sky classes that a
 * custom sky derives from, the sky system that renders the global volume's sky for each camera,
 * the camera's and the light's HDRP data, command buffers and the core drawing helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Sky rendering here is a chain of static state. SkyManager.Render takes the first enabled
    /// global volume with a profile, writes its exposure into the camera's HDCamera, and picks the
    /// SkySettings whose SkyUniqueID matches the visual environment's sky type. It then averages
    /// the texture that the last DrawFullScreen during RenderSky left in CoreUtils.drawnTexture.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override int GetHashCode() { return HashCode.Combine(overrideState, value); }
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// Adds a second component of a type already in the profile as well, unlike HDRP, whose Add
        /// throws when the profile already has that component type.
        /// </summary>
        public T Add<T>() where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public VolumeProfile sharedProfile;
    }

    /// <summary>
    /// The bits of HDRP's frame settings and their override mask.
    /// </summary>
    public struct BitArray128
    {
        ulong low, high;

        public bool this[uint index]
        {
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64)
                    low = value ? low | bit : low & ~bit;
                else
                    high = value ? high | bit : high & ~bit;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VolumeComponentMenu : Attribute
    {
        public VolumeComponentMenu(string menu) { }
    }

    public class CommandBuffer
    {
        public string name;
    }

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { }
    }

    public struct ProfilingScope : IDisposable
    {
        public ProfilingScope(CommandBuffer cmd, ProfilingSampler sampler) { }
        /// <summary>
        /// Ends no profiling sample here, unlike the library's scope, which ends on the command
        /// buffer the sample it began in its constructor.
        /// </summary>
        public void Dispose() { }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null)
                throw new ArgumentNullException(nameof(shader), "Cannot create required material because shader is null");
            return new Material(shader);
        }

        public static void Destroy(Object obj) { Object.Destroy(obj); }

        /// <summary>
        /// The texture of the last full-screen draw: the stand-in renderer's sky is its mean colour.
        /// </summary>
        internal static Texture2D drawnTexture;

        // A full-screen draw draws nothing in the stand-in renderer; the pass and the properties
        // set must be the shader's, as the engine needs.
        public static void DrawFullScreen(CommandBuffer cmd, Material material, MaterialPropertyBlock properties, int shaderPassId)
        {
            var shader = material.shader;
            if (shaderPassId < 0 || shaderPassId >= shader.passes.Count)
                throw new ArgumentException("Shader " + shader.name + " has no pass " + shaderPassId);
            foreach (int id in properties.properties.Keys)
                if (!shader.properties.Exists(p => Shader.PropertyToID(p) == id))
                    throw new ArgumentException("Shader " + shader.name + " has no property " + id);
            drawnTexture = properties.properties.Values.OfType<Texture2D>().FirstOrDefault();
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SkyUniqueID : Attribute
    {
        internal readonly int uniqueID;
        public SkyUniqueID(int uniqueID) { this.uniqueID = uniqueID; }
    }

    public sealed class VisualEnvironment : VolumeComponent
    {
        public VolumeParameter<int> skyType = new VolumeParameter<int>(0);
    }

    public enum TonemappingMode
    {
        None,
        ACES = 2,
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0);
        public FloatParameter contrast = new FloatParameter(0);
        public FloatParameter saturation = new FloatParameter(0);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public FloatParameter temperature = new FloatParameter(0);
        public FloatParameter tint = new FloatParameter(0);
    }

    public enum ExposureMode
    {
        Fixed,
        Automatic,
    }

    public sealed class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0);
        public FloatParameter compensation = new FloatParameter(0);
        public FloatParameter adaptationSpeedDarkToLight = new FloatParameter(3);
        public FloatParameter adaptationSpeedLightToDark = new FloatParameter(1);
    }

    public enum DepthOfFieldMode
    {
        Off,
        UsePhysicalCamera,
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> focusMode = new VolumeParameter<DepthOfFieldMode>(DepthOfFieldMode.Off);
    }

    public sealed class ScreenSpaceReflection : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new VolumeParameter<bool>(false);
    }

    public sealed class Bloom : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0);
    }

    public sealed class IndirectLightingController : VolumeComponent
    {
        public FloatParameter indirectDiffuseLightingMultiplier = new FloatParameter(1);
    }

    public enum FrameSettingsField
    {
        FPTLForForwardOpaque = 120,
    }

    public struct FrameSettings
    {
        BitArray128 bits;

        public void SetEnabled(FrameSettingsField field, bool value)
        {
            bits[(uint)field] = value;
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode
        {
            None,
            TemporalAntialiasing = 2,
        }

        public AntialiasingMode antialiasing;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        internal int shadowResolution = 512;

        public void SetShadowResolution(int resolution)
        {
            shadowResolution = resolution;
        }
    }

    /// <summary>
    /// A camera's render state: the exposure (EV) it last rendered with.
    /// </summary>
    public sealed class HDCamera
    {
        static readonly Dictionary<Camera, HDCamera> cameras = new Dictionary<Camera, HDCamera>();
        internal float exposure;

        public static HDCamera GetOrCreate(Camera camera)
        {
            if (!cameras.TryGetValue(camera, out var hdCamera))
                cameras[camera] = hdCamera = new HDCamera();
            return hdCamera;
        }

        public float GpuExposureValue()
        {
            // Stays 0 until a render finds an Exposure component in the global volume. In
            // Automatic mode it holds the compensation, while HDRP meters the scene.
            return exposure;
        }
    }

    public abstract class SkySettings : VolumeComponent
    {
        public FloatParameter rotation = new FloatParameter(0f);
        public FloatParameter exposure = new FloatParameter(0f);
        public FloatParameter multiplier = new FloatParameter(1f);

        public abstract Type GetSkyRendererType();

        public override int GetHashCode()
        {
            int hash = 13;
            hash = hash * 23 + rotation.GetHashCode();
            hash = hash * 23 + exposure.GetHashCode();
            hash = hash * 23 + multiplier.GetHashCode();
            return hash;
        }
    }

    public class DebugDisplaySettings
    {
    }

    public class BuiltinSkyParameters
    {
        public SkySettings skySettings;
        public CommandBuffer commandBuffer;
        public DebugDisplaySettings debugSettings;
        public Matrix4x4 pixelCoordToViewDirMatrix;
    }

    /// <summary>
    /// The sky system: the global volume's sky, by its visual environment's sky type, and its
    /// renderer, which each camera render calls. The image is one colour: the mean of the drawn
    /// map times the sky's intensity. Its exposure is the fixed one, or the compensation.
    /// </summary>
    public static class SkyManager
    {
        static SkyRenderer renderer;

        internal static Color Render(Camera camera, Matrix4x4 pixelCoordToViewDir, bool forCubemap)
        {
            var volume = Object.FindObjectsOfType<Volume>().FirstOrDefault(v => v.isGlobal && v.enabled && v.sharedProfile != null);
            var components = volume == null ? new List<VolumeComponent>() : volume.sharedProfile.components;
            var exposure = components.OfType<Exposure>().FirstOrDefault();
            if (exposure != null)
                HDCamera.GetOrCreate(camera).exposure = exposure.mode.value == ExposureMode.Fixed ? exposure.fixedExposure.value : exposure.compensation.value;
            int skyType = components.OfType<VisualEnvironment>().Select(e => e.skyType.value).FirstOrDefault();
            var sky = components.OfType<SkySettings>().FirstOrDefault(s => s.GetType().GetCustomAttribute<SkyUniqueID>()?.uniqueID == skyType);
            if (skyType == 0 || sky == null)
                return camera.backgroundColor;
            var type = sky.GetSkyRendererType();
            if (renderer?.GetType() != type)
            {
                renderer?.Cleanup();
                var built = (SkyRenderer)Activator.CreateInstance(type, true);
                built.Build();
                renderer = built;
            }
            var p = new BuiltinSkyParameters { skySettings = sky, commandBuffer = new CommandBuffer(), debugSettings = new DebugDisplaySettings(), pixelCoordToViewDirMatrix = pixelCoordToViewDir };
            CoreUtils.drawnTexture = null;
            renderer.RenderSky(p, forCubemap, !forCubemap);
            if (CoreUtils.drawnTexture == null)
                return camera.backgroundColor;
            var pixels = CoreUtils.drawnTexture.GetPixels();
            // For example, two pixels with red 0.2 and 0.4 and a sky intensity of 2 give k = 2 / 2
            // = 1, so red comes out 0.6, the mean 0.3 times 2.
            float r = 0, g = 0, b = 0, k = renderer.Intensity(sky) / pixels.Length;
            foreach (var c in pixels)
            {
                r += c.r;
                g += c.g;
                b += c.b;
            }
            return new Color(r * k, g * k, b * k);
        }
    }

    public abstract class SkyRenderer
    {
        public abstract void Build();
        public abstract void Cleanup();
        protected virtual bool Update(BuiltinSkyParameters builtinParams) { return false; }
        public abstract void RenderSky(BuiltinSkyParameters builtinParams, bool renderForCubemap, bool renderSunDisk);

        protected float GetSkyIntensity(SkySettings skySettings, DebugDisplaySettings debugSettings)
        {
            // Applies both the multiplier and 2 to the power of the exposure, so multiplier 1 and
            // exposure 2 give 4, and ignores debugSettings. HDRP applies one of them, chosen by
            // the sky's intensity mode.
            return skySettings.multiplier.value * Mathf.Pow(2, skySettings.exposure.value);
        }

        internal float Intensity(SkySettings skySettings) { return GetSkyIntensity(skySettings, null); }
    }
}
