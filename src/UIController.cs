/*
 * Builds every panel of the UI and a toolbar of toggles, named after the panels, that show and
 * hide them. Panels start hidden; the animation bar and the bottom info panel show themselves.
 */
using UnityEngine;
using HDRPQuickStart;

public enum UIPrefabType
{
    DropDown,
}

public class UIController : MonoBehaviour
{
    public UIParam<bool> SafeFrame = new UIParam<bool>(false);

    /// <summary>
    /// A vision scene file has no live host, so its toolbar leaves the live link panel out.
    /// </summary>
    public void Initialize(bool visionSceneFileMode)
    {
        var toolbar = VUI.ComponentFactory.Create<VUI.IconsRow>(gameObject, "Toolbar").Init();
        // First in the tree, so a click on a panel's name reaches its toolbar toggle.
        toolbar.transform.SetSiblingIndex(0);
        AddPanel(toolbar, "Settings", GetComponentInChildren<SettingsUI>(true).Initialize());
        AddPanel(toolbar, "Color Corrections", GetComponent<ColorCorrectionsUI>().Initialize());
        AddPanel(toolbar, "Export", GetComponentInChildren<SaveImageUI>(true).Initialize());
        GetComponentInChildren<AnimationUI>(true).Initialize();
        GetComponentInChildren<BottomInfoPanel>(true).Initialize();
        AddPanel(toolbar, "Info", GetComponentInChildren<InfoPanelUI>(true).Initialize());
        var liveLink = GetComponentInChildren<LiveLinkPanel>(true).Initialize();
        if (visionSceneFileMode)
            liveLink.SetActive(false);
        else
            AddPanel(toolbar, "Live Link", liveLink);
    }

    static void AddPanel(VUI.IconsRow toolbar, string name, GameObject panel)
    {
        panel.SetActive(false);
        toolbar.AddItem<VUI.IconToggle>(name).InitCheckbox(false, new UIParam<bool>(false), panel.SetActive);
    }
}
