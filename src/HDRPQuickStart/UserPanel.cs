/*
 * Builds two UI panels with the VUI component factory and returns each panel's root object. The
 * info panel has a navigation-mode dropdown bound to the InputManager's keymap setting and a text
 * label listing the shortcuts for that keymap. The label changes whenever the keymap changes. The
 * live link panel has two checkbox rows bound to the SceneLoader's SyncCamera and SyncSun.
 * Initialize looks up the InputManager and the object named "RootNode", so both must exist when it
 * runs.
 */
using UnityEngine;
using UnityEngine.UI;
using colibri.settings;

namespace HDRPQuickStart
{
    class InfoPanelUI : MonoBehaviour
    {
        public GameObject Initialize()
        {
            var stringDatabase = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase;
            InputManager inputManager = FindObjectOfType<InputManager>();
            var factory = new VUI.ComponentFactory(gameObject);
            VUI.Panel panelNode = factory
                .Create<VUI.Panel>("InfoPanel")
                .Init(600);
            
            
            // The option arrays are indexed by the Keymap enum cast to int, so dropdown index N
            // matches enum value N; the length of 2 covers SketchUp and Rhino.
            string[][] keymaps = new string[2][];
            keymaps[(int)InputManager.Keymap.SketchUp] = new[] { "SketchUp" };
            keymaps[(int)InputManager.Keymap.Rhino] = new[] { "Rhino" };
            // The dropdown shares currentKeymap.IntParam, so choosing an option sets the keymap
            // directly and raises its enum OnChange.
            panelNode.AddChild<VUI.RowWithLabel>(stringDatabase.GetLocalizedString("info_panel_ui_navigation_mode_row_title"))
                .Init(factory.Create<VUI.DropDown>("").Init(keymaps, inputManager.currentKeymap.IntParam))
                .SetTooltip(stringDatabase.GetLocalizedString("info_panel_ui_navigation_mode_row_tooltip"));
            // Text for the label's first display; later keymap changes replace it through the
            // handler below.
            string currentKeymapString = inputManager.currentKeymap.Value == InputManager.Keymap.SketchUp ? keyboardShortcuts.sketchupShortcutsString : keyboardShortcuts.rhinoShortcutsString;
            var label = panelNode.AddChild<VUI.Label>("Text")
                .Init(currentKeymapString, fontSize: 14);

            inputManager.currentKeymap.OnChange += (newKeymap) =>
            {
                label.Text = newKeymap == InputManager.Keymap.SketchUp ? keyboardShortcuts.sketchupShortcutsString : keyboardShortcuts.rhinoShortcutsString;
            };

            // The panel starts hidden and is returned for the caller to show.
            panelNode.MainGO.SetActive(false);
            // The layout group then sets the children's heights, so the multi-line shortcut label
            // gets its full height.
            panelNode.Container.GetComponent<VerticalLayoutGroup>().childControlHeight = true;
            return panelNode.MainGO;
        }
    }

    class LiveLinkPanel : MonoBehaviour
    {
        private SceneLoader sceneLoader;
        public GameObject Initialize()
        {
            var stringDatabase = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase;
            // GameObject.Find returns null when no active object is named "RootNode", and
            // GetComponent would then throw.
            sceneLoader = GameObject.Find("RootNode").GetComponent<SceneLoader>();
            var factory = new VUI.ComponentFactory(gameObject);
            VUI.Panel panel = factory
                .Create<VUI.Panel>("LiveLink")
                .Init(600);

            VUI.RowWithLabel rowCameraToggle = panel
            .AddChild<VUI.RowWithLabel>(stringDatabase.GetLocalizedString("livelink_panel_ui_link_camera_title"));
            string tooltip = stringDatabase.GetLocalizedString("livelink_panel_ui_link_camera_tooltip");
            // The checkbox takes the SceneLoader's SyncCamera setting, so toggling it changes that
            // setting.
            rowCameraToggle.Init(factory.Create<VUI.IconToggle>("").InitCheckbox(true, sceneLoader.SyncCamera))
                            .SetTooltip(tooltip);

            VUI.RowWithLabel rowSunToggle = panel.AddChild<VUI.RowWithLabel>(stringDatabase.GetLocalizedString("livelink_panel_ui_link_sun_title"));
            tooltip = stringDatabase.GetLocalizedString("livelink_panel_ui_link_sun_tooltip");
            rowSunToggle
                .Init(factory.Create<VUI.IconToggle>("").InitCheckbox(true, sceneLoader.SyncSun))
                .SetTooltip(tooltip);

            return panel.MainGO;
        }
    }
}
