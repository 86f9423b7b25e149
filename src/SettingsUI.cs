/*
 * Builds a runtime settings panel and binds each control to a value held by one of the scene's
 * controllers. Initialize first finds the sun, camera and root node objects by name and caches
 * their controller components. It then creates a panel with four sections, each row wrapping one
 * bound value with a localized label and tooltip. Rows tagged with a group name are enabled or
 * disabled together from the panel, driven by the auto exposure and fly mode toggles. The ambient
 * intensity row instead follows the ambient mode value through its change event, and the caller
 * receives the panel's root GameObject.
 */
using UnityEngine;
using UnityEngine.Localization.Settings;
using VUI;

// A "maintenance" UI, allowing to change some engine setting in real time, like:
// * Rendering quality settings
// * Camera settings
// * Navigation settings
// * Lighting settings
internal class SettingsUI : MonoBehaviour
{
    /// <summary>
    /// Cached component references, set only inside Initialize and null before it runs; every row
    /// built there reads and writes values exposed by these components.
    /// </summary>
    private EnvironmentController envController;
    private CameraController camController;
    private FPSController fpsController;
    private SceneLoader sceneLoader;

    private GameObject flyModeRow;

    /// <summary>
    /// Must run after objects named Sun, Camera and RootNode are active in the scene, because every
    /// later row dereferences the components found on them. Each call builds a fresh panel under
    /// this component's GameObject and returns that panel's root object.
    /// </summary>
    public GameObject Initialize()
    {
        // Init external refs
        envController = GameObject.Find("Sun").GetComponent<EnvironmentController>();
        // The camera and flight controllers are both read from the object named Camera, so both
        // components must sit on that same GameObject. GameObject.Find only returns active
        // objects, and a missing one makes the GetComponent call throw.
        camController = GameObject.Find("Camera").GetComponent<CameraController>();
        fpsController = GameObject.Find("Camera").GetComponent<FPSController>();
        // The scene loader supplies the two quality toggles, proxy LOD use and high-quality Cosmos
        // assets, so it must be found before the quality section is built.
        sceneLoader = GameObject.Find("RootNode").GetComponent<SceneLoader>();

        // Localized strings init
        LocalizedStringDatabase locStr = LocalizationSettings.StringDatabase;

        // Main panel begin ----------------------------------
        ComponentFactory factory = new ComponentFactory(gameObject);

        // Root of the whole UI. Each row added to any section carries a group tag, either main or
        // a named group. Calling SetInteractable on this panel with a group name switches every
        // row with that tag at once, even across sections.
        Panel mainPanel = factory.Create<Panel>("Settings").Init(600);

        // Quality Rollout begin:
        Rollout qualityRollout =
            mainPanel.AddChild<Rollout>("Quality_Rollout").Init(mainPanel, false, locStr.GetLocalizedString("settings_ui_quality_rollout_label"));

        // Proxy LOD
        qualityRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_enable_proxy_lod_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(true, sceneLoader.UseProxyLOD),
            null,
            locStr.GetLocalizedString("settings_ui_enable_proxy_lod_tooltip")
        );

