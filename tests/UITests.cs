/*
 * Tests of the UI jobs (start, settings panel, colour corrections, settings kept across runs,
 * info/live link/bottom panels, resize), run through the program as the start joins it and
 * driven with console commands as a user would, and of the panel kit's rules they rest on.
 */
using System;
using System.IO;
using System.Linq;
using HDRPQuickStart;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test rebuilds the whole program through Run, drives it with ScreenConsole commands as a
/// user would, and then checks controller values, the global volume's overrides and the text that
/// ConsoleUI.Screen renders. The tests share one static scene, so they depend on the assembly
/// running them one at a time.
/// </summary>
public class UITests
{
    /// <summary>
    /// Follows the program's start: reset the loop, build the scene, then put the scene and
    /// settings paths on the loader before BeginPlay, so they are in place when play begins. A null
    /// scene file means the program runs with no arguments.
    /// </summary>
    static SceneLoader Run(string visionFile = null, string settingsFile = null)
    {
        PlayerLoop.Reset();
        SceneStart.BuildScene();
        var loader = GameObject.Find("RootNode").GetComponent<SceneLoader>();
        loader.appArgs.visionSceneFile = visionFile;
        loader.appArgs.settingsFile = settingsFile;
        PlayerLoop.BeginPlay();
        // Five frames let the start-up work run before the caller looks at anything. Unlike the
        // scene tests, nothing here waits for a loading state.
        Frames(5);
        return loader;
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
            PlayerLoop.Frame();
    }

    /// <summary>
    /// Each line runs and is followed by one frame, so a command's effect is visible before the
    /// next command runs. For example, "click Settings" opens the panel before "click Quality"
    /// looks for its rollout.
    /// </summary>
    static void Do(params string[] lines)
    {
        foreach (var line in lines)
        {
            ScreenConsole.Execute(line);
            PlayerLoop.Frame();
        }
    }

