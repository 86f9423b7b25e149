/*
 * Tests of opening a scene: the demo through the program's start, the animation bar, the LOD
 * toggles, the root's turn and scale with sync on and off, and the rules the loading rests on;
 * and of navigating it: keymaps, fly mode, input blocked, the fov on resize, frame pacing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using colibri;
using UnityEngine;
using Action = colibri.Action;
using Camera = UnityEngine.Camera;
using Xunit;

public class SceneTests
{
    static readonly string Demo = FindDemo(AppContext.BaseDirectory);

    static string FindDemo(string dir) { return File.Exists(dir + "/examples/demo.vision") ? dir + "/examples/demo.vision" : FindDemo(Path.GetDirectoryName(dir.TrimEnd('/'))); }

    static SceneLoader loader;
    static Transform root;

    /// <summary>
    /// Builds the scene as the start does and opens the file, with the settings file.
    /// </summary>
    static void Open(string file, string settingsFile = null)
    {
        PlayerLoop.Reset();
        SceneStart.BuildScene();
        root = GameObject.Find("RootNode").transform;
        loader = root.GetComponent<SceneLoader>();
        loader.appArgs.visionSceneFile = file;
        loader.appArgs.settingsFile = settingsFile;
        PlayerLoop.BeginPlay();
        Settle();
    }

    /// <summary>
    /// Runs frames until the state goes through Optimizing to None, and the camera is fitted.
    /// </summary>
    static void Settle()
    {
        bool optimized = false;
        loader.CurrentState.OnChange += s => optimized |= s == SceneLoader.State.Optimizing;
        RunUntil(() => optimized && loader.CurrentState.Value == SceneLoader.State.None);
        Frames(2);
    }

    static void RunUntil(Func<bool> done)
    {
        for (int i = 0; i < 3000 && !done(); i++, Thread.Sleep(1))
            PlayerLoop.Frame();
        Assert.True(done());
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
            PlayerLoop.Frame();
    }

    /// <summary>
    /// A scene file of the records, written with ' for ".
    /// </summary>
    static string Write(string records)
    {
        var path = Path.GetTempPath() + "/scene.vision";
        File.WriteAllText(path, "[" + records.Replace('\'', '"') + "]");
        return path;
    }

    static void Load(string records)
    {
        NativeAPI.LoadVisionScene(Write(records));
        Settle();
    }

    static GameObject Obj(string path) { return path.Split('/').Aggregate(root, (t, name) => t?.Find(name))?.gameObject; }
    static string MeshOf(string path) { return Obj(path).GetComponent<MeshFilter>().sharedMesh?.name; }
    static T Get<T>(string name) { return GameObject.Find(name).GetComponent<T>(); }

    static string Screen() { return UnityEngine.UI.ConsoleUI.Screen(); }

    /// <summary>
    /// The colour the camera renders.
    /// </summary>
    static Vector4 Rendered(Camera cam)
    {
        var target = new Texture2D(1, 1);
        cam.targetTexture = RenderTexture.active = new RenderTexture(1, 1, 24);
        cam.Render();
        target.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
        cam.targetTexture = null;
        return target.GetPixel(0, 0);
    }

    static void Near(Vector3 expected, Vector3 actual) { Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual); }

    [Fact]
    public void DemoLoadsIntoTheScene()
    {
        Open(Demo);
        Assert.Equal("Scene loaded", Get<UnityEngine.UI.Text>("info_status").text);

        // Nodes, instancer copies and the rect light stand under the root; the clipper doesn't.
        Assert.Equal("boxPreview", MeshOf("crate"));
        // At the default level the instancer on the crate's full mesh draws the crate's preview.
        Assert.Equal("boxPreview", MeshOf("posts/posts_1"));
        Assert.Null(Obj("section"));
        var wood = Obj("crate").GetComponent<MeshRenderer>().sharedMaterial;
        var checker = (Texture2D)wood.GetTexture("diffuse_tex");
        Assert.Equal(new Color(200 / 255f, 60 / 255f, 40 / 255f, 1), checker.GetPixel(0, 0));
        // The bump texture action came before its material: handed again when optimizing.
        Assert.Same(checker, wood.GetTexture("bump_tex"));
        Assert.Equal("EmissionMtl", Obj("panel/Shape").GetComponent<MeshRenderer>().sharedMaterial.name);
        // The scene's Settings record asks for high shadows.
        Assert.Contains("panel: [Area light 20] [shadow map 2048]", Screen());

        // The clipper's point reaches the shaders in world space.
        Assert.Equal(1, Shader.GetGlobalInt("VRayClipperCount"));
        Near(root.TransformPoint(new Vector3(0, 0, 30)), Shader.GetGlobalVectorArray("VRayClippers")[0]);

        // The camera and the sun follow the file, through the root's turn and scale.
        var cam = Get<Camera>("Camera");
        Near(root.TransformPoint(new Vector3(150, -200, 100)), cam.transform.position);
        Near((root.TransformPoint(new Vector3(0, 0, 10)) - cam.transform.position).normalized, cam.transform.forward);
        var sun = Get<Light>("Sun");
        Assert.True(sun.enabled);
        Assert.Equal(2, sun.intensity);
        Near(-root.localToWorldMatrix.MultiplyVector(new Vector3(0.5f, -0.5f, 0.7f)).normalized, sun.transform.forward);

        // The dome: the HDRI, drawn as the global volume's sky (the renderer's plain image is
        // the map's mean colour). The far plane fits the scene.
        var env = Get<EnvironmentController>("Sun");
        Assert.Equal("dome.hdr", env.Sky.hdriMap.value.name);
        var mean = Vector3.zero;
        foreach (var pixel in ((Texture2D)env.Sky.hdriMap.value).GetPixels())
            mean += (Vector3)(Vector4)pixel / 4;
        Near(mean, Rendered(cam));
        var bounds = root.GetComponent<colibri.dots.SceneManager>().CalculateWorldBounds();
        Assert.InRange(cam.farClipPlane, 2 * Vector3.Distance(cam.transform.position, bounds.center), 1000);

        Assert.Contains("crate: [mesh boxPreview, material wood, at", Screen());
        // A clear takes the dome away.
        Load("");
        Near((Vector4)cam.backgroundColor, Rendered(cam));
    }

    [Fact]
    public void AnimationBarPlaysLoopsRewindsAndSeeks()
    {
        Open(Demo);
        var anim = root.GetComponent<AnimationController>();
        Assert.True(GameObject.Find("AnimationUI").activeInHierarchy);
        var crate = Obj("crate").transform;
        Assert.Equal(-10, crate.localPosition.x, 3);

        ScreenConsole.Execute("set Timeline 0.5");
        Assert.Equal(20, crate.localPosition.x, 3);

        ScreenConsole.Execute("click Play");
        RunUntil(() => anim.Progress.Value > 0.6f);
        Assert.True(crate.localPosition.x > 20);
        Assert.Contains("CurrentTime: 00:02", Screen());
        RunUntil(() => !anim.Playing.Value);
        Assert.Contains("Timeline: [slider 1 in 0..1]", Screen());

        ScreenConsole.Execute("click Repeat");
        ScreenConsole.Execute("set Timeline 0.9");
        ScreenConsole.Execute("click Play");
        RunUntil(() => anim.Progress.Value < 0.5f);
        Assert.True(anim.Playing.Value);

        ScreenConsole.Execute("click Rewind");
        Frames(3);
        Assert.False(anim.Playing.Value);
        Assert.Equal(0, anim.CurrentTime.Value);
        Assert.Equal(-10, crate.localPosition.x, 3);
    }

    [Fact]
    public void LodTogglesChangeTheSceneAtOnce()
    {
        Open(Demo);
        ScreenConsole.Execute("click Settings");
        ScreenConsole.Execute("click Quality");
        Assert.Equal("boxPreview", MeshOf("crate"));
        ScreenConsole.Execute("click HQ Assets");
        Settle();
        // With LOD0: previews while proxy and node-preview LOD are on.
        Assert.Equal("boxPreview", MeshOf("crate"));
        Assert.Equal("boxPreview", MeshOf("posts/posts_0"));
        ScreenConsole.Execute("click Proxy LOD");
        Assert.Equal("box", MeshOf("posts/posts_0"));
        Assert.Equal("boxPreview", MeshOf("crate"));
        Get<HDRPQuickStart.SettingsPersister>("UI").LoadString("UseNodePreviewLOD=False");
        Assert.Equal("box", MeshOf("crate"));

        // The same levels kept in a settings file hold from the start.
        var settings = Path.GetTempPath() + "/lod.txt";
        File.WriteAllText(settings, "CosmosLoadLOD0=True\nUseNodePreviewLOD=False");
        Open(Demo, settings);
        Assert.Equal("box", MeshOf("crate"));
    }

    const string Cam = "{'type': 'Camera', 'position': [0, 0, 10], 'target': [0, 0, 0], 'up': [0, 1, 0], 'upAxis': [0, 1, 0], 'metersScale': 0.01},"
        + "{'type': 'SceneSettings', 'sunEnabled': true, 'sunDirection': [1, 0, 0]}";

    [Fact]
    public void ZUpTurnsTheRootAndSyncOffLeavesViewAndSun()
    {
        Open(Demo);
        Near(Vector3.up, root.localRotation * Vector3.forward);
        Near(new Vector3(-0.0254f, 0.0254f, 0.0254f), root.localScale);

        // A Y-up camera in centimeters: the turn goes, the scale follows, view and sun move.
        Load(Cam);
        Near(Vector3.up, root.localRotation * Vector3.up);
        Near(new Vector3(-0.01f, 0.01f, 0.01f), root.localScale);
        var cam = Get<Camera>("Camera").transform;
        var sun = Get<Light>("Sun").transform;
        Near(new Vector3(0, 0, 0.1f), cam.position);
        Near(new Vector3(1, 0, 0), sun.forward);

        loader.SyncCamera.Value = false;
        loader.SyncSun.Value = false;
        Load(Cam.Replace("[0, 0, 10]", "[5, 5, 5]").Replace("0.01", "1").Replace("[1, 0, 0]", "[0, 1, 0]"));
        Near(new Vector3(0, 0, 0.1f), cam.position);
        Near(new Vector3(1, 0, 0), sun.forward);
        Near(new Vector3(-0.01f, 0.01f, 0.01f), root.localScale);
    }

    [Fact]
    public void EveryUnitIsMirroredAndTheSunIsTheSameInEitherOrder()
    {
        const string node = ",{'type': 'Geometry', 'name': 'g', 'vertices': [0, 0, 0]}, {'type': 'Node', 'name': 'n', 'geometry': 'g', 'worldMatrix': [1,0,0,3, 0,1,0,0, 0,0,1,0, 0,0,0,1]}";
        Open(Write(Cam.Replace("0.01", "1") + node));
        Near(new Vector3(-3, 0, 0), Obj("n").transform.position);
        Open(Write(Cam.Replace("0.01", "0.5") + node));
        Near(new Vector3(-1.5f, 0, 0), Obj("n").transform.position);

        // A Z-up or Y-up scene in inches, photometric scale 2: the sun turns and scales as the
        // lights do, whichever record comes first.
        string settings = "{'type': 'SceneSettings', 'sunEnabled': true, 'sunDirection': [1, 1, 0], 'sunIntensity': 3}";
        foreach (var up in new[] { "[0, 0, 1]", "[0, 1, 0]" })
            foreach (var first in new[] { true, false })
            {
                string camera = "{'type': 'Camera', 'upAxis': " + up + ", 'metersScale': 0.0254, 'photometricScale': 2}";
                Open(Write(first ? settings + "," + camera : camera + "," + settings));
                var sun = Get<Light>("Sun");
                Near(-root.localToWorldMatrix.MultiplyVector(new Vector3(1, 1, 0)).normalized, sun.transform.forward);
                Assert.Equal(6, sun.intensity);
            }
    }

    /// <summary>
    /// A 2x2 RGBA bitmap of one colour.
    /// </summary>
    static ColibriBitmap Bitmap(string name, byte r, byte g, byte b)
    {
        var data = Marshal.AllocHGlobal(16);
        for (int i = 0; i < 16; i++)
            Marshal.WriteByte(data, i, new[] { r, g, b, (byte)255 }[i % 4]);
        return new ColibriBitmap { fileName = name, data = data, type = ColibriBitmap.ColorType.RGBA, width = 2, height = 2 };
    }

    static CbTextureAction Tex(string material, CbTextureAction.Slot slot, ColibriBitmap bitmap)
    {
        return new CbTextureAction { material = material, slot = slot, tex = new ColibriTexture { type = ColibriTexture.Type.Bitmap, bitmap = bitmap } };
    }

    [Fact]
    public void TexturesLoadRefillRetryAndRemap()
    {
        Open(Demo);
        var wood = Obj("crate").GetComponent<MeshRenderer>().sharedMaterial;
        var checker = (Texture2D)wood.GetTexture("diffuse_tex");
        // A texture action with new pixels refills the texture that the materials hold.
        Assert.Equal(PluginChangeResult.Success, loader.Handle(Action.Update, Tex("wood", 0, Bitmap("checker.png", 0, 255, 0))));
        Assert.Same(checker, wood.GetTexture("diffuse_tex"));
        Assert.Equal(new Color(0, 1, 0, 1), checker.GetPixel(1, 1));
        // A bitmap with no mipmaps refills a texture with none.
        Assert.Equal(1, checker.mipmapCount);
        // A material takes a cached texture as it is.
        loader.Handle(Action.Update, new ColibriMaterial { name = "wood", diffuse = Tex("", 0, Bitmap("checker.png", 0, 0, 255)).tex });
        Assert.Same(checker, wood.GetTexture("diffuse_tex"));
        Assert.Equal(new Color(0, 1, 0, 1), checker.GetPixel(1, 1));
        // No material yet, or no pixels of a bitmap not loaded: Retry.
        Assert.Equal(PluginChangeResult.Retry, loader.Handle(Action.Create, Tex("metal", 0, Bitmap("a.png", 1, 1, 1))));
        Assert.Equal(PluginChangeResult.Retry, loader.Handle(Action.Create, Tex("wood", 0, new ColibriBitmap { fileName = "b.png" })));

        // Triplanar with no file keeps the texture; its space is scaled to meters.
        loader.Handle(Action.Update, new CbTextureAction { material = "wood", tex = new ColibriTexture { type = ColibriTexture.Type.TriPlanar } });
        Assert.Same(checker, wood.GetTexture("diffuse_tex"));
        Assert.Equal(3, wood.GetFloat("diffuse_triplanarFlags"));
        Assert.Equal(1 / 0.0254f, wood.GetMatrix("diffuse_uv").m00, 2);

        // CB|REMAP_LUT is the global LUT, which every material takes.
        var lut = Tex("", 0, Bitmap("lut.png", 9, 9, 9));
        lut.name = "CB|REMAP_LUT";
        loader.Handle(Action.Create, lut);
        Assert.Equal("lut.png", wood.GetTexture("remapLUT").name);
        Assert.Same(wood.GetTexture("remapLUT"), Obj("ground").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("remapLUT"));
    }

    static string Clipper(int i, string action = "Create") { return "{'type': 'Node', 'action': '" + action + "', 'name': 'c" + i + "', 'clipper': 1, 'worldMatrix': [1,0,0,0, 0,1,0,0, 0,0,1," + i + ", 0,0,0,1]}"; }

    [Fact]
    public void ClippersReachTheShadersUpTo16AndGoOnDelete()
    {
        Open(Write(string.Join(",", Enumerable.Range(0, 17).Select(i => Clipper(i)))));
        Assert.Equal(16, Shader.GetGlobalInt("VRayClipperCount"));
        var planes = Shader.GetGlobalVectorArray("VRayClippers");
        Assert.Equal(32, planes.Length);
        Near(root.TransformPoint(new Vector3(0, 0, 15)), planes[30]);

        Load(Clipper(1) + "," + Clipper(1, "Delete"));
        Assert.Equal(0, Shader.GetGlobalInt("VRayClipperCount"));
    }

    [Fact]
    public void LoadingFinishesOnlyAtANonzeroTotal()
    {
        Open(Demo);
        NativeAPI.ReloadVisionScene();
        RunUntil(() => loader.CurrentState.Value == SceneLoader.State.Optimizing);
        loader.Handle(Action.Update, new PluginChangeProgress());
        Frames(20);
        Assert.Equal(SceneLoader.State.Optimizing, loader.CurrentState.Value);
        loader.Handle(Action.Update, new PluginChangeProgress { current = 10, total = 10 });
        Frames(1);
        Assert.Equal(SceneLoader.State.None, loader.CurrentState.Value);
    }

    [Fact]
    public void DeletesRemoveEachKindOfItem()
    {
        Open(Demo);
        var wood = Obj("crate").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Same(wood, Obj("logo").GetComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>().material);
        var delete = Action.Delete;
        loader.Handle(delete, new CbTextureAction { material = "wood", slot = CbTextureAction.Slot.Bump });
        Assert.Null(wood.GetTexture("bump_tex"));
        loader.Handle(delete, new ColibriNode { name = "crate" });
        loader.Handle(delete, new Instancer { name = "posts" });
        loader.Handle(delete, new ColibriDecal { name = "logo" });
        loader.Handle(delete, new ColibriGeometry { name = "box" });
        loader.Handle(delete, new ColibriMaterial { name = "paint" });
        loader.Handle(delete, new RectAreaLight { name = "panel" });
        loader.Handle(delete, new colibri.Animation { node = "crate" });
        root.GetComponent<colibri.dots.SceneManager>().ApplyChanges();
        Frames(1);
        Assert.All(new[] { "crate", "posts", "logo", "panel" }, name => Assert.Null(Obj(name)));
        Assert.Equal(0, loader.lightManager.NumLights);
        Assert.Null(Obj("ground").GetComponent<MeshFilter>().sharedMesh);
        Assert.Null(Obj("ground").GetComponent<MeshRenderer>().sharedMaterial);
        Assert.False(root.GetComponent<AnimationController>().HasAnimation.Value);
    }

    /// <summary>
    /// Types the line, then runs the frames 10 ms apart.
    /// </summary>
    static void Do(string line, int frames = 12)
    {
        ScreenConsole.Execute(line);
        for (int i = 0; i < frames; i++, PlayerLoop.Frame())
            Thread.Sleep(10);
    }

    static Transform CamAt(out Vector3 position, out Vector3 forward)
    {
        var cam = Get<Camera>("Camera").transform;
        position = cam.position;
        forward = cam.forward;
        return cam;
    }

    [Fact]
    public void KeymapsOrbitPanZoomAndWalk()
    {
        Open(Demo);
        var center = root.GetComponent<colibri.dots.SceneManager>().CalculateWorldBounds().center;
        var turn = Quaternion.AngleAxis(36, Vector3.up);
        // SketchUp: a middle drag of 120 pixels orbits 36 degrees around the centre.
        var cam = CamAt(out var start, out var forward);
        Do("drag middle 120 0 10");
        Near(center + turn * (start - center), cam.position);
        Near(turn * forward, cam.forward);
        // Shift + middle pans in the view plane; the wheel zooms toward the centre.
        CamAt(out start, out forward);
        Do("key LeftShift 20", 1);
        Do("drag middle 40 30 10");
        Near(forward, cam.forward);
        Assert.True((cam.position - start).magnitude > 0.01f);
        Assert.Equal(0, Vector3.Dot(cam.position - start, forward), 4);
        start = cam.position;
        Do("scroll 120", 1);
        start = center + (start - center) * Mathf.Pow(0.999f, 120);
        Near(start, cam.position);
        // Rhino: the middle does nothing, the right orbits.
        Do("click Info");
        Do("set Keymap 1");
        Do("drag middle 120 0 10");
        Near(start, cam.position);
        Do("drag right 120 0 10");
        Near(center + turn * (start - center), cam.position);
        // W walks ahead, level.
        CamAt(out start, out forward);
        Do("key W 10");
        Near(new Vector3(forward.x, 0, forward.z).normalized, (cam.position - start).normalized);
    }

    [Fact]
    public void FlyModeTurnsInPlaceMovesAtFlySpeedAndEasesOut()
    {
        Open(Demo);
        foreach (var line in new[] { "click Settings", "click Navigation", "set Fly Mode on", "set Mouse Sensitivity 0.1", "set Smooth Motion 0", "set Fly Speed 2" })
            Do(line, 1);
        var cam = CamAt(out var start, out var forward);
        Do("drag middle 45 0 10");
        Near(start, cam.position);
        Near(Quaternion.AngleAxis(45, Vector3.up) * forward, cam.forward);
        // Level without free flight, along the view with it.
        foreach (var free in new[] { false, true })
        {
            Do("set Free Flight " + (free ? "on" : "off"), 1);
            CamAt(out start, out forward);
            float time = Time.time;
            Do("key W 10", 10);
            var ahead = free ? forward : new Vector3(forward.x, 0, forward.z).normalized;
            Near(ahead * 2 * Get<CameraController>("Camera").SpeedScale * (Time.time - time), cam.position - start);
        }
        // With a delay the camera goes on after the key, and stops within it.
        Do("set Smooth Motion 0.3", 1);
        Do("key W 1", 1);
        start = cam.position;
        Do("", 2);
        Assert.NotEqual(start, cam.position);
        Thread.Sleep(300);
        Do("", 1);
        start = cam.position;
        Do("", 2);
        Near(start, cam.position);
    }

    [Fact]
    public void AnExportBlocksInput()
    {
        Open(Demo);
        Get<CameraController>("Camera").BlockInput.Value = true;
        var cam = CamAt(out var start, out var forward);
        Do("drag middle 120 0 10");
        Do("key W 10");
        Do("scroll 120");
        Near(start, cam.position);
        Near(forward, cam.forward);
    }

    [Fact]
    public void TheFieldOfViewKeepsSpanningTheWidthAfterAResize()
    {
        Open(Demo);
        var cam = Get<Camera>("Camera");
        float width = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2) * cam.aspect;
        Do("resize 400 800", 2);
        Assert.Equal(width, Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2) * cam.aspect, 4);
    }

    [Fact]
    public void TheViewRendersEveryFrameWhileInteractingAndLessWhenIdle()
    {
        Open(Demo);
        var fps = Get<FPSController>("Camera");
        while (Time.realtimeSinceStartup < fps.InteractionUntil)
            Thread.Sleep(100);
        Frames(1);
        Assert.True(UnityEngine.Rendering.OnDemandRendering.renderFrameInterval > 1);
        Do("scroll 1", 1);
        Assert.Equal(1, UnityEngine.Rendering.OnDemandRendering.renderFrameInterval);
    }
}
