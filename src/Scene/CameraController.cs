// SKELETON: to be filled
using UnityEngine;

public class CameraController : MonoBehaviour
{
    public enum ViewportFitType
    {
        Horizontal,
        Vertical,
    }

    public UIParam<float> FlySpeed = new UIParam<float>(1);
    public UIParam<float> MouseSensitivity = new UIParam<float>(0.05f);
    public UIParam<float> EaseOutDelay = new UIParam<float>(0.3f);
    public UIParam<bool> TemporalAntialiasingON = new UIParam<bool>(true);
    public UIParam<bool> IsFlying = new UIParam<bool>(false);
    public UIParam<bool> FreeFlight = new UIParam<bool>(false);
    public UIParam<bool> BlockInput = new UIParam<bool>(false);
    public UIParam<bool> TiledRendering = new UIParam<bool>(true);
    public UIEnumParam<ViewportFitType> ViewportFit = new UIEnumParam<ViewportFitType>(ViewportFitType.Horizontal);
    public colibri.SceneSettings SceneSettings;

    public void Init(colibri.Camera camera) { }
    public void SetSceneBounds(Bounds bounds) { }
    public void Clear() { }
    public float ExtractExposureValue() => 0;
    public void ClearCaptureCache() { }
}
