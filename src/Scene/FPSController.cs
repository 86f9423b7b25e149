/*
 * Frame pacing on the camera: vertical sync (QualitySettings.vSyncCount), the interaction window
 * during which the view renders at full rate (OnDemandRendering; less often when idle), and the
 * coroutine helpers that wait for frames.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

public class FPSController : MonoBehaviour
{
    public UIParam<bool> VSyncOn = new UIParam<bool>(false);

    /// <summary>
    /// Until this time (realtimeSinceStartup) the user counts as interacting.
    /// </summary>
    public float InteractionUntil { get; private set; }

    const int IdleFrameInterval = 4;

    void Awake()
    {
        VSyncOn.OnChange += on => QualitySettings.vSyncCount = on ? 1 : 0;
    }

    void Update()
    {
        OnDemandRendering.renderFrameInterval = Time.realtimeSinceStartup < InteractionUntil ? 1 : IdleFrameInterval;
    }

    public static IEnumerator WaitForNumFrames(int frames)
    {
        for (int i = 0; i < frames; i++)
            yield return null;
    }

    public static IEnumerator ExecuteAfterNFrames(int frames, Action action)
    {
        yield return WaitForNumFrames(frames);
        action();
    }

    public void PushInteractionTimed(float seconds)
    {
        InteractionUntil = Mathf.Max(InteractionUntil, Time.realtimeSinceStartup + seconds);
        OnDemandRendering.renderFrameInterval = 1;
    }
}
