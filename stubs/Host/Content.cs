// The host's part: the game's own content that the mod looks up by name. Each is a plain prefab with only the components the
// mod reads from it, a root prefab asleep as the game's assets are, and put into ZNetScene and ObjectDB
// before they wake. Names of other mods are not here. No figure of the game is copied: where a part reads a recipe of the
// game, the recipe below is a plain one of the same kind (its station, a material and the tier's idol).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Host.Content.Kind;

namespace Host
{
    internal static class Content
    {
        internal enum Kind
        {
            // Items: an ItemDrop of the item type (and the skill of a weapon).
            Resource, Trophy, Food, Ammo, Misc, Trinket, Helmet, Chest, Legs, Cape, Tool,
            Sword, Knife, Club, Sledge, Bow, Crossbow, FireStaff, BloodStaff, HealStaff,
            // Pieces: a Piece, with what makes it what it is.
            Building, Box, Station, Oven, Boat, Cart, Road, Snare, Ballista, Obliterator, Fire, Altar,
            // The world: a pickable plant, a loot chest, a crate, a tree log.
            Bush, LootChest, Crate, Log,
            // Creatures: a Humanoid with its brain and look; a beast also tames and breeds, a friend is on the players' side.
            Creature, Beast, Boss, Friend,
            // Effects, shots and the game's status effects.
            Effect, Shot, Area, Spawner, Ember, Status,
            // The ground's terrain compiler; a nest, a creature spawner, a gate, a deposit mined piece by piece and the proxy a
            // location stands on.
            Terrain, Nest, Post, Gate, Deposit, Proxy,
        }

