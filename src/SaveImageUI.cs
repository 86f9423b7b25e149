/*
 * Builds an export settings panel and runs image, image-sequence and video exports from it.
 * Initialize creates the controls, binds them to the public UIParam fields, and subscribes
 * handlers that keep several things consistent with each other: which rows are visible, which
 * dropdown options are enabled, the output file extension and the computed output size. Pressing
 * export starts the Export coroutine. It saves and overrides camera, frame-rate and
 * post-processing settings, then hands an onFinish callback to either ExportImage or
 * ExportAnimation, and that callback restores everything when capture ends. While an animation
 * export runs, clicks on the abort row reach the active exporter through OnAnimationAbort.
 */
using System;
using System.Collections;
using System.IO;
using colibri;
using colibri.export;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using VUI;
using Text = UnityEngine.UI.Text;
using Action = System.Action;
using Camera = UnityEngine.Camera;


/// <summary>
/// Initialize must run before anything else, because every controller and control field stays null
/// until it assigns them.
/// </summary>
class SaveImageUI : MonoBehaviour
{
    /// <summary>
    /// Each entry pairs the bare extension at index 0, which is used to build file extensions, with
    /// the bold label the dropdown shows. The entry's position is the value stored in ImageFormat.
    /// </summary>
    string[][] imageExtensions = new string[][] { new string[] { "png", "<b>png</b>" }, new string[] { "jpg", "<b>jpg</b>" }, new string[] { "tga", "<b>tga</b>" }, new string[] { "exr", "<b>exr</b>" } };
    /// <summary>
    /// Same layout as imageExtensions. VideoFormat indexes it, and with a single entry that index
    /// is 0.
    /// </summary>
    string[][] videoExtensions = new string[][] { new string[] { "webm", "<b>webm</b>" } };
    /// <summary>
    /// The selected position is stored in outputResolutionCube. At export time that index is looked
    /// up in sizeMap, not in these strings.
    /// </summary>
    string[][] outputResolutionEquirectOptions = new string[][]
    {
        new string[] {"512 x 256", "<b>0.5K</b>"},
        new string[] {"1024 x 512", "<b>1K</b>"},
        new string[] {"2048 x 1024", "<b>2K</b>"},
        new string[] {"4096 x 2048", "<b>4K</b>"},
        new string[] {"8192 x 4096", "<b>8K</b>"}
    };
    /// <summary>
    /// Has only four entries while the other two lists have five. Because all three share
    /// outputResolutionCube, changeExportCaptureType clamps the index to 3 when this type is
    /// chosen.
    /// </summary>
    string[][] outputResolutionCube6x1Options = new string[][]
    {
        new string[] {"1536 x 256", "<b>0.25K</b>"},
        new string[] {"3072 x 512", "<b>0.5K</b>"},
        new string[] {"6144 x 1024", "<b>1K</b>"},
        new string[] {"12288 x 2048", "<b>2K</b>"}
    };
    string[][] outputResolutionCube6x6Options = new string[][]
    {
        new string[] {"256 x 256", "<b>0.25K</b>"},
        new string[] {"512 x 512", "<b>0.5K</b>"},
        new string[] {"1024 x 1024", "<b>1K</b>"},
        new string[] {"2048 x 2048", "<b>2K</b>"},
        new string[] {"4096 x 4096", "<b>4K</b>"}
    };

    /// <summary>
    /// Turns the shared resolution index into the size handed to the capture and frame-shooter
    /// code. For example, index 2 gives 1024 and index 4 gives 4096.
    /// </summary>
    private int[] sizeMap = {256, 512, 1024, 2048, 4096};


    /// <summary>
    /// Values follow the order of captureTypeDropItems, because the dropdown is bound to this
    /// enum's IntParam. UpdateExportCaptureTypeDropDown compares them as ints and treats anything
    /// above SphericalPanorama as a cubemap.
    /// </summary>
    public enum ExportCaptureType : int
    {
        Standart = 0,
        SphericalPanorama = 1,
        Cubemap6x1 = 2,
        Cubemap6x6 = 3,
    }

    /// <summary>
    /// Values follow the order of mediaTypeDropItems. The same ints are passed to EnableOption on
    /// outputModeDropDown.
    /// </summary>
    public enum ExportMediaType : int
    {
        Image = 0,
        ImageSequence = 1,
        Video = 2,
    }

    /// <summary>
    /// Upper bound for either side of the standard-capture size. updateOutputResolution scales
    /// anything larger down to fit within it.
    /// </summary>
    private const float maxResolution = 8192;


    private AnimationController animationController;
    private CameraController camController;
    private FPSController fpsController;
    private EnvironmentController envController;

    private IconButton exportButton;
    private GameObject abortButton;

    
    RowWithLabel outputModeRow;
    RowWithLabel exportModeRow;

