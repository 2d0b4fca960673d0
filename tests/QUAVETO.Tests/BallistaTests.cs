/*
 * Builds bare turrets and creatures at a far spot. It checks the settings a new turret has, which
 * creatures its bolts hurt, and which creature it picks as its target. Private turret members are
 * reached through Harmony's Traverse. Dispose destroys every object made and takes the test bolt
 * item back out of the object database.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The players' ballista: faster turning, no aim at players, no friendly fire, and creatures it ignores.
    [Collection("mod")]
    public class BallistaTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(4000f, 40f, -4000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Set only by the bolt test; Dispose removes it from ObjectDB.instance.m_items when
        /// present.
        /// </summary>
        private GameObject _boltItem;

        public BallistaTests() => Started.Ensure();

        public void Dispose()
        {
            if (_boltItem != null) ObjectDB.instance.m_items.Remove(_boltItem);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private GameObject Made(string name, Vector3 at)
        {
            var go = new GameObject(name);
            _made.Add(go);
            go.transform.position = at;
            return go;
        }

        private Turret Turret()
        {
            var go = Made("piece_turret", Far);
            go.AddComponent<ZNetView>();
            var turret = go.AddComponent<Turret>();
            turret.m_eye = Made("eye", Far);
            return turret;
        }

        private Character Creature(string name, Vector3 at)
        {
            var go = Made(name, at);
            go.AddComponent<ZNetView>();
            var creature = go.AddComponent<Humanoid>();
            return creature;
        }

        [Fact]
        public void APlayersBallistaTurnsFasterAndNeverAimsAtPlayers()
        {
            var turret = Turret();
            // The turn rate is 45 doubled.
            Assert.Equal(45f * 2f, turret.m_turnRate);
            Assert.False(turret.m_targetPlayers);
            Assert.False(turret.m_targetTamed);
        }

        [Fact]
        public void ItsBoltsSpareTamedBeastsButHitTheWild()
        {
            var turret = Turret();
            var bolt = new GameObject("bolt_projectile");
            _made.Add(bolt);
            bolt.AddComponent<Projectile>();
            _boltItem = Made("QuavetoTestBolt", Far);
            _boltItem.AddComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = bolt;
            ObjectDB.instance.m_items.Add(_boltItem);
            // The turret's data names the test bolt item, now held in the object database, as its
            // ammo.
            turret.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_ammoType, "QuavetoTestBolt");
            // ShootProjectile is private, so Traverse calls it. The spawned shot is then read from
            // the private m_lastProjectile field.
            Traverse.Create(turret).Method("ShootProjectile").GetValue();
            var shot = Traverse.Create(turret).Field<GameObject>("m_lastProjectile").Value;
            _made.Add(shot);

            var beast = Creature("Wolf", Far);
            beast.SetTamed(true);
            var wild = Creature("Greydwarf", Far);
            // The bolt's hit deals the turret's damage to what it struck.
            var projectile = shot.GetComponent<Projectile>();
            float beastHealth = beast.GetHealth(), wildHealth = wild.GetHealth();
            foreach (var struck in new[] { beast, wild })
            {
                // m_onHit is replaced by a 3 pierce Turret hit on the struck creature, so each
                // OnHit call stands for the bolt striking that creature.
                projectile.m_onHit = (collider, point, water) =>
                    struck.Damage(new HitData { m_hitType = HitData.HitType.Turret, m_damage = { m_pierce = 3f } });
                projectile.OnHit(null, Far, false);
            }
            // The tamed wolf is untouched, while the wild Greydwarf loses the 3 pierce.
            Assert.Equal(beastHealth, beast.GetHealth());
            Assert.Equal(wildHealth - 3f, wild.GetHealth());
        }

        [Fact]
        public void ItPassesOverTheCreaturesItIgnores()
        {
            var turret = Turret();
            // The shadow stands nearer, at 3 m, and the Greydwarf at 6 m.
            var shadow = Creature("ShadowPerson", Far + new Vector3(3f, 0f, 0f));
            var greydwarf = Creature("Greydwarf", Far + new Vector3(6f, 0f, 0f));
            // After one target update of 0.02 s, the nearer ShadowPerson has been passed over and
            // the Greydwarf has been picked.
            turret.UpdateTarget(0.02f);
            Assert.Same(greydwarf, Traverse.Create(turret).Field<Character>("m_target").Value);
        }
    }
}
