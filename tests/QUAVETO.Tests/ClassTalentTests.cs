using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.EventSystems;
using Xunit;

namespace QUAVETO.Tests
{
    // A class's talents as a character with ranks in them wears the class amulet; gear worn and saved data put back after.
    public abstract class ClassTalentTests : IDisposable
    {
        private readonly string _className;
        private readonly Dictionary<string, string> _data;
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        protected ClassTalentTests(string className)
        {
            _className = className;
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose() => TestWorld.TakeOffAndLoad(_worn, _data);

        protected ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("Talents." + _className, key);

        protected ItemDrop.ItemData Wear(string name, ItemDrop.ItemData.ItemType type, float armor = 0f)
        {
            var item = TestWorld.Wear(name, type, armor: armor);
            _worn.Add(item);
            return item;
        }

        // The class with these talent ranks (node:rank), the amulet on.
        protected void Learn(string ranks) => _worn.Add(TestWorld.Learn(_data, _className, ranks));

        // The class with these talent ranks and these nodes on its ability bar, the amulet on and full of adrenaline.
        protected void Learn(string ranks, string bar)
        {
            var data = new Dictionary<string, string>(_data) { ["quaveto_talentslots_" + _className] = bar };
            _worn.Add(TestWorld.Learn(data, _className, ranks, adrenaline: 100));
        }
    }

    // The swordsman's talents as a character with ranks in them wears the swordsman amulet: Steel Grip's block and Battle Hardening's damage; shift-clicking ranks in the talent window.
    [Collection("mod")]
    public class SwordsmanTalentsTests : ClassTalentTests
    {
        public SwordsmanTalentsTests() : base("Swordsman") { }

        private void Swordsman(string ranks) => Learn(ranks);

        [Fact]
        public void AShiftClickInTheTalentWindowTakesEveryRankTheNodeHasRoomFor()
        {
            // With levels off every point of the top level is there.
            var levels = TestWorld.Set("Levels", "Enabled", false);
            try
            {
                Swordsman("L0:1");
                TestWorld.Press(TestWorld.Setting<UnityEngine.KeyCode>("Talents", "WindowKey").Value);
                Assert.True(TalentWindow.IsOpen);
                var root = Traverse.Create(typeof(TalentWindow)).Field("_root").GetValue<UnityEngine.GameObject>();
                var sharpEdge = root.GetComponentsInChildren<IPointerClickHandler>(true)
                    .First(n => Traverse.Create(n).Field("Id").GetValue<string>() == "L1");
                UnityEngine.Input.Press(UnityEngine.KeyCode.LeftShift);
                Host.World.Step();
                sharpEdge.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
                UnityEngine.Input.Release(UnityEngine.KeyCode.LeftShift);
                Traverse.Create(typeof(TalentWindow)).Field("_confirm").GetValue<UnityEngine.UI.Button>().onClick.Invoke();
                Assert.Equal("L0:1,L1:3", Player.m_localPlayer.m_customData["quaveto_talents_Swordsman"]);
            }
            finally
            {
                TestWorld.Press(UnityEngine.KeyCode.Escape);
                levels();
            }
        }