        // Name, kind, and for some kinds what it holds: a weapon's shot, the table of a tool, the tool whose table holds a piece,
        // a plant's item, the trophy a boss stone takes, a status effect's class; wood floats.
        private static readonly (string Name, Kind Kind, string Of)[] Table =
        {
            // The materials of the mod's recipes and donors.
            ("Wood", Resource, "Floating"), ("FineWood", Resource, null), ("ElderBark", Resource, null), ("Blackwood", Resource, null),
            ("YggdrasilWood", Resource, null), ("Root", Resource, null), ("Stone", Resource, null), ("Flint", Resource, null),
            ("Resin", Resource, null), ("Coal", Resource, null), ("LeatherScraps", Resource, null), ("DeerHide", Resource, null),
            ("TrollHide", Resource, null), ("WolfPelt", Resource, null), ("WolfFang", Resource, null), ("LoxPelt", Resource, null),
            ("AskHide", Resource, null), ("MooseHide", Resource, null), ("ScaleHide", Resource, null), ("Feathers", Resource, null),
            ("CelestialFeather", Resource, null), ("Copper", Resource, null), ("CopperOre", Resource, null), ("TinOre", Resource, null),
            ("Bronze", Resource, null), ("BronzeNails", Resource, null), ("Iron", Resource, null), ("IronScrap", Resource, null),
            ("Silver", Resource, null), ("SilverOre", Resource, null), ("BlackMetal", Resource, null), ("BlackMetalScrap", Resource, null),
            ("FlametalNew", Resource, null), ("FlametalOreNew", Resource, null), ("Gold", Resource, null), ("Coins", Resource, null),
            ("Ruby", Resource, null), ("AmberPearl", Resource, null), ("Obsidian", Resource, null), ("Crystal", Resource, null),
            ("LinenThread", Resource, null), ("Needle", Resource, null), ("Guck", Resource, null), ("Ooze", Resource, null),
            ("Bloodbag", Resource, null), ("Entrails", Resource, null), ("WitheredBone", Resource, null), ("GreydwarfEye", Resource, null),
            ("FreezeGland", Resource, null), ("Carapace", Resource, null), ("Eitr", Resource, null), ("Sap", Resource, null),
            ("Softtissue", Resource, null), ("RoyalJelly", Resource, null), ("MechanicalSpring", Resource, null), ("Ice", Resource, null),
            ("SpiceForests", Resource, null), ("SpiceOceans", Resource, null), ("SpiceMountains", Resource, null),
            ("SpicePlains", Resource, null), ("SpiceMistlands", Resource, null), ("SpiceAshlands", Resource, null),
            ("SpiceDeepNorth", Resource, null), ("BarleyFlour", Resource, null), ("OatFlour", Resource, null),
            // The forge idols by biome tier, and the trinkets the class amulets are made from.
            ("Upgrader0Weapon", Resource, null), ("Upgrader0Armor", Resource, null), ("Upgrader1Weapon", Resource, null),
            ("Upgrader1Armor", Resource, null), ("Upgrader2Weapon", Resource, null), ("Upgrader2Armor", Resource, null),
            ("Upgrader3Weapon", Resource, null), ("Upgrader3Armor", Resource, null), ("Upgrader4Weapon", Resource, null),
            ("Upgrader4Armor", Resource, null), ("Upgrader5Weapon", Resource, null), ("Upgrader5Armor", Resource, null),
            ("Upgrader6Weapon", Resource, null), ("Upgrader6Armor", Resource, null), ("Upgrader7Weapon", Resource, null),
            ("Upgrader7Armor", Resource, null),
            ("TrinketIronHealth", Trinket, null), ("TrinketSilverDamage", Trinket, null), ("TrinketBronzeStamina", Trinket, null),
            ("TrinketCarapaceEitr", Trinket, null), ("TrinketBronzeHealth", Trinket, null), ("TrinketBlackStamina", Trinket, null),
            ("TrinketSilverResist", Trinket, null), ("TrinketBlackDamageHealth", Trinket, null), ("TrinketIronStamina", Trinket, null),
            // Trophies: of the beasts, the staves' recipes and the boss stones.
            ("TrophyBoar", Trophy, null), ("TrophyWolf", Trophy, null), ("TrophyLox", Trophy, null), ("TrophyAsksvin", Trophy, null),
            ("TrophyMoose", Trophy, null), ("TrophyBjorn", Trophy, null), ("TrophyDvergr", Trophy, null),
            ("TrophyCharredMelee", Trophy, null), ("TrophyCharredArcher", Trophy, null), ("TrophyEikthyr", Trophy, null),
            ("TrophyTheElder", Trophy, null), ("TrophyBonemass", Trophy, null), ("TrophyDragonQueen", Trophy, null),
            ("TrophyGoblinKing", Trophy, null), ("TrophySeekerQueen", Trophy, null), ("TrophyFader", Trophy, null),
            // Food: the beasts' food, the foods' ingredients and donors, the feasts and their dishes.
            ("RawMeat", Food, null), ("DeerMeat", Food, null), ("NeckTail", Food, null), ("WolfMeat", Food, null),
            ("LoxMeat", Food, null), ("HareMeat", Food, null), ("ChickenMeat", Food, null), ("SerpentMeat", Food, null),
            ("BugMeat", Food, null), ("AsksvinMeat", Food, null), ("VoltureMeat", Food, null), ("BonemawSerpentMeat", Food, null),
            ("MooseMeat", Food, null), ("CookedBjornMeat", Food, null), ("FishRaw", Food, null), ("ChickenEgg", Food, null),
            ("Honey", Food, null), ("Raspberry", Food, null), ("Blueberries", Food, null), ("Cloudberry", Food, null),
            ("Vineberry", Food, null), ("Lingonberry", Food, null), ("Barley", Food, null), ("Flax", Food, null),
            ("Carrot", Food, null), ("Turnip", Food, null), ("Onion", Food, null), ("Kale", Food, null), ("Poteitr", Food, null),
            ("Fiddleheadfern", Food, null), ("Mushroom", Food, null), ("MushroomYellow", Food, null), ("Dandelion", Food, null),
            ("Thistle", Food, null), ("MushroomJotunPuffs", Food, null), ("MushroomMagecap", Food, null),
            ("MushroomSmokePuff", Food, null), ("Lingondricka", Food, null), ("VikingCupcakeUncooked", Food, null),
            ("VikingCupcake", Food, null), ("Sausages", Food, null), ("CookedMeat", Food, null), ("DeerStew", Food, null),
            ("PulledBear", Food, null), ("BlackSoup", Food, null), ("SerpentStew", Food, null), ("FishCooked", Food, null),
            ("OnionSoup", Food, null), ("FishWraps", Food, null), ("LoxPie", Food, null), ("LoxPieUncooked", Food, null),
            ("WolfMeatSkewer", Food, null), ("SmokedMooseMeat", Food, null), ("TurnipStew", Food, null), ("Bread", Food, null),
            ("RoastedCrustPie", Food, null), ("RoastedCrustPieUncooked", Food, null), ("OvenPancake", Food, null),
            ("SparklingShroomshake", Food, null), ("SizzlingBerryBroth", Food, null), ("MinceMeatSauce", Food, null),
            ("BoarJerky", Food, null), ("CarrotSoup", Food, null), ("Eyescream", Food, null), ("BloodPudding", Food, null),
            ("MisthareSupreme", Food, null), ("MushroomOmelette", Food, null), ("SeekerAspic", Food, null),
            ("PiquantPie", Food, null), ("MarinatedGreens", Food, null), ("SealSoup", Food, null),
            ("OatmealLingonberryJam", Food, null), ("FishSoup", Food, null), ("FierySvinstew", Food, null),
            ("YggdrasilPorridge", Food, null),
            ("FeastMeadows", Food, null), ("FeastBlackforest", Food, null), ("FeastSwamps", Food, null), ("FeastOceans", Food, null),
            ("FeastMountains", Food, null), ("FeastPlains", Food, null), ("FeastMistlands", Food, null),
            ("FeastAshlands", Food, null), ("FeastDeepNorth", Food, null),
            ("FeastMeadows_Material", Resource, null), ("FeastBlackforest_Material", Resource, null),
            ("FeastSwamps_Material", Resource, null), ("FeastOceans_Material", Resource, null),
            ("FeastMountains_Material", Resource, null), ("FeastPlains_Material", Resource, null),
            ("FeastMistlands_Material", Resource, null), ("FeastAshlands_Material", Resource, null),
            ("FeastDeepNorth_Material", Resource, null),
            // Ammo, each with its shot.
            ("ArrowFire", Ammo, null), ("ArrowPoison", Ammo, null), ("ArrowFrost", Ammo, null), ("BoltIron", Ammo, null),
            ("BoltBone", Ammo, null), ("BoltBlackmetal", Ammo, null), ("BoltCarapace", Ammo, null), ("BoltCharred", Ammo, null),
            ("BoltBloodGold", Ammo, null), ("TurretBoltWood", Ammo, null), ("TurretBoltBone", Ammo, null), ("TurretBolt", Ammo, null),
            ("TurretBoltFlametal", Ammo, null), ("TurretBoltBloodgold", Ammo, null),
            // Weapons: the donors of the mod's own, and those whose attack or shot it reads.
            ("Bow", Bow, null), ("skeleton_bow", Bow, null), ("skeleton_bow2", Bow, null), ("CrossbowArbalest", Crossbow, null),
            ("CrossbowRipper", Crossbow, null), ("CrossbowRipperNature", Crossbow, null), ("skeleton_sword", Sword, null),
            ("skeleton_sword2", Sword, null), ("KnifeSilver", Knife, null), ("MaceSilver", Club, null),
            ("SledgeStagbreaker", Sledge, null),
            ("StaffFireball", FireStaff, "staff_fireball_projectile"), ("StaffIceShards", FireStaff, "dragon_ice_projectile"),
            ("StaffClusterbomb", FireStaff, null), ("StaffSkeleton", BloodStaff, "staff_skeleton_spawn"),
            ("StaffShield", BloodStaff, null), ("DvergerStaffHeal", HealStaff, "DvergerStaffHeal_aoe"),
            ("GoblinKing_Meteors", FireStaff, "projectile_meteor"),
            // Armor: the donors of the sets, robes, beast armor and boss gear.
            ("HelmetFlametal", Helmet, null), ("ArmorFlametalChest", Chest, null), ("ArmorFlametalLegs", Legs, null),
            ("HelmetMage_Ashlands", Helmet, null), ("ArmorMageChest_Ashlands", Chest, null), ("ArmorMageLegs_Ashlands", Legs, null),
            ("HelmetPointyHat", Helmet, null), ("HelmetMage", Helmet, null), ("ArmorMageChest", Chest, null),
            ("ArmorMageLegs", Legs, null), ("HelmetBerserkerHood", Helmet, null), ("ArmorBerserkerChest", Chest, null),
            ("ArmorBerserkerLegs", Legs, null), ("HelmetBerserkerUndead", Helmet, null), ("ArmorBerserkerUndeadChest", Chest, null),
            ("ArmorBerserkerUndeadLegs", Legs, null), ("HelmetRoot", Helmet, null), ("ArmorRootChest", Chest, null),
            ("ArmorRootLegs", Legs, null), ("CapeTrollHide", Cape, null), ("CapeWolf", Cape, null),
            // Tools with their build tables, and the saddle.
            ("Hammer", Tool, "_HammerPieceTable"), ("Hoe", Tool, "_HoePieceTable"), ("Cultivator", Tool, "_CultivatorPieceTable"),
            ("SaddleLox", Misc, null),
            // Pieces, each in its tool's table.
            ("piece_workbench", Station, "Hammer"), ("forge", Station, "Hammer"), ("piece_cauldron", Station, "Hammer"),
            ("piece_preptable", Station, "Hammer"), ("blackforge", Station, "Hammer"), ("piece_magetable", Station, "Hammer"),
            ("piece_artisanstation", Station, "Hammer"), ("piece_oven", Oven, "Hammer"), ("piece_chest_wood", Box, "Hammer"),
            ("piece_chest", Box, "Hammer"), ("piece_chest_blackmetal", Box, "Hammer"), ("guard_stone", Building, "Hammer"),
            ("sign", Building, "Hammer"), ("piece_cartographytable", Building, "Hammer"), ("piece_trap_troll", Snare, "Hammer"),
            ("piece_turret", Ballista, "Hammer"), ("incinerator", Obliterator, "Hammer"), ("fire_pit", Fire, "Hammer"),
            ("portal_wood", Building, "Hammer"), ("piece_stonecutter", Station, "Hammer"), ("Karve", Boat, "Hammer"),
            ("Raft", Boat, "Hammer"), ("VikingShip", Boat, "Hammer"), ("Cart", Cart, "Hammer"), ("mud_road_v2", Road, "Hoe"),
            ("paved_road_v2", Road, "Hoe"), ("_TerrainCompiler", Terrain, null),
            // The world: the plants the cultivator copies, the game's loot chests, the crate, a tree's log, a trap and the boss
            // stones.
            ("RaspberryBush", Bush, "Raspberry"), ("BlueberryBush", Bush, "Blueberries"), ("Pickable_Mushroom", Bush, "Mushroom"),
            ("Pickable_Mushroom_yellow", Bush, "MushroomYellow"), ("Pickable_Dandelion", Bush, "Dandelion"),
            ("Pickable_Thistle", Bush, "Thistle"), ("TreasureChest_meadows", LootChest, null),
            ("TreasureChest_forestcrypt", LootChest, "Coins"), ("TreasureChest_sunkencrypt", LootChest, "Coins"),
            ("TreasureChest_mountaincave", LootChest, null), ("TreasureChest_plains_stone", LootChest, "Coins"),
            ("TreasureChest_dvergrtower", LootChest, null), ("TreasureChest_charredfortress", LootChest, null),
            ("TreasureChest_deepnorth_village", LootChest, null), ("CargoCrate", Crate, null),
            ("PineTree_log", Log, null), ("PineTree_log_half", Log, null), ("fuling_trap", Snare, null),
            ("BossStone_Eikthyr", Altar, "TrophyEikthyr"), ("BossStone_TheElder", Altar, "TrophyTheElder"),
            ("BossStone_Bonemass", Altar, "TrophyBonemass"), ("BossStone_DragonQueen", Altar, "TrophyDragonQueen"),
            ("BossStone_Yagluth", Altar, "TrophyGoblinKing"), ("BossStone_TheQueen", Altar, "TrophySeekerQueen"),
            ("BossStone_Fader", Altar, "TrophyFader"),
            // Creatures: the beasts the beastmaster tames and the pack saddle carries, the spirits of the wild hunt, the
            // skeletons and the staves' summons, the chieftains and what they call, and the bosses.
            ("Boar", Beast, null), ("Wolf", Beast, null), ("Lox", Beast, null), ("Asksvin", Beast, null), ("Moose", Beast, null),
            ("Bjorn", Creature, null), ("Boar_spiritcaller", Creature, null), ("Wolf_spiritcaller", Creature, null),
            ("Bjorn_spiritcaller", Creature, null), ("Moose_spiritcaller", Creature, null), ("Skeleton", Creature, null),
            ("Skeleton_Poison", Creature, null), ("Skeleton_Friendly", Friend, null), ("Charred_Melee", Creature, null),
            ("Charred_Archer", Creature, null), ("Dverger", Creature, null), ("DvergerMageSupport", Creature, null),
            ("Greydwarf", Creature, null), ("Troll", Creature, null), ("Abomination", Creature, null),
            ("StoneGolem", Creature, null), ("GoblinBrute", Creature, null), ("SeekerBrute", Creature, null),
            ("FallenValkyrie", Creature, null), ("JotunWarrior", Creature, null), ("TentaRoot", Creature, null),
            ("Goblin", Creature, null), ("SeekerBrood", Creature, null), ("Draugr_Ranged", Creature, null),
            ("Eikthyr", Boss, null), ("gd_king", Boss, null), ("Bonemass", Boss, null), ("Dragon", Boss, null),
            ("GoblinKing", Boss, null), ("SeekerQueen", Boss, null), ("Fader", Boss, null),
            // Shots, areas and the spawner of the summoning staff.
            ("staff_fireball_projectile", Shot, null), ("dragon_ice_projectile", Shot, null),
            ("projectile_meteor", Shot, null), ("bronzespear_projectile", Shot, null),
            ("troll_throw_projectile", Shot, null), ("bonemass_throw_projectile", Shot, null),
            ("GoblinSpearDeepNorth_projectile", Shot, null), ("fallenvalkyrie_feather_projectile", Shot, null),
            ("bow_projectile_needle", Shot, null), ("DvergerStaffHeal_aoe", Area, null), ("bonemass_aoe", Area, null),
            ("oozebomb_explosion", Area, null), ("staff_skeleton_spawn", Spawner, null), ("Cinder", Ember, null),
            // Effects the mod plays or copies by name.
            ("vfx_StaffShield", Effect, null), ("fx_fenring_flames", Effect, null), ("projectile_beam", Effect, null),
            ("vfx_HitSparks", Effect, null), ("fx_DvergerMage_Fire_hit", Effect, null), ("sfx_StaffLightning_fire", Effect, null),
            ("sfx_staff_lightning_fire", Effect, null), ("fx_Bonemass_aoe_start", Effect, null),
            ("fx_DvergerMage_Nova_ring", Effect, null), ("fx_DvergerMage_Nova_start", Effect, null),
            ("fx_DvergerMage_Support_hit", Effect, null), ("fx_DvergerMage_Support_start", Effect, null),
            ("fx_Fader_CorpseExplosion", Effect, null), ("fx_FallenValkyrie_projectile_explosion", Effect, null),
            ("fx_GP_Activation", Effect, null), ("fx_JotunWitch_LightningBolt_Charge", Effect, null),
            ("fx_JotunWitch_LightningBolt_Explosion", Effect, null), ("fx_JotunWitch_LightningBolt_Trigger", Effect, null),
            ("fx_JotunWitch_MagicBlast_Charge", Effect, null), ("fx_StaffShield_Hit", Effect, null),
            ("fx_chainlightning_hit", Effect, null), ("fx_chainlightning_spread", Effect, null),
            ("fx_charred_firestaff_chargeup", Effect, null), ("fx_creature_tamed", Effect, null), ("fx_crit", Effect, null),
            ("fx_dynamite_explosion", Effect, null), ("fx_fenring_icenova", Effect, null),
            ("fx_fireball_staff_explosion", Effect, null), ("fx_frostcloud", Effect, null), ("fx_gdking_rootspawn", Effect, null),
            ("fx_goblinbrute_groundslam", Effect, null), ("fx_goblinking_nova_hand", Effect, null),
            ("fx_greenroots_projectile_hit", Effect, null), ("fx_iceshard_hit", Effect, null),
            ("fx_lightningstaff_charge", Effect, null), ("fx_lightningweapon_hit", Effect, null), ("fx_seeker_spawn", Effect, null),
            ("fx_shield_start", Effect, null), ("fx_sledge_demolisher_hit", Effect, null), ("fx_summon_skeleton", Effect, null),
            ("fx_summon_skeleton_spawn", Effect, null), ("sfx_Potion_health_medium", Effect, null),
            ("sfx_dragon_coldball_launch", Effect, null), ("sfx_dragon_coldbreath_start", Effect, null),
            ("sfx_dverger_fireball_rain_start", Effect, null), ("sfx_dverger_ice_aoe_start", Effect, null),
            ("sfx_goblinbrute_shout", Effect, null), ("sfx_goblinbrute_taunt", Effect, null), ("sfx_raven_teleport", Effect, null),
            ("sfx_skeleton_death", Effect, null), ("sfx_wolf_haul", Effect, null), ("vfx_ColdBall_launch", Effect, null),
            ("vfx_FlameBall_launch", Effect, null), ("vfx_HealthUpgrade", Effect, null), ("vfx_Potion_health_medium", Effect, null),
            ("vfx_blob_attack", Effect, null), ("vfx_creature_soothed", Effect, null), ("vfx_dragon_ice_hit", Effect, null),
            ("vfx_skeleton_death", Effect, null), ("vfx_sledge_hit", Effect, null), ("vfx_spawn", Effect, null),
            ("vfx_stonegolem_attack_hit", Effect, null),
            // The game's status effects the mod copies, adds or looks for, each of its class.
            ("Immobilized", Status, "SE_Stats"), ("Freezing", Status, "SE_Stats"), ("Frost", Status, "SE_Frost"),
            ("Burning", Status, "SE_Burning"), ("Poison", Status, "SE_Poison"), ("Staff_shield", Status, "SE_Shield"),
            ("Rested", Status, "SE_Rested"), ("Smoked", Status, "StatusEffect"), ("Warm", Status, "StatusEffect"),
            ("BeltStrength", Status, "SE_Stats"),
            // The world's nests, creature spawners, crypt gates, muddy scrap pile, ore deposits and location proxy: the nest and
            // spawners with the creature they spawn, a deposit with its drop.
            ("Spawner_GreydwarfNest", Nest, "Greydwarf"), ("Spawner_Skeleton", Post, "Skeleton"), ("Spawner_Goblin", Post, "Goblin"),
            ("dungeon_sunkencrypt_irongate", Gate, null), ("dungeon_forestcrypt_door", Gate, null), ("mudpile", Deposit, "IronScrap"),
            ("rock4_copper", Deposit, "CopperOre"), ("silvervein", Deposit, "SilverOre"), ("LocationProxy", Proxy, null),
        };

