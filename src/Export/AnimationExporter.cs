/*
 * Exports the scene's animation frame by frame: AnimationExporter seeks the animation to each
 * frame's time at FPS, a frame shooter takes the frame and an exporter writes it, either as a
 * numbered image sequence or as a video through the native library's encoder.
 */
using System.Collections;
using System.IO;
using UnityEngine;

namespace colibri.export
{
    using Action = System.Action;

    public interface IAnimationExporterImpl
    {
        /// <summary>
        /// Writes frame number index; returns null, or what went wrong.
        /// </summary>
        string AddFrame(Texture2D frame, int index);
        /// <summary>
        /// Ends the output; returns null, or what went wrong.
        /// </summary>
        string End();
    }

    /// <summary>
    /// One image a frame: dir/name_0000.ext, dir/name_0001.ext, ...
    /// </summary>
    public class AnimationExporterSequenceImpl : IAnimationExporterImpl
    {
        readonly string dir, name, ext;

        public AnimationExporterSequenceImpl(string dir, string name, string ext)
        {
            this.dir = dir;
            this.name = name;
            this.ext = ext;
        }

        public string AddFrame(Texture2D frame, int index)
        {
            ImageExporter.SaveTextureToFile(frame, Path.Combine(dir, name + "_" + index.ToString("0000") + ext));
            return null;
        }

        public string End()
        {
            return null;
        }
    }

    public class AnimationExporterVideoImpl : IAnimationExporterImpl
    {
        /// <summary>
        /// Why the video can't start; null when it started.
        /// </summary>
        public string Error;

        public AnimationExporterVideoImpl(CbVideoConfig config)
        {
            Error = NativeAPI.CbVideoStart(config);
        }

        public string AddFrame(Texture2D frame, int index)
        {
            int w = frame.width, h = frame.height;
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // The encoder takes the top row first; the texture keeps the bottom row first.
                    Color c = frame.GetPixel(x, h - 1 - y);
                    int o = (y * w + x) * 4;
                    rgba[o] = (byte)(Mathf.Clamp01(c.r) * 255 + 0.5f);
                    rgba[o + 1] = (byte)(Mathf.Clamp01(c.g) * 255 + 0.5f);
                    rgba[o + 2] = (byte)(Mathf.Clamp01(c.b) * 255 + 0.5f);
                    rgba[o + 3] = (byte)(Mathf.Clamp01(c.a) * 255 + 0.5f);
                }
            return NativeAPI.CbVideoAddFrame(rgba, w, h);
        }

        public string End()
        {
            return NativeAPI.CbVideoEnd();
        }
    }

    public class AnimationExporter
    {
        public int FPS = 30;
        /// <summary>
        /// Runs once the export has ended, aborted or not.
        /// </summary>
        public event Action OnFinish;
        readonly AnimationController controller;
        IFrameShooter shooter;
        IAnimationExporterImpl exporter;
        bool aborted;

        public AnimationExporter(AnimationController controller)
        {
            this.controller = controller;
        }

        public void SetFrameShooterImpl(IFrameShooter shooter)
        {
            this.shooter = shooter;
        }

        public void SetExporterImpl(IAnimationExporterImpl impl)
        {
            exporter = impl;
        }

        /// <summary>
        /// Takes the frames at 0, 1/FPS, 2/FPS, ... up to the animation's end (2 s at 10 FPS give
        /// 21 frames), then ends the output and raises OnFinish.
        /// </summary>
        public IEnumerator Export()
        {
            float total = controller.TotalTime.Value;
            int count = (int)(total * FPS + 0.001f) + 1;
            var res = shooter.GetResolution();
            var frame = new Texture2D(res.x, res.y, TextureFormat.RGBAHalf, false);
            int done = 0;
            for (; done < count && !aborted; done++)
            {
                controller.Progress.Value = total > 0 ? Mathf.Min(done / (float)FPS / total, 1) : 0;
                yield return shooter.Shoot(frame);
                string error = exporter.AddFrame(frame, done);
                if (error != null)
                {
                    Debug.LogError(error);
                    break;
                }
            }
            string endError = exporter.End();
            if (endError != null)
                Debug.LogError(endError);
            Debug.Log("Exported " + done + " of " + count + " frames");
            UnityEngine.Object.Destroy(frame);
            OnFinish?.Invoke();
        }

        /// <summary>
        /// Stops after the frame being taken; the output is still ended and OnFinish runs.
        /// </summary>
        public void Abort()
        {
            aborted = true;
        }
    }
}