    static string TempDir()
    {
        // Each call makes a fresh GUID-named folder, so the file listing after Save sees only the
        // files this test wrote.
        string dir = Path.Combine(Path.GetTempPath(), "uitests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Looked up on every access rather than cached, so after a second Run it returns the rebuilt
    /// scene's controller.
    /// </summary>
    static EnvironmentController Env { get { return GameObject.Find("Sun").GetComponent<EnvironmentController>(); } }

    /// <summary>
    /// The global volume's override of type T.
    /// </summary>
    static T Override<T>() { return GameObject.Find("Sun").GetComponent<Volume>().sharedProfile.components.OfType<T>().Single(); }

    [Fact]
    public void StartWithoutArgumentsShowsTheToolbarAndNoLicence()
    {
        var loader = Run();
        // With no arguments the state ends at FatalError_NoLicense, yet the toolbar is still built
        // and lists each of the five panels as off.
        Assert.Equal(SceneLoader.State.FatalError_NoLicense, loader.CurrentState.Value);
        string screen = ConsoleUI.Screen();
        foreach (var panel in new[] { "Settings", "Color Corrections", "Export", "Info", "Live Link" })
            Assert.Contains("    " + panel + ": [off]\n", screen);
        // A panel's rows don't appear on the screen until the panel is opened: Exposure shows only
        // after "click Color Corrections".
        Assert.DoesNotContain("Exposure", screen);
        Do("click Color Corrections");
        Assert.Contains("Exposure: 0 [slider 0 in -4..4]", ConsoleUI.Screen());

        // A bad argument, given to the program itself: logged, and the exit code is 1.
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", "Assembly-CSharp.dll -port x")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Runs the built program as a separate process with a bad -port value. Standard input is
        // closed at once, so the program reads end of input, and the wait for exit is bounded at
        // 30 seconds.
        using var program = System.Diagnostics.Process.Start(start);
        program.StandardInput.Close();
        Assert.Contains("Error: Bad value for -port: 'x'", program.StandardOutput.ReadToEnd());
        Assert.True(program.WaitForExit(30000));
        Assert.Equal(1, program.ExitCode);
    }

    [Fact]
    public void SceneFileCustomDataReachesSettingsAndColorCorrections()
    {
        string file = Path.Combine(TempDir(), "data.vision");
        // The records are written with ' and turned into " before saving. The third record's name
        // is Settings or ColorCorrections by neither, so the loader warns about it.
        File.WriteAllText(file, ("[{'type':'CustomExporterData','name':'Settings','data':'ShadowsQuality=2'},"
            + "{'type':'CustomExporterData','name':'ColorCorrections','data':'PostExposure=1.5'},"
            + "{'type':'CustomExporterData','name':'Other','data':'x=1'}]").Replace('\'', '"'));
        string warnings = "";
        // Gathers only warning-level messages, and only during Run. The exact-equality check below
        // therefore expects one warning: the one for the Other record.
        Application.LogCallback log = (text, stack, type) => warnings += type == LogType.Warning ? text : "";
        Application.logMessageReceived += log;
        Run(file);
        Application.logMessageReceived -= log;
        // The Settings data sets ShadowsQuality to 2, and the ColorCorrections data sets
        // PostExposure to 1.5, which lands on the ColorAdjustments override.
        Assert.Equal(2, Env.ShadowsQuality.Value);
        Assert.Equal(1.5f, Override<ColorAdjustments>().postExposure.value);
        Assert.Equal("Unknown custom export data x=1", warnings);
        // Scene-file mode: the panels are built, with no live link.
        Assert.Contains("    Export: [off]\n", ConsoleUI.Screen());
        Assert.DoesNotContain("Live Link", ConsoleUI.Screen());
    }

    [Fact]
    public void SettingsPanelSetsControllersAndSwitchesGroups()
    {
        var loader = Run();
        var env = Env;
        var cam = GameObject.Find("Camera").GetComponent<CameraController>();
        Do("click Settings");
        // Opens all four rollouts so their rows are on the screen. ConsoleUI.Set returns false for
        // a row that can't be set.
        Do("click Quality", "click Camera Effects", "click Navigation", "click Lighting");
        // Auto exposure off: its group (the EV compensation) can't be set.
        Assert.False(ConsoleUI.Set("EV Compensation", "1"));
        // Auto Exposure is turned on before EV Compensation is set. The other way round, that set
        // would be refused, as the check above shows.
        Do("set Proxy LOD off", "set HQ Assets on", "set Shadows 2", "set Temporal AA off",
            "set Auto Exposure on", "set EV Compensation 2.5", "set Depth of Field on", "set Auto IBL Sun off");
        Assert.False(loader.UseProxyLOD.Value);
        Assert.True(loader.CosmosLoadLOD0.Value);
        Assert.Equal(2, env.ShadowsQuality.Value);
        // Each drop-down copied from the prefab has an event of its own.
        Assert.Equal(1, env.ToneMapMode.Value);
        Assert.False(cam.TemporalAntialiasingON.Value);
        Assert.True(env.AutoExposureON.Value);
        Assert.Equal(2.5f, env.AutoExposureCompensation.Value);
        Assert.True(env.DepthOfFieldON.Value);
        Assert.False(env.AutomaticIBLSun.Value);
        // Each reaches its override, the camera's data or the lights' data.
        Assert.Equal(ExposureMode.Automatic, Override<Exposure>().mode.value);
        Assert.Equal(2.5f, Override<Exposure>().compensation.value);
        Assert.Equal(DepthOfFieldMode.UsePhysicalCamera, Override<DepthOfField>().focusMode.value);
        Assert.Equal(HDAdditionalCameraData.AntialiasingMode.None, GameObject.Find("Camera").GetComponent<HDAdditionalCameraData>().antialiasing);
        Assert.Contains("Sun: [Directional light 1] [shadow map 2048]", ConsoleUI.Screen());
        Do("set Auto Exposure off");
        Assert.Equal(ExposureMode.Fixed, Override<Exposure>().mode.value);
        // These are set from code, not by command, and the overrides follow without running a
        // frame.
        env.ScreenSpaceReflectionsON.Value = env.BloomON.Value = false;
        Assert.False(Override<ScreenSpaceReflection>().enabled.value);
        Assert.Equal(0, Override<Bloom>().intensity.value);

        // Fly mode switches its group's rows, inside the rollout; the ambient mode its row.
        Assert.Contains("Fly Speed: 1 [slider 1 in 0..10, not interactable]", ConsoleUI.Screen());
        Assert.False(ConsoleUI.Set("Fly Speed", "5"));
        Assert.False(ConsoleUI.Set("Ambient Intensity", "50"));
        // Fly Mode and Ambient Light are switched on first, which unlocks Fly Speed and Ambient
        // Intensity later in the same batch.
        Do("set Fly Mode on", "set Free Flight on", "set Fly Speed 5", "set Mouse Sensitivity 0.08", "set Smooth Motion 1",
            "set Ambient Light on", "set Ambient Intensity 50");
        Assert.True(cam.IsFlying.Value);
        Assert.True(cam.FreeFlight.Value);
        Assert.Equal(5f, cam.FlySpeed.Value);
        Assert.Equal(0.08f, cam.MouseSensitivity.Value);
        Assert.Equal(1f, cam.EaseOutDelay.Value);
        Assert.Equal(50f, Override<IndirectLightingController>().indirectDiffuseLightingMultiplier.value);
        // Setting the intensity also turns the override's state on, so the volume applies the
        // value of 50.
        Assert.True(Override<IndirectLightingController>().indirectDiffuseLightingMultiplier.overrideState);
        // A change from code reaches the control and the group too.
        cam.IsFlying.Value = false;
        env.AmbientModeON.Value = false;
        Assert.Contains("Fly Mode: [off]", ConsoleUI.Screen());
        Assert.False(ConsoleUI.Set("Fly Speed", "2"));
        Assert.False(ConsoleUI.Set("Ambient Intensity", "2"));
    }

    [Fact]
    public void ColorCorrectionsSlidersResetSaveAndLoad()
    {
        Run();
        var env = Env;
        string dir = TempDir();
        // Contrast 20.4 is stored as 20 and shown as "20%". Exposure keeps its fraction, so 1.5
        // stays 1.5.
        Do("click Color Corrections", "set Tone Mapping 0", "set Exposure 1.5", "set Contrast 20.4", "set Saturation -30",
            "set Temperature 10", "set Tint 5");
        // Each value reaches its override.
        Assert.Equal(TonemappingMode.None, Override<Tonemapping>().mode.value);
        Assert.Equal(1.5f, Override<ColorAdjustments>().postExposure.value);
        Assert.Equal(20f, Override<ColorAdjustments>().contrast.value);
        Assert.Equal(-30f, Override<ColorAdjustments>().saturation.value);
        Assert.Equal(10f, Override<WhiteBalance>().temperature.value);
        Assert.Equal(5f, Override<WhiteBalance>().tint.value);
        Assert.Contains("Contrast: 20% [slider 20 in -100..100]", ConsoleUI.Screen());

        // The typed text is the path the next Save uses, and ".visioncc" is added to it. The
        // second Save, with empty text, writes nothing, so the folder ends with exactly one file.
        ScreenConsole.Type(Path.Combine(dir, "look"));
        Do("click Save");
        ScreenConsole.Type("");
        Do("click Save");
        Assert.Equal(new[] { Path.Combine(dir, "look.visioncc") }, Directory.GetFiles(dir));

        // Reset puts tone mapping back to ACES and sets exposure and tint to 0, on both the
        // overrides and the slider text.
        Do("click Reset");
        Assert.Equal(TonemappingMode.ACES, Override<Tonemapping>().mode.value);
        Assert.Equal(0f, Override<ColorAdjustments>().postExposure.value);
        Assert.Equal(0f, Override<WhiteBalance>().tint.value);
        Assert.Contains("Exposure: 0 [slider 0 in -4..4]", ConsoleUI.Screen());

        // Load with an empty path changes nothing, so PostExposure keeps its reset value of 0.
        ScreenConsole.Type("");
        Do("click Load");
        Assert.Equal(0f, env.PostExposure.Value);
        ScreenConsole.Type(Path.Combine(dir, "look.visioncc"));
        Do("click Load");
        Assert.Equal(TonemappingMode.None, Override<Tonemapping>().mode.value);
        Assert.Equal(1.5f, Override<ColorAdjustments>().postExposure.value);
        Assert.Equal(-30f, Override<ColorAdjustments>().saturation.value);
        Assert.Contains("Exposure: 1.5 [slider 1.5 in -4..4]", ConsoleUI.Screen());

        // A bad value in a preset is logged, and the viewer goes on.
        File.WriteAllText(Path.Combine(dir, "bad.visioncc"), "PostExposure=abc");
        string errors = "";
        // Gathers only exception-level messages. The bad preset's FormatException is logged rather
        // than thrown out of the click, and the "set Exposure 1" that follows still takes effect.
        Application.LogCallback log = (text, stack, type) => errors += type == LogType.Exception ? text : "";
        Application.logMessageReceived += log;
        ScreenConsole.Type(Path.Combine(dir, "bad.visioncc"));
        Do("click Load", "set Exposure 1");
        Application.logMessageReceived -= log;
        Assert.Contains("FormatException", errors);
        Assert.Equal(1f, env.PostExposure.Value);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SettingsAndColorCorrectionsRoundTripThroughStrings()
    {
        Run();
        var env = Env;
        var persister = GameObject.Find("UI").GetComponent<SettingsPersister>();
        var cc = GameObject.Find("UI").GetComponent<ColorCorrectionsUI>();
        // Each serializer carries only its own part of the state. After LoadString of the settings
        // string, ShadowsQuality goes back to 0 but PostExposure stays at 3. The colour string
        // then restores PostExposure to -2.
        env.ShadowsQuality.Value = 0;
        env.PostExposure.Value = -2;
        string settings = persister.SerializeString(), colors = cc.SerializeString();
        env.ShadowsQuality.Value = 2;
        env.PostExposure.Value = 3;
        persister.LoadString(settings);
        Assert.Equal(0, env.ShadowsQuality.Value);
        Assert.Equal(3f, env.PostExposure.Value);
        cc.LoadString(colors);
        Assert.Equal(-2f, env.PostExposure.Value);
    }

    [Fact]
    public void SettingsFileIsWrittenAtQuitAndReadOnTheNextRun()
    {
        string dir = TempDir(), scene = Path.Combine(dir, "empty.vision"), file = Path.Combine(dir, "settings.txt");
        // A scene file holding an empty record list runs the program in scene-file mode with
        // nothing to load.
        File.WriteAllText(scene, "[]");
        Run(scene, file);
        // A scene file has no live host: no live link panel.
        Assert.DoesNotContain("Live Link", ConsoleUI.Screen());
        // "quit" ends the loop and writes the settings file. The second Run, with the same file,
        // reads ShadowsQuality 2 back, and the drop-down shows it as High.
        Do("click Settings", "click Quality", "set Shadows 2", "quit");
        Assert.True(PlayerLoop.HasQuit);
        Assert.Contains("ShadowsQuality=2", File.ReadAllText(file));

        Run(scene, file);
        Assert.Equal(2, Env.ShadowsQuality.Value);
        Do("click Settings", "click Quality");
        Assert.Contains("Shadows: [dropdown High;", ConsoleUI.Screen());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void InfoLiveLinkAndBottomPanels()
    {
        var loader = Run();
        var input = UnityEngine.Object.FindObjectOfType<InputManager>();
        // Keymap index 1 is Rhino. The info text then starts with the first line of the Rhino
        // shortcut string.
        Do("click Info", "set Keymap 1");
        Assert.Equal(InputManager.Keymap.Rhino, input.currentKeymap.Value);
        Assert.Contains("Text: " + keyboardShortcuts.rhinoShortcutsString.Split('\n')[0], ConsoleUI.Screen());

        // Clicking Link Camera turns SyncCamera off while SyncSun stays on. Link Sun then turns
        // off only the sun's sync.
        Do("click Live Link", "click Link Camera");
        Assert.False(loader.SyncCamera.Value);
        Assert.True(loader.SyncSun.Value);
        Do("click Link Sun");
        Assert.False(loader.SyncSun.Value);

        var bottom = UnityEngine.Object.FindObjectOfType<BottomInfoPanel>();
        // The bottom panel's text row is on the screen only while its content is not empty.
        bottom.content.Value = "Distance: 2.5 m";
        Assert.Contains("BottomInfoPanelText: Distance: 2.5 m", ConsoleUI.Screen());
        bottom.content.Value = "";
        Assert.DoesNotContain("BottomInfoPanelText", ConsoleUI.Screen());
    }

    [Fact]
    public void ResizeUpdatesTheExportSize()
    {
        Run();
        // The resize happens while the Export panel is open. One more frame runs before the
        // resolution row reads 1000 x 600.
        Do("click Export", "resize 1000 600");
        Frames(1);
        Assert.Contains("Resolution: 1000 x 600 (Max 8192)", ConsoleUI.Screen());
    }
}
