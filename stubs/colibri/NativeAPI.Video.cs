// Stand-in for the native library: the video encoder. It hands raw RGBA frames to ffmpeg
// (found on PATH) through its standard input, which writes a WebM (VP8) file.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace colibri
{
    public static partial class NativeAPI
    {
        static Process video;
        static CbVideoConfig videoConfig;
        static StringBuilder videoErrors;

        /// <summary>
        /// Starts writing config.outputFile. Returns null, or the reason it can't start.
        /// </summary>
        public static string CbVideoStart(CbVideoConfig config)
        {
            if (video != null)
            {
                return "A video is already being written.";
            }
            if (config == null || string.IsNullOrEmpty(config.outputFile))
            {
                return "No output file for the video.";
            }
            if (config.width <= 0 || config.height <= 0 || config.width % 2 != 0 || config.height % 2 != 0)
            {
                return "The video size " + config.width + "x" + config.height + " is not usable: both sides must be even and above 0.";
            }
            if (config.fps <= 0)
            {
                return "The video frame rate must be above 0.";
            }
            var dir = Path.GetDirectoryName(Path.GetFullPath(config.outputFile));
            if (!Directory.Exists(dir))
            {
                return "The folder " + dir + " does not exist.";
            }
            var ffmpeg = FindOnPath("ffmpeg");
            if (ffmpeg == null)
            {
                return "Can't write video: ffmpeg is not installed (not found on PATH).";
            }

            var start = new ProcessStartInfo(ffmpeg)
            {
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[] {
                "-hide_banner", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "rgba",
                "-s", config.width + "x" + config.height, "-r", config.fps.ToString(), "-i", "-",
                "-c:v", "libvpx", "-crf", "10", "-b:v", "8M", "-pix_fmt", "yuv420p", "-f", "webm", "-y", config.outputFile })
            {
                start.ArgumentList.Add(arg);
            }
            var errors = new StringBuilder();
            try
            {
                video = Process.Start(start);
            }
            catch (Exception e)
            {
                return "Can't start ffmpeg: " + e.Message;
            }
            video.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (errors)
                    {
                        errors.AppendLine(e.Data);
                    }
                }
            };
            video.BeginErrorReadLine();
            videoConfig = config;
            videoErrors = errors;
            return null;
        }

        /// <summary>
        /// Adds one frame: width x height RGBA bytes, rows from the top down (flip the engine's
        /// bottom-up rows first). Returns null, or what went wrong.
        /// </summary>
        public static string CbVideoAddFrame(byte[] rgba, int width, int height)
        {
            if (video == null)
            {
                return "No video is being written.";
            }
            if (width != videoConfig.width || height != videoConfig.height || rgba == null || rgba.Length != width * height * 4)
            {
                return "The frame is not " + videoConfig.width + "x" + videoConfig.height + " RGBA.";
            }
            try
            {
                video.StandardInput.BaseStream.Write(rgba, 0, rgba.Length);
                return null;
            }
            catch (IOException e)
            {
                return "ffmpeg stopped taking frames: " + e.Message + " " + VideoErrors();
            }
        }

        /// <summary>
        /// Finishes the file and waits for ffmpeg. Returns null, or what went wrong.
        /// </summary>
        public static string CbVideoEnd()
        {
            if (video == null)
            {
                return null;
            }
            var process = video;
            video = null;
            try
            {
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // ffmpeg has already ended: its exit code tells.
            }
            process.WaitForExit();
            var error = process.ExitCode == 0 ? null : "ffmpeg failed (exit code " + process.ExitCode + "): " + VideoErrors();
            process.Dispose();
            return error;
        }

        static string VideoErrors()
        {
            lock (videoErrors)
            {
                return videoErrors.ToString().Trim();
            }
        }

        static string FindOnPath(string name)
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                foreach (var file in new[] { name, name + ".exe" })
                {
                    if (dir != "" && File.Exists(Path.Combine(dir, file)))
                    {
                        return Path.Combine(dir, file);
                    }
                }
            }
            return null;
        }
    }
}
