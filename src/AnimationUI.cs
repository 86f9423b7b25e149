/*
 * Builds the animation playback bar. It looks up the scene's animation and environment
 * controllers, then creates a row with play, repeat and rewind controls, a current-time label, a
 * timeline slider and a total-time label, each bound to the animation controller's observable
 * values. The bar starts hidden, and after that the controller's HasAnimation state switches it on
 * and off.
 */
using System;
using UnityEngine;
using VUI;
using UnityEngine.Localization.Settings;

class AnimationUI : MonoBehaviour
{
    AnimationController animationController;
    EnvironmentController envController;

    private int timelineIconsSize = 24;

    public GameObject Initialize()
    {

        // Both lookups need objects named RootNode and Sun in the scene; GameObject.Find returns
        // null otherwise and the GetComponent call throws.
        animationController = GameObject.Find("RootNode").GetComponent<AnimationController>();
        envController = GameObject.Find("Sun").GetComponent<EnvironmentController>();
        var mainGo = gameObject;
        mainGo.SetActive(false);
        // Hiding happens first; from then on each HasAnimation change is passed straight to
        // SetActive.
        animationController.HasAnimation.OnChange += mainGo.SetActive;

        var animContainer = ComponentFactory.Create<VUI.IconsRow>(gameObject, "IconsRow").Init();

        animContainer.AddItem<VUI.IconToggle>("Play").Init(false, "Play", animationController.Playing, null, true, true, timelineIconsSize, LocalizationSettings.StringDatabase.GetLocalizedString("animation_ui_play_pause_tooltip"), null, true, false);

        animContainer.AddItem<VUI.IconToggle>("Repeat").Init(false, "Repeat", animationController.LoopAnimation, null, true, true, timelineIconsSize, LocalizationSettings.StringDatabase.GetLocalizedString("animation_ui_repeat_tooltip"), null, true, false);

        animContainer.AddItem<VUI.IconButton>("Rewind").Init(() =>
        {
            // Progress is reset before Playing is cleared, so a rewind always ends stopped at the
            // start.
            animationController.Progress.Value = 0;
            animationController.Playing.Value = false;
        }, "Rewind", true, timelineIconsSize, null, LocalizationSettings.StringDatabase.GetLocalizedString("animation_ui_rewind_tooltip"));

        // Both time labels format their seconds against TotalTime.
        animContainer.AddItem<VUI.Label>("CurrentTime").Init("00:00", true, 16, 0, TextAnchor.MiddleLeft, animationController.CurrentTime.ToStringListener(ParamFormatters.AnimationTime(animationController.TotalTime)));

        animContainer.AddItem<VUI.TimeSlider>("Timeline").Init(animationController.Progress, (float percentage) =>
        {
            // Every timeline drag resets the environment's temporal effects; the new percentage
            // itself is not used here.
            envController.ResetTemporalEffects(null);
        }, 0, 0, 1, false, null, true);

        animContainer.AddItem<VUI.Label>("TotalTime").Init("00:00", true, 16, 0, TextAnchor.MiddleLeft, animationController.TotalTime.ToStringListener(ParamFormatters.AnimationTime(animationController.TotalTime)));


        return mainGo;

    }

}
