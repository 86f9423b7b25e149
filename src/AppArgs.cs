/*
 * The launch arguments. Parse reads the options of the running program and sets the fields that
 * they name; fields of options not given keep their values. An unknown option, a missing value or
 * a bad number throws an Exception whose message names the option and the value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

public class AppArgs
{
    public string visionSceneFile;
    public string sceneFile;
    public string settingsFile;
    // The live-link server's port when -port is not given: a fixed choice of this project's.
    public int port = 21573;
    public string vrayDir;
    public string outputImagePath;
    // Frames to wait before a test capture.
    public int testsInterval = 0;
    public string recursiveRenderOutputDir;
    public string[] recursiveRenderFiles;
    public UnityEngine.Vector2Int resolution;
    public bool noServer;
    public bool stayOnTop;
    public bool limitFPS;
    public bool useSceneResolution;

    /// <summary>
    /// Parses the arguments the program was launched with. They are the program's own only when
    /// the entry assembly is this one; under a host (a test runner) there are none to read.
    /// </summary>
    public void Parse()
    {
        string[] args = new string[0];
        if (Assembly.GetEntryAssembly() == typeof(AppArgs).Assembly)
        {
            // Element 0 is the program itself (the dll under dotnet run and dotnet exec).
            args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        }
        Parse(args);
    }

    /// <summary>
    /// Parses the given arguments, without the program's path.
    /// </summary>
    public void Parse(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string option = args[i];
            switch (option.ToLowerInvariant())
            {
                case "-visionscenefile":
                    visionSceneFile = Value(args, ref i);
                    break;
                case "-scenefile":
                    sceneFile = Value(args, ref i);
                    break;
                case "-settingsfile":
                    settingsFile = Value(args, ref i);
                    break;
                case "-port":
                    port = Number(option, Value(args, ref i), 1, 65535);
                    break;
                case "-vraydir":
                    vrayDir = Value(args, ref i);
                    break;
                case "-outputimagepath":
                    outputImagePath = Value(args, ref i);
                    break;
                case "-testsinterval":
                    testsInterval = Number(option, Value(args, ref i), 0, int.MaxValue);
                    break;
                case "-recursiverender":
                    string dir = Value(args, ref i);
                    if (!Directory.Exists(dir))
                        throw new Exception("Bad value for " + option + ": directory '" + dir + "' not found");
                    recursiveRenderOutputDir = dir;
                    recursiveRenderFiles = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                        .Where(f => string.Equals(Path.GetExtension(f), ".vrscene", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(f => f, StringComparer.Ordinal)
                        .ToArray();
                    break;
                case "-resolution":
                    string size = Value(args, ref i);
                    string[] parts = size.Split('x', 'X');
                    int width = 0, height = 0;
                    if (parts.Length != 2
                        || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out width)
                        || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out height)
                        || width < 1 || height < 1)
                        throw new Exception("Bad value for " + option + ": '" + size + "', expected WIDTHxHEIGHT such as 1280x720");
                    resolution.x = width;
                    resolution.y = height;
                    break;
                case "-noserver":
                    noServer = true;
                    break;
                case "-stayontop":
                    stayOnTop = true;
                    break;
                case "-limitfps":
                    limitFPS = true;
                    break;
                case "-usesceneresolution":
                    useSceneResolution = true;
                    break;
                default:
                    throw new Exception("Unknown argument '" + option + "'");
            }
        }
    }

    /// <summary>
    /// Takes the value that follows the option at i, and moves i onto it.
    /// </summary>
    private static string Value(string[] args, ref int i)
    {
        if (i + 1 >= args.Length)
            throw new Exception("Missing value for " + args[i]);
        i++;
        return args[i];
    }

    private static int Number(string option, string text, int min, int max)
    {
        int n;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < min || n > max)
            throw new Exception("Bad value for " + option + ": '" + text + "', expected a whole number from " + min + " to " + max);
        return n;
    }
}
