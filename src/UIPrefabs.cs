/*
 * Creates UI prefabs by type and attaches the copy either under a target object or in the target's
 * place.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

public class UIPrefabs : MonoBehaviour
{
    public GameObject DropDown;

    public GameObject GetPrefab(UIPrefabType type,
        GameObject target,
        bool replace = false)
    {
        GameObject prefab = null;
        if (type == UIPrefabType.DropDown) prefab = DropDown;


        // Any type other than DropDown, or a DropDown field left unassigned, throws instead of
        // returning null.
        if (prefab == null)
            throw new NotImplementedException("UIPrefab does not exist: " + type);

        GameObject result = Instantiate(prefab);
        if (replace)
        {
            // In replace mode the copy joins the target's parent, keeping its local layout values
            // (false), and the target is then destroyed.
            result.transform.SetParent(target.transform.parent, false);
            // Local scale is reset to one so the copy is not shrunk or stretched by the new
            // parent.
            result.transform.localScale = Vector3.one;

            Destroy(target);
        }
        else
        {
            result.transform.SetParent(target.transform, false);
            result.transform.localScale = Vector3.one;
        }
        return result;
    }
}