    RowWithLabel fpsRow;
    RowWithLabel exportRow;

    /// <summary>
    /// Its OnChange handler makes the export button interactable for a non-empty path and not for
    /// an empty one. It also pulls ImageFormat into line with the path's extension.
    /// </summary>
    public UIParam<string> OutputFile = new UIParam<string>("");
    public UIParam<int> ImageFormat = new UIParam<int>(0);
    public UIParam<int> VideoFormat = new UIParam<int>(0);
    public UIParam<int> ResolutionMode = new UIParam<int>(0);
    /// <summary>
    /// One index shared by the spherical, 6x1 and 6x6 resolution dropdowns, so switching capture
    /// type keeps the same index. The default of 2 maps to 1024 through sizeMap.
    /// </summary>
    public UIParam<int> outputResolutionCube = new UIParam<int>(2);
    /// <summary>
    /// Stored as a zero-based value. ExportImage passes it plus one, so the default 0 is passed as
    /// 1.
    /// </summary>
    public UIParam<int> SuperSampling = new UIParam<int>(0);

    /// <summary>
    /// Written only by updateOutputResolution, always as whole numbers. Standard image capture and
    /// FrameShooterSimple read it as ints.
    /// </summary>
    public UIParam<float> outputWidth = new UIParam<float>(500);
    public UIParam<float> outputHeight = new UIParam<float>(500);

    /// <summary>
    /// Multiplies either the window size or the project size in updateOutputResolution.
    /// </summary>
    public UIParam<float> resolutionMultiplierSliderParam = new UIParam<float>(1);

    public UIEnumParam<ExportCaptureType> exportCaptureType = new UIEnumParam<ExportCaptureType>(ExportCaptureType.Standart);
    public UIEnumParam<ExportMediaType> exportMediaType = new UIEnumParam<ExportMediaType>(ExportMediaType.Image);

    private FilePicker outputFilePicker;
    private DropDown outputModeDropDown;
    private DropDown exportModeDropDown;

    private NumberSlider resolutionMultiplierSlider;

    private RowWithLabel resolutionMultiplierRow;
    private RowWithLabel accumulationFramesRow;

    private RowWithLabel superSamplingRow;

    private RowWithLabel resolutionModeRow;

    private Label outputResolutionLabel;
    private RowWithLabel outputResolutionRow;
    private RowWithLabel imageFormatRow;
    private RowWithLabel videoFormatRow;

    private RowWithLabel outputResolutionEquirectRow;
    private RowWithLabel outputResolutionCube6x1Row;
    private RowWithLabel outputResolutionCube6x6Row;

    /// <summary>
    /// Truncated to int before it reaches the exporter and the video config.
    /// </summary>
    public UIParam<float> ExportAnimationFPS = new UIParam<float>(30);
    /// <summary>
    /// Truncated to int and handed to every frame shooter.
    /// </summary>
    public UIParam<float> AccumulateFrames = new UIParam<float>(10);

    /// <summary>
    /// The Text on this label is switched on and off together with the abort row by showAbortButton
    /// and hideAbortButton.
    /// </summary>
    private GameObject blockingOverlay;
    /// <summary>
    /// Holds the running exporter's Abort only for the length of an animation export.
    /// ExportAnimation adds it and the exporter's finish handler removes it.
    /// </summary>
    Action OnAnimationAbort;

    LoadingPanel loadingPanel;

