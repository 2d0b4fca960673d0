using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace QUAVETO.Tests
{
    // The start joins every part: each feature binds its settings, the console commands are
    // there, and every ability and talent tree stands in the class lists.
    [Collection("mod")]
    public class StartTests
    {
        public StartTests() => Started.Ensure();

        // Sections ConfigCategories files that no file of src/ binds: their features are not in src/.
        private static readonly string[] NotInSource = { "Spawns", "ArcherStaff", "Rested", "MapExplore", "Achievements" };

        private static readonly string[] Commands =
        {
            "g3a3suffix", "g3a3balance", "g3a3gate", "g3a3bonecaller", "g3a3bossfight", "g3a3chief",
            "g3a3fort", "g3a3gem", "g3a3xp", "g3a3level", "g3a3packfit", "g3a3mountai"
        };

        // An item of each part that registers items, then a piece, creature or effect of each part that makes one.
        private static readonly string[] Items =
        {
            "QUAVETO_ClassSwordsman", "QUAVETO_CrossbowWood", "QUAVETO_CrossbowHeavy", "QUAVETO_BoltValkyrie", "QUAVETO_StaffNecromancy",
            "QUAVETO_StaffDvergr", "QUAVETO_StaffHealing", "QUAVETO_StaffLaser", "QUAVETO_HelmetBloodMage", "QUAVETO_CrossbowVenom",
            "QUAVETO_MageRobeSwamp", "QUAVETO_BeastChestPlains", "QUAVETO_GemVenom", "QUAVETO_NordicAle", "QUAVETO_FortHammer",
            "QUAVETO_RoadHoe", "QUAVETO_LoxPack"
        };
        private static readonly string[] Prefabs =
        {
            "QUAVETO_FineWoodChest", "QUAVETO_FeederChest", "QUAVETO_FortHeart", "quaveto_road_paved", "JGQoL_RaspberryBush",
            "QUAVETO_Bonecaller", "QUAVETO_CharredSwordsman", "QUAVETO_DvergrRogue", "QUAVETO_ChiefLog_projectile", "QUAVETO_ThorStrike",
            "QUAVETO_vfx_ValkyrieShroud", "QUAVETO_FortAnchor"
        };

        [Fact]
        public void TheStartFindsTheGamesPrefabsAndPutsEveryPartsContentIntoTheScene()
        {
            Assert.DoesNotMatch(new Regex("missing|not found|no creature|waiting for|cannot make|no look|could not|failed|not added",
                RegexOptions.IgnoreCase), Started.Log);
            Assert.Contains("QUAVETO 2.0.77 loaded.", Started.Log);
            Assert.All(Items, name => Assert.Same(ObjectDB.instance.GetItemPrefab(name), ZNetScene.instance.GetPrefab(name)));
            Assert.All(Items.Concat(Prefabs), name => Assert.NotNull(ZNetScene.instance.GetPrefab(name)));
        }

        [Fact]
        public void EveryGroupedSectionIsInTheConfigFile()
        {
            var groups = (ValueTuple<string, string[]>[])typeof(ConfigCategories)
                .GetField("Groups", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var sections = new HashSet<string>(File.ReadAllLines(Started.ConfigFile)
                .Where(l => l.StartsWith("[")).Select(l => l.Trim().Trim('[', ']')));
            var missing = groups.SelectMany(g => g.Item2.Where(s => !NotInSource.Contains(s)).Select(s => g.Item1 + " | " + s))
                .Where(s => !sections.Contains(s)).ToList();
            Assert.Empty(missing);
            // Sections outside the groups land in the last category, the mage's talents among them.
            Assert.Contains("23 Прочее | Talents.Mage", sections);
            Assert.Contains("21 Мир | Time", sections);
        }

        [Fact]
        public void EveryConsoleCommandIsRegistered()
        {
            Assert.All(Commands, name => Assert.True(Terminal.commands.ContainsKey(name), name));
            Assert.Equal("Error: usage: g3a3xp <amount>", TestWorld.Printed("g3a3xp").Single());
        }

        [Fact]
        public void EveryAbilityStandsInAClassList()
        {
            var listed = Abilities.Classes.SelectMany(c => c.Pool.Concat(c.Reserve).Select(a => a.GetType()))
                .Concat(Abilities.Classes.Where(c => c.Passive != null).Select(c => c.Passive.GetType())).ToList();
            var types = typeof(Ability).Assembly.GetTypes()
                .Where(t => (typeof(Ability).IsAssignableFrom(t) || typeof(PassiveAbility).IsAssignableFrom(t)) && !t.IsAbstract).ToList();
            Assert.NotEmpty(types);
            // RaiseDead and BeastSkin have no place on a bar or in a tree: they stand in no list.
            Assert.Equal(new[] { "BeastSkin", "RaiseDead" }, types.Where(t => !listed.Contains(t)).Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Swordsman", "Crossbowman", "Archer", "Mage", "Spearman", "Tank", "Priest", "Necromancer", "Beastmaster" },
                Abilities.Classes.Select(c => c.Id));
            // Each ability knows its class and is bound in its section.
            Assert.All(Abilities.Classes.SelectMany(c => c.Pool), a => Assert.NotNull(a.Class));
            Assert.Null(BeastSkin.Instance);
        }

        [Fact]
        public void EveryTalentTreeIsBuiltForItsClass()
        {
            var builders = typeof(Ability).Assembly.GetTypes()
                .Where(t => t.GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)?.ReturnType == typeof(TalentTree))
                .Select(t => t.Name.Replace("Talents", "")).ToList();
            Assert.Equal(6, builders.Count);
            // CrossbowTalents builds the crossbowman's tree.
            foreach (var name in builders)
            {
                var c = Abilities.Classes.Single(x => x.Id.StartsWith(name, StringComparison.Ordinal));
                Assert.NotNull(c.Talents);
                Assert.Same(c, c.Talents.Class);
                // The abilities of the tree stand in the class's pool, so the bar can take them.
                Assert.All(c.Talents.Nodes.Where(n => n.Ability != null), n => Assert.Contains(n.Ability, c.Pool));
            }
            var mage = Abilities.Classes.Single(c => c.Id == "Mage").Talents;
            Assert.Equal(new[] { "FireBreath", "IceShards", "FrostBreath", "EitrShield", "Teleport", "RaiseServants", "HelLegion" },
                mage.Nodes.Where(n => n.Ability != null).Select(n => n.Ability.Id));
        }
    }
}
