/*
 * Lets another collider on the crate act like the crate's container for hovering and opening.
 */
using UnityEngine;

namespace QUAVETO
{
    // Forwards hover and interaction to the crate's container.
    internal sealed class PackProxy : MonoBehaviour, Hoverable, Interactable
    {
        public Container Target;

        /// <summary>
        /// With no Target, hover text and name are empty and the offset is 0.
        /// </summary>
        public string GetHoverText() { return Target != null ? Target.GetHoverText() : string.Empty; }
        public string GetHoverName() { return Target != null ? Target.GetHoverName() : string.Empty; }
        public float GetHoverOffset() { return Target != null ? Target.GetHoverOffset() : 0f; }
        public bool Interact(Humanoid user, bool hold, bool alt) { return Target != null && Target.Interact(user, hold, alt); }
        /// <summary>
        /// Using items on the crate is always refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
