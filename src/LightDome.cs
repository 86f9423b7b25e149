/*
 * Defines a custom HDRP sky that draws an HDR cubemap with a gamma value and a rotation matrix.
 * LightDome holds the volume parameters, and HDRP creates LightDomeRenderer through
 * GetSkyRendererType. The renderer builds a material from the Sky/LightDome shader and, on each
 * draw, copies the parameters into a property block for a full-screen pass. MatrixParameter lets a
 * Matrix4x4 be stored and overridden as a volume parameter.
 */
using System;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine;

[VolumeComponentMenu("Sky/LightDome")]
[SkyUniqueID(UNIQUE_ID)]
public class LightDome : SkySettings {
    /// <summary>
    /// The value given to SkyUniqueID, by which HDRP tells sky types apart; it must not match
    /// another sky's ID.
    /// </summary>
    public const int UNIQUE_ID = 59001;

    [Tooltip("Specify the cubemap HDRP uses to render the sky.")]
    public TextureParameter hdriMap = new TextureParameter(null);
    [Tooltip("Gamma to be applied to the HDRi image")]
    public FloatParameter gamma = new FloatParameter(1f);
    [Tooltip("HDR image rotation")]
    public MatrixParameter matrix = new MatrixParameter(Matrix4x4.identity);

    public override System.Type GetSkyRendererType() { return typeof(LightDomeRenderer); }

    /// <summary>
    /// HDRP compares sky hashes to detect changes. The matrix and the gamma are folded in by
    /// multiplying by 23, so editing either one changes the hash. The map adds to the hash only
    /// when a texture is assigned.
    /// </summary>
    public override int GetHashCode() {
        int hash = base.GetHashCode();

        var cubemap = this.hdriMap.value;

        if (cubemap != null)
            hash = hash * 23 + hdriMap.GetHashCode();

        hash = hash * 23 + this.matrix.GetHashCode();
        hash = hash * 23 + this.gamma.GetHashCode();

        return hash;
    }
}

class LightDomeRenderer : SkyRenderer {
    /// <summary>
    /// Shader pass indices: 0 draws into the cubemap and 1 draws the full-screen sky.
    /// </summary>
    static readonly int m_RenderCubemapID = 0;
    static readonly int m_RenderFullscreenSkyID = 1;
    public static readonly int _hdrMap = Shader.PropertyToID("_hdrMap");
    public static readonly int _gamma = Shader.PropertyToID("_gamma");
    public static readonly int _SkyParam = Shader.PropertyToID("_SkyParam"); // x exposure, y unused, z cos(phi), w sin(phi)
    public static readonly int _PixelCoordToViewDirWS = Shader.PropertyToID("_PixelCoordToViewDirWS");
    public static readonly int _UvMatrix = Shader.PropertyToID("_UvMatrix");

    Material m_LightDomeMaterial;
    MaterialPropertyBlock m_PropertyBlock = new MaterialPropertyBlock();

    public override void Build()
    {
        // Throws if the shader resource is missing, so the failure shows up when the sky is built.
        m_LightDomeMaterial = CoreUtils.CreateEngineMaterial(GetLightDomeShader());
    }

    Shader GetLightDomeShader() {
      Shader ret = Resources.Load<Shader>("Sky/LightDome");
      if (ret == null) {
        throw new Exception("LightDome shader not found");
      }

      return ret;
    }

    public override void Cleanup()
    {
        CoreUtils.Destroy(m_LightDomeMaterial);
    }

    // Returns true if the type of the current sky and the type of the parameters match
    // and the sky needs to be updated
    protected override bool Update(BuiltinSkyParameters builtinParams)
    {
        return false;
    }

    public override void RenderSky(BuiltinSkyParameters builtinParams, bool renderForCubemap, bool renderSunDisk)
    {
        using (new ProfilingScope(builtinParams.commandBuffer, new ProfilingSampler("Draw sky")))
        {
            LightDome skySettings = builtinParams.skySettings as LightDome;

            var renderType = renderForCubemap ? m_RenderCubemapID : m_RenderFullscreenSkyID;
            float intensity = GetSkyIntensity(skySettings, builtinParams.debugSettings);
            // Phi is the negated base rotation in radians and is passed to the shader as cos and
            // sin in _SkyParam. For example, a rotation of 90 gives phi = -pi/2 and the pair (0,
            // -1). The matrix rotation is passed separately as _UvMatrix.
            float phi       = -Mathf.Deg2Rad*skySettings.rotation.value;

            m_PropertyBlock.SetTexture(_hdrMap, skySettings.hdriMap.value);
            m_PropertyBlock.SetVector(_SkyParam, new Vector4(intensity, 0, Mathf.Cos(phi), Mathf.Sin(phi)));
            m_PropertyBlock.SetMatrix(_PixelCoordToViewDirWS, builtinParams.pixelCoordToViewDirMatrix);
            m_PropertyBlock.SetFloat(_gamma, skySettings.gamma.value);
            m_PropertyBlock.SetMatrix(_UvMatrix, skySettings.matrix.value);

            CoreUtils.DrawFullScreen(builtinParams.commandBuffer, m_LightDomeMaterial, m_PropertyBlock, renderType);
        }
    }
}

[Serializable]
public sealed class MatrixParameter : VolumeParameter<Matrix4x4>
{
    /// <summary>
    /// Lets the HDRI rotation be a Matrix4x4 volume parameter. overrideState defaults to false, as
    /// with built-in parameters.
    /// </summary>
    public MatrixParameter(Matrix4x4 value, bool overrideState = false) : base(value, overrideState) { }
}