        [Fact]
        public void SteelGripRaisesTheBlockPowerOfWornGearPerRank()
        {
            var shield = Wear("QuavetoTestShield", ItemDrop.ItemData.ItemType.Shield);
            shield.m_shared.m_blockPower = 40f;
            var carried = new ItemDrop.ItemData();
            carried.m_shared.m_blockPower = 40f;
            var percent = Setting("SteelGripBlockPercent");
            float kept = percent.Value;
            try
            {
                percent.Value = 15f;
                Swordsman("R2:2");
                Assert.Equal(52f, shield.GetBlockPower(0f), 3);
                Assert.Equal(40f, carried.GetBlockPower(0f), 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }

        [Fact]
        public void BattleHardeningRaisesTheClassWeaponsDamagePerRank()
        {
            var percent = Setting("BattleHardeningPercent");
            float kept = percent.Value;
            try
            {
                percent.Value = 5f;
                Swordsman("C4:2");
                HitData Swing(Skills.SkillType skill)
                {
                    var hit = new HitData();
                    hit.m_damage.m_slash = 100f;
                    Player.m_localPlayer.GetSEMan().ModifyAttack(skill, ref hit);
                    return hit;
                }
                Assert.Equal(110f, Swing(Skills.SkillType.Swords).m_damage.m_slash, 3);
                Assert.Equal(100f, Swing(Skills.SkillType.Spears).m_damage.m_slash, 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }

    // The tank's talents as a character with ranks in them wears the tank amulet: Stone Skin's armor and Might of Magni's health.
    [Collection("mod")]
    public class TankTalentsTests : ClassTalentTests
    {
        public TankTalentsTests() : base("Tank") { }

        private void Tank(string ranks) => Learn(ranks);

        [Fact]
        public void StoneSkinAddsArmorPerRankCappedByTheGearsAndAPercentOfIt()
        {
            var player = Player.m_localPlayer;
            Wear("QuavetoTestChest", ItemDrop.ItemData.ItemType.Chest, 40f);
            Assert.Equal(40f, player.GetBodyArmor());
            var (perRank, cap, percent) = (Setting("StoneSkinArmor"), Setting("StoneSkinArmorCapPercent"), Setting("StoneSkinPercent"));
            var kept = (perRank.Value, cap.Value, percent.Value);
            try
            {
                (perRank.Value, cap.Value, percent.Value) = (8f, 50f, 5f);
                Tank("L1:2");
                // 8 a rank, 16 under the cap of 20, and 5% of 40 a rank.
                Assert.Equal(40f + 16f + 4f, player.GetBodyArmor());
                perRank.Value = 25f;
                Assert.Equal(40f + 20f + 4f, player.GetBodyArmor());
            }
            finally
            {
                (perRank.Value, cap.Value, percent.Value) = kept;
            }
        }

        [Fact]
        public void MightOfMagniRaisesMaxHealthPerRank()
        {
            var player = Player.m_localPlayer;
            var health = Setting("MagniMightHealth");
            float kept = health.Value;
            try
            {
                health.Value = 30f;
                Tank("");
                float plain = player.GetMaxHealth();
                Tank("R2:2");
                Assert.Equal(plain + 60f, player.GetMaxHealth(), 3);
            }
            finally
            {
                health.Value = kept;
            }
        }
    }

    // The archer's talents as a character with ranks in them wears the archer amulet: Second Wind's cheaper bow draw; Arrow Fan
    // with Wide Fan's arrows on the next bow shot.
    [Collection("mod")]
    public class ArcherTalentsTests : ClassTalentTests
    {
        public ArcherTalentsTests() : base("Archer") { }

        private void Archer(string ranks) => Learn(ranks);

        [Fact]
        public void ArrowFanLoosesTheNextShotAsAnEvenFanWithWideFansArrows()
        {
            var undo = new List<Action>
            {
                TestWorld.Set("Abilities.Archer", "ArrowFanArrowsMin", 5),
                TestWorld.Set("Abilities.Archer", "ArrowFanArrowsMax", 5),
                TestWorld.Set("Abilities.Archer", "ArrowFanArrowsPerRank", 0f),
                TestWorld.Set("Abilities.Archer", "ArrowFanCone", 30f),
                TestWorld.Set("Talents.Archer", "WideFanArrows", 1f),
                TestWorld.SetSkill(Skills.SkillType.Bows, 100f)
            };
            // A bow whose shot is an arrow of 40 pierce.
            var holder = new UnityEngine.GameObject("Prefabs");
            holder.SetActive(false);
            var arrow = new UnityEngine.GameObject("arrow_projectile");
            arrow.transform.SetParent(holder.transform);
            arrow.AddComponent<Projectile>();
            var bow = Wear("QuavetoTestBow", ItemDrop.ItemData.ItemType.Bow);
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            bow.m_shared.m_damages.m_pierce = 40f;
            var attack = bow.m_shared.m_attack;
            (attack.m_attackType, attack.m_attackProjectile, attack.m_projectileVel) = (Attack.AttackType.Projectile, arrow, 50f);
            var player = Player.m_localPlayer;
            try
            {
                Learn("L0:1,L1:2", "L0");
                TestWorld.Press(TestWorld.Setting<UnityEngine.KeyCode>("Abilities", "Key1").Value);
                Assert.True(player.StartAttack(null, false));
                float multiplier = player.m_currentAttack.m_damageMultiplier;
                TestWorld.AttackRuns(player);

                var shots = UnityEngine.Object.FindObjectsByType<Projectile>(UnityEngine.FindObjectsSortMode.None).Where(p => p.m_owner == player).ToList();
                undo.Add(() => shots.ForEach(UnityEngine.Object.Destroy));
                // Five arrows and Wide Fan's two, edge to edge across the 30 degrees about the aim, each the shot's hit.
                static double Yaw(UnityEngine.Vector3 v) => Math.Atan2(v.x, v.z) * 180.0 / Math.PI;
                double aim = Yaw(player.GetLookDir());
                var angles = shots.Select(p => Math.Round((Yaw(p.m_vel) - aim + 540.0) % 360.0 - 180.0, 2)).OrderBy(a => a);
                Assert.Equal(new[] { -15.0, -10.0, -5.0, 0.0, 5.0, 10.0, 15.0 }, angles);
                // At full bow skill the hit is the bow's damage times the shot's multiplier.
                Assert.All(shots, p => Assert.Equal(40f * multiplier, p.m_damage.m_pierce, 3));
            }
            finally
            {
                TestWorld.Undo(undo);
                UnityEngine.Object.Destroy(holder);
            }
        }

        [Fact]
        public void SecondWindCutsTheBowsDrawStaminaByItsPercentPerRank()
        {
            var bow = new ItemDrop.ItemData();
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            bow.m_shared.m_attack.m_drawStaminaDrain = 10f;
            var percent = Setting("SecondWindPercent");
            float kept = percent.Value;
            percent.Value = 20f;
            try
            {
                Assert.Equal(10f, bow.GetDrawStaminaDrain());
                Archer("C4:2");
                Assert.Equal(6f, bow.GetDrawStaminaDrain(), 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }

    // The beastmaster's talents as a character with ranks in them wears the beastmaster amulet: Huntsman's Knack on bow hits.
    [Collection("mod")]
    public class BeastmasterTalentsTests : ClassTalentTests
    {
        public BeastmasterTalentsTests() : base("Beastmaster") { }

        private void Beastmaster(string ranks) => Learn(ranks);

        // What a hit of 5 pierce of this skill by the player takes from a fresh creature.
        private static float Hit(Skills.SkillType skill)
        {
            var go = new UnityEngine.GameObject("Boar");
            try
            {
                go.AddComponent<ZNetView>();
                var boar = go.AddComponent<Humanoid>();
                float before = boar.GetHealth();
                var hit = new HitData { m_skill = skill, m_damage = { m_pierce = 5f } };
                hit.SetAttacker(Player.m_localPlayer);
                boar.Damage(hit);
                return before - boar.GetHealth();
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        [Fact]
        public void HuntsmansKnackRaisesTheBowHitsPerRank()
        {
            var percent = Setting("HuntsmanPercent");
            float kept = percent.Value;
            percent.Value = 10f;
            try
            {
                Assert.Equal(5f, Hit(Skills.SkillType.Bows), 3);
                Beastmaster("R4:2");
                Assert.Equal(6f, Hit(Skills.SkillType.Bows), 3);
                Assert.Equal(5f, Hit(Skills.SkillType.Swords), 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }

    // The mage's talents as a character with ranks in them wears the mage amulet: Raise Servants and then Hel's Legion cast from the bar
    // one after the other.
    [Collection("mod")]
    public class MageTalentsTests : ClassTalentTests
    {
        public MageTalentsTests() : base("Mage") { }

        [Fact]
        public void RaiseServantsAndThenHelsLegionAreCastOneAfterTheOther()
        {
            // Cheap casts, and a gate that lets out one skeleton.
            var undo = new List<Action>
            {
                TestWorld.Set("Abilities.Mage", "RaiseServantsCost", 10f), TestWorld.Set("Abilities.Mage", "HelLegionCost", 10f),
                TestWorld.Set("Abilities.Mage", "HelLegionSeconds", 2f), TestWorld.Set("Abilities.Mage", "HelLegionInterval", 2f)
            };
            var player = Player.m_localPlayer;
            var before = Character.GetAllCharacters().ToList();
            int Raised() => Character.GetAllCharacters().Except(before).Count();
            try
            {
                Wear("QuavetoTestStaff", ItemDrop.ItemData.ItemType.TwoHandedWeapon).m_shared.m_skillType = Skills.SkillType.ElementalMagic;
                Learn("R0:1,R7:1", "R0,R7");
                TestWorld.Press(TestWorld.Setting<UnityEngine.KeyCode>("Abilities", "Key1").Value);
                TestWorld.AttackRuns(player);
                // The swordsman and the archer stand by the mage.
                Assert.Equal(2, Raised());
                TestWorld.Press(TestWorld.Setting<UnityEngine.KeyCode>("Abilities", "Key2").Value);
                TestWorld.AttackRuns(player);
                Host.World.Step(10);
                // The first skeleton of the legion steps out of its gate.
                Assert.Equal(3, Raised());
            }
            finally
            {
                foreach (var raised in Character.GetAllCharacters().Except(before).ToList()) UnityEngine.Object.Destroy(raised.gameObject);
                TestWorld.Undo(undo);
            }
        }
    }
}
