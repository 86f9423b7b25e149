/*
 * Stand-in for the engine's scriptable render pipeline (HDRP): volume parameters, the sky
 * classes that a custom sky derives from, the sky system that renders the active sky for each
 * camera, command buffers and the core drawing helpers.
 */
using System;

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

        public override int GetHashCode() => HashCode.Combine(overrideState, value);
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent
    {
        public bool active = true;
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

        public static void Destroy(Object obj) => Object.Destroy(obj);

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
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SkyUniqueID : Attribute
    {
        public int uniqueID;
        public SkyUniqueID(int uniqueID) { this.uniqueID = uniqueID; }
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
    /// The sky system: the active sky (a volume holds it in the engine) and the renderer built
    /// once for its type, which each camera render calls.
    /// </summary>
    public static class SkyManager
    {
        public static SkySettings activeSky;
        static SkyRenderer renderer;

        internal static void Render(Matrix4x4 pixelCoordToViewDir, bool forCubemap)
        {
            if (activeSky == null)
                return;
            var type = activeSky.GetSkyRendererType();
            if (renderer?.GetType() != type)
            {
                renderer?.Cleanup();
                var built = (SkyRenderer)Activator.CreateInstance(type, true);
                built.Build();
                renderer = built;
            }
            var p = new BuiltinSkyParameters { skySettings = activeSky, commandBuffer = new CommandBuffer(), debugSettings = new DebugDisplaySettings(), pixelCoordToViewDirMatrix = pixelCoordToViewDir };
            renderer.RenderSky(p, forCubemap, !forCubemap);
        }
    }

    public abstract class SkyRenderer
    {
        public abstract void Build();
        public abstract void Cleanup();
        protected virtual bool Update(BuiltinSkyParameters builtinParams) => false;
        public abstract void RenderSky(BuiltinSkyParameters builtinParams, bool renderForCubemap, bool renderSunDisk);

        protected float GetSkyIntensity(SkySettings skySettings, DebugDisplaySettings debugSettings) =>
            skySettings.multiplier.value * Mathf.Pow(2, skySettings.exposure.value);
    }
}
