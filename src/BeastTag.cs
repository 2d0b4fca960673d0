/*
 * Caches a creature's components and species, restores its spirit or summoned status from keys
 * stored on its network object, and keeps its scale in step with that status. Each instance joins
 * a shared static list in Awake and leaves it in OnDestroy. Every resize goes through UpdateSize,
 * which rescales relative to the last factor it applied.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    /// Per-creature state for taming, summoning and spirits, kept in a
    /// live list while the creature exists.
    internal sealed class BeastTag : MonoBehaviour
    {
        internal static readonly List<BeastTag> Live = new List<BeastTag>();

        internal Character Character;
        internal ZNetView View;
        internal Tameable Tameable;
        internal BaseAI AI;
        internal MonsterAI Monster;
        internal BeastTaming.Species Species;
        internal bool Sleeping;
        internal Player Follow;
        internal ItemDrop GrazeOn;
        internal float NextGraze;
        internal float NextSoothe;
        internal bool Summoned;
        internal int SummonEpoch;
        internal bool Spirit;
        internal float FeedHealUntil;
        internal bool Refilled;
        internal Character SicTarget;
        internal float SicUntil;
        /// <summary>
        /// Factor currently applied on top of the prefab's scale; it starts at 1 so the first
        /// resize divides by 1.
        /// </summary>
        private float _size = 1f;

        private void Awake()
        {
            Character = GetComponent<Character>();
            View = GetComponent<ZNetView>();
            Tameable = GetComponent<Tameable>();
            AI = GetComponent<BaseAI>();
            Monster = AI as MonsterAI;
            Species = BeastTaming.Find(Plugin.GetPrefabName(gameObject));
            // Without a valid network view this is null, and both status restores are skipped.
            var zdo = View != null && View.IsValid() ? View.GetZDO() : null;
            if (zdo != null && zdo.GetLong(BeastTaming.SpiritEndKey, 0L) > 0)
                MarkSpirit();
            if (zdo != null && zdo.GetString(BeastTaming.SummonTokenKey, string.Empty).Length > 0)
                MarkSummoned(zdo.GetInt(BeastTaming.SummonEpochKey, 0));
            Live.Add(this);
        }

        internal void MarkSummoned(int epoch)
        {
            Summoned = true;
            SummonEpoch = epoch;
            UpdateSize(true);
        }

        /// <summary>
        /// Start runs after Awake, so a tamed creature with no restored status gets its tamed size
        /// here.
        /// </summary>
        private void Start() => UpdateSize(Character != null && Character.IsTamed());

        // Prefab name with the "_spiritcaller" suffix stripped.
        private string SpiritKind()
        {
            var name = Plugin.GetPrefabName(gameObject);
            var i = name.IndexOf("_spiritcaller", System.StringComparison.Ordinal);
            // Because the test is i > 0, a name that begins with the suffix is returned whole.
            return i > 0 ? name.Substring(0, i) : name;
        }

        internal void MarkSpirit()
        {
            if (Spirit) return;
            Spirit = true;
            UpdateSize(true);
        }

        internal void UpdateSize(bool tamed)
        {
            // Spirit takes priority over Summoned, which takes priority over tamed.
            var target = Spirit
                ? Mathf.Min(WildHunt.Instance?.SpiritScale ?? 0.5f,
                    BeastTaming.TamedSize(SpiritKind()))
                : Summoned
                    // Call of the Pack scales on its own.
                    ? (CallOfThePack.Instance?.ScaleFor(Species?.Prefab) ?? 1f)
                    : tamed
                        ? BeastTaming.TamedSize(Species?.Prefab)
                        : 1f;
            if (Mathf.Abs(target - _size) < 0.001f) return;
            // Example: with _size 0.5 and a target of 0.8, localScale is multiplied by 1.6, ending
            // at 0.8 times the original.
            transform.localScale *= target / _size;
            _size = target;
        }

        private void OnDestroy() => Live.Remove(this);
    }
}
