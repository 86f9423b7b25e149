/*
 * Builds the colour-correction panel: a tone-mapping dropdown and sliders for exposure, contrast,
 * saturation, temperature and tint, each bound directly to a parameter of the Sun's environment
 * controller, plus reset, load and save buttons. The same controller parameters are registered by
 * name in one dictionary, and a single settings serializer reads them out or writes them back.
 * That happens either through file dialogs or through an in-memory string. Initialize must run
 * before any save, load or string call, since envController and the dictionary are filled only
 * there.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using VUI;
using System.Linq;
using Colibri = colibri;
using UnityEngine.Localization.Settings;

class ColorCorrectionsUI : MonoBehaviour
{
    VUI.RowSimple buttonsRow;
    VUI.IconButton saveButton, loadButton, resetButton;

    /// <summary>
    /// Holds the controller's setting objects under the names handed to the serializer; file and
    /// string presets both use this one dictionary.
    /// </summary>
    private readonly Dictionary<string, Colibri.settings.ISetting> persistedParams = new Dictionary<string, Colibri.settings.ISetting>();
    private readonly Colibri.settings.SettingsSerializer serializer = new Colibri.settings.SettingsSerializer();

    /// <summary>
    /// Filter handed to the native dialogs for both saving and loading.
    /// </summary>
    private static string[] presetExtension = new string[]{ "*.visioncc (Vision Color Correction)", "*.visioncc" };

    EnvironmentController envController;

    /// <summary>
    /// Appended to a chosen save path that does not already end with it.
    /// </summary>
    const string visionccExt = ".visioncc";

    public GameObject Initialize()
    {
        var tableReference = LocalizationSettings.StringDatabase;
        // Each entry is a localized title and tooltip pair, listed in dropdown order: disabled
        // first, then ACES.
        var toneMappingDropdownOptions = new string[][]
        {
            new string [] { tableReference.GetLocalizedString("cc_ui_mapping_modes_disabled_title"), tableReference.GetLocalizedString("cc_ui_mapping_modes_disabled_tooltip")},
            new string [] { tableReference.GetLocalizedString("cc_ui_mapping_modes_aces_title"), tableReference.GetLocalizedString("cc_ui_mapping_modes_aces_tooltip")},
        };
        // Requires an object named Sun with an EnvironmentController; every control below binds to
        // it.
        envController = GameObject.Find("Sun").GetComponent<EnvironmentController>();

        var factory = new ComponentFactory(gameObject);

        // Main panel
        var mainPanel = factory.Create<VUI.Panel>("ColorCorrections").Init(600);

        var toneMappingRow = mainPanel.AddChild<VUI.RowWithLabel>(tableReference.GetLocalizedString("cc_ui_tone_mapping_drop_down_title"), "main");
        toneMappingRow.Init(
            factory.Create<VUI.DropDown>("").Init(toneMappingDropdownOptions, envController.ToneMapMode, 200, 24),
            null,
            tableReference.GetLocalizedString("cc_ui_tone_mapping_drop_down_tooltip"));

        mainPanel.AddSeparator();

        var exposureRow = mainPanel.AddChild<VUI.RowWithLabel>(tableReference.GetLocalizedString("cc_ui_exposure_title"), "main");
        exposureRow.Init(
            factory.Create<VUI.NumberSlider>("").Init(envController.PostExposure, null, 0, -4, 4),
            null,
            tableReference.GetLocalizedString("cc_ui_exposure_tooltip"));

        var contrastRow = mainPanel.AddChild<VUI.RowWithLabel>(tableReference.GetLocalizedString("cc_ui_contrast_title"), "main");
        contrastRow.Init(
            factory.Create<VUI.NumberSlider>("").Init(envController.PostContrast, null, 0, -100.0f, 100.0f, forceIntMode: true, showAsPercentage: true),
            null,
            tableReference.GetLocalizedString("cc_ui_contrast_tooltip"));

        var saturationRow = mainPanel.AddChild<VUI.RowWithLabel>(tableReference.GetLocalizedString("cc_ui_saturation_title"), "main");
        saturationRow.Init(
            factory.Create<VUI.NumberSlider>("").Init(envController.PostSaturation, null, 0, -100.0f, 100.0f, forceIntMode: true, showAsPercentage: true),
            null,
            tableReference.GetLocalizedString("cc_ui_saturation_tooltip"));

        var temperatureRow = mainPanel.AddChild<VUI.RowWithLabel>(tableReference.GetLocalizedString("cc_ui_temperature_title"), "main");
        temperatureRow.Init(
            factory.Create<VUI.NumberSlider>("").Init(envController.PostTemperature, null, 0, -100.0f, 100.0f, forceIntMode: true, showAsPercentage: true),
            null,
            tableReference.GetLocalizedString("cc_ui_temperature_tooltip"));

        var tintRow = mainPanel.AddChild<VUI.RowWithLabel>(tableReference.GetLocalizedString("cc_ui_tint_title"), "main");
        tintRow.Init(
            factory.Create<VUI.NumberSlider>("").Init(envController.PostTint, null, 0, -100.0f, 100.0f, forceIntMode: true, showAsPercentage: true),
            null,
            tableReference.GetLocalizedString("cc_ui_tint_tooltip"));

        // buttons
        buttonsRow = mainPanel.AddChild<VUI.RowSimple>("Buttons", "main").Init();
        // The buttons call the private handlers below; nothing else in this class invokes them.
        this.resetButton = buttonsRow.AddItem<VUI.IconButton>("Reset").Init(this.ResetCC, null, true, 24, tableReference.GetLocalizedString("cc_ui_reset_btn_label"), tableReference.GetLocalizedString("cc_ui_reset_btn_tooltip"));
        this.loadButton = buttonsRow.AddItem<VUI.IconButton>("Load").Init(this.LoadCC, null, true, 24, tableReference.GetLocalizedString("cc_ui_load_btn_label"), tableReference.GetLocalizedString("cc_ui_load_btn_tooltip"));
        this.saveButton = buttonsRow.AddItem<VUI.IconButton>("Save").Init(this.SaveCC, null, true, 24, tableReference.GetLocalizedString("cc_ui_save_btn_label"), tableReference.GetLocalizedString("cc_ui_save_btn_tooltip"));

        // setup settings serializer
        persistedParams["ToneMapMode"] = envController.ToneMapMode;
        // Registration uses the same controller parameters the controls above are bound to, so
        // values written by the serializer land on what the sliders show.
        persistedParams["PostExposure"] = envController.PostExposure;
        persistedParams["PostContrast"] = envController.PostContrast;
        persistedParams["PostSaturation"] = envController.PostSaturation;
        persistedParams["PostTemperature"] = envController.PostTemperature;
        persistedParams["PostTint"] = envController.PostTint;

        return mainPanel.MainGO;
    }

    // file serializer
    void SaveCC()
    {
        // An empty string from the dialog means no path was chosen, and nothing is written.
        string resultPath = Colibri.NativeAPI.SaveFile(LocalizationSettings.StringDatabase.GetLocalizedString("cc_ui_load_save_dialog_title"), "", presetExtension);

        if (resultPath != "")
        {
            // Example: "look" becomes "look.visioncc", "look.txt" becomes "look.txt.visioncc", and
            // "look.visioncc" is kept as it is.
            if (Path.GetExtension(resultPath) != visionccExt)
            {
                resultPath += visionccExt;
            }

            serializer.Save(resultPath, persistedParams);
        }
    }

    void LoadCC()
    {
        // The dialog returns an array of chosen paths; an empty array ends here, otherwise only
        // the first path is loaded.
        var result = Colibri.NativeAPI.OpenFiles(LocalizationSettings.StringDatabase.GetLocalizedString("cc_ui_load_save_dialog_title"), "", presetExtension, false);

        // don't load anything if we don't load from file
        if (result.Length == 0)
            return;

        serializer.Load(result[0], persistedParams);
    }

    void ResetCC()
    {
        // Reset goes through the controller rather than through the dictionary.
        envController.ResetColorCorrections();
    }


    // string serializer
    public string SerializeString()
    {
        // Uses the serializer's stream overload with the same dictionary as the file path, then
        // decodes the buffered bytes as UTF-8 text.
        var memoryStream = new MemoryStream();
        serializer.Save(memoryStream, persistedParams);
        var byteArray = memoryStream.ToArray();
        return Encoding.UTF8.GetString(byteArray);
    }

    public void LoadString(string data)
    {
        // Reverses SerializeString: the text is encoded back to UTF-8 bytes and read from memory
        // into the registered settings.
        var byteArray = Encoding.UTF8.GetBytes(data);
        var stream = new MemoryStream(byteArray);
        serializer.Load(stream, persistedParams);
    }
}
