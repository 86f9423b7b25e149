/*
 * Turns the native library's lights into engine lights under the root: rect lights become area
 * lights with their visible rectangle drawn with the emission material; spot, omni, IES and
 * direct lights the engine's spot, point and directional lights. Intensities take the scene's
 * photometric scale; ranges (where the inverse-square falloff drops below 1%) its meters scale.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using colibri;
using Action = colibri.Action;

public class LightManager
{
    readonly GameObject root;
    readonly Material lightsMaterial;
    readonly Dictionary<string, (ColibriLight source, Light light)> lights = new Dictionary<string, (ColibriLight, Light)>();
    float metersScale = 1, photometricScale = 1;
    static readonly Mesh quad = Quad();

    public LightManager(GameObject root, Material lightsMaterial)
    {
        this.root = root;
        this.lightsMaterial = lightsMaterial;
    }

    public int NumLights
    {
        get { return lights.Count; }
    }

    public void SetScales(float metersScale, float photometricScale)
    {
        this.metersScale = metersScale;
        this.photometricScale = photometricScale;
        foreach (var entry in lights.Values)
            Apply(entry.source, entry.light);
    }

    /// <summary>
    /// Takes all five kinds: a light is kept by name, and a delete removes it.
    /// </summary>
    public void Handle(Action action, ColibriLight source)
    {
        lights.TryGetValue(source.name, out var entry);
        if (action == Action.Delete)
        {
            if (lights.Remove(source.name))
                Object.Destroy(entry.light.gameObject);
            return;
        }
        if (entry.light == null)
        {
            var go = new GameObject(source.name, typeof(Light), typeof(HDAdditionalLightData));
            go.transform.SetParent(root.transform, false);
            entry.light = go.GetComponent<Light>();
        }
        lights[source.name] = (source, entry.light);
        Apply(source, entry.light);
    }

    void Apply(ColibriLight source, Light light)
    {
        // The host's lights shine along -Z, the engine's along +Z.
        colibri.dots.SceneManager.Place(light.transform, Convert.Matrix(source.worldMatrix) * Matrix4x4.Rotate(Quaternion.Euler(0, 180, 0)));
        if (source is RectAreaLight)
            light.type = LightType.Area;
        else if (source is SpotLight)
            light.type = LightType.Spot;
        else if (source is DirectLight)
            light.type = LightType.Directional;
        else
            light.type = LightType.Point;
        light.color = Convert.Vector(source.color);
        light.intensity = source.intensity * photometricScale;
        light.range = Mathf.Sqrt(source.intensity / 0.01f) * metersScale;
        if (source is SpotLight spot)
            light.spotAngle = spot.coneAngle;
        if (source is RectAreaLight rect)
        {
            light.areaSize = new Vector2(rect.width, rect.height);
            var shapeTransform = light.transform.Find("Shape");
            GameObject shape;
            if (shapeTransform != null)
            {
                shape = shapeTransform.gameObject;
            }
            else
            {
                shape = new GameObject("Shape", typeof(MeshFilter), typeof(MeshRenderer));
                shape.transform.SetParent(light.transform, false);
                shape.GetComponent<MeshFilter>().sharedMesh = quad;
                shape.GetComponent<MeshRenderer>().sharedMaterial = new Material(lightsMaterial);
            }
            shape.SetActive(rect.visible);
            shape.transform.localScale = new Vector3(rect.width, rect.height, 1);
            shape.GetComponent<MeshRenderer>().sharedMaterial.SetColor("_EmissiveColor", light.color * light.intensity);
        }
    }

    static Mesh Quad()
    {
        var mesh = new Mesh { name = "Quad" };
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }

    public void Clear()
    {
        foreach (var entry in lights.Values)
            Object.Destroy(entry.light.gameObject);
        lights.Clear();
    }
}
