/*
 * Places the engine camera (on this object) where the host's camera is, turned from the scene's
 * axes to the engine's by the root, with the host's field of view fitted across the width or
 * the height; fits the clip planes and the movement speed to the scene's bounds. Mouse and
 * keyboard navigation can't be typed on the console, so the navigation settings are only kept.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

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
    public colibri.SceneSettings SceneSettings = new colibri.SceneSettings();
    /// <summary>World units a second at FlySpeed 1: a tenth of the scene's size.</summary>
    public float SpeedScale = 1;
    /// <summary>Textures kept between captures; ClearCaptureCache frees them.</summary>
    public readonly List<Texture> CaptureCache = new List<Texture>();

    /// <summary>The host's field of view, in degrees.</summary>
    float hostFov = 60;

    void Awake()
    {
        ViewportFit.OnChange += fit => FitFieldOfView();
        var data = GetComponent<HDAdditionalCameraData>();
        TemporalAntialiasingON.OnChange += on => data.antialiasing = on ? HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing : HDAdditionalCameraData.AntialiasingMode.None;
        TemporalAntialiasingON.OnChange(TemporalAntialiasingON.Value);
        data.customRenderingSettings = true;
        data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.FPTLForForwardOpaque] = true;
        TiledRendering.OnChange += on => data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.FPTLForForwardOpaque, on);
        TiledRendering.OnChange(TiledRendering.Value);
    }

    public void Init(colibri.Camera camera)
    {
        var toWorld = GameObject.Find("RootNode").transform.localToWorldMatrix;
        var position = Convert.Vector(camera.position);
        transform.position = toWorld.MultiplyPoint3x4(position);
        transform.rotation = Quaternion.LookRotation(toWorld.MultiplyVector(Convert.Vector(camera.target) - position), toWorld.MultiplyVector(Convert.Vector(camera.up)));
        hostFov = camera.fov;
        FitFieldOfView();
    }

    /// <summary>
    /// The engine's field of view is vertical: the host's spans the width (horizontal fit) or
    /// the height.
    /// </summary>
    void FitFieldOfView()
    {
        var cam = GetComponent<Camera>();
        float half = Mathf.Tan(hostFov * Mathf.Deg2Rad / 2);
        cam.fieldOfView = ViewportFit.Value == ViewportFitType.Horizontal ? 2 * Mathf.Atan(half / cam.aspect) * Mathf.Rad2Deg : hostFov;
    }

    /// <summary>
    /// The far plane leaves room to move back by the scene's size; the near plane keeps a depth
    /// ratio of 10000.
    /// </summary>
    public void SetSceneBounds(Bounds bounds)
    {
        var cam = GetComponent<Camera>();
        float size = Mathf.Max(bounds.size.magnitude, 0.01f);
        cam.farClipPlane = 2 * (Vector3.Distance(transform.position, bounds.center) + size);
        cam.nearClipPlane = cam.farClipPlane / 10000;
        SpeedScale = size / 10;
    }

    public void Clear()
    {
        SceneSettings = new colibri.SceneSettings();
    }

    /// <summary>
    /// The exposure the camera last rendered with, as the renderer reports it.
    /// </summary>
    public float ExtractExposureValue()
    {
        return HDCamera.GetOrCreate(GetComponent<Camera>()).GpuExposureValue();
    }

    public void ClearCaptureCache()
    {
        foreach (var texture in CaptureCache)
            Destroy(texture);
        CaptureCache.Clear();
    }
}
