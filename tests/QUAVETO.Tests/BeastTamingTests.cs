/*
 * Spawns wolves far from the player or beside them, drives them through damage, key presses and
 * world steps, and reads the results from their network data. Every spawned object, the young
 * wolves included, goes into one list that Dispose destroys. Sleep and ownership live on each
 * wolf's ZDO: a sleep end above zero means asleep, zero means awake, and the owner key holds a
 * player ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The beastmaster's sleep arrow: it harms no beast and puts it to sleep; a real hit wakes it and tells the shooter; a key (H, the author's default) calls the tamed beasts around to follow;
    // a tamed beast's young is born its owner's.
    [Collection("mod")]
    public class BeastTamingTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(-4000f, 40f, -3000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        public BeastTamingTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        private Character Beast(string name)
        {
            // The world step lets the new creature initialize before its health is set; 500 is the
            // baseline the sleep test compares against.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), Far, Quaternion.identity);
            _made.Add(go);
            var beast = go.GetComponent<Humanoid>();
            Host.World.Step();
            beast.SetHealth(500f);
            return beast;
        }

        private static HitData Shot(HitData.HitType type)
        {
            // Pierce 40 from the local player; only the hit type decides whether this is the sleep
            // arrow or a real hit.
            var hit = new HitData { m_hitType = type };
            hit.m_damage.m_pierce = 40f;
            hit.SetAttacker(Player.m_localPlayer);
            return hit;
        }

        private static long SleepEnd(Character beast) =>
            beast.GetComponent<ZNetView>().GetZDO().GetLong("quaveto_sleepEnd".GetStableHashCode(), 0L);

        [Fact]
        public void TheSleepArrowHarmsNoBeastAndARealHitWakesItAndTellsTheShooter()
        {
            var wolf = Beast("Wolf");
            wolf.Damage(Shot(BeastTaming.SleepTag));
            Assert.Equal(500f, wolf.GetHealth());
            Assert.True(SleepEnd(wolf) > 0L);

            // The messages are counted first, so only those posted after the real hit are
            // searched.
            int seen = MessageHud.instance.m_messages.Count;
            wolf.Damage(Shot(HitData.HitType.PlayerHit));
            Assert.True(wolf.GetHealth() < 500f);
            Assert.Equal(0L, SleepEnd(wolf));
            // The message may be shown localized, ending in "woke up", or as its raw token, so
            // either form passes.
            Assert.Contains(MessageHud.instance.m_messages.Skip(seen), m => m.Value.EndsWith("woke up") || m.Value == "$msg_quaveto_bm_woke");
        }

        [Fact]
        public void TheFollowAllKeyCallsTheTamedBeastsAroundToFollow()
        {
            var player = Player.m_localPlayer;
            // Three units east of the player, close enough for the follow-all key to reach it.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), player.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity);
            _made.Add(go);
            var ai = go.GetComponent<MonsterAI>();
            go.GetComponent<Humanoid>().SetTamed(true);
            // Both tamed and commandable are set, so the wolf counts as a beast the key can
            // command.
            go.GetComponent<Tameable>().m_commandable = true;
            Host.World.Step();

            // The author's default key, H, taken at start.
            Assert.Equal(KeyCode.H, TestWorld.Setting<KeyCode>("Beastmaster", "FollowAllKey").Value);
            TestWorld.Press(KeyCode.H);
            // The wolf's follow target becomes the player's own object.
            Assert.Same(player.gameObject, ai.GetFollowTarget());
        }

        // A tamed wolf of the scene's prefab, the player's, at this spot.
        private Character TamedWolf(Vector3 at)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), at, Quaternion.identity);
            _made.Add(go);
            // The owner ID is written before taming, so both parents already carry the player's ID
            // when they breed.
            go.GetComponent<ZNetView>().GetZDO().Set(BeastTaming.OwnerKey, Player.m_localPlayer.GetPlayerID());
            var wolf = go.GetComponent<Character>();
            wolf.SetTamed(true);
            return wolf;
        }

        [Fact]
        public void ATamedWolfsYoungIsBornItsOwnersBeast()
        {
            var before = Character.GetAllCharacters().ToList();
            // A pair side by side, each ready to mate at every meeting, once a second.
            var pair = new[] { TamedWolf(Far), TamedWolf(Far + new Vector3(1f, 0f, 0f)) };
            foreach (var wolf in pair)
                (wolf.GetComponent<Procreation>().m_updateInterval, wolf.GetComponent<Procreation>().m_requiredLovePoints) = (1f, 1);
            // 2000 steps give the pair many chances to mate.
            Host.World.Step(2000);

            // The young are the characters that exist now, did not exist before, and are not the
            // parents; they are tracked so Dispose removes them too.
            var young = Character.GetAllCharacters().Except(before).Except(pair).ToList();
            _made.AddRange(young.Select(c => c.gameObject));
            Assert.NotEmpty(young);
            Assert.All(young, c => Assert.Equal("Wolf", Utils.GetPrefabName(c.gameObject)));
            // Each young wolf must carry the owner key with the local player's ID, as its parents
            // do.
            Assert.All(young, c => Assert.Equal(Player.m_localPlayer.GetPlayerID(), c.GetComponent<ZNetView>().GetZDO().GetLong(BeastTaming.OwnerKey)));
        }
    }
}
