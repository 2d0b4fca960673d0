/*
 * Kills creatures that carry a death affix in their network data and checks the effect on what
 * stands around them: healing of wild neighbours, a fuse-delayed blast, a frost ring on the player
 * and copies left by a split. Settings are changed through Set, which records an undo action for
 * each change. Dispose replays those actions and destroys every object made, including spawned
 * copies and a prefab registered in the scene. Creatures are wounded to 10 of 100 health, so any
 * heal or damage shows in their health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // What a special creature's death does around it: the heal, the delayed blast and the split.
    [Collection("mod")]
    public class AffixEffectsTests : IDisposable
    {
        // Far from the player and from what other tests make.
        private static readonly Vector3 Far = new Vector3(-4000f, 40f, 4000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Holds one restoring action per changed setting or registration; TestWorld.UndoAndDestroy
        /// runs them at Dispose.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public AffixEffectsTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private void Set<T>(string section, string key, T value) => _undo.Add(TestWorld.Set(section, key, value));

        // A creature this far east of the spot, wounded to 10 of its health.
        private Humanoid Creature(string name, float east, bool tamed = false)
        {
            var creature = TestWorld.Creature(name, Far + new Vector3(east, 0f, 0f));
            _made.Add(creature.gameObject);
            if (tamed) creature.SetTamed(true);
            creature.SetMaxHealth(100f);
            creature.SetHealth(10f);
            return creature;
        }

        /// <summary>
        /// Writes the affix straight into the creature's network data under Affixes.ZdoAffix, which
        /// is how these tests make a creature special.
        /// </summary>
        private static void Mark(Character creature, Affix affix) =>
            creature.GetComponent<ZNetView>().GetZDO().Set(Affixes.ZdoAffix, (int)affix);

        /// <summary>
        /// 100000 blunt is far above the 100 max health, so one hit always kills.
        /// </summary>
        private static void Kill(Character creature) =>
            creature.Damage(new HitData { m_damage = { m_blunt = 100000f } });

        [Fact]
        public void ABloodyDeathHealsTheWildCreaturesAroundItOnly()
        {
            Set("Affixes.Bloody", "HealPercent", 30);
            Set("Affixes.Bloody", "HealRadius", 10f);
            var bloody = Creature("Greydwarf", 0f);
            var near = Creature("Greydwarf", 4f);
            var tamed = Creature("Deer", 4f, true);
            var far = Creature("Greydwarf", 15f);
            Mark(bloody, Affix.Bloody);
            Kill(bloody);
            // 10 health plus 30% of the 100 max health gives 40. The tamed deer at the same 4 m
            // and the Greydwarf at 15 m, outside the 10 m radius, both stay at 10.
            Assert.Equal(40f, near.GetHealth(), 3);
            Assert.Equal(10f, tamed.GetHealth(), 3);
            Assert.Equal(10f, far.GetHealth(), 3);
        }

        [Fact]
        public void AnExplosiveDeathBlastsAfterItsFuse()
        {
            Set("Affixes.Explosive", "Mode", ExplosionMode.Instant);
            Set("Affixes.Explosive", "Damage", "6");
            Set("Affixes.Explosive", "FuseSeconds", 1f);
            var bomb = Creature("Greydwarf", 0f);
            var near = Creature("Greydwarf", 2f);
            Mark(bomb, Affix.Explosive);
            Kill(bomb);
            // 40 steps are still short of the 1 second fuse, so nothing has landed. After 20 more
            // steps the blast's 6 damage takes the neighbour from 10 to 4.
            Host.World.Step(40);
            Assert.Equal(10f, near.GetHealth(), 3);
            Host.World.Step(20);
            Assert.Equal(4f, near.GetHealth(), 3);
        }

        [Fact]
        public void AnIcyDeathHitsThePlayerNearbyWithItsFrostAndFreezesHim()
        {
            Set("Affixes.Frost", "RingDamage", "7");
            Set("Affixes.Frost", "RingRadius", 5f);
            Set("Affixes.Frost", "FreezeSeconds", 3f);
            var player = Player.m_localPlayer;
            // The player's health is captured first so the undo below can restore it and clear the
            // frozen effect afterwards.
            float health = player.GetHealth();
            _undo.Add(() =>
            {
                player.SetHealth(health);
                player.GetSEMan().RemoveStatusEffect(Affixes.FrozenHash, true);
            });
            // 3 m from the player, inside the 5 m ring.
            var icy = TestWorld.Creature("Ulv", player.transform.position + new Vector3(3f, 0f, 0f));
            _made.Add(icy.gameObject);
            Mark(icy, Affix.Frost);
            // Its ring catches the dying creature too: it is dead by then, so it dies once.
            Kill(icy);
            Assert.True(icy.IsDead());
            // The ring's 7 damage lands on the player exactly once.
            Assert.Equal(health - 7f, player.GetHealth(), 3);
            Assert.True(player.GetSEMan().HaveStatusEffect(Affixes.FrozenHash));
        }

        [Fact]
        public void ASplittingDeathLeavesPlainCopiesWithFewerStars()
        {
            Set("Affixes.Splitting", "MinCopies", 2);
            Set("Affixes.Splitting", "MaxCopies", 2);
            Set("Affixes.Splitting", "StarsLess", 2);
            // The creature's prefab, asleep under an inactive holder as the scene keeps it.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            _made.Add(holder);
            var prefab = new GameObject("Neck");
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Humanoid>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            // Also entered under its name's stable hash, so a lookup by name finds the prefab when
            // the copies are spawned.
            ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            _undo.Add(() =>
            {
                ZNetScene.instance.m_prefabs.Remove(prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
            });

            var mother = Creature("Neck", 0f);
            // Level 5 with StarsLess 2 gives copies of level 3.
            Plugin.SetRolledLevel(mother, 5);
            Mark(mother, Affix.Splitting);
            // Snapshot taken before the kill. The copies are the characters that exist afterwards
            // but were not in this list.
            var before = Character.GetAllCharacters().ToList();
            Kill(mother);
            var copies = Character.GetAllCharacters().Except(before).ToList();
            _made.AddRange(copies.Select(c => c.gameObject));
            Assert.Equal(2, copies.Count);
            Assert.All(copies, c => Assert.Equal(3, c.GetLevel()));
            Assert.All(copies, c => Assert.Equal(Affix.None, Affixes.AffixOf(c)));
        }
    }
}
