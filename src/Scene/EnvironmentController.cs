/*
 * The scene's environment, on the Sun object: the dome (the LightDome sky, made the active sky,
 * with the scene's HDRI, gamma, intensity and rotation), the sun (this object's light), the
 * quality level and the shadows. The post-processing parameters that the panels bind are only
 * kept: the real renderer acts on them.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public class EnvironmentController : MonoBehaviour
{
    public enum Quality
    {
        FastRendering,
        HighQuality,
    }

    /// <summary>0: none, 1: ACES.</summary>
    public UIParam<int> ToneMapMode = new UIParam<int>(1);
    public UIParam<float> PostExposure = new UIParam<float>(0);
    public UIParam<float> PostContrast = new UIParam<float>(0);
    public UIParam<float> PostSaturation = new UIParam<float>(0);
    public UIParam<float> PostTemperature = new UIParam<float>(0);
    public UIParam<float> PostTint = new UIParam<float>(0);
    /// <summary>0: low, 1: medium, 2: high.</summary>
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

    public readonly LightDome Sky = new LightDome();
    public Quality QualityLevel { get; private set; }
    /// <summary>The fixed exposure (EV) the camera renders with.</summary>
    public float Exposure;

    colibri.SceneSettings sun = new colibri.SceneSettings();
    Matrix4x4 domeRotation = Matrix4x4.identity;
    Texture2D domeColour;
    Transform root;
    bool zUp;
    float photometricScale = 1;

    void Awake()
    {
        ShadowsQuality.OnChange += quality => UpdateShadows();
    }

    public void ResetColorCorrections()
    {
        ToneMapMode.ResetToDefault();
        PostExposure.ResetToDefault();
        PostContrast.ResetToDefault();
        PostSaturation.ResetToDefault();
        PostTemperature.ResetToDefault();
        PostTint.ResetToDefault();
    }

    public void ResetTemporalEffects(Action onDone)
    {
        StartCoroutine(ScheduleResetTemporalEffects(onDone));
    }

    /// <summary>
    /// Temporal effects start over on the next frame, and onDone runs then. The stand-in renderer
    /// keeps no history, so only the wait is left.
    /// </summary>
    public IEnumerator ScheduleResetTemporalEffects(Action onDone)
    {
        yield return null;
        onDone?.Invoke();
    }

    public void SetFixedExposure(float exposure)
    {
        Exposure = exposure;
    }

    public void Clear()
    {
        Sky.hdriMap.value = null;
        SkyManager.activeSky = null;
    }

    /// <summary>
    /// The dome: a bitmap environment is the HDRI, a colour one a 1x1 map of that colour.
    /// </summary>
    public void ApplyVRayEnvironment(colibri.SceneSettings settings)
    {
        var env = settings.environment;
        if (env.type == colibri.ColibriTexture.Type.Color)
        {
            domeColour ??= new Texture2D(1, 1, TextureFormat.RGBAFloat, false);
            domeColour.SetPixel(0, 0, Convert.Vector(env.color));
            Sky.hdriMap.Override(domeColour);
        }
        else
            Sky.hdriMap.Override(TextureLoader.Load(env.bitmap));
        Sky.gamma.Override(settings.gamma);
        Sky.multiplier.Override(settings.environmentIntensity);
        domeRotation = Convert.Matrix(settings.environmentRotation);
        UpdateDome();
        SkyManager.activeSky = Sky;
    }

    public void ApplyVRaySun(colibri.SceneSettings settings)
    {
        sun = settings;
        UpdateSun();
    }

    public void ApplyRootTransform(Transform root)
    {
        this.root = root;
        UpdateSun();
    }

    public void HandleCamera(colibri.Camera camera)
    {
        photometricScale = camera.photometricScale;
        UpdateSun();
    }

    public void SetUpVectorZ(bool zUp)
    {
        this.zUp = zUp;
        UpdateDome();
    }

    /// <summary>The dome turns with the root of a Z-up scene.</summary>
    void UpdateDome()
    {
        Sky.matrix.Override(Matrix4x4.Rotate(Quaternion.Euler(zUp ? -90 : 0, 0, 0)) * domeRotation);
    }

    /// <summary>
    /// The sun's light shines from the sun's direction, turned from the scene's axes to the
    /// engine's by the root.
    /// </summary>
    void UpdateSun()
    {
        var light = GetComponent<Light>();
        var toSun = Convert.Vector(sun.sunDirection);
        if (root != null)
            toSun = root.localToWorldMatrix.MultiplyVector(toSun);
        light.enabled = sun.sunEnabled;
        transform.rotation = Quaternion.FromToRotation(Vector3.forward, -toSun.normalized);
        light.color = Convert.Vector(sun.sunColor);
        light.intensity = sun.sunIntensity * photometricScale;
    }

    public void SetDesiredQualityLevel(Quality quality)
    {
        QualityLevel = quality;
    }

    /// <summary>Shadow maps of 512, 1024 or 2048 for low, medium and high.</summary>
    public static void UpdateShadows()
    {
        int quality = Mathf.Clamp(FindObjectOfType<EnvironmentController>().ShadowsQuality.Value, 0, 2);
        foreach (var light in FindObjectsOfType<Light>())
            light.shadowResolution = 512 << quality;
    }
}
