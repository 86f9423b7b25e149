/*
 * Places the engine camera (on this object) where the host's camera is, turned from the scene's
 * axes to the engine's by the root, with the host's field of view fitted across the width or
 * the height, again when the window resizes; fits the clip planes and the movement speed to the
 * scene's bounds. Navigates as InputManager asks each frame.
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
    /// <summary>
    /// World units a second at FlySpeed 1: a tenth of the scene's size.
    /// </summary>
    public float SpeedScale = 1;
    /// <summary>
    /// Textures kept between captures; ClearCaptureCache frees them.
    /// </summary>
    public readonly List<Texture> CaptureCache = new List<Texture>();

    /// <summary>
    /// The host's field of view, in degrees.
    /// </summary>
    float hostFov = 60;

    const float OrbitDegreesPerPixel = 0.3f;
    Vector3 sceneCenter;
    Vector3 velocity;
    /// <summary>
    /// Seconds left over which the velocity fades linearly to zero.
    /// </summary>
    float easeOutLeft;
    FPSController fpsController;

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

    void Start()
    {
        fpsController = GetComponent<FPSController>();
        ResolutionChangeListener.Instance.ScreenSizeChangeEvent += (width, height) => FitFieldOfView();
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
        sceneCenter = bounds.center;
    }

    /// <summary>
    /// One frame: orbit (pixels) turns around the scene's centre, or in place when flying; pan
    /// moves in the view plane; zoom (wheel) moves toward the centre; walk (x right, z ahead)
    /// moves level, or along the view in free flight.
    /// </summary>
    public void Navigate(Vector2 orbit, Vector2 pan, float zoom, Vector3 walk)
    {
        if (BlockInput.Value)
        {
            velocity = Vector3.zero;
            return;
        }
        var right = transform.rotation * Vector3.right;
        float degreesPerPixel = IsFlying.Value ? MouseSensitivity.Value * 10 : OrbitDegreesPerPixel;
        var turn = Quaternion.AngleAxis(orbit.x * degreesPerPixel, Vector3.up) * Quaternion.AngleAxis(-orbit.y * degreesPerPixel, right);
        if (!IsFlying.Value)
            transform.position = sceneCenter + turn * (transform.position - sceneCenter);
        transform.rotation = turn * transform.rotation;

        var cam = GetComponent<Camera>();
        float unitsPerPixel = 2 * Vector3.Distance(transform.position, sceneCenter) * Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2) / cam.pixelHeight;
        transform.position -= (right * pan.x + transform.up * pan.y) * unitsPerPixel;
        transform.position = sceneCenter + (transform.position - sceneCenter) * Mathf.Pow(0.999f, zoom);

        var ahead = transform.forward;
        if (!IsFlying.Value || !FreeFlight.Value)
            ahead = new Vector3(ahead.x, 0, ahead.z).normalized;
        if (walk != Vector3.zero)
        {
            velocity = (right * walk.x + ahead * walk.z).normalized * FlySpeed.Value * SpeedScale;
            easeOutLeft = EaseOutDelay.Value;
        }
        else if (easeOutLeft > Time.deltaTime)
        {
            velocity *= 1 - Time.deltaTime / easeOutLeft;
            easeOutLeft -= Time.deltaTime;
        }
        else
        {
            velocity = Vector3.zero;
        }
        transform.position += velocity * Time.deltaTime;
        if (orbit.x != 0 || orbit.y != 0 || pan.x != 0 || pan.y != 0 || zoom != 0 || velocity != Vector3.zero)
            fpsController.PushInteractionTimed(1);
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
