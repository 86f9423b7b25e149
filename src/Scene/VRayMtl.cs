/*
 * The engine material that a native material becomes: each slot's texture (colour, bitmap,
 * triplanar) is set through TextureLoader under the slot's name, with the material's scalars and
 * the globals every material shares (the scene's gamma and the colour remap LUT).
 */
using System;
using UnityEngine;
using colibri;

public class VRayMtl
{
    public static float GlobalGamma = 2.2f;
    /// <summary>
    /// The global colour remap LUT (the CB|REMAP_LUT texture action), null for none.
    /// </summary>
    public static Texture2D RemapLUT;
    static readonly Shader shader = Shader.Find("VRayMtl");

    public readonly Material Material = new Material(shader);
    ColibriMaterial source;

    public VRayMtl(ColibriMaterial source)
    {
        Set(source);
    }

    /// <summary>
    /// Each slot's properties are named after it: "diffuse_tex", "opacity_color", ...
    /// </summary>
    public void Set(ColibriMaterial source)
    {
        this.source = source;
        Material.name = source.name;
        foreach (var slot in Enum.GetValues<CbTextureAction.Slot>())
            ResetTexture(slot);
        Material.SetFloat("bumpAmount", source.bumpAmount);
        Material.SetFloat("ior", source.ior);
        Refresh();
    }

    /// <summary>
    /// forceRecreate refills a cached texture of the file with the new pixels.
    /// </summary>
    public void SetTexture(CbTextureAction.Slot slot, ColibriTexture tex, bool forceRecreate)
    {
        TextureLoader.SetMaterialTexture(Material, slot.ToString().ToLowerInvariant(), tex, forceRecreate, slot == CbTextureAction.Slot.Opacity);
    }

    /// <summary>
    /// Puts the material's own texture back in the slot.
    /// </summary>
    public void ResetTexture(CbTextureAction.Slot slot)
    {
        var field = typeof(ColibriMaterial).GetField(slot.ToString().ToLowerInvariant());
        SetTexture(slot, (ColibriTexture)field.GetValue(source), false);
    }

    public void Refresh()
    {
        Material.SetFloat("gamma", GlobalGamma);
        Material.SetTexture("remapLUT", RemapLUT);
    }

    public static void LoadRemapLUT(ColibriTexture tex)
    {
        RemapLUT = TextureLoader.Load(tex.bitmap);
    }
}
