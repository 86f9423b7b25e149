// SKELETON: to be filled
using UnityEngine;
using colibri;
using Action = colibri.Action;

public class LightManager
{
    public LightManager(GameObject root, Material lightsMaterial) { }
    public int NumLights => 0;
    public void SetScales(float metersScale, float photometricScale) { }
    public void Handle(Action action, RectAreaLight light) { }
    public void Handle(Action action, SpotLight light) { }
    public void Handle(Action action, OmniLight light) { }
    public void Handle(Action action, DirectLight light) { }
    public void Handle(Action action, IESLight light) { }
    public void Clear() { }
}
