/*
 * PackCrate only stores a visual transform, a box collider and that box's base centre and size for
 * other code to read; PackProxy relays to the Container set in Target.
 */
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

internal sealed class PackCrate : MonoBehaviour
{
    public Transform Visual;
    public Vector3 BaseCenter;
    public Vector3 BaseSize;
    public BoxCollider Box;
}

// Forwards hover and interaction to the pack's container.
internal sealed class PackProxy : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// With no Target, hover text and name are empty, the offset is zero and Interact returns
    /// false; UseItem always refuses.
    /// </summary>
    public Container Target;

    public string GetHoverText() => Target != null ? Target.GetHoverText() : string.Empty;
    public string GetHoverName() => Target != null ? Target.GetHoverName() : string.Empty;
    public float GetHoverOffset() => Target != null ? Target.GetHoverOffset() : 0f;
    public bool Interact(Humanoid user, bool hold, bool alt) => Target != null && Target.Interact(user, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