        // The locations [LocationReset] names, with their parts: at the entrance, and inside (an interior far above it).
        private static readonly (string Name, string Entrance, string Inside)[] Locations =
        {
            ("SunkenCrypt4", "dungeon_sunkencrypt_irongate", "Spawner_Skeleton, TreasureChest_sunkencrypt, mudpile"),
            ("Crypt2", "dungeon_forestcrypt_door", "Spawner_Skeleton, TreasureChest_forestcrypt"),
            ("Crypt3", "dungeon_forestcrypt_door", "Spawner_Skeleton, TreasureChest_forestcrypt"),
            ("Crypt4", "dungeon_forestcrypt_door", "Spawner_Skeleton, TreasureChest_forestcrypt"),
            ("GoblinCamp2", "Spawner_Goblin, TreasureChest_plains_stone", null),
            ("GoblinCamp2_1", "Spawner_Goblin, TreasureChest_plains_stone", null),
        };

        // The game's recipes that a part copies or reads: the item, its station and level, and its cost; an idol (Upgrader...)
        // is the forge's upgrade resource.
        private static readonly (string Item, string Station, int Level, string Cost)[] Recipes =
        {
            ("BoltIron", "piece_workbench", 1, "Wood:8, Iron:1, Feathers:2"),
            ("Sausages", "piece_cauldron", 2, "Entrails:4, RawMeat:1"),
            ("StaffSkeleton", "piece_magetable", 1, "YggdrasilWood:10, Eitr:10, Upgrader5Weapon:1"),
            ("StaffShield", "piece_magetable", 1, "YggdrasilWood:10, Eitr:10, Upgrader5Weapon:1"),
            ("StaffIceShards", "piece_magetable", 1, "YggdrasilWood:10, FreezeGland:10, Eitr:10, Upgrader5Weapon:1"),
            ("HelmetFlametal", "blackforge", 1, "FlametalNew:10, Upgrader6Armor:1"),
            ("ArmorFlametalChest", "blackforge", 1, "FlametalNew:10, Upgrader6Armor:1"),
            ("ArmorFlametalLegs", "blackforge", 1, "FlametalNew:10, Upgrader6Armor:1"),
            ("HelmetMage_Ashlands", "piece_magetable", 1, "LinenThread:10, Eitr:10, Upgrader6Armor:1"),
            ("ArmorMageChest_Ashlands", "piece_magetable", 1, "LinenThread:10, Eitr:10, Upgrader6Armor:1"),
            ("ArmorMageLegs_Ashlands", "piece_magetable", 1, "LinenThread:10, Eitr:10, Upgrader6Armor:1"),
            ("HelmetBerserkerHood", "piece_workbench", 2, "TrollHide:4, LeatherScraps:4, Upgrader1Armor:1"),
            ("ArmorBerserkerChest", "piece_workbench", 2, "TrollHide:4, LeatherScraps:4, Upgrader1Armor:1"),
            ("ArmorBerserkerLegs", "piece_workbench", 2, "TrollHide:4, LeatherScraps:4, Upgrader1Armor:1"),
            ("HelmetBerserkerUndead", "forge", 4, "BlackMetal:4, LinenThread:4, Upgrader4Armor:1"),
            ("ArmorBerserkerUndeadChest", "forge", 4, "BlackMetal:4, LinenThread:4, Upgrader4Armor:1"),
            ("ArmorBerserkerUndeadLegs", "forge", 4, "BlackMetal:4, LinenThread:4, Upgrader4Armor:1"),
            ("FeastMeadows_Material", "piece_preptable", 1, ""), ("FeastBlackforest_Material", "piece_preptable", 1, ""),
            ("FeastSwamps_Material", "piece_preptable", 1, ""), ("FeastOceans_Material", "piece_preptable", 1, ""),
            ("FeastMountains_Material", "piece_preptable", 1, ""), ("FeastPlains_Material", "piece_preptable", 1, ""),
            ("FeastMistlands_Material", "piece_preptable", 1, ""), ("FeastAshlands_Material", "piece_preptable", 1, ""),
            ("FeastDeepNorth_Material", "piece_preptable", 1, ""),
        };

