/*
 * Every mod command is run through TestWorld.Printed, which types it into the console and returns
 * the lines it prints. Each test then checks those lines and the world. Cheats sets the cheat
 * state wanted, and because devcommands flips that state, Dispose runs it once more only if the
 * state changed. Spawning commands are checked against a snapshot of all characters taken before
 * the command. NewCharacters picks out the new ones and queues them in _made for cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Each console command of the mod, typed as a player types it, and what it does in the world.
    [Collection("mod")]
    public class CommandTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// The cheat state at construction. devcommands is a toggle, so Dispose runs it once, and
        /// only if the state now differs.
        /// </summary>
        private readonly bool _cheat = Terminal.m_cheat;

        public CommandTests() => Started.Ensure();

        public void Dispose()
        {
            if (Terminal.m_cheat != _cheat) Host.World.Run("devcommands");
            // The null check skips objects already destroyed during the test.
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        private static void Cheats(bool on)
        {
            if (Terminal.m_cheat != on) Host.World.Run("devcommands");
        }

        private List<Character> NewCharacters(List<Character> before)
        {
            // Any character not in the earlier snapshot counts as made, so tests take the snapshot
            // just before the command.
            var made = Character.GetAllCharacters().Except(before).ToList();
            _made.AddRange(made.Select(c => c.gameObject));
            return made;
        }

        private static Vector3 Me => Player.m_localPlayer.transform.position;

        // A creature of this name 6 m ahead.
        private Character Spawn(string name)
        {
            var creature = TestWorld.Creature(name, Me + new Vector3(0f, 0f, 6f));
            _made.Add(creature.gameObject);
            return creature;
        }

        // Land of a biome around the player, above the water.
        private void Land(Heightmap.Biome biome)
        {
            var land = new GameObject("Land");
            _made.Add(land);
            // The land sits at the player's x and z. The height of 40 keeps it above the water.
            land.transform.position = new Vector3(Me.x, 40f, Me.z);
            var map = land.AddComponent<Heightmap>();
            map.m_biome = biome;
            map.m_scale = 4f;
        }

        // A lox of the scene's prefab 5 m ahead.
        private GameObject Lox()
        {
            // The lox is placed 5 m ahead on world z. A step lets it start before a test uses it.
            var lox = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), Me + new Vector3(0f, 0f, 5f), Quaternion.identity);
            _made.Add(lox);
            Host.World.Step();
            return lox;
        }

        [Fact]
        public void SuffixMakesTheSpecialCreatureAhead()
        {
            Cheats(true);
            // A rejected pair prints one error line and spawns nothing.
            Assert.Equal("Error: pick an affix (a Necromancer is never Splitting)", TestWorld.Printed("g3a3suffix necro Greydwarf 1 splitting").Single());
            var before = Character.GetAllCharacters().ToList();
            // The number is stars. Level is stars plus one, so 2 gives the level 3 asserted below.
            TestWorld.Printed("g3a3suffix berserk Greydwarf 2 frost");
            var made = NewCharacters(before).Single();
            Assert.Equal(3, made.GetLevel());
            Assert.Equal(Suffix.Berserk, AffixSuffixes.SuffixOf(made));
            Assert.Equal(Affix.Frost, Affixes.AffixOf(made));
            // The creature appears 8 m away, checked to one decimal.
            Assert.Equal(8f, Utils.DistanceXZ(Me, made.transform.position), 1);
        }

        [Fact]
        public void BalanceWritesTheReportOfThePreset()
        {
            var path = Path.Combine(Paths.ConfigPath, "QUAVETO_balance.txt");
            // The file is deleted first so the read below sees only this run's report.
            File.Delete(path);
            var preset = StarTiers.Preset.Value;
            // The Hard preset is set while the report runs, and the old preset comes back in
            // finally.
            StarTiers.Preset.Value = DifficultyPreset.Hard;
            try
            {
                TestWorld.Printed("g3a3balance");
                Assert.Contains("Пресет " + StarTiers.PresetName + " ", File.ReadAllText(path));
            }
            finally
            {
                StarTiers.Preset.Value = preset;
            }
        }

        [Fact]
        public void GateTellsTheOpenBiomeByTheAltar()
        {
            // BiomeGate keeps its switch in a private static field, reached here through Traverse.
            // It is turned on for the test and restored afterwards.
            var enabled = Traverse.Create(typeof(BiomeGate)).Field<BepInEx.Configuration.ConfigEntry<bool>>("_enabled").Value;
            var was = enabled.Value;
            enabled.Value = true;
            // This global key marks Eikthyr's trophy as placed on the altar. The report then shows
            // tier 1, with TrophyEikthyr + and TrophyTheElder -.
            ZoneSystem.instance.SetGlobalKey("quaveto_altar_trophyeikthyr");
            try
            {
                var first = TestWorld.Printed("g3a3gate").First();
                Assert.StartsWith("QUAVETO gates: on, open up to ", first);
                Assert.Contains("(tier 1); altar: TrophyEikthyr +, TrophyTheElder -", first);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("quaveto_altar_trophyeikthyr");
                enabled.Value = was;
            }
        }

        [Fact]
        public void BonecallerComesTwentyMetresAway()
        {
            Cheats(true);
            // With the argument chief, the command needs a chieftain for the biome and fails here.
            // Without it, a Bonecaller spawns 20 m away.
            Assert.Equal("Error: no chieftain in this biome", TestWorld.Printed("g3a3bonecaller chief").Single());
            var before = Character.GetAllCharacters().ToList();
            TestWorld.Printed("g3a3bonecaller");
            var made = NewCharacters(before).Single();
            Assert.True(Bonecaller.Is(made));
            Assert.Equal(20f, Utils.DistanceXZ(Me, made.transform.position), 1);
        }

        [Fact]
        public void BossfightMakesBossesOfTwoKindsEnemies()
        {
            var eikthyr = Spawn("Eikthyr");
            var elder = Spawn("gd_king");
            // The current switch is kept and put back through the same command in finally.
            var fight = BossAbilities.BossesFight;
            Cheats(true);
            try
            {
                TestWorld.Printed("g3a3bossfight off");
                Assert.False(BaseAI.IsEnemy(eikthyr, elder));
                // The command prints the new value of BossesFight.
                Assert.Equal("QUAVETO: BossesFight = True", TestWorld.Printed("g3a3bossfight on").Single());
                Assert.True(BaseAI.IsEnemy(eikthyr, elder));
            }
            finally
            {
                TestWorld.Printed("g3a3bossfight " + (fight ? "on" : "off"));
            }
        }

        [Fact]
        public void ChiefMakesTheChieftainOfTheBiome()
        {
            Cheats(true);
            // With no land, the command lists the biomes that have chieftains. Once BlackForest
            // land is placed, it makes a Troll chieftain.
            Assert.StartsWith("Error: no chieftain here; biomes: BlackForest", TestWorld.Printed("g3a3chief").Single());
            Land(Heightmap.Biome.BlackForest);
            var before = Character.GetAllCharacters().ToList();
            Assert.Equal("QUAVETO: Troll Chieftain made", TestWorld.Printed("g3a3chief").Single());
            var made = NewCharacters(before).Single();
            Assert.Equal("Troll", Utils.GetPrefabName(made.gameObject));
            Assert.True(Chieftains.Is(made));
        }

        [Fact]
        public void FortGivesTheHammerAndFindsNoHeart()
        {
            Cheats(true);
            var inventory = Player.m_localPlayer.GetInventory();
            try
            {
                TestWorld.Printed("g3a3fort hammer");
                // Exactly one hammer must arrive, matched by its drop prefab's name.
                Assert.Equal(1, inventory.GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Fortress.HammerPrefab));
                Assert.Equal("Error: no Fortress Heart within 300 m", TestWorld.Printed("g3a3fort info").Single());
            }
            finally
            {
                inventory.GetAllItems().RemoveAll(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Fortress.HammerPrefab);
            }
        }

        [Fact]
        public void GemGivesTheNamedGemWithCheatsOn()
        {
            var inventory = Player.m_localPlayer.GetInventory();
            // The first gem in the mod's list. Its item must exist, because the check finds the
            // gem by drop prefab.
            var gem = Gems.All.First();
            Assert.NotNull(gem.Item);
            Func<ItemDrop.ItemData, bool> given = i => i.m_dropPrefab == gem.Item;
            try
            {
                // Without cheats the command gives nothing. With cheats on, a stack of 3 arrives.
                Cheats(false);
                TestWorld.Printed("g3a3gem " + gem.Id + " 3");
                Assert.DoesNotContain(inventory.GetAllItems(), i => given(i));
                Cheats(true);
                TestWorld.Printed("g3a3gem " + gem.Id + " 3");
                Assert.Equal(3, inventory.GetAllItems().Where(given).Single().m_stack);
            }
            finally
            {
                inventory.GetAllItems().RemoveAll(i => given(i));
            }
        }

        [Fact]
        public void LevelAndXpWriteTheCharactersLevel()
        {
            // Level and experience are kept as strings in the player's custom data.
            var data = Player.m_localPlayer.m_customData;
            var level = Levels.Level;
            try
            {
                TestWorld.Printed("g3a3level 2");
                Assert.Equal("2", data["quaveto_level"]);
                // Level 2 to 3 costs Need(2); what is left over stays as experience.
                TestWorld.Printed("g3a3xp " + (Levels.Need(2) + 7));
                Assert.Equal("3", data["quaveto_level"]);
                // Only the 7 beyond the cost of going from level 2 to 3 remains as experience.
                Assert.Equal("7", data["quaveto_xp"]);
            }
            finally
            {
                // The level read before the test is written back.
                TestWorld.Printed("g3a3level " + level);
            }
        }

        [Fact]
        public void PackfitMovesTheCratesOfTheNearestLox()
        {
            var live = Lox();
            try
            {
                // An argument that is not a number is rejected before anything moves.
                Assert.Equal("Error: not a number: x", TestWorld.Printed("g3a3packfit 2 x 0 1").Single());
                // The four numbers are side, down, forward and size, printed to two decimals.
                Assert.Equal("QUAVETO: Lox pack: side 2.00 down 0.50 forward 0.25 size 1.00", TestWorld.Printed("g3a3packfit 2 0.5 0.25 1").Single());
                var crate = live.GetComponentsInChildren<PackCrate>(true).First();
                // The first crate takes side as -x, down as -y and forward as +z, so 2, 0.5 and
                // 0.25 become (-2, -0.5, 0.25).
                Assert.Equal(new Vector3(-2f, -0.5f, 0.25f), crate.transform.localPosition);
            }
            finally
            {
                // The fit measured for the lox.
                TestWorld.Printed("g3a3packfit 1.64 0.78 0 0.96");
            }
        }

        [Fact]
        public void MountaiTellsWhatTheSaddledLoxDoes()
        {
            var live = Lox();
            // An untamed lox without a saddle is not reported.
            Assert.Equal("No saddled lox, Askvin or moose loaded.", TestWorld.Printed("g3a3mountai").Single());
            var beast = live.GetComponent<Character>();
            // Tamed and saddled, as the game marks it.
            beast.SetTamed(true);
            // The saddle flag is the ZDO value the game checks.
            beast.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            // The lox is now reported with its distance of 5.0 m, its owner and its rider.
            Assert.StartsWith("Lox 5.0 m: owner me, rider False", TestWorld.Printed("g3a3mountai").Single());
        }
    }
}
