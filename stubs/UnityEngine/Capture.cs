/*
 * Stand-in for the engine's capture part of rendering: render textures and cubemaps that a camera
 * renders into, ReadPixels that reads a render texture back, and the image encoders
 * (ImageConversion), which hand on to Magick.NET. The stand-in renderer fills a camera's target
 * (every face, for a cubemap) with the colour of its sky (HDRP.cs).
 */
using System;
using ImageMagick;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// Keeps its pixels as colours, bottom row first, like Texture2D.
    /// </summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        internal readonly Color[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public enum CubemapFace
    {
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ,
    }

    /// <summary>
    /// Six square faces, each kept bottom row first.
    /// </summary>
    public class Cubemap : Texture
    {
        internal readonly Color[][] faces = new Color[6][];

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = height = width;
            for (int i = 0; i < 6; i++)
                faces[i] = new Color[width * width];
        }

        public Color GetPixel(CubemapFace face, int x, int y) { return faces[(int)face][y * width + x]; }
        public Color[] GetPixels(CubemapFace face) { return (Color[])faces[(int)face].Clone(); }
    }

    public partial class Texture2D
    {
        /// <summary>
        /// Copies the source rectangle of the active render texture to destX, destY.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x]);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) { return Encode(tex, MagickFormat.Png, 100); }
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) { return Encode(tex, MagickFormat.Jpeg, quality); }
        public static byte[] EncodeToTGA(this Texture2D tex) { return Encode(tex, MagickFormat.Tga, 100); }
        public static byte[] EncodeToEXR(this Texture2D tex) { return Encode(tex, MagickFormat.Exr, 100); }

        static byte[] Encode(Texture2D tex, MagickFormat format, int quality)
        {
            int w = tex.width, h = tex.height;
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Image files hold the top row first.
                    Color c = tex.GetPixel(x, h - 1 - y);
                    int o = (y * w + x) * 4;
                    rgba[o] = (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255);
                    rgba[o + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255);
                    rgba[o + 2] = (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255);
                    rgba[o + 3] = (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255);
                }
            using var image = new MagickImage(rgba, new PixelReadSettings((uint)w, (uint)h, StorageType.Char, PixelMapping.RGBA));
            image.Quality = (uint)quality;
            return image.ToByteArray(format);
        }
    }

    public partial class Camera
    {
        public RenderTexture targetTexture;
        /// <summary>
        /// The colour the stand-in renderer fills a target with when there is no sky.
        /// </summary>
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 1);

        partial void RenderTarget(Color colour)
        {
            if (targetTexture != null)
                Array.Fill(targetTexture.pixels, colour);
        }

        /// <summary>
        /// Renders the faces in faceMask (bit i: CubemapFace i), the sky first.
        /// </summary>
        public bool RenderToCubemap(Cubemap cubemap, int faceMask = 63)
        {
            for (int i = 0; i < 6; i++)
                if ((faceMask & (1 << i)) != 0)
                    Array.Fill(cubemap.faces[i], DrawSky(true));
            return true;
        }
    }
}