        // The cost of the game's pieces that a part reads: the piece, the station it is built at and its cost.
        private static readonly (string Piece, string Station, string Cost)[] Costs =
        {
            ("paved_road_v2", "piece_stonecutter", "Stone:2"),
        };

        // Makes the game's prefabs and puts them into the scene's lists, which have not woken yet.
        internal static void Fill(ZNetScene scene, ObjectDB db)
        {
            var made = new Dictionary<string, GameObject>();
            foreach (var row in Table.Where(r => r.Kind < Building))
                made[row.Name] = Item(row);
            foreach (var row in Table.Where(r => r.Kind >= Building && r.Kind != Status))
                made[row.Name] = Build(row, made);
            // A weapon fires its named shot.
            foreach (var row in Table.Where(r => r.Kind < Building && r.Kind != Tool && r.Kind != Resource && r.Of != null))
            {
                var attack = made[row.Name].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                attack.m_attackType = Attack.AttackType.Projectile;
                attack.m_attackProjectile = made[row.Of];
            }
            foreach (var row in Table)
            {
                if (row.Kind == Status)
                {
                    db.m_StatusEffects.Add(MakeStatus(row.Name, row.Of));
                    continue;
                }
                if (row.Kind < Building) db.m_items.Add(made[row.Name]);
                scene.m_prefabs.Add(made[row.Name]);
            }
            // The shots of the ammo are networked objects of the scene too.
            foreach (var row in Table.Where(r => r.Kind == Ammo))
                scene.m_prefabs.Add(made[row.Name].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile);
            foreach (var recipe in Recipes) db.m_recipes.Add(Recipe(recipe, made));
            foreach (var cost in Costs)
            {
                var piece = made[cost.Piece].GetComponent<Piece>();
                piece.m_craftingStation = made[cost.Station].GetComponent<CraftingStation>();
                piece.m_resources = Requirements(cost.Cost, made);
            }
            var zones = scene.GetComponent<ZoneSystem>();
            foreach (var location in Locations)
                zones.m_locations.Add(new ZoneSystem.ZoneLocation
                {
                    m_prefabName = location.Name, m_name = location.Name, m_exteriorRadius = 20f, m_prefab = Location(location, made)
                });
            // The local player is spawned from the game's player prefab.
            scene.m_prefabs.Add(PlayerPrefab());
        }

