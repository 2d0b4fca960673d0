/*
 * Tests that the Quick Cocking talent of the Crossbowman class shortens a crossbow's reload. The
 * constructor finds the class, copies the player's custom data and names a stand-alone amulet item
 * after the class. The test learns ranks, adds the amulet to the inventory and steps the world
 * before measuring reload times. Dispose undoes each of these: it resets the tree, takes the
 * amulet out of the inventory, restores the settings and puts the saved data back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The Crossbowman's talents: Quick Cocking takes its share off a crossbow's reload while the tree is worn.
    [Collection("mod")]
    public class CrossbowTalentsTests : IDisposable
    {
        private readonly AbilityClass _class;
        private readonly ItemDrop.ItemData _amulet = new ItemDrop.ItemData { m_equipped = true, m_quality = 1 };
        private readonly List<Action> _undo = new List<Action>();
        private readonly Dictionary<string, string> _saved;

        public CrossbowTalentsTests()
        {
            Started.Ensure();
            _class = Abilities.Classes.First(c => c.Id == "Crossbowman");
            _saved = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
            _amulet.m_shared.m_name = _class.NameToken;
        }

        public void Dispose()
        {
            // The tree reset, free and out of combat, then the character's data as it was.
            Set("Talents", "ResetCoinsPerPoint", 0);
            Set("Talents", "CombatSeconds", 0f);
            ClassTalents.Reset(_class, out _);
            Player.m_localPlayer.GetInventory().GetAllItems().Remove(_amulet);
            TestWorld.Undo(_undo);
            var data = Player.m_localPlayer.m_customData;
            // Clearing first also drops keys written during the test, such as learned ranks, which
            // copying back only the saved pairs would leave behind.
            data.Clear();
            foreach (var pair in _saved) data[pair.Key] = pair.Value;
            Host.World.Step(30);
        }

        /// <summary>
        /// Each change records its undo action, so Dispose can restore every setting through
        /// TestWorld.Undo.
        /// </summary>
        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        private static ItemDrop.ItemData Weapon(Skills.SkillType skill)
        {
            var weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_skillType = skill;
            weapon.m_shared.m_attack.m_requiresReload = true;
            // A 2 second reload is the base that the test's expected times are worked from.
            weapon.m_shared.m_attack.m_reloadTime = 2f;
            return weapon;
        }

        [Fact]
        public void QuickCockingCutsTheCrossbowsReloadByItsRanks()
        {
            Set("Talents", "Enabled", true);
            Set("Talents.Crossbowman", "QuickCockingPercent", 10f);
            var crossbow = Weapon(Skills.SkillType.Crossbows);
            Assert.Equal(2f, crossbow.GetWeaponLoadingTime());

            // Two points learned in the talent window, the amulet worn; the tree is looked at twice a second.
            ClassTalents.Confirm(_class, new Dictionary<string, int> { [_class.Talents.FindKey("QuickCock").Id] = 2 });
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_amulet);
            Host.World.Step(30);
            // Two ranks at 10% each take 20% off: 2 s × 0.8 = 1.6 s. The bow below uses the Bows
            // skill, so it keeps its full 2 s.
            Assert.Equal(1.6f, crossbow.GetWeaponLoadingTime(), 3);
            Assert.Equal(2f, Weapon(Skills.SkillType.Bows).GetWeaponLoadingTime());
        }
    }
}
