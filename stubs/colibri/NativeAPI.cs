// Stand-in for the native library: NativeAPI's licence check, change queue, scene reads,
// settings, file dialogs (on the console) and window calls. The video encoder is in
// NativeAPI.Video.cs, the .vision reader in VisionFile.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace colibri
{
    public static partial class NativeAPI
    {
        public static System.Action<string> onLogMessage;
        public static int Port;
        public static string ColibriLibDir;
        public static string AppsdkDir;

        // Changes waiting for PollChanges, and those whose handler answered Retry.
        static Queue<Func<IPluginChangeHandler, PluginChangeResult>> changes = new Queue<Func<IPluginChangeHandler, PluginChangeResult>>();
        static List<Func<IPluginChangeHandler, PluginChangeResult>> retries = new List<Func<IPluginChangeHandler, PluginChangeResult>>();

        // Pixel blocks of the last read, and those of earlier reads, freed when the next read's
        // clear command is handed (the viewer drops its textures then).
        static List<IntPtr> currentBlocks = new List<IntPtr>();
        static List<IntPtr> retiredBlocks = new List<IntPtr>();

        static CbSettings settings = new CbSettings { cosmosHighestLodLevel = 1 };
        static string lastVisionPath;

        internal static void Log(string msg)
        {
            (onLogMessage ?? Console.WriteLine)(msg);
        }

        /// <summary>
        /// The renderer's licence check. No licence server can be reached: always 1 (no licence).
        /// </summary>
        public static int Init()
        {
            Log("No renderer licence: the licence server can't be reached.");
            return 1;
        }

        /// <summary>The renderer is never loaded without a licence.</summary>
        public static bool vrayIsLoaded()
        {
            return false;
        }

        /// <summary>The live-link server; it needs the renderer's licence.</summary>
        public static void Start()
        {
            Log("The live-link server on port " + Port + " needs the renderer's licence: not started.");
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
            FreeBlocks(retiredBlocks);
            FreeBlocks(currentBlocks);
        }

        /// <summary>A .vrscene is read by the licensed renderer only: nothing is queued.</summary>
        public static void LoadScene(string path)
        {
            Log("Can't read " + path + ": .vrscene files need the renderer, which is not loaded.");
        }

        /// <summary>
        /// Reads a .vision file and replaces the queue with: clear scene, read start, each record
        /// followed by a progress record, read end. An unreadable file is logged and queues nothing.
        /// </summary>
        public static void LoadVisionScene(string path)
        {
            lastVisionPath = path;
            var blocks = new List<IntPtr>();
            List<(string type, Action action, object item)> records;
            try
            {
                records = VisionFile.Read(path, settings, blocks);
            }
            catch (Exception e)
            {
                FreeBlocks(blocks);
                Log("Can't read scene " + path + ": " + e.Message);
                return;
            }

            retiredBlocks.AddRange(currentBlocks);
            currentBlocks = blocks;
            changes.Clear();
            retries.Clear();
            changes.Enqueue(h =>
            {
                FreeBlocks(retiredBlocks);
                return h.Handle(Action.Create, new CbCommand { command = CbCommand.Command.CmdClearScene });
            });
            changes.Enqueue(h => h.Handle(Action.Create, new CbCommand { command = CbCommand.Command.CmdReadFileStart }));
            var name = Path.GetFileName(path);
            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                changes.Enqueue(h => VisionFile.Kinds[r.type].handle(h, r.action, r.item));
                var progress = new PluginChangeProgress { current = i + 1, total = records.Count, loadingMessage = name + ": " + (i + 1) + " / " + records.Count };
                changes.Enqueue(h => h.Handle(Action.Update, progress));
            }
            if (records.Count == 0)
            {
                // An empty scene still reports a finished read.
                var progress = new PluginChangeProgress { current = 1, total = 1, loadingMessage = name + ": empty" };
                changes.Enqueue(h => h.Handle(Action.Update, progress));
            }
            changes.Enqueue(h => h.Handle(Action.Create, new CbCommand { command = CbCommand.Command.CmdReadFileEnd }));
        }

        /// <summary>Reads the last .vision file again, with the settings as they are now.</summary>
        public static void ReloadVisionScene()
        {
            if (lastVisionPath == null)
            {
                Log("No vision scene to reload.");
                return;
            }
            LoadVisionScene(lastVisionPath);
        }

        /// <summary>
        /// Hands up to max queued changes to the handler, in order, and returns how many it
        /// handed. A change answered with Retry is kept for PollRetries.
        /// </summary>
        public static int PollChanges(IPluginChangeHandler handler, int max)
        {
            int n = 0;
            while (n < max && changes.Count > 0)
            {
                var change = changes.Dequeue();
                n++;
                if (change(handler) == PluginChangeResult.Retry)
                {
                    retries.Add(change);
                }
            }
            return n;
        }

        /// <summary>
        /// Hands every kept Retry change again, in order; those answering Retry again stay kept.
        /// Returns how many it handed.
        /// </summary>
        public static int PollRetries(IPluginChangeHandler handler)
        {
            var now = retries;
            retries = new List<Func<IPluginChangeHandler, PluginChangeResult>>();
            foreach (var change in now)
            {
                if (change(handler) == PluginChangeResult.Retry)
                {
                    retries.Add(change);
                }
            }
            return now.Count;
        }

        /// <summary>
        /// Kept for the next read. cosmosHighestLodLevel 0 hands every node its full geometry;
        /// 1 or more (the starting value) hands a node that has a previewGeometry that one as its
        /// geometry too, as the full detail is not loaded.
        /// </summary>
        public static void UpdateSettings(CbSettings newSettings)
        {
            settings = newSettings;
        }

        /// <summary>
        /// The open dialog: prints the title and the filters, then takes the next typed line as
        /// the path (with multi, paths separated by ';'), relative ones taken from dir. An empty
        /// line, the end of input or a path that doesn't exist is a cancel: an empty array.
        /// </summary>
        public static string[] OpenFiles(string title, string dir, string[] filters, bool multi)
        {
            var line = Ask("Open", title, dir, filters, multi ? "Type the paths, separated by ';' (empty line: cancel):" : "Type the path (empty line: cancel):");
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

        /// <summary>
        /// The save dialog: prints the title and the filters, then takes the next typed line as the
        /// path, relative ones taken from dir. An empty line or the end of input is a cancel: "".
        /// </summary>
        public static string SaveFile(string title, string dir, string[] filters)
        {
            var line = Ask("Save", title, dir, filters, "Type the path to save to (empty line: cancel):");
            if (string.IsNullOrWhiteSpace(line))
            {
                return "";
            }
            return Path.Combine(dir ?? "", line.Trim());
        }

        static string Ask(string kind, string title, string dir, string[] filters, string prompt)
        {
            Console.WriteLine("[" + kind + "] " + title);
            // Filters come in pairs: a description, then its patterns.
            for (int i = 0; filters != null && i < filters.Length; i += 2)
            {
                Console.WriteLine("  " + filters[i] + (i + 1 < filters.Length ? "  " + filters[i + 1] : ""));
            }
            if (!string.IsNullOrEmpty(dir))
            {
                Console.WriteLine("  in " + dir);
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

        static void FreeBlocks(List<IntPtr> blocks)
        {
            foreach (var block in blocks)
            {
                Marshal.FreeHGlobal(block);
            }
            blocks.Clear();
        }
    }
}
