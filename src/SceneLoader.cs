/*
 * Drives the Unity scene from a native plugin. Start parses the launch arguments, finds the scene
 * components by name and initializes NativeAPI, then may load a scene file or a list of files to
 * render in turn. Each Update polls NativeAPI for changes, which call back into the Handle
 * overloads; these pass materials, geometry, nodes, lights, animation, camera and settings to the
 * matching controller. Clipper nodes are kept in a dictionary and only pushed to shaders during
 * optimization. Optimization runs once progress reports completion and no changes have arrived for
 * over 0.1 seconds; it applies pending changes, raises OnPostOptimize and resets the state to
 * None.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Rendering;
using Unity.Mathematics;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Tables;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization;
using colibri;
using HDRPQuickStart;
using Action = colibri.Action;

/// <summary>
/// Implements IPluginChangeHandler so NativeAPI.PollChanges and PollRetries can take this object as
/// the target of their change callbacks.
/// </summary>
public class SceneLoader : MonoBehaviour, IPluginChangeHandler
{
    /// <summary>
    /// Scene-units-to-meters factor last received from a camera. UpdateMetersScale multiplies it
    /// into the root scale. It starts at 1, so a camera reporting 1 causes no rescale.
    /// </summary>
    public float vrayMetersScale = 1;

    /// <summary>
    /// Destroys every child of the root, then clears the controllers, the clippers and the texture
    /// cache. Destroy only takes effect at the end of the frame, so the renamed children still
    /// exist until then, marked by the CB_DELETE_ prefix.
    /// </summary>
    public void ClearScene() {
      foreach (Transform child in this.transform)
      {
          child.name = "CB_DELETE_" + child.name;
          GameObject.Destroy(child.gameObject);
      }

      this.envController.Clear();

      this.clippers.Clear();
      this.animationController.Clear();
      this.cameraController.Clear();

      this.sceneMgr.Clear();
      this.lightManager.Clear();
      TextureLoader.ClearCache();
    }

    /// <summary>
    /// Acts only when the native library is loaded and no host is connected, so a live host session
    /// is never replaced by a file from disk. A null name opens a file picker through a coroutine;
    /// a given name is loaded directly and leaves CurrentState unchanged.
    /// </summary>
    public void LoadScene(string sceneName = null) {
      var localizedStrings = LocalizationSettings.StringDatabase;

      if (NativeAPI.vrayIsLoaded() && !this.IsConnected.GetValue()) {
        if (sceneName == null) {
          StartCoroutine(WaitForSceneLoad(localizedStrings));
        }
        else {
          NativeAPI.LoadScene(sceneName);
        }
      }
    }

    /// <summary>
    /// Shows a file picker limited to .vrscene files and loads only the first pick. Before the
    /// native load starts, the state is set to LoadingInitial and five frames are rendered.
    /// </summary>
    IEnumerator WaitForSceneLoad(LocalizedStringDatabase localizedStrings) {
      string[] filters = {
        "VRay scene (.vrscene)", "*.vrscene"
      };

      var files = NativeAPI.OpenFiles(localizedStrings.GetLocalizedString("choose_vray_scene_text"), "", filters, false);
      // An empty result or a path that does not exist leaves the state untouched and loads
      // nothing.
      if (files.Length > 0 && System.IO.File.Exists(files[0])) {
        this.CurrentState.Value = State.LoadingInitial;
        yield return FPSController.WaitForNumFrames(5);
        NativeAPI.LoadScene(files[0]);
      }
    }

    public void LogMessage(string msg, LogLevel level) {
        print(level.ToString() + ": " + msg);
    }

    /// <summary>
    /// Every Handle overload reports Success whatever the delegated controller does. The only
    /// exception is texture actions, which return the scene manager's result.
    /// </summary>
    public PluginChangeResult Handle(Action action, ColibriMaterial colibriMaterial) {
        this.sceneMgr.Handle(action, colibriMaterial);
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, ColibriGeometry geometry) {
        this.sceneMgr.Handle(action, geometry);
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, ColibriNode node) {
        // Nodes with clipper == 1 never reach the scene manager. They are kept by name, so a later
        // update overwrites the earlier entry and a delete removes it. Their planes reach the
        // shaders only in UpdateClippers.
        if (node.clipper == 1) {
            if (action == Action.Delete) {
                this.clippers.Remove(node.name);
            }
            else {
                this.clippers[node.name] = node;
            }
        } else {
            this.sceneMgr.Handle(action, node);
        }
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, ColibriDecal decal) {
        this.sceneMgr.Handle(action, decal);
        return PluginChangeResult.Success;
    }

    /// <summary>
    /// Scene settings always update the camera controller, the environment and the global material
    /// gamma. The sun and the root transform are only reapplied when sun sync is on or during the
    /// initial load, so with sync off later updates leave the current sun alone.
    /// </summary>
    public PluginChangeResult Handle(Action action, SceneSettings sceneSettings) {
        this.cameraController.SceneSettings = sceneSettings;
        this.envController.ApplyVRayEnvironment(sceneSettings);

        if (this.SyncSun.Value || this.CurrentState.Value == State.LoadingInitial) {
          this.envController.ApplyVRaySun(sceneSettings);
          this.envController.ApplyRootTransform(transform);
        }

        // Resizes the window to the scene's output size, windowed, only when the app was launched
        // with useSceneResolution.
        if (this.appArgs.useSceneResolution) {
            Screen.SetResolution(sceneSettings.outputSize.x, sceneSettings.outputSize.y, false);
        }
        VRayMtl.GlobalGamma = sceneSettings.gamma;
        return PluginChangeResult.Success;
    }

    /// <summary>
    /// The environment always receives the camera. The axis flip, the unit scale, the light scales
    /// and the camera init are applied only when camera sync is on or during the initial load.
    /// </summary>
    public PluginChangeResult Handle(Action action, colibri.Camera camera) {
        this.envController.HandleCamera(camera);

        if (this.SyncCamera.Value || this.CurrentState.Value == State.LoadingInitial) {
          // An up-axis Z above 0.01 means a Z-up source, so the root is rotated -90 degrees about
          // X once; zUp stops later cameras from rotating it again. For example, upAxis (0,0,1) on
          // a Y-up root rotates it, and a later (0,1,0) resets the rotation to identity. A Z of
          // exactly 0.01 matches neither branch.
          if (camera.upAxis.z > 0.01 && !this.zUp) {
              transform.rotation = Quaternion.identity;
              transform.Rotate(new Vector3(-90, 0, 0), Space.Self);
              this.zUp = true;
              this.envController.SetUpVectorZ(this.zUp);
              this.envController.ApplyRootTransform(transform);
          } else if (camera.upAxis.z < 0.01 && this.zUp) {
              transform.rotation = Quaternion.identity;
              this.zUp = false;
              this.envController.SetUpVectorZ(this.zUp);
              this.envController.ApplyRootTransform(transform);
          }

          // Rescales only on a real change. The tiny tolerance keeps float noise in repeated
          // camera updates from rewriting the root scale.
          if (Math.Abs(this.vrayMetersScale - camera.metersScale) > 0.0000001) {
              this.vrayMetersScale = camera.metersScale;
              this.UpdateMetersScale();
          }

          this.lightManager.SetScales(camera.metersScale, camera.photometricScale);
          this.cameraController.Init(camera);
        }

        return PluginChangeResult.Success;
    }

    /// <summary>
    /// Throws, labelled with the given text, when a lookup returned null, which stops Start at the
    /// first missing scene object.
    /// </summary>
    private void NullCheck(System.Object o, String errorMessage) {
      if (o == null) {
        throw new Exception("Could not find scene object: " + errorMessage);
      }
    }

    /// <summary>
    /// The setup order matters: components are found first, then NativeAPI's port and paths are set
    /// before NativeAPI.Init. UI parameter handlers are attached only at the end, after a
    /// successful init.
    /// </summary>
    void Start () {
        try{
          // A parse failure logs the message and requests quit with exit code 1.
          this.appArgs.Parse();
        }catch(Exception e){
          Debug.LogError(e.Message);
          Application.Quit(1);
        }

        NativeAPI.CbSetWindowName(Application.productName);
        NativeAPI.CbSetWindowMinSize(200, 200);

        this.uiController = GameObject.Find("UI").GetComponent<UIController>();
        this.NullCheck(this.uiController, "UIController is missing");

        this.loadingText = GameObject.Find("info_status").GetComponent<UnityEngine.UI.Text>();
        this.NullCheck(this.loadingText, "Loading text UI element is missing");

        this.sun = GameObject.Find("Sun").GetComponent<Light>();
        this.NullCheck(this.sun, "Sun");

        this.cam = GameObject.Find("Camera").GetComponent<UnityEngine.Camera>();
        this.NullCheck(this.cam, "Camera");

        var cameraGameObject = GameObject.Find("Camera");

        this.cameraController = cameraGameObject.GetComponent<CameraController>();
        this.NullCheck(this.cameraController, "script CameraController");

        this.fpsController = cameraGameObject.GetComponent<FPSController>();
        this.NullCheck(this.fpsController, "script FPSController");

        this.envController = GameObject.Find("Sun").GetComponent<EnvironmentController>();
        this.NullCheck(this.envController, "script SunController");

        var lightsMaterial = Resources.Load<Material>("EmissionMtl");
        this.NullCheck(lightsMaterial, "EmissionMtl");
        // The light manager is constructed here rather than found. It receives the root object and
        // the EmissionMtl resource.
        this.lightManager = new LightManager(this.gameObject, lightsMaterial);
        this.NullCheck(this.lightManager, "script LightManager");

        this.animationController = GetComponent<AnimationController>();
        this.NullCheck(this.animationController, "script AnimationController");

        this.sceneMgr = GetComponent<colibri.dots.SceneManager>();
        this.NullCheck(this.sceneMgr, "script Instancer");
        // The scene manager gets the parsed arguments before any change can be polled.
        this.sceneMgr.Initialize(this.appArgs);

        this.settingsPersister = GameObject.Find("UI").GetComponent<SettingsPersister>();
        this.NullCheck(this.settingsPersister, "script SettingsPersister");

        this.colorCorrections = GameObject.Find("UI").GetComponent<ColorCorrectionsUI>();
        this.NullCheck(this.colorCorrections, "script ColorCorrectionsUI");

        // Forwards native log text to the Unity console with a "Native: " prefix.
        NativeAPI.onLogMessage = (msg) => {
            print("Native: " + msg);
        };

        this.fpsController.VSyncOn.Value = this.appArgs.limitFPS;

        // With a vision scene file, the app loads only that file and skips NativeAPI.Init, the
        // server start and the window options. Otherwise the plugin is configured and initialized.
        if (this.appArgs.visionSceneFile != null) {
          this.uiController.Initialize(true);
          this.CurrentState.Value = State.LoadingInitial;
          NativeAPI.LoadVisionScene(this.appArgs.visionSceneFile);
        } else {
          this.uiController.Initialize(false);
          NativeAPI.Port = this.appArgs.port;
          NativeAPI.ColibriLibDir = Path.GetFullPath(Application.dataPath + "/Plugins");

          // The appsdk folder under the data path is the default, and a vrayDir argument overrides
          // it. Either one is made absolute before it is passed on.
          var vray_dir = Path.GetFullPath(Application.dataPath + "/appsdk");
          if (this.appArgs.vrayDir != null) {
            vray_dir = this.appArgs.vrayDir;
          }

          print("Init with appsdk folder " + vray_dir);
          NativeAPI.AppsdkDir = Path.GetFullPath(vray_dir);

          // An Init result of 1 sets the no-license fatal state and any other nonzero value sets
          // the generic one. Both return early, so the loading text, the settings file and the UI
          // parameter handlers are never set up.
          int res = NativeAPI.Init();
          if (res == 1) {
              this.CurrentState.Value = State.FatalError_NoLicense;
              return;
          }
          else if (res != 0) {
              this.CurrentState.Value = State.FatalError_Generic;
              return;
          }

          if (this.appArgs.sceneFile != null) {
            this.LoadScene(this.appArgs.sceneFile);

            // Single-file test mode. After the scene has loaded and been optimized, OnPostOptimize
            // captures the screen to outputImagePath through ImageExporter, with Application.Quit
            // as the completion callback.
            if (this.appArgs.outputImagePath != null) {
              this.DisableEffectsForTests();
              OnPostOptimize += () => {StartCoroutine(ImageExporter.CaptureScreen(ImageExporter.SaveTextureToFile, 2, this.appArgs.outputImagePath, Application.Quit, this.appArgs.testsInterval));};
            }
          }
          else if (this.appArgs.recursiveRenderFiles != null && this.appArgs.recursiveRenderFiles.Length > 0) {
            // Batch mode. currentScene is shared by the local function and the OnPostOptimize
            // handler, so the handler always sees the index of the scene just loaded.
            int currentScene = -1;

            this.DisableEffectsForTests();
            // Immediately render the first image
            void renderNextScene() {
              // Moves to the next file, and past the last one prints a summary and quits. For
              // example, with 3 files the calls load indices 0, 1 and 2, and the fourth call
              // quits.
              currentScene++;
              if (currentScene < this.appArgs.recursiveRenderFiles.Length) {
                this.LoadScene(this.appArgs.recursiveRenderFiles[currentScene]);
              } else {
                print("Finished rendering " + this.appArgs.recursiveRenderFiles.Length + " scenes");
                Application.Quit();
              }
            }

            // The first load starts before the handler is attached. OnPostOptimize is only raised
            // from Update, which runs after Start, so the first capture is not missed.
            renderNextScene();

            OnPostOptimize += () => {
              // Each capture is saved as a .jpg named after the scene file, in an out folder
              // beside recursiveRenderOutputDir, and then renderNextScene loads the following
              // file. For example, the dir C:/r/in and the scene a.vrscene give C:/r/out/a.jpg.
              var fileNameWithoutExt = Path.GetFileNameWithoutExtension(this.appArgs.recursiveRenderFiles[currentScene]);
              var exportFileName = Path.GetFullPath(this.appArgs.recursiveRenderOutputDir + "/../out/" + fileNameWithoutExt + ".jpg");
              StartCoroutine(ImageExporter.CaptureScreen(ImageExporter.SaveTextureToFile, 1, exportFileName, renderNextScene, this.appArgs.testsInterval));
            };
          }

          // An output image path turns on noServer, so single-image runs never call
          // NativeAPI.Start.
          if (this.appArgs.outputImagePath != null) {
            this.appArgs.noServer = true;
          }

          // An explicit resolution is applied, windowed, only when both dimensions are positive.
          if (this.appArgs.resolution.x > 0 && this.appArgs.resolution.y > 0) {
            Screen.SetResolution(this.appArgs.resolution.x, this.appArgs.resolution.y, false);
          }

          if (!this.appArgs.noServer) {
            NativeAPI.Start();
          }

          if (this.appArgs.stayOnTop) {
            NativeAPI.CbSetWindowOnTop(true);
          }
        }

        this.loadingText.text = "";
        this.settingsPersister.SettingsFile = this.appArgs.settingsFile;

        // A new host connection switches to LoadingInitial, so the host's next camera and settings
        // are applied even when sync is off.
        this.IsConnected.OnChange += (connected) => {
          if (connected) {
            this.CurrentState.Value = State.LoadingInitial;
          }
        };

        // LOD toggles update the scene manager and apply changes at once, without waiting for the
        // optimize step.
        this.UseProxyLOD.OnChange += (use) => {
          sceneMgr.SetUseProxyLOD(use);
          sceneMgr.ApplyChanges();
        };

        this.UseNodePreviewLOD.OnChange += (use) => {
          sceneMgr.SetUseNodePreviewLOD(use);
          sceneMgr.ApplyChanges();
        };

        // Loading LOD0 sets cosmosHighestLodLevel to 0, otherwise to 1. The settings are pushed to
        // the native side, and the scene is then reloaded so the new level takes effect.
        this.CosmosLoadLOD0.OnChange += (loadLOD0) => {
          sceneMgr.SetCosmosLoadLOD0(loadLOD0);
          nativeSettings.cosmosHighestLodLevel = loadLOD0? 0 : 1;
          NativeAPI.UpdateSettings(nativeSettings);

          ReloadScene();
        };
    }

    /// <summary>
    /// Logs the run time and destroys the native plugin on quit.
    /// </summary>
    public void OnApplicationQuit() {
      print("Application ending after " + UnityEngine.Time.time + " seconds");
      NativeAPI.Destroy();
    }

    /// <summary>
    /// The clear, read-start and read-end commands are checked independently. Any other command is
    /// ignored but still reports Success.
    /// </summary>
    public PluginChangeResult Handle(Action action, CbCommand cmd) {
      var localizedStrings = LocalizationSettings.StringDatabase;
      if (cmd.command == CbCommand.Command.CmdClearScene) {
          ClearScene();
      }

      if (cmd.command == CbCommand.Command.CmdReadFileStart) {
          loadingText.text = localizedStrings.GetLocalizedString("loading_text_reading_scene");
      }
      if (cmd.command == CbCommand.Command.CmdReadFileEnd) {
          loadingText.text = "";
      }

      return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, CbTextureAction texAction) {
      var result = PluginChangeResult.Success;

      // The name CB|REMAP_LUT is reserved: it replaces the global remap LUT used by VRayMtl and
      // refreshes material properties instead of adding a scene texture.
      if (texAction.name == "CB|REMAP_LUT") {
        VRayMtl.LoadRemapLUT(texAction.tex);
        this.sceneMgr.RefreshMaterialProperties();
      } else {
        result = this.sceneMgr.Handle(action, texAction);
      }

      return result;
    }

    public PluginChangeResult Handle(Action action, PluginChangeProgress progress) {
        this.PluginProgress.Value = progress;
        // Loading counts as finished only when current is nonzero and has reached total. For
        // example, 0/0 stays unfinished and 10/10 finishes. Update uses this flag to gate
        // optimization.
        this.sceneLoadingIsFinished = progress.current != 0 && progress.current >= progress.total;

        return PluginChangeResult.Success;
    }

    /// <summary>
    /// Fits the camera controller to the world bounds of the scene manager's content and calls
    /// PushInteractionTimed(3) on the FPS controller.
    /// </summary>
    void OptimizeSettingsToSceneBounds() {
        var bounds = this.sceneMgr.CalculateWorldBounds();
        this.cameraController.SetSceneBounds(bounds);
        fpsController.PushInteractionTimed(3);
    }

    /// <summary>
    /// Start, file loads, reloads and reconnects set LoadingInitial; Optimizing is set once changes
    /// go quiet, and None once optimization completes. The fatal states come only from a failed
    /// NativeAPI.Init.
    /// </summary>
    public enum State {
      None,
      ReadingScene,
      LoadingInitial,
      LoadingPartialChange,
      Optimizing,
      FatalError_NoLicense,
      FatalError_Generic,
    }

    /// <summary>
    /// Parameters shared with the UI. The OnChange handlers attached in Start carry their side
    /// effects.
    /// </summary>
    public UIEnumParam<State> CurrentState = new UIEnumParam<State>(State.None);
    public UIParam<bool> SyncCamera = new UIParam<bool>(true);
    public UIParam<bool> SyncSun = new UIParam<bool>(true);
    public UIParam<bool> IsConnected = new UIParam<bool>(false);

    public UIParam<bool> UseProxyLOD = new UIParam<bool>(true);
    public UIParam<bool> UseNodePreviewLOD = new UIParam<bool>(true);
    public UIParam<bool> CosmosLoadLOD0 = new UIParam<bool>(false);

    public UIParam<PluginChangeProgress> PluginProgress = new UIParam<PluginChangeProgress>(default(PluginChangeProgress));

    /// <summary>
    /// The root X scale is negated, which flips handedness, and all three axes are multiplied by
    /// vrayMetersScale. For example, a scale of 0.01 gives (-0.01, 0.01, 0.01).
    /// </summary>
    private void UpdateMetersScale() {
        this.gameObject.transform.localScale = new Vector3(-1, 1, 1) * vrayMetersScale;
    }

    /// <summary>
    /// Records when the latest batch of changes arrived, so Update can tell when changes have
    /// settled.
    /// </summary>
    private void SetSceneChanged() {
      this.changesExecutedAt = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// The per-frame change loop: it refreshes the connection flag, runs any pending optimization,
    /// then polls new changes in batches.
    /// </summary>
    void Update () {
        var localizedStrings = LocalizationSettings.StringDatabase;
        this.IsConnected.Value = NativeAPI.HasConnectedHost();

        // Fullscreen is always undone, which keeps the app windowed.
        if (Screen.fullScreen) {
          Screen.fullScreen = !Screen.fullScreen;
          Screen.fullScreenMode = FullScreenMode.Windowed;
        }

        // Optimization needs both the quiet-period flag and finished progress. PollRetries is
        // called first, with this object as the handler.
        if (this.needsOptimization && this.sceneLoadingIsFinished) {
          NativeAPI.PollRetries(this);

          this.needsOptimization = false;
          // Tiled rendering is enabled only when there are fewer than 25 lights.
          this.cameraController.TiledRendering.Value = this.lightManager.NumLights < 25;
          // Resetting the timestamp to -1 means the next incoming change switches the environment
          // back to fast rendering.
          this.changesExecutedAt = -1;

          this.sceneMgr.ApplyChanges();
          EnvironmentController.UpdateShadows();
          UpdateClippers();

          envController.SetDesiredQualityLevel(EnvironmentController.Quality.HighQuality);
          loadingText.text = localizedStrings.GetLocalizedString("loading_text_done_loading_scene");

          this.OnPostOptimize?.Invoke();
          this.CurrentState.Value = State.None;
          this.sceneLoadingIsFinished = false;

          // Bounds are fitted one frame later, after the changes applied above.
          StartCoroutine(FPSController.ExecuteAfterNFrames(1, OptimizeSettingsToSceneBounds));
        }

        // Each poll takes at least a tenth of the reported total, with a floor of 10 during the
        // initial load and 1000 otherwise. For example, a total of 5000 gives 500 in both states,
        // while a total of 50 gives 10 initially and 1000 later.
        int batchSize = this.CurrentState.Value == State.LoadingInitial? 10 : 1000;
        int changesNum = NativeAPI.PollChanges(this, Math.Max(this.PluginProgress.Value.total / 10, batchSize));
        if (changesNum > 0) {
          // Only the first change after an optimization drops the quality to fast rendering; later
          // changes just refresh the timestamp.
          if (this.changesExecutedAt < 0) {
            envController.SetDesiredQualityLevel(EnvironmentController.Quality.FastRendering);
          }

          this.SetSceneChanged();
        }
        else if (this.changesExecutedAt > 0 && Time.realtimeSinceStartup - this.changesExecutedAt > 0.1f) {
          this.needsOptimization = true;
          this.loadingText.text = this.PluginProgress.Value.loadingMessage;
          this.CurrentState.Value = State.Optimizing;
        }
    }

    /// <summary>
    /// Each clipper takes two vector slots: a point from its matrix's translation column and a
    /// direction from its third column. The shader count is capped at half the array length, so
    /// clippers beyond 16 are ignored.
    /// </summary>
    private void UpdateClippers() {
        var totalClippers = this.clippers.Count;
        // The count is published even when it is zero. When it is zero the array is not
        // re-uploaded, and the shaders rely on the count to ignore stale entries.
        Shader.SetGlobalInt("VRayClipperCount", Math.Min(this.clippers.Count, this.clippingPlanes.Length / 2));

        if (totalClippers > 0) {
          int i = 0;
          foreach (var entry in this.clippers)
          {
              if (i >= this.clippingPlanes.Length) {
                break;
              }

              // TransformPoint applies the root's full transform, including the rotation and the
              // mirrored meters scale. TransformDirection applies only its rotation.
              var matrix = Convert.Matrix(entry.Value.worldMatrix);
              var col4 = matrix.GetColumn(3);
              var col3 = matrix.GetColumn(2);

              this.clippingPlanes[i] = transform.TransformPoint(col4);
              this.clippingPlanes[i + 1] = transform.TransformDirection(col3);
              i += 2;
          }

          Shader.SetGlobalVectorArray("VRayClippers", this.clippingPlanes);
        }
    }

    /// <summary>
    /// All five light kinds go to LightManager, whose light count later decides tiled rendering.
    /// </summary>
    public PluginChangeResult Handle(Action action, RectAreaLight node) {
        this.lightManager.Handle(action, node);
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, SpotLight node) {
        this.lightManager.Handle(action, node);
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, OmniLight node) {
        this.lightManager.Handle(action, node);
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, DirectLight node) {
        this.lightManager.Handle(action, node);
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, IESLight node) {
        this.lightManager.Handle(action, node);
        return PluginChangeResult.Success;
    }

    public PluginChangeResult Handle(Action action, colibri.Animation animation) {
        this.animationController.Handle(action, animation);
        return PluginChangeResult.Success;
    }

    /// <summary>
    /// Used by both the single-file and batch test modes. It turns off temporal antialiasing and
    /// vsync and resets the color corrections.
    /// </summary>
    void DisableEffectsForTests() {
        this.cameraController.TemporalAntialiasingON.Value = false;
        this.fpsController.VSyncOn.Value = false;
        this.envController.ResetColorCorrections();
    }

    public PluginChangeResult Handle(Action action, colibri.Instancer instancer) {
      this.sceneMgr.Handle(action, instancer);
      return PluginChangeResult.Success;
    }

    /// <summary>
    /// The payload is routed by name to the color corrections UI or the settings persister. Unknown
    /// names only log a warning.
    /// </summary>
    public PluginChangeResult Handle(Action action, CustomExporterData data) {
      switch (data.name)
      {
          case "ColorCorrections":
              this.colorCorrections.LoadString(data.data);
              break;
          case "Settings":
              this.settingsPersister.LoadString(data.data);
              break;
          default:
          Debug.LogWarning("Unknown custom export data " + data.data);
          break;
      }

      return PluginChangeResult.Success;
    }

    /// <summary>
    /// Does nothing for an empty scene. Otherwise it clears only the scene manager, keeping lights,
    /// clippers and camera, and reloads through a coroutine.
    /// </summary>
    public void ReloadScene() {
      if (this.sceneMgr.SceneEmpty()) {
        return;
      }

      this.sceneMgr.Clear();
      StartCoroutine(ReloadSceneNonBlocking());
    }

    /// <summary>
    /// Enters LoadingInitial and waits five frames before asking the native side to reload the
    /// vision scene.
    /// </summary>
    IEnumerator ReloadSceneNonBlocking() {
      this.CurrentState.Value = State.LoadingInitial;
      yield return FPSController.WaitForNumFrames(5);
      NativeAPI.ReloadVisionScene();
    }

    private delegate void CB();

    private Light sun;
    private CameraController cameraController;
    private EnvironmentController envController;
    private ReflectionUpdater reflectionUpdater;
    private AnimationController animationController;
    private colibri.dots.SceneManager sceneMgr;
    private UnityEngine.UI.Text loadingText;
    /// <summary>
    /// True while the root carries the -90 degree X rotation applied for Z-up sources.
    /// </summary>
    private bool zUp;
    private UnityEngine.Camera cam;
    /// <summary>
    /// Time of the latest change batch. -1 means an optimization has run and no change has arrived
    /// since.
    /// </summary>
    private float changesExecutedAt;
    public LightManager lightManager;
    private FPSController fpsController;
    private UIController uiController;
    private SettingsPersister settingsPersister;
    private ColorCorrectionsUI colorCorrections;
    private bool needsOptimization;
    private bool sceneLoadingIsFinished;
    /// <summary>
    /// Invoked from Update after each optimization. Handlers are added in Start only for test
    /// renders.
    /// </summary>
    private CB OnPostOptimize;
    /// <summary>
    /// Settings passed to NativeAPI.UpdateSettings. This class sets only cosmosHighestLodLevel.
    /// </summary>
    private CbSettings nativeSettings;

    public AppArgs appArgs = new AppArgs();

    private Dictionary<string, ColibriNode> clippers = new Dictionary<string, ColibriNode>();
    /// <summary>
    /// Holds a point and then a direction for each clipper, which leaves room for 16 clippers.
    /// </summary>
    private Vector4[] clippingPlanes = new Vector4[8 * 4];
}