    /// <summary>
    /// Builds the panel and the abort overlay, wires every handler, and returns the panel root for
    /// the caller to place. It needs scene objects named RootNode, Camera, Sun and UI carrying the
    /// components fetched below; a missing object makes GameObject.Find return null, and the
    /// component lookups on it then throw.
    /// </summary>
    public GameObject Initialize()
    {
        var stringDatabase = LocalizationSettings.StringDatabase;

        var captureTypeDropItems = new string[][] {
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_capture_type_standard") },
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_capture_type_vr_sp") },
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_capture_type_vr_cm_6x1") },
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_capture_type_vr_cm_6") }
        };

        var mediaTypeDropItems = new string[][] {
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_media_type_image") },
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_media_type_image_sequence") },
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_media_type_video") }
        };

        var go = GameObject.Find("RootNode");
        animationController = go.GetComponent<AnimationController>();
        var sceneLoader = go.GetComponent<SceneLoader>();
        camController = GameObject.Find("Camera").GetComponent<CameraController>();
        fpsController = GameObject.Find("Camera").GetComponent<FPSController>();
        envController = GameObject.Find("Sun").GetComponent<EnvironmentController>();

        ComponentFactory f = new ComponentFactory(gameObject);
        // The loading panel starts hidden. Export shows it and onFinish hides it again.
        loadingPanel = ComponentFactory.Create<LoadingPanel>(gameObject, "LoadingPanel").Init();
        loadingPanel.MainGO.SetActive(false);
        loadingPanel.SetText(stringDatabase.GetLocalizedString("saveimage_ui_loading_panel_exporting_image_text"));
        loadingPanel.ShowProgressBar(false);

        var exportPanel = f.Create<Panel>("exportPanel").Init(600);

        // Bound to exportMediaType.IntParam, so picking an item changes the enum value and fires
        // changeExportMediaType.
        outputModeDropDown = f.Create<DropDown>("").Init(mediaTypeDropItems, exportMediaType.IntParam, 100, 24);
        outputModeRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_mode_title"), "main");

        outputModeRow.Init(outputModeDropDown, null, stringDatabase.GetLocalizedString("saveimage_ui_output_mode_tootlip"));

        exportModeDropDown = f.Create<DropDown>("").Init(captureTypeDropItems, exportCaptureType.IntParam, 100, 24);
        exportModeRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_camera_type_title"), "main");

        exportModeRow.Init(exportModeDropDown, null, stringDatabase.GetLocalizedString("saveimage_ui_output_camera_type_tooltip"));

        exportPanel.AddSeparator();
        outputFilePicker = f.Create<FilePicker>("");
        outputFilePicker.Init(OutputFile, 400, 24,
            stringDatabase.GetLocalizedString("save_image_ui_select_file"));
        RowWithLabel outputFileRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_file_title"), "main");

        outputFileRow.Init(outputFilePicker, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_file_tooltip"));

        DropDown imageDrop = f.Create<DropDown>("").Init(imageExtensions, ImageFormat, 100, 24);
        DropDown videoDrop = f.Create<DropDown>("").Init(videoExtensions, VideoFormat, 100, 24);

        imageFormatRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_image_format_title"), "main");

        imageFormatRow.Init(imageDrop, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_image_format_tooltip"));

        videoFormatRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_video_format_title"), "main");

        videoFormatRow.Init(videoDrop, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_video_format_tooltip"));

        exportPanel.AddSeparator();

        string[][] resolutionModeOptions = new string[][] {
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_mode_from_window") },
            new string[] { stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_mode_from_project") },
        };

        DropDown resolutionModeDrop = f.Create<DropDown>("").Init(resolutionModeOptions, ResolutionMode, 200, 24);
        resolutionModeRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_mode_title"), "main");

        resolutionModeRow.Init(resolutionModeDrop, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_mode_tooltip"));

        outputResolutionLabel = f.Create<Label>("");
        outputResolutionLabel.Init("0 x 0", true, 16, 0, TextAnchor.MiddleLeft);
        outputResolutionRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_title"), "main");

        outputResolutionRow.Init(outputResolutionLabel, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_rect_tooltip"));

        outputResolutionLabel.SetInteractable(false);

        DropDown outputResolutionEquirectDrop = f.Create<DropDown>("");
        // All three resolution dropdowns write the same outputResolutionCube param.
        // changeExportCaptureType shows only the row that matches the capture type.
        outputResolutionEquirectDrop.Init(outputResolutionEquirectOptions, outputResolutionCube, 100, 24);
        outputResolutionEquirectRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_title"), "main");

        outputResolutionEquirectRow.Init(outputResolutionEquirectDrop, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_spherical_pano_tooltip"));

        DropDown outputResolutionCube6x1Drop = f.Create<DropDown>("");
        outputResolutionCube6x1Drop.Init(outputResolutionCube6x1Options, outputResolutionCube, 100, 24);
        outputResolutionCube6x1Row = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_title"), "main");

        outputResolutionCube6x1Row.Init(outputResolutionCube6x1Drop, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_spherical_pano_tooltip"));

        DropDown outputResolutionCube6x6Drop = f.Create<DropDown>("");
        outputResolutionCube6x6Drop.Init(outputResolutionCube6x6Options, outputResolutionCube, 100, 24);
        outputResolutionCube6x6Row = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_title"), "main");

        outputResolutionCube6x6Row.Init(outputResolutionCube6x6Drop, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_resolution_spherical_pano_tooltip"));


        resolutionMultiplierSlider = f.Create<NumberSlider>("");
        resolutionMultiplierSlider.Init(resolutionMultiplierSliderParam, null, resolutionMultiplierSliderParam.GetValue(), 0.1f,
            10, true, false, true, true);
        resolutionMultiplierRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_output_size_multiplier_title"), "main");

        resolutionMultiplierRow.Init(resolutionMultiplierSlider, null,
            stringDatabase.GetLocalizedString("saveimage_ui_output_size_multiplier_tooltip"));

        exportPanel.AddSeparator();

        NumberSlider fpsSlider = f.Create<NumberSlider>("");
        fpsSlider.Init(ExportAnimationFPS, null, 0, 1, 60, true, true, true, true);
        fpsRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_animation_fps_title"), "main");

        fpsRow.Init(fpsSlider, null,
            stringDatabase.GetLocalizedString("saveimage_ui_animation_fps_tooltip"));

        NumberSlider accumulationFramesSlider = f.Create<NumberSlider>("");
        accumulationFramesSlider.Init(AccumulateFrames, null, 0, 2, 60, true, true, true, true);
        accumulationFramesRow = exportPanel.AddChild<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_animation_frame_delay_title"), "main");

        accumulationFramesRow.Init(accumulationFramesSlider, null,
            stringDatabase.GetLocalizedString("saveimage_ui_animation_frame_delay_tooltip"));

        exportButton = f.Create<IconButton>("");
        // Export runs as a coroutine on this component, so its steps only advance while this
        // component's object is active.
        exportButton.Init(() =>
        {
            StartCoroutine(Export());
        }, null, false, 24, stringDatabase.GetLocalizedString("saveimage_ui_export_btn_label"),
            stringDatabase.GetLocalizedString("saveimage_ui_export_btn_tooltip"));
        exportRow = exportPanel.AddChild<RowWithLabel>("Button Row", "main");
        exportRow.Init(exportButton, null, null, false);

        // Rewrites the path's extension whenever the image format changes. SetOutputExtension
        // skips the write when the extension already matches.
        ImageFormat.OnChange += (formatID) =>
        {
            string ext = "." + imageExtensions[formatID][0];
            SetOutputExtension(ext);
        };

        // An extension that matches none of the image formats leaves ImageFormat unchanged.
        // Setting ImageFormat here fires the handler above, which finds the extension already
        // equal and leaves the path alone.
        OutputFile.OnChange += (path) =>
        {
            exportButton.SetInteractable(path != "");
            string ext = Path.GetExtension(path);
            for (int i = 0; i < imageExtensions.Length; i++)
            {
                if ("." + imageExtensions[i][0] == ext)
                {
                    ImageFormat.Value = i;
                    break;
                }
            }
        };

        // Each handler is attached and then called directly once with the current value, so the
        // rows and options start out matching the defaults.
        exportCaptureType.OnChange += changeExportCaptureType;
        changeExportCaptureType(exportCaptureType.Value);

        exportMediaType.OnChange += changeExportMediaType;
        changeExportMediaType(exportMediaType.Value);

        // Recomputes the output size whenever the scene loader enters Optimizing, alongside the
        // later triggers: resolution mode, multiplier, screen size and viewport fit.
        sceneLoader.CurrentState.OnChange += (state) =>
        {
            if (state == SceneLoader.State.Optimizing)
                updateOutputResolution();
        };
        ResolutionMode.OnChange += (int newIndex) =>
        {
            updateOutputResolution();
        };
        resolutionMultiplierSliderParam.OnChange += (float newValue) =>
        {
            updateOutputResolution();
        };

        ResolutionChangeListener.Instance.ScreenSizeChangeEvent += (width, height) =>
        {
            updateOutputResolution();
        };

        camController.ViewportFit.OnChange += (CameraController.ViewportFitType newFit) =>
        {
            updateOutputResolution();
        };
        // Fills outputWidth, outputHeight and the label once before any of those events occur.
        updateOutputResolution();

        //# Animation export UI
        ToggleAnimationExportUIEnabled(false);
        // The preceding call with false forces the media type to Image and disables the sequence
        // and video options if there is no animation. Later changes pass the new HasAnimation
        // value, so a newly available animation only enables those options, while losing it
        // disables them and resets the media type to Image.
        animationController.HasAnimation.OnChange += ToggleAnimationExportUIEnabled;

        //Add exporting_scene UI
        var uif = new ComponentFactory(GameObject.Find("UI"));

        // This label is parented under the UI object rather than the panel, and hideAbortButton
        // below starts its Text disabled.
        blockingOverlay = ComponentFactory.Create<Label>(GameObject.Find("UI"), "ExportingSceneText")
            .Init("", true, 16, 0, TextAnchor.MiddleLeft).MainGO;

        RowWithLabel row = uif.Create<RowWithLabel>(
            stringDatabase.GetLocalizedString("saveimage_ui_exporting_title"));
        IconButton abortExportButton = uif.Create<IconButton>("AbortExportButton");
        abortExportButton.Init(() =>
        {
            // The null-conditional makes a click while no animation export is subscribed do
            // nothing.
            OnAnimationAbort?.Invoke();

        }, null, true, 24, stringDatabase.GetLocalizedString("saveimage_ui_abort_export_btn_label"),
            stringDatabase.GetLocalizedString("saveimage_ui_abort_export_btn_tooltip"));

        row.Init(abortExportButton, "",
            stringDatabase.GetLocalizedString("saveimage_ui_exporting_tooltip"));

        // Anchors the abort row to the horizontal centre, stretches it vertically, and sets it 400
        // wide with a 120-unit shift to the left.
        var rowRt = row.GetComponent<RectTransform>();
        rowRt.anchorMin = new Vector2(0.5f, 0);
        rowRt.anchorMax = new Vector2(0.5f, 1f);
        rowRt.pivot = new Vector2(0.5f, 0.5f);
        rowRt.anchoredPosition = new Vector2(-120, rowRt.anchoredPosition.y);
        rowRt.sizeDelta = new Vector2(400, rowRt.sizeDelta.y);
        rowRt.SetTop(70);
        rowRt.SetBottom(0);

        abortButton = row.MainGO;


        // Hidden until ExportAnimation shows it for the length of an animation export.
        hideAbortButton();

        return exportPanel.MainGO;
    }


    /// <summary>
    /// Whether the sequence and video options are enabled depends on HasAnimation alone. active
    /// additionally decides whether a non-Image selection may stay. For example, a cubemap capture
    /// calls this with false, so the media type drops back to Image even when an animation exists.
    /// </summary>
    private void ToggleAnimationExportUIEnabled(bool active)
    {
        bool enable = animationController.HasAnimation.Value && active;
        bool hasAnimation = animationController.HasAnimation.Value;
        outputModeDropDown.EnableOption((int)ExportMediaType.ImageSequence, hasAnimation);
        outputModeDropDown.EnableOption((int)ExportMediaType.Video, hasAnimation);
        if (!enable)
        {
            exportMediaType.SetValue(ExportMediaType.Image);
        }
    }

    /// <summary>
    /// Every setting it changes is saved into locals captured by onFinish, so restoring uses the
    /// values from this run. Auto-exposure delay is always set to 0 and VSync always turned off.
    /// For non-standard captures it also switches off SSR, bloom, chromatic aberration and auto
    /// exposure.
    /// </summary>
    IEnumerator Export()
    {
        var stringDatabase = LocalizationSettings.StringDatabase;

        float oldAutoExposureCompensationValue = 0;
        bool panoramaExport = exportCaptureType.Value != ExportCaptureType.Standart;
        loadingPanel.MainGO.SetActive(true);

        float autoEvDelay = envController.AutoExposureDelay.Value;
        envController.AutoExposureDelay.Value = 0;

        bool oldAutoEV = envController.AutoExposureON.Value;
        // Compensation is saved only when auto exposure was on during a panorama export; otherwise
        // the local stays 0.
        if (oldAutoEV && panoramaExport)
            oldAutoExposureCompensationValue = envController.AutoExposureCompensation.Value;

        bool vSyncOn = fpsController.VSyncOn.Value;
        fpsController.VSyncOn.Value = false;

        // ssrON is read before SSR is switched off for non-standard types, whereas oldSSR below is
        // read after that switch-off.
        bool ssrON = envController.ScreenSpaceReflectionsON.Value;
        if (exportCaptureType.Value != ExportCaptureType.Standart)
        {
            envController.ScreenSpaceReflectionsON.Value = false;
            envController.AutoExposureON.Value = false;
        }

        bool oldSSR = envController.ScreenSpaceReflectionsON.Value;
        bool oldBloom = envController.BloomON.Value;
        bool oldChromaticAberration = envController.ChromaticAberrationON.Value;

        if (panoramaExport)
        {
            envController.ScreenSpaceReflectionsON.Value = false;
            envController.BloomON.Value = false;
            envController.ChromaticAberrationON.Value = false;
        }

        // The exposure is read from the camera here. It is applied as a fixed exposure by the
        // callback passed to ScheduleResetTemporalEffects, which runs as a separate coroutine next
        // to this one.
        if (oldAutoEV && panoramaExport)
        {
            float exposure = camController.ExtractExposureValue();
            StartCoroutine(envController.ScheduleResetTemporalEffects(() =>
            {
                envController.SetFixedExposure(exposure);
            }));
        }


        // Blocks a second export from starting until onFinish makes the button interactable again.
        exportButton.SetInteractable(false);

        // Passed down to the export routines and called once capture ends, undoing every override
        // made above.
        Action onFinish = () =>
                {
                    envController.AutoExposureON.Value = oldAutoEV;
                    if (oldAutoEV && panoramaExport)
                        envController.AutoExposureCompensation.Value = oldAutoExposureCompensationValue;
                    envController.ScreenSpaceReflectionsON.Value = oldSSR;
                    envController.BloomON.Value = oldBloom;
                    envController.ChromaticAberrationON.Value = oldChromaticAberration;


                    exportButton.SetInteractable(true);
                    camController.BlockInput.Value = false;
                    camController.ClearCaptureCache();
                    TextureScale.ClearCache();
                    envController.AutoExposureDelay.Value = autoEvDelay;
                    fpsController.VSyncOn.Value = vSyncOn;

                    // This runs after the oldSSR write above. For non-standard types oldSSR
                    // already held the switched-off state, so this write is what puts back the
                    // pre-export SSR setting.
                    if (exportCaptureType.Value != ExportCaptureType.Standart)
                        envController.ScreenSpaceReflectionsON.Value = ssrON;

                    loadingPanel.MainGO.SetActive(false);
                };

        // Camera input stays blocked until onFinish clears it.
        camController.BlockInput.Value = true;
        if (exportMediaType.Value == ExportMediaType.Image)
        {
            loadingPanel.SetText(stringDatabase.GetLocalizedString("saveimage_ui_loading_panel_exporting_image_text"));
            // Lets three frames pass after the settings changes and the loading panel appear,
            // before capture begins.
            yield return FPSController.WaitForNumFrames(3);
            ExportImage(onFinish);
        }
        else
        {
            loadingPanel.SetText(stringDatabase.GetLocalizedString("saveimage_ui_loading_panel_exporting_animation_text"));
            yield return FPSController.WaitForNumFrames(3);
            // Sequence and video both go through ExportAnimation, which reads exportMediaType
            // again to pick the output.
            ExportAnimation(onFinish);
        }
    }


    /// <summary>
    /// Picks the capture coroutine by capture type and starts nothing for an empty path. Panorama
    /// and cubemap sizes come from sizeMap through the shared index; standard captures use the
    /// computed outputWidth and outputHeight.
    /// </summary>
    private void ExportImage(Action onFinish = null)
    {
        string path = OutputFile.GetValue();
        if (path != "")
        {
            if (exportCaptureType.Value == ExportCaptureType.SphericalPanorama)
            {
                StartCoroutine(ImageExporter.CaptureSphericalScreen(ImageExporter.SaveTextureToFile,
                        sizeMap[outputResolutionCube.GetValue()], path, onFinish, 60));
            }
            else if (exportCaptureType.Value == ExportCaptureType.Cubemap6x1)
            {
                StartCoroutine(ImageExporter.CaptureCubemap6x1Screen(ImageExporter.SaveTextureToFile,
                        sizeMap[outputResolutionCube.GetValue()], path, onFinish, 60));
            }
            else if (exportCaptureType.Value == ExportCaptureType.Cubemap6x6)
            {
                StartCoroutine(ImageExporter.CaptureCubemap6x6Screen(ImageExporter.SaveTextureToFile,
                        sizeMap[outputResolutionCube.GetValue()], path, onFinish, 60));
            }
            else
            {
                // Passes SuperSampling plus one and the output size truncated to ints.
                StartCoroutine(ImageExporter.CaptureScreenWithTargetSize(ImageExporter.SaveTextureToFile, SuperSampling.GetValue() + 1,
                    (int)outputWidth.GetValue(), (int)outputHeight.GetValue(), path, onFinish, 60));
            }
        }
    }

    /// <summary>
    /// Pauses playback, then sets up an AnimationExporter with the FPS, a frame shooter and either
    /// a video or a sequence output, and starts it as a coroutine.
    /// </summary>
    private void ExportAnimation(Action onFinish = null)
    {
        animationController.Playing.Value = false;

        AnimationExporter exporter = new AnimationExporter(animationController);
        string targetFile = OutputFile.GetValue();


        // For example, "renders/shot.png" gives the dirname "renders", the fileName "shot" and the
        // extname ".png"; the sequence output receives all three.
        string dirname = Path.GetDirectoryName(targetFile);
        string fileName = Path.GetFileNameWithoutExtension(targetFile);
        string extname = Path.GetExtension(targetFile);

        int FPS = (int)ExportAnimationFPS.GetValue();
        exporter.FPS = FPS;

        // The shooter is created before the video config because the config takes its size from
        // shooter.GetResolution, which already has odd sides trimmed for video.
        IFrameShooter shooter = CreateFrameShooter();
        exporter.SetFrameShooterImpl(shooter);
        if (exportMediaType.Value == ExportMediaType.Video)
        {
            Vector2Int res = shooter.GetResolution();

            // The video file is always named fileName plus ".webm" in the target directory,
            // whatever extension the chosen path carries.
            var videoConfig = new CbVideoConfig
            {
                outputFile = dirname + "/" + fileName + ".webm",
                fps = FPS,
                width = res.x,
                height = res.y,
                codec = CbVideoConfig.Codec.WebM
            };
            AnimationExporterVideoImpl exporterVideo = new AnimationExporterVideoImpl(videoConfig);

            // A construction error is logged, onFinish restores the settings, and the method
            // returns before an exporter is started or the abort button is shown.
            if (exporterVideo.Error != null)
            {
                Debug.LogError(exporterVideo.Error);
                onFinish?.Invoke();
                return;
            }

            exporter.SetExporterImpl(exporterVideo);
        }
        else
        {
            exporter.SetExporterImpl(new AnimationExporterSequenceImpl(dirname, fileName, extname));
        }

        // Subscribed before the export starts, so the abort button reaches this exporter. The
        // finish handler hides the button, unsubscribes, and then runs onFinish, which restores
        // the settings.
        OnAnimationAbort += exporter.Abort;

        showAbortButton();
        exporter.OnFinish += () =>
                {
                    hideAbortButton();
                    OnAnimationAbort -= exporter.Abort;
                    onFinish?.Invoke();
                };

        StartCoroutine(exporter.Export());
    }

    /// <summary>
    /// Shows the abort row and enables the overlay label's Text together; hideAbortButton reverses
    /// both.
    /// </summary>
    private void showAbortButton()
    {
        abortButton.SetActive(true);
        blockingOverlay.GetComponent<Text>().enabled = true;
    }

    private void hideAbortButton()
    {
        abortButton.SetActive(false);
        blockingOverlay.GetComponent<Text>().enabled = false;
    }

    /// <summary>
    /// A spherical panorama uses one size from sizeMap through the shared index. Every other type
    /// uses the computed outputWidth and outputHeight. Both shooters receive the accumulation count
    /// as an int.
    /// </summary>
    private IFrameShooter CreateFrameShooter()
    {
        if (exportCaptureType.Value == ExportCaptureType.SphericalPanorama)
        {
            return new FrameShooterEquirect(sizeMap[outputResolutionCube.GetValue()],
                (int)AccumulateFrames.Value);
        }
        else
        {
            int width = (int)outputWidth.Value;
            int height = (int)outputHeight.Value;
            // For example, 1921 x 1081 becomes 1920 x 1080, while even sides stay the same.
            if (exportMediaType.Value == ExportMediaType.Video)
            {
                //must make width and hight even; otherwise ffmpeg failes
                width -= (width % 2);
                height -= (height % 2);
            }
            return new FrameShooterSimple(width, height, (int)AccumulateFrames.Value);

        }
    }

    /// <summary>
    /// Computes the standard-capture size from the resolution mode and the multiplier, caps it at
    /// maxResolution while keeping the aspect ratio, and stores it along with the label text.
    /// </summary>
    private void updateOutputResolution()
    {
        // Retrieve the parameters of this script attached to GameObject
        float resMultiplier = resolutionMultiplierSliderParam.GetValue();
        Camera cam = GameObject.Find("Camera").GetComponent<Camera>();
        CameraController camController = cam.GetComponent<CameraController>();
        float width;
        float height;
        // Mode 0 is the first dropdown option and uses the camera's pixel size. Any other value
        // uses the project's outputSize from the camera controller's scene settings.
        if (ResolutionMode.GetValue() == 0)
        {
            width = cam.pixelWidth * resMultiplier;
            height = cam.pixelHeight * resMultiplier;
        }
        else
        {
            int projectWidth = camController.SceneSettings.outputSize.x;
            int projectHeight = camController.SceneSettings.outputSize.y;
            width = projectWidth * resMultiplier;
            height = projectHeight * resMultiplier;
        }
        
        // Example with a 1920 x 1080 camera and multiplier 5: 9600 x 5400 exceeds the cap, and
        // aspect 1.777 gives 8192 x 4608. A tall 4000 x 10000 gives aspect 0.4 and becomes 3276.8
        // x 8192.
        if (width > maxResolution || height > maxResolution) {
            float aspect = width/height;

            if (aspect > 1) {
                width = maxResolution;
                height = maxResolution/aspect;
            } else {
                width = maxResolution * aspect;
                height = maxResolution;
            }
        }

        // Stored as whole pixels, so 3276.8 becomes 3276. The label then reads back the stored
        // values.
        outputWidth.SetValue((int)width);
        outputHeight.SetValue((int)height);
        outputResolutionLabel.Text =
            $"{outputWidth.GetValue()} x {outputHeight.GetValue()} (Max {maxResolution})";
    }


    /// <summary>
    /// With true it shows the spherical resolution row and hides the multiplier, mode, accumulation
    /// and computed-size rows; with false it does the reverse.
    /// </summary>
    private void ToggleSphericalExportUIEnabled(bool newVal)
    {
        resolutionMultiplierSlider.SetInteractable(!newVal);
        resolutionMultiplierRow.MainGO.SetActive(!newVal);
        resolutionModeRow.MainGO.SetActive(!newVal);
        accumulationFramesRow.MainGO.SetActive(!newVal);
        
        outputResolutionEquirectRow.MainGO.SetActive(newVal);

        outputResolutionRow.MainGO.SetActive(!newVal);
    }

    private void changeExportCaptureType(ExportCaptureType newMode)
    {
        // Only one of these four flags can be true for a given mode.
        bool standard = newMode == ExportCaptureType.Standart;
        bool spherical = newMode == ExportCaptureType.SphericalPanorama;
        bool cubemap6x1 = newMode == ExportCaptureType.Cubemap6x1;
        bool cubemap6x6 = newMode == ExportCaptureType.Cubemap6x6;

        // Standard shows the multiplier, resolution-mode and computed-size rows. Each other type
        // shows only its own resolution dropdown row.
        resolutionMultiplierSlider.SetInteractable(standard);
        resolutionMultiplierRow.MainGO.SetActive(standard);
        resolutionModeRow.MainGO.SetActive(standard);

        outputResolutionEquirectRow.MainGO.SetActive(spherical);
        outputResolutionCube6x1Row.MainGO.SetActive(cubemap6x1);
        outputResolutionCube6x6Row.MainGO.SetActive(cubemap6x6);

        if (cubemap6x1 && outputResolutionCube.GetValue() > 3) {
            // The 6x1 cube options end at index 3.
            outputResolutionCube.SetValue(3);
        }

        outputResolutionRow.MainGO.SetActive(standard);

        // Cubemap types pass false, which forces the media type back to Image.
        ToggleAnimationExportUIEnabled(standard || spherical);
    }

    /// <summary>
    /// Switches the format row, the file picker's extension list and the path's extension to match
    /// the media type. The FPS and accumulation rows are interactable only for sequence and video.
    /// It then adjusts which capture types can be chosen.
    /// </summary>
    private void changeExportMediaType(ExportMediaType newMode)
    {
        bool isVideo = newMode == ExportMediaType.Video;
        bool isAnimation = newMode != ExportMediaType.Image;

        imageFormatRow.MainGO.SetActive(!isVideo);
        videoFormatRow.MainGO.SetActive(isVideo);

        if (isVideo)
        {
            outputFilePicker.Extensions = videoExtensions;
            // With a single video entry this always yields ".webm".
            SetOutputExtension("." + videoExtensions[VideoFormat.Value][0]);
        }
        else
        {
            outputFilePicker.Extensions = imageExtensions;
            SetOutputExtension("." + imageExtensions[ImageFormat.Value][0]);
        }

        fpsRow.SetInteractable(isAnimation);
        accumulationFramesRow.SetInteractable(isAnimation);

        // May change exportCaptureType, which in turn fires changeExportCaptureType.
        UpdateExportCaptureTypeDropDown(newMode);
    }

    private void UpdateExportCaptureTypeDropDown(ExportMediaType newMode)
    {
        // Disables UI options dependin on media types (sequence, video, image).
        // Video and sequence does not allow to capture (render) Cubemaps.
        if (newMode == ExportMediaType.Image)
        {
            exportModeDropDown.EnableAllOptions(true);
        }
        else if (newMode == ExportMediaType.ImageSequence || newMode == ExportMediaType.Video)
        {
            exportModeDropDown.EnableAllOptions(true);
            exportModeDropDown.EnableOption((int)ExportCaptureType.Cubemap6x6, false);
            exportModeDropDown.EnableOption((int)ExportCaptureType.Cubemap6x1, false);
        }

        bool isVideo = newMode == ExportMediaType.Video;

        // Under a sequence or a video, a cubemap selection falls back to Standart. The assignment
        // fires changeExportCaptureType, which updates the rows to match.
        if (newMode == ExportMediaType.ImageSequence && exportCaptureType.Value > ExportCaptureType.SphericalPanorama)
        {
            exportCaptureType.Value = ExportCaptureType.Standart;
        }

        if (isVideo && exportCaptureType.Value > ExportCaptureType.SphericalPanorama)
        {
            exportCaptureType.Value = ExportCaptureType.Standart;
        }
    }

    /// <summary>
    /// Writes only when the extension differs, so the OutputFile and ImageFormat handlers, which
    /// set each other, stop after one round. For example, "renders/shot.png" with ".jpg" becomes
    /// "renders/shot.jpg".
    /// </summary>
    private void SetOutputExtension(string ext)
    {
        if (ext != Path.GetExtension(OutputFile.Value))
            OutputFile.Value = Path.ChangeExtension(OutputFile.Value, ext);
    }
}
