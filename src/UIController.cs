// SKELETON: to be filled
using UnityEngine;

public enum UIPrefabType
{
    DropDown,
}

public class UIController : MonoBehaviour
{
    public UIParam<bool> SafeFrame = new UIParam<bool>(false);
    public void Initialize(bool visionSceneMode) { }
}
