/*
 * Keeps a creature's pack in step with a networked "quaveto_pack" flag on its ZDO, showing or
 * hiding the pack and working out a speed factor from the crate's total inventory weight. Awake
 * finds the child named QUAVETO_Pack and registers the holder by character. Start finds the
 * crate's container, caches the pack's renderers and colliders, and syncs visibility. Update
 * re-checks the flag on a timer, while SetPack writes it and refreshes at once. The static maps
 * let other code get from a character or crate back to its holder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    internal sealed class LoxPackHolder : MonoBehaviour
    {
        internal ZNetView View;
        internal Character Character;
        internal GameObject Pack;
        internal Container Container;
        internal float Weight;
        internal float Speed = 1f;
        internal byte[] LastItems;

        private Renderer[] _renderers;
        private Collider[] _colliders;
        private bool _shown = true;
        private float _next;

        // Reverse lookups from the creature and from its crate back to the holder.
        internal static readonly Dictionary<Character, LoxPackHolder> ByCharacter = new Dictionary<Character, LoxPackHolder>();
        internal static readonly Dictionary<Container, LoxPackHolder> Crates = new Dictionary<Container, LoxPackHolder>();

        /// <summary>
        /// True only when the view is valid and the ZDO flag is set; an unset flag counts as false.
        /// </summary>
        internal bool Has { get { return View != null && View.IsValid() && View.GetZDO().GetBool("quaveto_pack", false); } }

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Character = GetComponent<Character>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "QUAVETO_Pack") { Pack = t.gameObject; break; }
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
            // _shown starts true, so this call really disables every cached renderer and collider;
            // Refresh then turns them back on if the flag is set. Hiding works by toggling
            // components, so the pack object itself stays active.
            Show(false);
            Pack.SetActive(true);
            Refresh();
        }

        private void OnDestroy()
        {
            LoxPackHolder owner;
            // Removes an entry only if it still points to this holder, so a newer holder
            // registered under the same key is kept.
            if (Character != null && ByCharacter.TryGetValue(Character, out owner) && owner == this)
                ByCharacter.Remove(Character);
            if (Container != null && Crates.TryGetValue(Container, out owner) && owner == this)
                Crates.Remove(Container);
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // Limits refreshes to about two per second.
            _next = Time.time + 0.5f;
            Refresh();
        }

        private void Refresh()
        {
            bool show = Pack != null && Has;
            Show(show);
            Inventory inv = show && Container != null ? Container.GetInventory() : null;
            Weight = inv != null ? inv.GetTotalWeight() : 0f;
            // Without a pack, weight is 0 and the speed factor is 1.
            Speed = show ? LoxPack.SpeedFor(Weight) : 1f;
        }

        private void Show(bool show)
        {
            // Does nothing until Start has cached the renderers, and does nothing when the state
            // is unchanged.
            if (show == _shown || _renderers == null) return;
            _shown = show;
            foreach (Renderer r in _renderers) if (r != null) r.enabled = show;
            foreach (Collider c in _colliders) if (c != null) c.enabled = show;
        }

        internal bool SetPack(bool on)
        {
            // Returns false and writes nothing if there is no valid view or no pack child.
            if (View == null || !View.IsValid() || Pack == null) return false;
            if (!View.IsOwner()) View.ClaimOwnership();
            View.GetZDO().Set("quaveto_pack", on);
            Refresh();
            return true;
        }
    }
}