        // High-quality Cosmos assets
        qualityRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_hq_cosmos_assets_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(false, sceneLoader.CosmosLoadLOD0),
            null,
            locStr.GetLocalizedString("settings_ui_hq_cosmos_assets_tolltip")
        );

        // Shadow quality
        string[][] ShadowingOptions = {
            new string[] { LocalizationSettings.StringDatabase.GetLocalizedString("settings_ui_shadow_quality_option_low_title"),
                           LocalizationSettings.StringDatabase.GetLocalizedString("settings_ui_shadow_quality_option_low_tooltip") },
            new string[] { locStr.GetLocalizedString("settings_ui_shadow_quality_option_medium_title"),
                           locStr.GetLocalizedString("settings_ui_shadow_quality_option_medium_tooltip") },
            new string[] { locStr.GetLocalizedString("settings_ui_shadow_quality_option_high_title"),
                           locStr.GetLocalizedString("settings_ui_shadow_quality_option_high_tootltip") }
        };

        // The dropdown is bound to ShadowsQuality, and its options run low, medium, high in that
        // order. Each option is a pair of a localized title, then a tooltip. The first pair reads
        // the same string database through LocalizationSettings directly instead of through
        // locStr.
        qualityRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_shadow_quality_title"),
            "main",
            factory.Create<DropDown>("").Init(ShadowingOptions, envController.ShadowsQuality,
                100, 24),
            null,
            locStr.GetLocalizedString("settings_ui_shadow_quality_tooltip")
        );

        // Temporal Antialiasing
        qualityRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_temporal_aa_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(false, camController.TemporalAntialiasingON),
            null,
            locStr.GetLocalizedString("settings_ui_temporal_aa_tooltip")
        );
        // Quality Rollout end:

        // Camera Rollout begin:
        Rollout cameraRollout =
            mainPanel.AddChild<Rollout>("Camera_Rollout").Init(mainPanel, false, locStr.GetLocalizedString("settings_ui_camera_rollout_title"));

        // Auto Exposure
        cameraRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_auto_exposure_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(false, envController.AutoExposureON, on =>
            {
                // Deactivate editing of Exp. parameters:
                mainPanel.SetInteractable(on, "AutoExposure_ParamGroup");
            }),
            null,
            locStr.GetLocalizedString("settings_ui_auto_exposure_tooltip")
        );

        // Exposure Bias ((EV compensation ))
        cameraRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_auto_ev_compensation_title"),
            "AutoExposure_ParamGroup",
            factory.Create<NumberSlider>("").Init(envController.AutoExposureCompensation, null,
            0.0f, -10.0f, 10.0f),
            null,
            locStr.GetLocalizedString("settings_ui_auto_ev_compensation_tooltip")
        );

        // DoF
        cameraRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_dof_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(false, envController.DepthOfFieldON),
            null,
            locStr.GetLocalizedString("settings_ui_dof_tooltip")
        );

        // Initial state:
        mainPanel.SetInteractable(envController.AutoExposureON.Value, "AutoExposure_ParamGroup");

        // Camera Rollout end:

        // Navigation Rollout begin:
        Rollout navigationRollout =
            mainPanel.AddChild<Rollout>("Navigation_Rollout").Init(mainPanel, false, locStr.GetLocalizedString("settings_ui_navigation_rollout_title"));

        // Fly Mode 
        navigationRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_navigation_fly_mode_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(false, camController.IsFlying, on =>
            {
                // Runs on every change of the fly mode toggle and enables the free flight, speed,
                // sensitivity and smooth delay rows only while flying. A separate call sets their
                // starting state after those rows have been added, so they match IsFlying even
                // before the toggle is touched.
                mainPanel.SetInteractable(on, "Fly_ParamsGroup");
            }),
            null,
            locStr.GetLocalizedString("settings_ui_navigation_fly_mode_tooltip")
        );

        // Free Flight:
        navigationRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_navigation_free_flight_title"),
            "Fly_ParamsGroup",
            factory.Create<IconToggle>("").InitCheckbox(false, camController.FreeFlight),
            null,
            locStr.GetLocalizedString("settings_ui_navigation_free_flight_tooltip")
        );

        // Fly Speed:
        navigationRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_navigation_fly_speed_title"),
            "Fly_ParamsGroup",
            factory.Create<NumberSlider>("").Init(camController.FlySpeed, null,
            0.0f, 0.0f, 10.0f, fillRow:true),
            null,
            locStr.GetLocalizedString("settings_ui_navigation_fly_speed_tooltip")
        );

        // Mouse Sensitivity
        navigationRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_navigation_mouse_sens_title"),
            "Fly_ParamsGroup",
            factory.Create<NumberSlider>("").Init(camController.MouseSensitivity, null,
            0.0f, 0.0f, 0.1f, fillRow:true),
            null,
            locStr.GetLocalizedString("settings_ui_navigation_mouse_sens_tooltip")
        );

        // Smooth Motion Delay:
        navigationRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_navigation_smd_title"),
            "Fly_ParamsGroup",
            factory.Create<NumberSlider>("").Init(camController.EaseOutDelay, null,
            0, 0.0f, 3.0f, true, false, true, fillRow:true),
            null,
            locStr.GetLocalizedString("settings_ui_navigation_smd_tooltip")
        );

        // Initial state:
        mainPanel.SetInteractable(camController.IsFlying.Value, "Fly_ParamsGroup");
        // Navigation Rollout end.

        // Lighting Rollout begin:
        Rollout lightingRollout =
            mainPanel.AddChild<Rollout>("Lighting_Rollout").Init(mainPanel, false, locStr.GetLocalizedString("settings_ui_lighting_rollout_label"));

        // Auto IBL Sun:
        lightingRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_lighting_auto_ibl_sun_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(false, envController.AutomaticIBLSun),
            null,
            locStr.GetLocalizedString("settings_ui_lighting_auto_ibl_sun_tooltip")
        );

        // Ambient light mode:
        lightingRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_lighting_ambient_light_mode_title"),
            "main",
            factory.Create<IconToggle>("").InitCheckbox(false, envController.AmbientModeON),
            null,
            locStr.GetLocalizedString("settings_ui_lighting_ambient_light_mode_tooltip")
        );

        // Ambient light intensity:
        RowWithLabel ambientIntensitySlider = lightingRollout.AddRowWithLabel(
            locStr.GetLocalizedString("settings_ui_lighting_ambient_light_inten_title"),
            "main",
            factory.Create<NumberSlider>("").Init(envController.AmbientLightIntensity, null,
            0.0f, 0.1f, 200f),
            null,
            locStr.GetLocalizedString("settings_ui_lighting_ambient_light_inten_tooltip")
        );

        // Initial state:
        ambientIntensitySlider.SetInteractable(envController.AmbientModeON.Value);

        // Subscribe to changes:
        envController.AmbientModeON.OnChange += (enabled) =>
        {
            // Subscribed on the value itself rather than through the toggle callback, so the
            // slider follows every change AmbientModeON reports. For example, with ambient mode
            // off at start, the call above disables the slider. Ticking the toggle then sets the
            // value to true, OnChange passes true, and the slider becomes editable.
            ambientIntensitySlider.SetInteractable(enabled);
        };

        // Lighting Rollout end.

        return mainPanel.MainGO;
    }
}
