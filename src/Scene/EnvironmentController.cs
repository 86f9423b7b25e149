// SKELETON: to be filled
using System;
using System.Collections;
using UnityEngine;

public class EnvironmentController : MonoBehaviour
{
    public enum Quality
    {
        FastRendering,
        HighQuality,
    }

    public UIParam<int> ToneMapMode = new UIParam<int>(1);
    public UIParam<float> PostExposure = new UIParam<float>(0);
    public UIParam<float> PostContrast = new UIParam<float>(0);
    public UIParam<float> PostSaturation = new UIParam<float>(0);
    public UIParam<float> PostTemperature = new UIParam<float>(0);
    public UIParam<float> PostTint = new UIParam<float>(0);
    public UIParam<int> ShadowsQuality = new UIParam<int>(1);
    public UIParam<bool> AutoExposureON = new UIParam<bool>(false);
    public UIParam<float> AutoExposureCompensation = new UIParam<float>(0);
    public UIParam<float> AutoExposureDelay = new UIParam<float>(1);
    public UIParam<bool> AutomaticIBLSun = new UIParam<bool>(true);
    public UIParam<bool> DepthOfFieldON = new UIParam<bool>(false);
    public UIParam<bool> AmbientModeON = new UIParam<bool>(false);
    public UIParam<float> AmbientLightIntensity = new UIParam<float>(1);
    public UIParam<bool> ScreenSpaceReflectionsON = new UIParam<bool>(true);
    public UIParam<bool> BloomON = new UIParam<bool>(true);
    public UIParam<bool> ChromaticAberrationON = new UIParam<bool>(false);

    public void ResetColorCorrections() { }
    public void ResetTemporalEffects(Action onDone) { }
    public IEnumerator ScheduleResetTemporalEffects(Action onDone) { yield break; }
    public void SetFixedExposure(float exposure) { }
    public void Clear() { }
    public void ApplyVRayEnvironment(colibri.SceneSettings settings) { }
    public void ApplyVRaySun(colibri.SceneSettings settings) { }
    public void ApplyRootTransform(Transform root) { }
    public void HandleCamera(colibri.Camera camera) { }
    public void SetUpVectorZ(bool zUp) { }
    public void SetDesiredQualityLevel(Quality quality) { }
    public static void UpdateShadows() { }
}
