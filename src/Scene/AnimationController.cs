// SKELETON: to be filled
using UnityEngine;

public class AnimationController : MonoBehaviour
{
    public UIParam<bool> HasAnimation = new UIParam<bool>(false);
    public UIParam<bool> Playing = new UIParam<bool>(false);
    public UIParam<bool> LoopAnimation = new UIParam<bool>(false);
    public UIParam<float> Progress = new UIParam<float>(0);
    public UIParam<float> CurrentTime = new UIParam<float>(0);
    public UIParam<float> TotalTime = new UIParam<float>(0);

    public void Handle(colibri.Action action, colibri.Animation animation) { }
    public void Clear() { }
}