        // A prefab of this name, asleep as the game's assets are.
        private static GameObject Asleep(string name) => Engine.Prefab(name);

        // A drop list's entry: one of this item.
        private static DropTable.DropData One(GameObject item) =>
            new DropTable.DropData { m_item = item, m_stackMin = 1, m_stackMax = 1, m_weight = 1f };

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // An item: its ItemDrop with a name token of its own, its type and, for a weapon, its skill.
        private static GameObject Item((string Name, Kind Kind, string Of) row)
        {
            var go = Asleep(row.Name);
            go.AddComponent<ZNetView>();
            // Dropped, it lies in the world as a body on the item layer.
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + row.Name.ToLowerInvariant();
            (shared.m_itemType, shared.m_skillType) = row.Kind switch
            {
                Trophy => (ItemDrop.ItemData.ItemType.Trophy, Skills.SkillType.None),
                Food => (ItemDrop.ItemData.ItemType.Consumable, Skills.SkillType.None),
                Ammo => (ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.None),
                Misc => (ItemDrop.ItemData.ItemType.Misc, Skills.SkillType.None),
                Trinket => (ItemDrop.ItemData.ItemType.Trinket, Skills.SkillType.None),
                Helmet => (ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None),
                Chest => (ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None),
                Legs => (ItemDrop.ItemData.ItemType.Legs, Skills.SkillType.None),
                Cape => (ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None),
                Tool => (ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None),
                Sword => (ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords),
                Knife => (ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives),
                Club => (ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs),
                Sledge => (ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs),
                Bow => (ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows),
                Crossbow => (ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows),
                FireStaff => (ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic),
                BloodStaff or HealStaff => (ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic),
                _ => (ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None),
            };
            // Worn armor guards (by a plain figure, not the game's); a tool builds from its table; ammo flies as a shot of its own;
            // the healing staff's hit heals over time.
            if (row.Kind == Helmet || row.Kind == Chest || row.Kind == Legs) shared.m_armor = 10f;
            // Materials, food, ammo and trophies stack (by plain figures, not the game's); gear stays single and wears out.
            shared.m_maxStackSize = row.Kind switch { Resource => 50, Food => 10, Ammo => 100, Trophy => 20, _ => 1 };
            shared.m_useDurability = row.Kind >= Helmet;
            if (row.Kind == Tool)
            {
                shared.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
                shared.m_buildPieces.name = row.Of;
            }
            // A bow or a crossbow shoots; a player's, the arrows or bolts worn with it.
            if (row.Kind == Bow || row.Kind == Crossbow) shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            // A staff casts as a projectile attack, whatever it fires.
            if (row.Kind == FireStaff || row.Kind == BloodStaff || row.Kind == HealStaff) shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            if ((row.Kind == Bow && !row.Name.StartsWith("skeleton")) || row.Name.StartsWith("Arrow")) shared.m_ammoType = "$ammo_arrows";
            if (row.Kind == Crossbow || row.Name.StartsWith("Bolt")) shared.m_ammoType = "$ammo_bolts";
            if (row.Kind == Ammo)
            {
                shared.m_attack.m_attackProjectile = Asleep(row.Name + "_projectile");
                shared.m_attack.m_attackProjectile.AddComponent<ZNetView>();
                shared.m_attack.m_attackProjectile.AddComponent<Projectile>();
            }
            if (row.Kind == HealStaff) shared.m_attackStatusEffect = ScriptableObject.CreateInstance<SE_Stats>();
            if (row.Of == "Floating") go.AddComponent<Floating>();
            return go;
        }

