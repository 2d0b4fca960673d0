/*
 * Checks the raised skeleton archer's expiry and death burst. Body builds a bare humanoid with a
 * network view at a remote spot, and Archer writes the expiry time and burst values into its ZDO
 * before adding RaisedArcher. One test steps the world past one archer's time but not another's.
 * The other kills an archer outright and compares the health of bodies around it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A raised skeleton archer falls when its time in the ZDO has passed, and bursts on its enemies around when it dies.
    [Collection("mod")]
    public class RaisedArcherTests : IDisposable
    {
        /// <summary>
        /// A spot away from the player, so only these bodies are near each other.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(3500f, 40f, 4500f);
        private readonly List<GameObject> _made = new List<GameObject>();

        public RaisedArcherTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        private Humanoid Body(string name, float x, Character.Faction faction)
        {
            var go = new GameObject(name);
            _made.Add(go);
            go.transform.position = Far + new Vector3(x, 0f, 0f);
            // The network view is added before Humanoid, so the body already has one, and a ZDO,
            // when Humanoid is added.
            go.AddComponent<ZNetView>();
            var body = go.AddComponent<Humanoid>();
            body.m_faction = faction;
            // Every body starts at exactly 100 health, which the burst test measures from.
            body.SetMaxHealth(100f);
            body.SetHealth(100f);
            return body;
        }

        // A raised archer standing until this time of the network clock (in ticks), bursting for 30 within 5 m.
        private Humanoid Archer(float x, long until)
        {
            var archer = Body("Skeleton_Friendly", x, Character.Faction.PlayerSpawned);
            var zdo = archer.GetComponent<ZNetView>().GetZDO();
            // The ZDO values are set before the component is added, so they are in place when
            // RaisedArcher first runs.
            zdo.Set(RaisedArcher.ZdoUntil, until);
            zdo.Set(RaisedArcher.ZdoBlast, 30f);
            zdo.Set(RaisedArcher.ZdoBlastRadius, 5f);
            archer.gameObject.AddComponent<RaisedArcher>();
            return archer;
        }

        [Fact]
        public void TheArcherFallsWhenItsTimeIsOver()
        {
            long now = ZNet.instance.GetTime().Ticks;
            // An expiry equal to the current time is already due, while the second archer has a
            // full minute left, 50 m away and outside any burst.
            var spent = Archer(0f, now);
            var standing = Archer(50f, now + TimeSpan.TicksPerMinute);
            Host.World.Step(30);
            Assert.Equal(0f, spent.GetHealth());
            Assert.True(standing.GetHealth() > 0f);
        }

        [Fact]
        public void ItsDeathBurstsOnTheEnemiesAroundButSparesTheOthers()
        {
            var archer = Archer(0f, 0L);
            var enemy = Body("Greydwarf", 2f, Character.Faction.AnimalsVeg);
            var friend = Body("Skeleton_Friendly", -2f, Character.Faction.PlayerSpawned);
            var far = Body("Greydwarf", 20f, Character.Faction.AnimalsVeg);
            // 1000 blunt damage kills the archer at once, without waiting for its time to pass.
            archer.Damage(new HitData { m_damage = { m_blunt = 1000f } });
            // The enemy 2 m away loses 30 of its 100 and keeps 70. The PlayerSpawned friend 2 m
            // away and the enemy 20 m away, beyond the 5 m radius, are untouched.
            Assert.Equal(new[] { 70f, 100f, 100f }, new[] { enemy.GetHealth(), friend.GetHealth(), far.GetHealth() });
        }
    }
}
