/*
 * Stand-in for the native library: NativeAPI. The licence check (never passes), the change
 * queue fed by .vision files (VisionFile.cs), dialogs and window calls on the console, and the
 * video encoder (ffmpeg).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Change = System.Func<colibri.IPluginChangeHandler, colibri.PluginChangeResult>;

namespace colibri
{
    public static class NativeAPI
    {
        public static System.Action<string> onLogMessage;
        public static int Port;
        public static string ColibriLibDir;
        public static string AppsdkDir;

        static Queue<Change> changes = new Queue<Change>();
        static List<Change> retries = new List<Change>();
        // Pixels of the last read, and of earlier ones: freed as the next read's clear is handed.
        static List<IntPtr> pixels = new List<IntPtr>();
        static List<IntPtr> oldPixels = new List<IntPtr>();
        static CbSettings settings = new CbSettings { cosmosHighestLodLevel = 1 };
        static string lastVisionPath;

        static void Log(string msg)
        {
            (onLogMessage ?? Console.WriteLine)(msg);
        }

        // The renderer's licence check: no licence server answers, so always 1 (no licence).
        public static int Init()
        {
            Log("No renderer licence: the licence server can't be reached.");
            return 1;
        }

        public static bool vrayIsLoaded()
        {
            return false;
        }

        // The live-link server, which needs the renderer's licence.
        public static void Start()
        {
            Log("The live-link server (port " + Port + ") needs the renderer's licence: not started.");
        }

        public static bool HasConnectedHost()
        {
            return false;
        }

        public static void Destroy()
        {
            CbVideoEnd();
            changes.Clear();
            retries.Clear();
            Free(oldPixels);
            Free(pixels);
        }

        public static void LoadScene(string path)
        {
            Log("Can't read " + path + ": .vrscene files need the renderer, which is not loaded.");
        }

        // Queues, in place of what was queued: clear scene, read start, each record followed by a
        // progress record, read end. A file that can't be read queues nothing.
        public static void LoadVisionScene(string path)
        {
            lastVisionPath = path;
            var blocks = new List<IntPtr>();
            List<(Action action, object item)> records;
            try
            {
                records = VisionFile.Read(path, blocks);
            }
            catch (Exception e)
            {
                Free(blocks);
                Log("Can't read scene " + path + ": " + e.Message);
                return;
            }
            oldPixels.AddRange(pixels);
            pixels = blocks;
            changes.Clear();
            retries.Clear();
            changes.Enqueue(h =>
            {
                Free(oldPixels);
                return Command(h, CbCommand.Command.CmdClearScene);
            });
            changes.Enqueue(h => Command(h, CbCommand.Command.CmdReadFileStart));
            // An empty scene still gets one progress record, which ends the read.
            int total = Math.Max(records.Count, 1);
            for (int i = 0; i < total; i++)
            {
                if (i < records.Count)
                {
                    var r = records[i];
                    changes.Enqueue(h => (PluginChangeResult)h.Handle(r.action, (dynamic)r.item));
                }
                var progress = new PluginChangeProgress { current = i + 1, total = total, loadingMessage = Path.GetFileName(path) + ": " + (i + 1) + " / " + total };
                changes.Enqueue(h => h.Handle(Action.Update, progress));
            }
            changes.Enqueue(h => Command(h, CbCommand.Command.CmdReadFileEnd));
        }

        static PluginChangeResult Command(IPluginChangeHandler handler, CbCommand.Command command)
        {
            return handler.Handle(Action.Create, new CbCommand { command = command });
        }

        public static void ReloadVisionScene()
        {
            if (lastVisionPath == null)
            {
                Log("No vision scene to reload.");
                return;
            }
            LoadVisionScene(lastVisionPath);
        }

        // Hands up to max changes, in order, and returns how many; Retry ones are kept.
        public static int PollChanges(IPluginChangeHandler handler, int max)
        {
            int n = 0;
            for (; n < max && changes.Count > 0; n++)
            {
                var change = changes.Dequeue();
                if (change(handler) == PluginChangeResult.Retry)
                {
                    retries.Add(change);
                }
            }
            return n;
        }

        // Hands the kept changes again; those answering Retry again stay kept.
        public static int PollRetries(IPluginChangeHandler handler)
        {
            var kept = retries;
            retries = new List<Change>();
            foreach (var change in kept)
            {
                if (change(handler) == PluginChangeResult.Retry)
                {
                    retries.Add(change);
                }
            }
            return kept.Count;
        }

        // Kept. The reader hands every record as the file has it; the viewer picks the level.
        public static void UpdateSettings(CbSettings newSettings)
        {
            settings = newSettings;
        }

        // Prints the title and filters and takes the next typed line as the path (with multi,
        // paths split by ';'), from dir. An empty line, no input or no such file: no paths.
        public static string[] OpenFiles(string title, string dir, string[] filters, bool multi)
        {
            var line = Ask("Open", title, dir, filters, multi ? "Paths, split by ';' (empty line: cancel):" : "Path (empty line: cancel):");
            if (string.IsNullOrWhiteSpace(line))
            {
                return new string[0];
            }
            var paths = multi ? line.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new[] { line.Trim() };
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i] = Path.Combine(dir ?? "", paths[i]);
                if (!File.Exists(paths[i]))
                {
                    Console.WriteLine("No such file: " + paths[i]);
                    return new string[0];
                }
            }
            return paths;
        }

        // As OpenFiles, for a path to write; a cancel gives "".
        public static string SaveFile(string title, string dir, string[] filters)
        {
            var line = Ask("Save", title, dir, filters, "Path to save to (empty line: cancel):");
            return string.IsNullOrWhiteSpace(line) ? "" : Path.Combine(dir ?? "", line.Trim());
        }

        static string Ask(string kind, string title, string dir, string[] filters, string prompt)
        {
            Console.WriteLine("[" + kind + "] " + title + (string.IsNullOrEmpty(dir) ? "" : " (in " + dir + ")"));
            // Filters come in pairs: a description, then its patterns.
            for (int i = 0; filters != null && i < filters.Length; i += 2)
            {
                Console.WriteLine("  " + filters[i] + (i + 1 < filters.Length ? "  " + filters[i + 1] : ""));
            }
            Console.WriteLine(prompt);
            return UnityEngine.ScreenConsole.ReadLine();
        }

        public static void CbSetWindowName(string name)
        {
            UnityEngine.ScreenConsole.Title = name;
        }

        public static void CbSetWindowMinSize(int width, int height)
        {
            UnityEngine.ScreenConsole.MinWidth = width;
            UnityEngine.ScreenConsole.MinHeight = height;
        }

        public static void CbSetWindowOnTop(bool onTop)
        {
            UnityEngine.ScreenConsole.OnTop = onTop;
        }

        static void Free(List<IntPtr> blocks)
        {
            blocks.ForEach(Marshal.FreeHGlobal);
            blocks.Clear();
        }

        static Process video;
        static CbVideoConfig videoConfig;

        // Starts writing a WebM (VP8) file through ffmpeg, whose own errors go to the console.
        // Returns null, or why it can't start.
        public static string CbVideoStart(CbVideoConfig config)
        {
            var ffmpeg = Array.Find((Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'), d => d != "" && File.Exists(d + "/ffmpeg"));
            var error = video != null ? "A video is already being written."
                : config.width <= 0 || config.height <= 0 || config.width % 2 != 0 || config.height % 2 != 0 || config.fps <= 0
                    ? "Can't write a " + config.width + "x" + config.height + " video at " + config.fps + " fps: the sides must be even, all above 0."
                : string.IsNullOrEmpty(config.outputFile) || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(config.outputFile)))
                    ? "Can't write the video '" + config.outputFile + "': no such folder."
                : ffmpeg == null ? "Can't write the video: ffmpeg is not installed (not found on PATH)." : null;
            if (error != null)
            {
                return error;
            }
            var start = new ProcessStartInfo(ffmpeg + "/ffmpeg") { RedirectStandardInput = true };
            var args = "-hide_banner -loglevel error -f rawvideo -pix_fmt rgba -s " + config.width + "x" + config.height + " -r " + config.fps
                + " -i - -c:v libvpx -crf 10 -b:v 8M -pix_fmt yuv420p -f webm -y";
            Array.ForEach(args.Split(' '), start.ArgumentList.Add);
            start.ArgumentList.Add(config.outputFile);
            try
            {
                video = Process.Start(start);
            }
            catch (Exception e)
            {
                return "Can't start ffmpeg: " + e.Message;
            }
            videoConfig = config;
            return null;
        }

        // Adds a frame of width x height RGBA bytes, top row first (flip the engine's bottom-up
        // rows before). Returns null, or what went wrong.
        public static string CbVideoAddFrame(byte[] rgba, int width, int height)
        {
            if (video == null || width != videoConfig.width || height != videoConfig.height || rgba.Length != width * height * 4)
            {
                return video == null ? "No video is being written." : "The frame is not " + videoConfig.width + "x" + videoConfig.height + " RGBA.";
            }
            try
            {
                video.StandardInput.BaseStream.Write(rgba, 0, rgba.Length);
                return null;
            }
            catch (IOException)
            {
                return "ffmpeg stopped taking frames. " + CbVideoEnd();
            }
        }

        // Finishes the file and waits for ffmpeg; returns null, or what went wrong.
        public static string CbVideoEnd()
        {
            var process = video;
            video = null;
            if (process == null)
            {
                return null;
            }
            try
            {
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // ffmpeg ended already: its exit code tells.
            }
            process.WaitForExit();
            var code = process.ExitCode;
            process.Dispose();
            return code == 0 ? null : "ffmpeg failed (exit code " + code + ").";
        }
    }
}