        // A piece, plant, chest, creature, shot or effect, with what the mod reads from it.
        private static GameObject Build((string Name, Kind Kind, string Of) row, Dictionary<string, GameObject> made)
        {
            var go = Asleep(row.Name);
            if (row.Kind != Effect && row.Kind != Spawner) go.AddComponent<ZNetView>();
            // A piece's name token: $piece_workbench for piece_workbench.
            var token = "$piece_" + (row.Name.StartsWith("piece_") ? row.Name.Substring(6) : row.Name).ToLowerInvariant();
            if (row.Kind <= Altar)
            {
                go.AddComponent<Piece>().m_name = token;
                go.AddComponent<WearNTear>();
                // A piece is built with its tool.
                if (row.Kind != Altar && row.Of != null)
                    made[row.Of].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(go);
            }
            switch (row.Kind)
            {
                case Box:
                    go.AddComponent<Container>().m_name = token;
                    // The reinforced chest's model: a piece material with a blank placeholder texture.
                    if (row.Name == "piece_chest")
                        Child(go, "model").AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader { name = "Custom/Piece" })
                            { mainTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false) };
                    break;
                case Station:
                    go.AddComponent<CraftingStation>().m_name = token;
                    break;
                case Oven:
                    go.AddComponent<CraftingStation>().m_name = token;
                    go.AddComponent<CookingStation>();
                    break;
                // The game takes no ship or cart apart.
                case Boat:
                    go.AddComponent<Ship>();
                    go.GetComponent<Piece>().m_canBeRemoved = false;
                    break;
                case Road:
                    // A ground piece, shown by its outline on the ground; placed, it smooths the ground to its height (by the
                    // 3 m circle and power 3 that the hoe's settings speak of).
                    go.GetComponent<Piece>().m_groundPiece = true;
                    Child(go, "_GhostOnly").AddComponent<CircleProjector>();
                    go.AddComponent<TerrainOp>().m_settings.m_smooth = true;
                    break;
                case Terrain:
                    go.AddComponent<TerrainComp>();
                    break;
                case Nest:
                    go.AddComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = made[row.Of] });
                    break;
                case Post:
                    go.AddComponent<CreatureSpawner>().m_creaturePrefab = made[row.Of];
                    break;
                case Gate:
                    go.AddComponent<Door>();
                    break;
                case Deposit:
                    // Four pieces, each dropping the deposit's item.
                    for (int i = 0; i < 4; i++)
                        Child(go, "piece" + i).AddComponent<BoxCollider>();
                    go.AddComponent<MineRock5>().m_dropItems.m_drops.Add(One(made[row.Of]));
                    break;
                case Proxy:
                    go.AddComponent<LocationProxy>();
                    break;
                case Snare:
                    // A snare shows armed or sprung, and hits in its area.
                    var trap = go.AddComponent<Trap>();
                    trap.m_visualArmed = Child(go, "armed");
                    trap.m_visualUnarmed = Child(go, "unarmed");
                    trap.m_AOE = Child(go, "aoe");
                    trap.m_AOE.AddComponent<Aoe>();
                    break;
                case Ballista:
                    go.AddComponent<Turret>();
                    break;
                case Obliterator:
                    // It burns what its container holds, with its lightning (an area of its own).
                    var burner = go.AddComponent<Incinerator>();
                    burner.m_container = go.AddComponent<Container>();
                    burner.m_lightingAOEs = Asleep("incinerator_lightning");
                    burner.m_lightingAOEs.AddComponent<Aoe>();
                    break;
                case Fire:
                    go.AddComponent<Fireplace>();
                    break;
                case Altar:
                    // The boss stone's item stand takes the boss's trophy.
                    var stone = go.AddComponent<BossStone>();
                    stone.m_itemStand = Child(go, "ItemStand").AddComponent<ItemStand>();
                    stone.m_itemStand.m_supportedItems.Add(made[row.Of].GetComponent<ItemDrop>());
                    break;
                case Bush:
                    go.AddComponent<BoxCollider>();
                    var bush = go.AddComponent<Pickable>();
                    bush.m_itemPrefab = made[row.Of];
                    // A berry bush hides its berries while picked, until they grow back.
                    if (row.Name.EndsWith("Bush"))
                    {
                        bush.m_hideWhenPicked = Child(go, "Berries");
                        bush.m_respawnTimeMinutes = 1f;
                    }
                    break;
                case LootChest: case Crate:
                    // A loot chest holds its default items.
                    var loot = go.AddComponent<Container>();
                    if (row.Of != null) loot.m_defaultItems.m_drops.Add(One(made[row.Of]));
                    break;
                case Cart:
                    go.AddComponent<Vagon>();
                    go.GetComponent<Piece>().m_canBeRemoved = false;
                    Child(go, "Container").AddComponent<Container>();
                    break;
                case Log:
                    var model = Child(go, "model");
                    model.AddComponent<MeshFilter>().sharedMesh =
                        new Mesh { name = row.Name, bounds = new Bounds(Vector3.zero, Vector3.one), vertexCount = 8 };
                    model.AddComponent<MeshRenderer>();
                    break;
                case Creature: case Beast: case Boss: case Friend:
                    go.AddComponent<MonsterAI>();
                    var body = go.AddComponent<Humanoid>();
                    body.m_name = "$enemy_" + row.Name.ToLowerInvariant();
                    body.m_boss = row.Kind == Boss;
                    body.m_visual = Child(go, "Visual");
                    body.m_visual.AddComponent<Animator>();
                    go.AddComponent<CharacterDrop>();
                    if (row.Kind == Friend) body.m_faction = Character.Faction.PlayerSpawned;
                    if (row.Kind == Friend || row.Kind == Beast) go.AddComponent<Tameable>();
                    if (row.Kind == Beast) go.AddComponent<Procreation>().m_offspring = go;
                    break;
                case Shot:
                    go.AddComponent<Projectile>();
                    break;
                case Area:
                    go.AddComponent<Aoe>();
                    break;
                case Spawner:
                    go.AddComponent<SpawnAbility>();
                    break;
                case Ember:
                    go.AddComponent<Cinder>();
                    break;
            }
            return go;
        }

        // A location: its parts at the entrance, 2 m apart, and those inside in an interior far above.
        private static GameObject Location((string Name, string Entrance, string Inside) row, Dictionary<string, GameObject> made)
        {
            var go = Asleep(row.Name);
            go.AddComponent<Location>();
            Parts(go, row.Entrance, made);
            if (row.Inside == null) return go;
            var inside = Child(go, "Interior");
            inside.transform.localPosition = new Vector3(0f, 5000f, 0f);
            Parts(inside, row.Inside, made);
            return go;
        }

        private static void Parts(GameObject parent, string parts, Dictionary<string, GameObject> made)
        {
            var names = parts.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                var part = UnityEngine.Object.Instantiate(made[names[i].Trim()], parent.transform);
                part.name = names[i].Trim();
                part.transform.localPosition = new Vector3(2f * i, 0f, 0f);
            }
        }

        private static StatusEffect MakeStatus(string name, string type)
        {
            var effect = (StatusEffect)ScriptableObject.CreateInstance(typeof(StatusEffect).Assembly.GetType(type));
            effect.name = name;
            effect.m_name = "$se_" + name.ToLowerInvariant();
            return effect;
        }

        // A recipe of the table, repaired where it is made.
        private static Recipe Recipe((string Item, string Station, int Level, string Cost) row, Dictionary<string, GameObject> made)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + row.Item;
            recipe.m_item = made[row.Item].GetComponent<ItemDrop>();
            recipe.m_craftingStation = made[row.Station].GetComponent<CraftingStation>();
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = row.Level;
            recipe.m_resources = Requirements(row.Cost, made);
            return recipe;
        }

        // "Item:amount, ...": half the amount again for each quality level; an idol (Upgrader...) is the forge's upgrade resource,
        // needed once.
        private static Piece.Requirement[] Requirements(string cost, Dictionary<string, GameObject> made) =>
            cost.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(part =>
            {
                var pair = part.Split(':');
                var name = pair[0].Trim();
                var idol = name.StartsWith("Upgrader", StringComparison.Ordinal);
                int amount = int.Parse(pair[1]);
                return new Piece.Requirement
                {
                    m_resItem = made[name].GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = idol ? 0 : amount / 2,
                    m_upgraderResource = idol, m_recover = !idol
                };
            }).ToArray();

        // The player prefab: its network view, body, skills and the Player, woken in that order when the game spawns it.
        private static GameObject PlayerPrefab()
        {
            var go = Asleep("Player");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<Skills>();
            go.AddComponent<Player>();
            return go;
        }
    }
}
