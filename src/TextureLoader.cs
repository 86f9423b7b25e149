/*
 * Turns scene bitmaps into Unity textures and connects textures to materials. Load keeps a static
 * cache keyed by file name. It either returns a cached texture or refills it from raw pixel data,
 * keeping the same Texture2D object. SetMaterialTexture handles the bitmap, plain colour and
 * triplanar cases, then writes a common set of shader properties named from a parameter prefix.
 * ClearCache destroys every cached texture and empties the cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

class TextureLoader
{
    /// <summary>
    /// Shared by all callers; entries stay until ClearCache.
    /// </summary>
    static Dictionary<string, Texture2D> loadedTextures = new Dictionary<string, Texture2D>();

    public static Texture2D Load(colibri.ColibriBitmap bitmap, bool forceRecreate = true, bool isOpacityMask = false)
    {
        // A bitmap without a file name cannot be cached, so Load returns null for it.
        if (bitmap.fileName == null)
            return null;
        Texture2D existingTexture = null;
        Texture2D texture = null;
        if (loadedTextures.ContainsKey(bitmap.fileName))
            texture = loadedTextures[bitmap.fileName];
        // With forceRecreate and no pixel data, the cached texture (or null) comes back, with a
        // warning only when nothing is cached; with data, the cached object is kept for refilling.
        // Without forceRecreate, a cached texture is returned unchanged.
        if (forceRecreate)
        {
            if (bitmap.data == IntPtr.Zero)
            {
                if (texture == null)
                    Debug.LogWarningFormat("Missing data for bitmap {0}", bitmap.fileName);
                return texture;
            }

            // Refilling keeps the same Texture2D object, so materials already holding it pick up
            // the new pixels.
            existingTexture = texture;
        }
        else
        {
            if (texture != null)
                return texture;
        }

        TextureFormat format;
        int channelCount;
        // channelCount holds bytes per pixel: RGBAFloat is 4 × 4 bytes = 16, RGBAHalf 4 × 2 = 8,
        // RFloat 1 × 4 = 4.
        switch (bitmap.type)
        {
            case colibri.ColibriBitmap.ColorType.R:
                format = TextureFormat.R8;
                channelCount = 1;
                break;
            case colibri.ColibriBitmap.ColorType.RG:
                format = TextureFormat.RG16;
                channelCount = 2;
                break;
            case colibri.ColibriBitmap.ColorType.RGB:
                format = TextureFormat.RGB24;
                channelCount = 3;
                break;
            case colibri.ColibriBitmap.ColorType.RGBA:
                format = TextureFormat.RGBA32;
                channelCount = 4;
                break;
            case colibri.ColibriBitmap.ColorType.RGBAF:
                format = TextureFormat.RGBAFloat;
                channelCount = 16;
                break;
            case colibri.ColibriBitmap.ColorType.BGRA:
                format = TextureFormat.BGRA32;
                channelCount = 4;
                break;
            case colibri.ColibriBitmap.ColorType.RGBAHalf:
                format = TextureFormat.RGBAHalf;
                channelCount = 8;
                break;
            case colibri.ColibriBitmap.ColorType.RFloat:
                format = TextureFormat.RFloat;
                channelCount = 4;
                break;
            default:
                throw new Exception("Unimplemented image format " + bitmap.type);
        }


        // Opacity masks drop two mip levels but never go below zero: 10 becomes 8, and 1 becomes
        // 0.
        int mipmapCount = isOpacityMask ? Mathf.Max(bitmap.numMipmaps - 2, 0) : bitmap.numMipmaps;

        Texture2D colorBitmap = null;
        if (existingTexture != null)
        {
            colorBitmap = existingTexture;
            colorBitmap.Reinitialize((int)bitmap.width, (int)bitmap.height, format, mipmapCount > 0);

        }
        else
        {
            // The level count is the base image plus mipmapCount, and the final true creates the
            // texture in linear colour space.
            colorBitmap = new Texture2D(
                (int)bitmap.width, (int)bitmap.height,
                format,
                mipmapCount + 1,
                true);
        }

        colorBitmap.name = bitmap.fileName;
        colorBitmap.wrapMode = TextureWrapMode.Repeat;
        colorBitmap.filterMode = FilterMode.Trilinear;
        colorBitmap.requestedMipmapLevel = 0;

        // Example: a 512 × 512 RGBA32 bitmap is 1,048,576 bytes; with mipmaps, half of that again
        // is added, so 1,572,864 bytes are read from bitmap.data.
        var dataSize = (int)(bitmap.width * bitmap.height * channelCount);
        if (mipmapCount > 0)
            dataSize += dataSize / 2;

        colorBitmap.LoadRawTextureData(bitmap.data, dataSize);

        // Apply(true) uploads the pixels and recalculates the mip levels from the base level.
        colorBitmap.Apply(true);
        // The texture is stored under its file name, whether it was just created or refilled.
        loadedTextures[bitmap.fileName] = colorBitmap;

        return colorBitmap;
    }

    public static bool TextureExists(string name)
    {
        return loadedTextures.ContainsKey(name);
    }

    public static void SetMaterialTexture(Material mat, string paramName, colibri.ColibriTexture tex, bool forceRecreate = false, bool isOpacityMask = false)
    {
        // Matrix4x4's Vector4 constructor takes columns, so each source row becomes a column and
        // the material receives the transpose of the 3×3 uvMatrix, with m33 left at zero.
        Matrix4x4 uvMatrix = new Matrix4x4(
                new Vector4(tex.uvMatrix.m00, tex.uvMatrix.m01, tex.uvMatrix.m02, 0),
                new Vector4(tex.uvMatrix.m10, tex.uvMatrix.m11, tex.uvMatrix.m12, 0),
                new Vector4(tex.uvMatrix.m20, tex.uvMatrix.m21, tex.uvMatrix.m22, 0),
                new Vector4(0, 0, 0, 0));

        // Property names are the prefix plus a suffix: the prefix "base" writes "base_tex",
        // "base_color" and so on.
        switch (tex.type)
        {
            case colibri.ColibriTexture.Type.Bitmap:
                {
                    Texture tx = TextureLoader.Load(tex.bitmap, forceRecreate, isOpacityMask);
                    mat.SetTexture(paramName + "_tex", tx);
                    // A bitmap texture is paired with a white colour.
                    mat.SetVector(paramName + "_color", new Color(1, 1, 1, 1));
                }
                break;
            case colibri.ColibriTexture.Type.Color:
                mat.SetVector(paramName + "_color", new Color(tex.color.x, tex.color.y, tex.color.z, tex.color.w));
                // A plain colour clears the texture slot.
                mat.SetTexture(paramName + "_tex", null);
                break;
            case colibri.ColibriTexture.Type.TriPlanar:
                // Without a file name, no texture is loaded and the slot keeps whatever the
                // material held before; the opacity-mask option is not passed on here.
                if (tex.bitmap.fileName != null)
                {
                    Texture tx = TextureLoader.Load(tex.bitmap, forceRecreate);
                    mat.SetTexture(paramName + "_tex", tx);
                }
                mat.SetVector(paramName + "_color", new Color(tex.color.x, tex.color.y, tex.color.z, tex.color.w));
                // flags ends up as 3: bit 1 marks triplanar, and bit 0 is set as well.
                int flags = 0;
                flags |= 1 << 1; // COLIBRI_FLAG_TRIPLANAR
                flags |= 1;
                // normalize the scale of the triplanar space
                var vrayMetersScale = GameObject.Find("RootNode").GetComponent<SceneLoader>().vrayMetersScale;
                // Dividing the diagonal by the scene's vrayMetersScale rescales the triplanar
                // space; with a scale of 2 these entries halve. This needs RootNode to carry a
                // SceneLoader.
                uvMatrix.m00 /= vrayMetersScale;
                uvMatrix.m11 /= vrayMetersScale;
                uvMatrix.m22 /= vrayMetersScale;

                // Only the triplanar case writes this property.
                mat.SetFloat(paramName + "_triplanarFlags", flags);
                break;
            default:
                mat.SetTexture(paramName + "_tex", null);
                mat.SetVector(paramName + "_color", new Color(tex.color.x, tex.color.y, tex.color.z, tex.color.w));
                break;
        }
        // From here on, properties are written for every texture type.
        mat.SetMatrix(paramName + "_proceduralParams", Convert.MatrixTransposed(tex.proceduralParams));
        mat.SetMatrix(paramName + "_uv", uvMatrix);
        mat.SetVector(paramName + "_colorBlend", Convert.Vector(tex.colorBlend));
        mat.SetFloat(paramName + "_post_gamma", tex.postCcGamma);
        mat.SetInt(paramName + "_channel", (int)tex.channel);

        var randomizeMainParams = new Vector4(tex.uvGenIsRandomizer, tex.randomizerModeSeedBlend.x, tex.randomizerModeSeedBlend.y, tex.randomizerModeSeedBlend.z);
        var randomizeVarianceParams = Convert.Matrix(tex.randomizerVarianceParams).transpose;

        mat.SetVector(paramName + "_randomizer_main_params", randomizeMainParams);
        mat.SetMatrix(paramName + "_randomizer_variance_params", randomizeVarianceParams);
    }

    public static void ClearCache()
    {
        foreach (var texture in loadedTextures.Values)
        {
            // Each texture is renamed with a marker prefix before Destroy, which Unity defers
            // until the end of the frame.
            texture.name = "CB_DELETE_" + texture.name;
            UnityEngine.Object.Destroy(texture);
        }

        loadedTextures.Clear();
    }
}
