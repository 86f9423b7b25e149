// SKELETON: to be filled
using System;
using System.Collections;
using UnityEngine;

public class FPSController : MonoBehaviour
{
    public UIParam<bool> VSyncOn = new UIParam<bool>(false);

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

    public void PushInteractionTimed(float seconds) { }
}
