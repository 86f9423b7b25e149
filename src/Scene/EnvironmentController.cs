/*
 * The scene's environment, on the Sun object: the global volume, whose profile carries the dome
 * (the LightDome sky, chosen by the visual environment's sky type, with the scene's HDRI, gamma,
 * intensity and rotation) and the overrides that the panels' parameters set; the sun (this
 * object's light), the quality level and the shadows.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public class EnvironmentController : MonoBehaviour
{
    public enum Quality
    {
        FastRendering,
        HighQuality,
    }

    /// <summary>
    /// 0: none, 1: ACES.
    /// </summary>
    public UIParam<int> ToneMapMode = new UIParam<int>(1);
    public UIParam<float> PostExposure = new UIParam<float>(0);
    public UIParam<float> PostContrast = new UIParam<float>(0);
    public UIParam<float> PostSaturation = new UIParam<float>(0);
    public UIParam<float> PostTemperature = new UIParam<float>(0);
    public UIParam<float> PostTint = new UIParam<float>(0);
    /// <summary>
    /// 0: low, 1: medium, 2: high.
    /// </summary>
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

    public LightDome Sky;

    VisualEnvironment visualEnvironment;
    Exposure exposure;
    IndirectLightingController indirectLighting;
    colibri.SceneSettings sun = new colibri.SceneSettings();
    Matrix4x4 domeRotation = Matrix4x4.identity;
    Texture2D domeColour;
    Transform root;
    bool zUp;
    float photometricScale = 1;

    void Awake()
    {
        var volume = gameObject.AddComponent<Volume>();
        volume.isGlobal = true;
        var profile = volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        Sky = profile.Add<LightDome>();
        visualEnvironment = profile.Add<VisualEnvironment>();
        exposure = profile.Add<Exposure>();
        indirectLighting = profile.Add<IndirectLightingController>();
        var tonemapping = profile.Add<Tonemapping>();
        var colorAdjustments = profile.Add<ColorAdjustments>();
        var whiteBalance = profile.Add<WhiteBalance>();
        var depthOfField = profile.Add<DepthOfField>();
        var reflections = profile.Add<ScreenSpaceReflection>();
        var bloom = profile.Add<Bloom>();
        var chromaticAberration = profile.Add<ChromaticAberration>();

        Bind(ToneMapMode, mode => tonemapping.mode.Override(mode == 1 ? TonemappingMode.ACES : TonemappingMode.None));
        Bind(PostExposure, colorAdjustments.postExposure.Override);
        Bind(PostContrast, colorAdjustments.contrast.Override);
        Bind(PostSaturation, colorAdjustments.saturation.Override);
        Bind(PostTemperature, whiteBalance.temperature.Override);
        Bind(PostTint, whiteBalance.tint.Override);
        Bind(AutoExposureON, on => exposure.mode.Override(on ? ExposureMode.Automatic : ExposureMode.Fixed));
        Bind(AutoExposureCompensation, exposure.compensation.Override);
        // A delay of 0 adapts at once.
        Bind(AutoExposureDelay, delay => exposure.adaptationSpeedDarkToLight.Override(1 / delay));
        Bind(AutoExposureDelay, delay => exposure.adaptationSpeedLightToDark.Override(1 / delay));
        Bind(DepthOfFieldON, on => depthOfField.focusMode.Override(on ? DepthOfFieldMode.UsePhysicalCamera : DepthOfFieldMode.Off));
        Bind(ScreenSpaceReflectionsON, reflections.enabled.Override);
        Bind(BloomON, on => bloom.intensity.Override(on ? 0.2f : 0));
        Bind(ChromaticAberrationON, on => chromaticAberration.intensity.Override(on ? 0.2f : 0));
        Bind(AmbientModeON, on => UpdateAmbientLight());
        Bind(AmbientLightIntensity, intensity => UpdateAmbientLight());
        ShadowsQuality.OnChange += quality => UpdateShadows();
    }

    /// <summary>
    /// Applies the param's value now and at each of its changes.
    /// </summary>
    static void Bind<T>(UIParam<T> param, Action<T> apply)
    {
        apply(param.Value);
        param.OnChange += apply;
    }

    /// <summary>
    /// The ambient light mode overrides the indirect diffuse lighting with its intensity.
    /// </summary>
    void UpdateAmbientLight()
    {
        indirectLighting.indirectDiffuseLightingMultiplier.overrideState = AmbientModeON.Value;
        indirectLighting.indirectDiffuseLightingMultiplier.value = AmbientLightIntensity.Value;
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
        this.exposure.fixedExposure.Override(exposure);
    }

    public void Clear()
    {
        Sky.hdriMap.value = null;
        visualEnvironment.skyType.Override(0);
    }

    /// <summary>
    /// The dome: a bitmap environment is the HDRI, a colour one a 1x1 map of that colour.
    /// </summary>
    public void ApplyVRayEnvironment(colibri.SceneSettings settings)
    {
        var env = settings.environment;
        if (env.type == colibri.ColibriTexture.Type.Color)
        {
            if (domeColour == null)
                domeColour = new Texture2D(1, 1, TextureFormat.RGBAFloat, false);
            domeColour.SetPixel(0, 0, Convert.Vector(env.color));
            Sky.hdriMap.Override(domeColour);
        }
        else
        {
            Sky.hdriMap.Override(TextureLoader.Load(env.bitmap));
        }
        Sky.gamma.Override(settings.gamma);
        Sky.multiplier.Override(settings.environmentIntensity);
        domeRotation = Convert.Matrix(settings.environmentRotation);
        UpdateDome();
        visualEnvironment.skyType.Override(LightDome.UNIQUE_ID);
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

    /// <summary>
    /// The dome turns with the root of a Z-up scene.
    /// </summary>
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
        QualitySettings.SetQualityLevel((int)quality);
    }

    /// <summary>
    /// Shadow maps of 512, 1024 or 2048 for low, medium and high, on every light's HDRP data.
    /// </summary>
    public static void UpdateShadows()
    {
        int quality = Mathf.Clamp(FindObjectOfType<EnvironmentController>().ShadowsQuality.Value, 0, 2);
        foreach (var light in FindObjectsOfType<HDAdditionalLightData>())
            light.SetShadowResolution(512 << quality);
    }
}
