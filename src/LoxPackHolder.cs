/*
 * Per-character component: Awake finds the child named QUAVETO_Pack and registers this holder by
 * character, and Start registers it by the pack's container and gathers the pack's renderers and
 * colliders. Every half second it rereads the networked quaveto_pack flag. It then toggles those
 * renderers and colliders, recomputes Weight from the container's inventory and derives Speed from
 * that weight with LoxPack.SpeedFor. SetPack writes the flag and refreshes at once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// Shows a character's pack crate while its worn flag is set, and tracks the stored weight and the
// speed that follows from it.
internal sealed class LoxPackHolder : MonoBehaviour
{
    internal static readonly Dictionary<Character, LoxPackHolder> ByCharacter = new();
    internal static readonly Dictionary<Container, LoxPackHolder> Crates = new();

    internal ZNetView View;
    internal Character Character;
    internal GameObject Pack;
    internal Container Container;
    internal float Weight;
    internal float Speed = 1f;
    internal byte[] LastItems;
    /// <summary>
    /// Starts true so that the Show(false) call in Start really runs and hides the pack, since Show
    /// ignores a request that matches the current state.
    /// </summary>
    private bool _shown = true;
    private Renderer[] _renderers;
    private Collider[] _colliders;
    private float _next;

    internal bool Has => View != null && View.IsValid() && View.GetZDO().GetBool("quaveto_pack", false);

    private void Awake()
    {
        View = GetComponent<ZNetView>();
        Character = GetComponent<Character>();
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "QUAVETO_Pack") { Pack = child.gameObject; break; }
        }

        if (Character != null) ByCharacter[Character] = this;
    }

    private void Start()
    {
        if (Pack == null || View == null || !View.IsValid()) return;
        Container = Pack.GetComponentInChildren<Container>(true);
        if (Container != null) Crates[Container] = this;
        _renderers = Pack.GetComponentsInChildren<Renderer>(true);
        _colliders = Pack.GetComponentsInChildren<Collider>(true);
        // The pack object is activated only after its renderers and colliders are off, and Refresh
        // then turns them back on only if the flag is set.
        Show(false);
        Pack.SetActive(true);
        Refresh();
    }

    private void OnDestroy()
    {
        // Removes each lookup entry only if it still points at this instance, so another holder
        // registered under the same key keeps its entry.
        if (Character != null && ByCharacter.TryGetValue(Character, out LoxPackHolder owner) && owner == this)
            ByCharacter.Remove(Character);
        if (Container != null && Crates.TryGetValue(Container, out LoxPackHolder mine) && mine == this)
            Crates.Remove(Container);
    }

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        Refresh();
    }

    private void Refresh()
    {
        bool show = Pack != null && Has;
        Show(show);
        Inventory inventory = show && Container != null ? Container.GetInventory() : null;
        Weight = inventory?.GetTotalWeight() ?? 0f;
        // Weight and Speed fall back to 0 and 1 whenever the pack is hidden or has no container.
        Speed = show ? LoxPack.SpeedFor(Weight) : 1f;
    }

    // Only on change.
    private void Show(bool show)
    {
        if (show == _shown || _renderers == null) return;
        _shown = show;
        foreach (Renderer renderer in _renderers) if (renderer != null) renderer.enabled = show;
        foreach (Collider collider in _colliders) if (collider != null) collider.enabled = show;
    }

    internal bool SetPack(bool on)
    {
        if (View == null || !View.IsValid() || Pack == null) return false;
        // Claims ownership of the object before writing the flag; the method returns false only
        // when there is no valid view or no pack.
        if (!View.IsOwner()) View.ClaimOwnership();
        View.GetZDO().Set("quaveto_pack", on);
        Refresh();
        return true;
    }
}
