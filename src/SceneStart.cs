/*
 * The start: builds the scene objects in code, the way the engine's scene holds them, and runs
 * the player loop. Tests build the scene through BuildScene too.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using HDRPQuickStart;

public static class SceneStart
{
    public static int Main(string[] args)
    {
        BuildScene();
        return PlayerLoop.Run();
    }

    static GameObject Create(string name, Transform parent, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent, false);
        return go;
    }

    public static void BuildScene()
    {
        PlayerLoop.Loading = true;

        // The scene holds the root mirrored in X, at meters scale 1.
        Create("RootNode", null, typeof(SceneLoader), typeof(AnimationController), typeof(colibri.dots.SceneManager)).transform.localScale = new Vector3(-1, 1, 1);
        Create("Sun", null, typeof(Light), typeof(HDAdditionalLightData), typeof(EnvironmentController));
        Create("Camera", null, typeof(Camera), typeof(HDAdditionalCameraData), typeof(CameraController), typeof(FPSController));
        Create("InputManager", null, typeof(InputManager));
        Create("ResolutionChangeListener", null, typeof(ResolutionChangeListener));

        var ui = Create("UI", null, typeof(RectTransform), typeof(UIController), typeof(SettingsPersister), typeof(ColorCorrectionsUI), typeof(UIPrefabs));
        ui.GetComponent<UIPrefabs>().DropDown = BuildDropDownPrefab();
        Create("info_status", ui.transform, typeof(RectTransform), typeof(UnityEngine.UI.Text));
        // Each panel script sits on an object of its own, which its panel is built under.
        Create("SettingsUI", ui.transform, typeof(RectTransform), typeof(SettingsUI));
        Create("SaveImageUI", ui.transform, typeof(RectTransform), typeof(SaveImageUI));
        Create("AnimationUI", ui.transform, typeof(RectTransform), typeof(AnimationUI));
        Create("BottomInfoPanel", ui.transform, typeof(RectTransform), typeof(BottomInfoPanel));
        Create("InfoPanelUI", ui.transform, typeof(RectTransform), typeof(InfoPanelUI));
        Create("LiveLinkPanel", ui.transform, typeof(RectTransform), typeof(LiveLinkPanel));
    }

    /// <summary>
    /// The drop-down prefab, holding the Dropdown control that VUI.DropDown copies: kept out of
    /// the scene, as a prefab asset is.
    /// </summary>
    static GameObject BuildDropDownPrefab()
    {
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        return Create("DropDown", prefabs.transform, typeof(RectTransform), typeof(UnityEngine.UI.Dropdown));
    }
}
