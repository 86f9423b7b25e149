/*
 * Tests of the export jobs: standard images, panoramas and cubemaps, image sequences and
 * video with abort, and the export panel's rules, run on the demo scene through the program's
 * start and driven with console commands as a user would; then the capture paths the test renders
 * rest on.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using colibri;
using Action = System.Action;
using ImageMagick;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;

public class ExportTests
{
    static readonly string Demo = FindDemo(AppContext.BaseDirectory);
    static string FindDemo(string dir) { return File.Exists(Path.Combine(dir, "examples/demo.vision")) ? Path.Combine(dir, "examples/demo.vision") : FindDemo(Path.GetDirectoryName(dir.TrimEnd('/'))); }

    static string dir;
    static SaveImageUI ui;

    /// <summary>
    /// Starts on the scene, waits for its load, shows the export panel.
    /// </summary>
    static void Open(string scene = null)
    {
        PlayerLoop.Reset();
        SceneStart.BuildScene();
        var loader = GameObject.Find("RootNode").GetComponent<SceneLoader>();
        loader.appArgs.visionSceneFile = scene;
        PlayerLoop.BeginPlay();
        PlayerLoop.Frame();
        for (int i = 0; i < 3000 && scene != null && loader.CurrentState.Value != SceneLoader.State.None; i++)
            PlayerLoop.Frame();
        ui = GameObject.Find("SaveImageUI").GetComponent<SaveImageUI>();
        dir = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
        Do("resize 240 200", "click Export");
    }

    static void Do(params string[] lines)
    {
        foreach (var line in lines)
        {
            ScreenConsole.Execute(line);
            PlayerLoop.Frame();
        }
    }

    static string Screen { get { return ConsoleUI.Screen(); } }
    static CameraController Cam { get { return GameObject.Find("Camera").GetComponent<CameraController>(); } }
    static EnvironmentController Env { get { return GameObject.Find("Sun").GetComponent<EnvironmentController>(); } }

    /// <summary>
    /// Picks the output file with the picker's dialog.
    /// </summary>
    static void Pick(string file)
    {
        ScreenConsole.Type(Path.Combine(dir, file));
        Do("click Output File");
    }

    /// <summary>
    /// Presses Export and runs frames until the export has finished (camera input freed).
    /// </summary>
    static void Export(Action during = null)
    {
        Do("click Button Row");
        Assert.True(Cam.BlockInput.Value);
        during?.Invoke();
        for (int i = 0; i < 5000 && Cam.BlockInput.Value; i++)
            PlayerLoop.Frame();
        Assert.False(Cam.BlockInput.Value);
    }

    static void AssertSize(int width, int height, string file, MagickFormat format = MagickFormat.Unknown)
    {
        var info = new MagickImageInfo(Path.Combine(dir, file));
        Assert.Equal((width, height), ((int)info.Width, (int)info.Height));
        Assert.True(format == MagickFormat.Unknown || format == info.Format);
    }

    /// <summary>
    /// Width, height and frame count of a video, by ffprobe.
    /// </summary>
    static string Probe(string file)
    {
        var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error -count_frames -show_entries stream=width,height,nb_read_frames -of csv=p=0 " + Path.Combine(dir, file)) { RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void StandardImageHasTheLabelsSizeInEachFormatAndTheSettingsComeBack()
    {
        Open(Demo);
        Env.AutoExposureDelay.Value = 2;
        GameObject.Find("Camera").GetComponent<FPSController>().VSyncOn.Value = true;
        Pick("shot.png");
        // Window 240 x 200 or project 1920 x 1080, times the multiplier.
        var magick = new[] { MagickFormat.Png, MagickFormat.Jpeg, MagickFormat.Tga, MagickFormat.Exr };
        for (int format = 0; format < 4; format++)
        {
            Do("set Image Format " + format, "set Size From " + format % 2, "set Size Multiplier " + new[] { "0.5", "0.1", "1", "0.2" }[format]);
            var size = Regex.Match(Screen, @"Resolution: (\d+) x (\d+)");
            Export(() => Assert.Equal(0, Env.AutoExposureDelay.Value));
            AssertSize(int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value), "shot." + new[] { "png", "jpg", "tga", "exr" }[format], magick[format]);
        }
        Assert.Equal(2, Env.AutoExposureDelay.Value);
        Assert.True(GameObject.Find("Camera").GetComponent<FPSController>().VSyncOn.Value);

        // Past 8192 the size is capped with the aspect kept.
        Do("set Size Multiplier 10");
        Assert.Contains("Resolution: 8192 x 4608", Screen);

        // Supersampling (a parameter with no row in the panel) renders larger and scales down.
        ui.SuperSampling.Value = 1;
        Do("set Size Multiplier 0.1", "set Image Format 0");
        Export();
        AssertSize(192, 108, "shot.png");
        Assert.Empty(Cam.CaptureCache);
    }

    [Fact]
    public void PanoramaAndCubemapsHaveTheChosenSizes()
    {
        Open(Demo);
        Env.AutoExposureON.Value = true;
        Env.AutoExposureCompensation.Value = 1.5f;
        Env.BloomON.Value = true;
        Pick("pano.png");
        // Frames enough for an idle render with the compensation.
        Do("set Projection 1", "set Resolution 0", "", "", "");
        // The exposure the camera rendered with is fixed during the export.
        var exposure = Env.GetComponent<Volume>().sharedProfile.components.OfType<Exposure>().Single();
        Export(() =>
        {
            Assert.False(Env.BloomON.Value || Env.ScreenSpaceReflectionsON.Value || Env.AutoExposureON.Value);
            Assert.Equal((ExposureMode.Fixed, 1.5f), (exposure.mode.value, exposure.fixedExposure.value));
        });
        AssertSize(512, 256, "pano.png");
        Assert.True(Env.AutoExposureON.Value && Env.BloomON.Value && Env.ScreenSpaceReflectionsON.Value);
        Assert.Equal(ExposureMode.Automatic, exposure.mode.value);

        // With auto exposure off, the EV compensation stays.
        Env.AutoExposureON.Value = false;
        Env.AutoExposureCompensation.Value = 3;
        Pick("strip.jpg");
        Do("set Projection 2", "set Resolution 1");
        Export();
        AssertSize(3072, 512, "strip.jpg");
        Assert.Equal(3, Env.AutoExposureCompensation.Value);

        Pick("face.png");
        Do("set Projection 3", "set Resolution 0");
        Export();
        foreach (var face in new[] { "px", "nx", "py", "ny", "pz", "nz" })
            AssertSize(256, 256, "face_" + face + ".png");
    }

    [Fact]
    public void SequenceAndVideoHaveEveryFrameAndAbortStopsAndRestoresThePanel()
    {
        Open(Demo);
        Do("resize 241 201");
        Pick("seq.jpg");
        Do("set Output Type 1", "set FPS 4", "set Frame Delay 2");
        Export();
        // 3 s at 4 FPS: frames at 0, 0.25, ... 3 s.
        Assert.Equal(13, Directory.GetFiles(dir, "seq_*.jpg").Length);
        AssertSize(241, 201, "seq_0012.jpg");
        Assert.Equal(1, GameObject.Find("RootNode").GetComponent<AnimationController>().Progress.Value);

        Do("set Output Type 2");
        Export();
        Assert.Equal("240,200,13", Probe("seq.webm"));

        Do("set FPS 30", "set Frame Delay 10");
        Export(() =>
        {
            for (int i = 0; i < 30; i++)
                PlayerLoop.Frame();
            Assert.Contains("AbortExportButton", Screen);
            Do("click AbortExportButton");
        });
        Assert.DoesNotContain("AbortExportButton", Screen);
        Assert.DoesNotMatch(@"Button Row:.*not interactable", Screen);
        Assert.Matches(@"^240,200,\d$", Probe("seq.webm"));

        // A video that can't start (no such folder) is logged, and the panel comes back.
        ui.OutputFile.Value = Path.Combine(dir, "missing", "v.webm");
        Export();
        Assert.DoesNotMatch(@"Button Row:.*not interactable", Screen);
    }

    [Fact]
    public void PanelRules()
    {
        Open();
        // Without animation only Image can be picked: another pick is undone.
        Do("set Output Type 2");
        Assert.Contains("Output Type: [dropdown Image;", Screen);
        Assert.Equal(SaveImageUI.ExportMediaType.Image, ui.exportMediaType.Value);

        Open(Demo);
        Assert.Matches(@"Button Row:.*not interactable", Screen);
        Pick("a.png");
        Assert.DoesNotMatch(@"Button Row:.*not interactable", Screen);
        Do("set Image Format 2");
        Assert.Equal(Path.Combine(dir, "a.tga"), ui.OutputFile.Value);
        Do("set Output File " + Path.Combine(dir, "b.exr"));
        Assert.Contains("Image Format: [dropdown exr", Screen);

        Do("set Output Type 2");
        Assert.EndsWith("b.webm", ui.OutputFile.Value);
        Do("set Projection 2");
        Assert.Equal(SaveImageUI.ExportCaptureType.Standart, ui.exportCaptureType.Value);
        // Cubemap 6 faces falls back to Standard under a sequence, and can't be picked there.
        Do("set Output Type 0", "set Projection 3", "set Output Type 1");
        Assert.EndsWith("b.exr", ui.OutputFile.Value);
        Assert.Equal(SaveImageUI.ExportCaptureType.Standart, ui.exportCaptureType.Value);
        Do("set Projection 2");
        Assert.Equal(SaveImageUI.ExportCaptureType.Standart, ui.exportCaptureType.Value);
        // A cubemap projection forces Image (the panel offers none under sequence or video).
        ui.exportCaptureType.Value = SaveImageUI.ExportCaptureType.Cubemap6x6;
        Assert.Equal(SaveImageUI.ExportMediaType.Image, ui.exportMediaType.Value);

        Do("set \"Output File\"");
        Assert.Matches(@"Button Row:.*not interactable", Screen);
    }

    [Fact]
    public void ScenesThatDifferInTheirDomeExportTheirDomesColour()
    {
        foreach (var colour in new[] { "[1, 0, 0, 1]", "[0, 0, 1, 1]" })
        {
            string scene = Path.Combine(Path.GetTempPath(), "dome.vision");
            File.WriteAllText(scene, "[{\"type\": \"SceneSettings\", \"environment\": {\"color\": " + colour + "}}]");
            Open(scene);
            Pick("dome.png");
            Export();
            using var image = new MagickImage(Path.Combine(dir, "dome.png"));
            var pixel = image.GetPixels().GetPixel(0, 0).ToColor();
            Assert.Equal(colour, "[" + pixel.R / 255 + ", " + pixel.G / 255 + ", " + pixel.B / 255 + ", 1]");
        }
    }

    class Host : MonoBehaviour
    {
    }

    [Fact]
    public void TestRenderCaptureAndSaving()
    {
        // The single-image test render: the window's size, supersampled by 2, into a folder made
        // for it; then onFinish.
        Open();
        bool finished = false;
        string file = Path.Combine(dir, "out", "test.jpg");
        new GameObject("host", typeof(Host)).GetComponent<Host>().StartCoroutine(ImageExporter.CaptureScreen(ImageExporter.SaveTextureToFile, 2, file, () => finished = true, 3));
        for (int i = 0; i < 5 && !finished; i++)
            PlayerLoop.Frame();
        Assert.True(finished);
        AssertSize(240, 200, "out/test.jpg");

        // An extension that is no image format writes nothing.
        ImageExporter.SaveTextureToFile(new Texture2D(2, 2), Path.Combine(dir, "x.bmp"));
        Assert.False(File.Exists(Path.Combine(dir, "x.bmp")));
    }
}
