// SKELETON: to be filled
using UnityEngine;

public class VRayMtl
{
    public static float GlobalGamma = 2.2f;
    public static void LoadRemapLUT(colibri.ColibriTexture tex) { }
}
