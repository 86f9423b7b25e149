/*
 * Stand-in for the engine's rendering objects: textures, materials, shaders with their global
 * properties, and resources loaded from the Resources folder beside the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// These members number 0 to 7 in this order here, while Unity's TextureFormat gives each
    /// format a fixed value of its own, so casting a format to or from int does not match the
    /// engine.
    /// </summary>
    public enum TextureFormat
    {
        R8,
        RG16,
        RGB24,
        RGBA32,
        RGBAFloat,
        BGRA32,
        RGBAHalf,
        RFloat,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    /// <summary>
    /// Keeps its pixels as colours, bottom row first, as the engine reads them back.
    /// </summary>
    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public int requestedMipmapLevel;
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear)
        {
            Reinitialize(width, height, format, mipCount > 1);
            // Unity reads a mipCount of -1 as the whole chain, but here it gives one level; linear
            // is ignored, where Unity uses it to choose linear over sRGB sampling.
            mipmapCount = Math.Max(mipCount, 1);
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
            : this(width, height, format, mipChain ? 2 : 1, false)
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        public bool Reinitialize(int width, int height) { return Reinitialize(width, height, format, mipmapCount > 1); }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            // Any mip chain counts two levels here, but Unity's mipmapCount is the full chain down
            // to one pixel, such as nine for 256 by 256.
            mipmapCount = hasMipMap ? 2 : 1;
            pixels = new Color[width * height];
            return true;
        }

        public static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.R8:
                    return 1;
                case TextureFormat.RG16:
                    return 2;
                case TextureFormat.RGB24:
                    return 3;
                case TextureFormat.RGBA32:
                case TextureFormat.BGRA32:
                case TextureFormat.RFloat:
                    return 4;
                case TextureFormat.RGBAHalf:
                    return 8;
                default:
                    return 16;
            }
        }

        /// <summary>
        /// Reads the base level from native memory in the texture's format.
        /// </summary>
        public void LoadRawTextureData(IntPtr data, int size)
        {
            int bpp = BytesPerPixel(format);
            // Data shorter than the base level fills only the first pixels and leaves the rest as
            // they were; Unity throws when too little data is given.
            var raw = new byte[Math.Min(size, width * height * bpp)];
            Marshal.Copy(data, raw, 0, raw.Length);
            for (int i = 0; i < pixels.Length && (i + 1) * bpp <= raw.Length; i++)
                pixels[i] = Decode(raw, i * bpp);
        }

        Color Decode(byte[] b, int o)
        {
            switch (format)
            {
                case TextureFormat.R8:
                    return new Color(b[o] / 255f, 0, 0, 1);
                case TextureFormat.RG16:
                    return new Color(b[o] / 255f, b[o + 1] / 255f, 0, 1);
                case TextureFormat.RGB24:
                    return new Color(b[o] / 255f, b[o + 1] / 255f, b[o + 2] / 255f, 1);
                case TextureFormat.RGBA32:
                    return new Color(b[o] / 255f, b[o + 1] / 255f, b[o + 2] / 255f, b[o + 3] / 255f);
                case TextureFormat.BGRA32:
                    return new Color(b[o + 2] / 255f, b[o + 1] / 255f, b[o] / 255f, b[o + 3] / 255f);
                case TextureFormat.RFloat:
                    return new Color(BitConverter.ToSingle(b, o), 0, 0, 1);
                case TextureFormat.RGBAHalf:
                    return new Color((float)BitConverter.ToHalf(b, o), (float)BitConverter.ToHalf(b, o + 2), (float)BitConverter.ToHalf(b, o + 4), (float)BitConverter.ToHalf(b, o + 6));
                default:
                    return new Color(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8), BitConverter.ToSingle(b, o + 12));
            }
        }

        /// <summary>
        /// Does nothing here; Unity's Apply uploads the pixels to the GPU and, when asked, rebuilds
        /// the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps = true)
        {
        }

        /// <summary>
        /// Coordinates outside the texture are not clamped or repeated by wrapMode as in Unity;
        /// here they index another row or throw.
        /// </summary>
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels: wrong number of pixels");
            Array.Copy(colors, pixels, colors.Length);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        internal readonly List<string> passes = new List<string>(), properties = new List<string>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
                ids[name] = id = ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Finds the shader of that name among those the Resources folder holds.
        /// </summary>
        public static Shader Find(string name)
        {
            var files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources"), "*.shader", SearchOption.AllDirectories);
            var file = Array.Find(files, f => File.ReadLines(f).First() == "Shader " + name);
            return file == null ? null : Resources.Read<Shader>(file);
        }

        public static void SetGlobalInt(string name, int value) { globals[name] = value; }
        public static void SetGlobalVectorArray(string name, Vector4[] values) { globals[name] = values.Clone(); }
        public static int GetGlobalInt(string name) { object v; return globals.TryGetValue(name, out v) ? Convert.ToInt32(v) : 0; }
        public static Vector4[] GetGlobalVectorArray(string name) { object v; return globals.TryGetValue(name, out v) ? (Vector4[])v : null; }
    }

    public class Material : Object
    {
        public Shader shader;
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.properties)
                properties[p.Key] = p.Value;
        }

        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public void SetVector(string name, Vector4 value) { properties[name] = value; }
        public void SetColor(string name, Color value) { properties[name] = (Vector4)value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public void SetInt(string name, int value) { properties[name] = (float)value; }
        public void SetMatrix(string name, Matrix4x4 value) { properties[name] = value; }
        public Texture GetTexture(string name) { object v; return properties.TryGetValue(name, out v) ? v as Texture : null; }
        public float GetFloat(string name) { object v; return properties.TryGetValue(name, out v) && v is float f ? f : 0; }
        public Matrix4x4 GetMatrix(string name) { object v; return properties.TryGetValue(name, out v) && v is Matrix4x4 m ? m : Matrix4x4.identity; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        public void SetTexture(int id, Texture value) { properties[id] = value; }
        public void SetVector(int id, Vector4 value) { properties[id] = value; }
        public void SetFloat(int id, float value) { properties[id] = value; }
        public void SetMatrix(int id, Matrix4x4 value) { properties[id] = value; }
    }

    public static class Resources
    {
        /// <summary>
        /// Reads Resources/PATH.* beside the program, one "Key values" line each: a shader's file
        /// gives "Shader NAME", "Pass NAME" and "Property NAME" lines; a material's gives its
        /// shader's name and "PROPERTY x y z w" lines. Null when there is no such file.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            var files = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*") : new string[0];
            return files.Length == 0 ? null : Read<T>(files[0]);
        }

        internal static T Read<T>(string file) where T : Object
        {
            var shader = new Shader();
            var material = typeof(T) == typeof(Material) ? new Material(shader) : null;
            foreach (var line in File.ReadAllLines(file))
            {
                var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 2)
                    continue;
                if (w[0] == "Shader")
                    shader.name = w[1];
                else if (w[0] == "Pass")
                    shader.passes.Add(w[1]);
                else if (w[0] == "Property")
                    shader.properties.Add(w[1]);
                else
                    material?.SetVector(w[0], new Vector4(Number(w, 1), Number(w, 2), Number(w, 3), Number(w, 4)));
            }
            if (material != null)
                material.name = Path.GetFileNameWithoutExtension(file);
            return (T)(material ?? (Object)shader);
        }

        static float Number(string[] w, int i) { return i < w.Length ? float.Parse(w[i], System.Globalization.CultureInfo.InvariantCulture) : 0; }
    }
}
