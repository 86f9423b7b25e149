/*
 * Captures the main camera into image files: a standard image at a target size (rendered larger
 * by the supersampling factor, then scaled down), a spherical panorama (2N x N), and a cubemap as
 * one 6N x N strip or as six N x N face files. Each capture first waits the given number of
 * frames, so the view settles, and calls onFinish after saving.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace colibri
{
    public class ImageExporter
    {
        /// <summary>
        /// The cubemap faces in CubemapFace order: their order in the 6x1 strip, and the suffixes
        /// of the six face files (shot.png gives shot_px.png, shot_nx.png, ... shot_nz.png).
        /// </summary>
        static readonly string[] faceNames = { "px", "nx", "py", "ny", "pz", "nz" };

        /// <summary>
        /// Writes png, jpg, tga or exr by the path's extension, making its folder where missing.
        /// </summary>
        public static void SaveTextureToFile(Texture2D texture, string path)
        {
            byte[] data;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": data = texture.EncodeToPNG(); break;
                case ".jpg": case ".jpeg": data = texture.EncodeToJPG(95); break;
                case ".tga": data = texture.EncodeToTGA(); break;
                case ".exr": data = texture.EncodeToEXR(); break;
                default:
                    Debug.LogError("Can't save " + path + ": the extension is not png, jpg, tga or exr");
                    return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllBytes(path, data);
                Debug.Log("Saved " + path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Can't save " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Captures an image of the window's size.
        /// </summary>
        public static IEnumerator CaptureScreen(System.Action<Texture2D, string> save, int superSampling, string path, System.Action onFinish, int waitFrames)
        {
            return CaptureScreenWithTargetSize(save, superSampling, Screen.width, Screen.height, path, onFinish, waitFrames);
        }

        public static IEnumerator CaptureScreenWithTargetSize(System.Action<Texture2D, string> save, int superSampling, int width, int height, string path, System.Action onFinish, int waitFrames)
        {
            yield return FPSController.WaitForNumFrames(waitFrames);
            var tex = new Texture2D(width * superSampling, height * superSampling, TextureFormat.RGBAHalf, false);
            Render(tex);
            save(superSampling > 1 ? TextureScale.Bilinear(tex, width, height, false) : tex, path);
            UnityEngine.Object.Destroy(tex);
            onFinish?.Invoke();
        }

        public static IEnumerator CaptureSphericalScreen(System.Action<Texture2D, string> save, int size, string path, System.Action onFinish, int waitFrames)
        {
            yield return FPSController.WaitForNumFrames(waitFrames);
            var tex = new Texture2D(2 * size, size, TextureFormat.RGBAHalf, false);
            RenderEquirect(tex);
            save(tex, path);
            UnityEngine.Object.Destroy(tex);
            onFinish?.Invoke();
        }

        public static IEnumerator CaptureCubemap6x1Screen(System.Action<Texture2D, string> save, int size, string path, System.Action onFinish, int waitFrames)
        {
            yield return FPSController.WaitForNumFrames(waitFrames);
            var cube = RenderCubemap(size);
            var tex = new Texture2D(6 * size, size, TextureFormat.RGBAHalf, false);
            for (int f = 0; f < 6; f++)
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        tex.SetPixel(f * size + x, y, cube.GetPixel((CubemapFace)f, x, y));
            save(tex, path);
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(cube);
            onFinish?.Invoke();
        }

        public static IEnumerator CaptureCubemap6x6Screen(System.Action<Texture2D, string> save, int size, string path, System.Action onFinish, int waitFrames)
        {
            yield return FPSController.WaitForNumFrames(waitFrames);
            var cube = RenderCubemap(size);
            var tex = new Texture2D(size, size, TextureFormat.RGBAHalf, false);
            string name = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            for (int f = 0; f < 6; f++)
            {
                tex.SetPixels(cube.GetPixels((CubemapFace)f));
                save(tex, name + "_" + faceNames[f] + Path.GetExtension(path));
            }
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(cube);
            onFinish?.Invoke();
        }

        /// <summary>
        /// Renders the main camera into tex, at tex's size, through a render texture kept in the
        /// camera controller's capture cache (the export panel clears it after an export).
        /// </summary>
        internal static void Render(Texture2D tex)
        {
            var cam = UnityEngine.Camera.main;
            var cache = cam.GetComponent<CameraController>().CaptureCache;
            var rt = cache.Find(t => t is RenderTexture && t.width == tex.width && t.height == tex.height) as RenderTexture;
            if (rt == null)
            {
                rt = new RenderTexture(tex.width, tex.height, 24);
                cache.Add(rt);
            }
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            cam.targetTexture = null;
        }

        static Cubemap RenderCubemap(int size)
        {
            var cube = new Cubemap(size, TextureFormat.RGBAHalf, false);
            UnityEngine.Camera.main.RenderToCubemap(cube);
            return cube;
        }

        /// <summary>
        /// Fills tex (2N x N) with the cubemap seen from the camera: longitude along x, the image's
        /// centre looking down +Z; latitude up y, the bottom row looking straight down.
        /// </summary>
        internal static void RenderEquirect(Texture2D tex)
        {
            int n = tex.height;
            var cube = RenderCubemap(n);
            for (int y = 0; y < n; y++)
            {
                float lat = ((y + 0.5f) / n - 0.5f) * Mathf.PI;
                for (int x = 0; x < 2 * n; x++)
                {
                    float lon = ((x + 0.5f) / n - 1) * Mathf.PI;
                    tex.SetPixel(x, y, Sample(cube, Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon)));
                }
            }
            UnityEngine.Object.Destroy(cube);
        }

        /// <summary>
        /// The cubemap's texel in direction (x, y, z), faces laid out as the engine's: s to the
        /// right and t down across the face seen from inside.
        /// </summary>
        static Color Sample(Cubemap cube, float x, float y, float z)
        {
            float ax = Mathf.Abs(x), ay = Mathf.Abs(y), az = Mathf.Abs(z), ma, s, t;
            CubemapFace face;
            if (ax >= ay && ax >= az)
            {
                face = x > 0 ? CubemapFace.PositiveX : CubemapFace.NegativeX;
                ma = ax; s = x > 0 ? -z : z; t = -y;
            }
            else if (ay >= az)
            {
                face = y > 0 ? CubemapFace.PositiveY : CubemapFace.NegativeY;
                ma = ay; s = x; t = y > 0 ? z : -z;
            }
            else
            {
                face = z > 0 ? CubemapFace.PositiveZ : CubemapFace.NegativeZ;
                ma = az; s = z > 0 ? x : -x; t = -y;
            }
            int n = cube.width;
            // Face rows are kept bottom first, so t (down from the top) counts from the last row.
            return cube.GetPixel(face, Mathf.Clamp((int)((s / ma + 1) / 2 * n), 0, n - 1), Mathf.Clamp((int)((1 - t / ma) / 2 * n), 0, n - 1));
        }
    }
}
