/*
 * Moves every setting into a section named after its category and carries saved values across so
 * renaming sections loses nothing. BindConfig is the main path: it maps the section, moves any
 * matching orphaned line onto the new name, applies the author default, trims the description to
 * one language and binds through Jotunn. Descriptions are trimmed only after BindLanguage has set
 * _keep, and values are forced to defaults only while _resetting is set, from BindReset until
 * FinishReset. Tidy runs after binding to drop leftover orphaned lines and save. _older, _moved
 * and _backedUp are shared by FindSaved, Move, Backup and Tidy across the whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
	/// <summary>
	/// Files every section of the config under a numbered category ("06 Боссы | Bosses"),
	/// carries saved values over from the plain or older grouped section names, keeps only
	/// the chosen language of the descriptions and can set every setting back to its default.
	/// </summary>
	internal static class ConfigCategories
	{
		/// <summary>
		/// Used both to build grouped names and to detect them, so any section already containing
		/// it is treated as grouped.
		/// </summary>
		private const string Separator = " | ";
		/// <summary>
		/// Fallback category for sections missing from Groups; Map files them here.
		/// </summary>
		private const string OtherCategory = "23 Прочее";

		/// <summary>
		/// The constructor writes these in order, so a section listed in two groups would end up
		/// under the later one.
		/// </summary>
		private static readonly (string Category, string[] Sections)[] Groups =
		{
			("00 Общее", new[] { "Language", "Reset" }),
			("01 Сложность", new[] { "Difficulty", "Difficulty.Easy", "Difficulty.Normal", "Difficulty.Hard", "Difficulty.Unthinkable", "Idols", "Multiplayer", "Spawns" }),
			("02 Баланс", new[] { "Balance", "Balance.Gear", "BiomeGate" }),
			("03 Биомы", new[] { "Biomes", "Biomes.Meadows", "Biomes.BlackForest", "Biomes.Swamp", "Biomes.Mountain", "Biomes.Plains", "Biomes.Mistlands", "Biomes.Ashlands", "Biomes.DeepNorth", "Biomes.Ocean" }),
			("04 Погода", new[] { "Weather", "Weather.Freezing", "Weather.Frostbite", "Weather.Heat", "Weather.AshRain", "Weather.Thunderstorm", "Weather.FineDay" }),
			("05 Особые мобы", new[] { "Affixes", "Affixes.Explosive", "Affixes.Poisonous", "Affixes.Armored", "Affixes.Magic", "Affixes.Frost", "Affixes.Bloody", "Affixes.Splitting", "Affixes.Suffix.Berserk", "Affixes.Suffix.Necromancer" }),
			("06 Боссы", new[] { "Bosses", "BossIdols", "BossGems", "Bosses.Eikthyr", "Bosses.TheElder", "Bosses.Bonemass", "Bosses.Moder", "Bosses.Yagluth", "Bosses.TheQueen", "Bosses.Fader", "Bosses.FrozenKing", "BossAbilities" }),
			("07 Вожаки", new[] { "Chieftains", "Bonecaller", "Chieftains.BlackForest", "Chieftains.Swamp", "Chieftains.Mountain", "Chieftains.Plains", "Chieftains.Mistlands", "Chieftains.Ashlands", "Chieftains.DeepNorth" }),
			("08 Уровни и древо", new[] { "Levels", "Levels.Tree", "Abilities", "Abilities.Recipes", "Talents" }),
			("09 Мечник", new[] { "Abilities.Swordsman", "Talents.Swordsman" }),
			("10 Арбалетчик", new[] { "Abilities.Crossbowman", "Talents.Crossbowman" }),
			("11 Лучник", new[] { "Abilities.Archer", "Talents.Archer" }),
			("12 Маг", new[] { "Abilities.Mage" }),
			("13 Копьеносец", new[] { "Abilities.Spearman" }),
			("14 Танк", new[] { "Abilities.Tank", "Talents.Tank" }),
			("15 Жрец Бальдра", new[] { "Abilities.Priest" }),
			("16 Некромант", new[] { "Abilities.Necromancer" }),
			("17 Повелитель зверей", new[] { "Abilities.Beastmaster", "Talents.Beastmaster", "Beastmaster", "Beastmaster.Food" }),
			("18 Оружие и броня", new[] { "Crossbows", "Bolts", "HeavyCrossbow", "DeathBolt", "ArcherStaff", "NecromancyStaff", "DvergrStaff", "HealerStaff", "Summons", "CrossbowArmor", "BloodMageArmor", "BossGear", "MageRobes", "MageRobes.BlackForest", "MageRobes.Swamp", "MageRobes.Mountains", "MageRobes.Plains", "BeastArmor", "BeastArmor.BlackForest", "BeastArmor.Plains", "Ballista" }),
			("19 Кузница и крафт", new[] { "ForgeOfPotential", "WorkbenchIdols", "Gems", "Obliterator", "CraftTabs", "CraftFromChests", "SharedChests", "CraftingStations", "FineWoodChest", "AutoSupply" }),
			("20 Еда", new[] { "Food", "Foods", "Feasts", "Feasts.Meadows", "Feasts.BlackForest", "Feasts.Swamp", "Feasts.Ocean", "Feasts.Mountains", "Feasts.Plains", "Feasts.Mistlands", "Feasts.Ashlands", "Feasts.DeepNorth", "Rested" }),
			("21 Мир", new[] { "Time", "Raids", "Raids.Special", "LocationReset", "Fortress", "Fortress.Loot", "Fortress.Spawn", "OdinEvents", "MineCollapse", "MineRegrow", "Roads", "Hoe", "RoadTool", "MapExplore", "Plantables", "PlantRow" }),
			("22 QoL", new[] { "Player", "Pockets", "Stacks", "BulkActions", "HoverTimers", "Hud", "DroppedItems", "DeathPenalty", "Building", "Fires", "Windmill", "Vehicles", "Sailing" }),
			(OtherCategory, new[] { "Achievements", "Chronicle", "Compatibility" })
		};

		/// <summary>
		/// Plain section to full grouped name; ordinal, so section names must match case exactly.
		/// </summary>
		private static readonly Dictionary<string, string> Grouped = new Dictionary<string, string>(StringComparer.Ordinal);
		/// <summary>
		/// Read through reflection; may be null, which Orphans turns into a null result.
		/// </summary>
		private static readonly PropertyInfo OrphansProperty = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
		/// <summary>
		/// A tag counts only at the start or after whitespace, and the match also takes the spaces
		/// after the colon.
		/// </summary>
		private static readonly Regex EnTag = new Regex("(^|\\s)EN:\\s*");
		private static readonly Regex RuTag = new Regex("(^|\\s)RU:\\s*");

		/// <summary>
		/// Set on the first Backup call even if the copy fails, so the copy is tried at most once
		/// per run.
		/// </summary>
		private static bool _backedUp;
		private static int _moved;
		/// <summary>
		/// Lazily built index of orphans under outdated category prefixes, keyed by plain section
		/// and key; Tidy clears it.
		/// </summary>
		private static Dictionary<(string, string), ConfigDefinition> _older;
		private static ConfigEntry<DescriptionLanguage> _language;
		/// <summary>
		/// "RU", "EN", or null to keep both languages.
		/// </summary>
		private static string _keep;
		private static ConfigEntry<bool> _reset;
		/// <summary>
		/// True during a reset requested at startup; BindConfig then forces each newly bound entry
		/// to its default.
		/// </summary>
		private static bool _resetting;
		private static int _resetCount;

		static ConfigCategories()
		{
			foreach (var group in Groups)
			{
				var category = group.Category;
				foreach (var section in group.Sections)
					Grouped[section] = category + Separator + section;
			}
		}

		/// <summary>
		/// Example: "Bosses" gives "06 Боссы | Bosses", an unlisted "Foo" gives "23 Прочее | Foo",
		/// and null, empty or already grouped names come back unchanged.
		/// </summary>
		internal static string Map(string section)
		{
			if (string.IsNullOrEmpty(section) || section.Contains(Separator)) return section;
			if (!Grouped.TryGetValue(section, out var grouped)) return OtherCategory + Separator + section;
			return grouped;
		}

		/// <summary>
		/// Drops everything up to the first separator: "06 Боссы | Bosses" gives "Bosses"; null
		/// stays null.
		/// </summary>
		internal static string Plain(string section)
		{
			var index = section?.IndexOf(Separator, StringComparison.Ordinal) ?? -1;
			if (index < 0) return section;
			return section.Substring(index + Separator.Length);
		}

		/// <summary>
		/// Returns the live dictionary, so removing or adding keys here changes what ConfigFile
		/// keeps and saves.
		/// </summary>
		private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
		{
			try
			{
				return OrphansProperty?.GetValue(config) as Dictionary<ConfigDefinition, string>;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// True for a prefix that Map would not produce today, e.g. "05 Боссы | Bosses" where Map
		/// now gives "06 Боссы | Bosses".
		/// </summary>
		private static bool IsOlderGrouped(string section)
		{
			return section != null && section.Contains(Separator) && Map(Plain(section)) != section;
		}

		/// <summary>
		/// Tries the plain name first, then an outdated grouped name. The index is built once from
		/// the orphans present at the first miss; if two old sections share a plain name and key,
		/// the last one enumerated wins, and the second ContainsKey check drops entries removed
		/// since.
		/// </summary>
		private static ConfigDefinition FindSaved(Dictionary<ConfigDefinition, string> orphans, string plain, string key)
		{
			var definition = new ConfigDefinition(plain, key);
			if (orphans.ContainsKey(definition)) return definition;
			if (_older == null)
			{
				_older = new Dictionary<(string, string), ConfigDefinition>();
				foreach (var orphan in orphans.Keys)
				{
					if (IsOlderGrouped(orphan.Section))
						_older[(Plain(orphan.Section), orphan.Key)] = orphan;
				}
			}
			if (!_older.TryGetValue((plain, key), out var older) || !orphans.ContainsKey(older)) return null;
			return older;
		}

		public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null, Action<ConfigEntryBase> customDrawer = null, ConfigurationManagerAttributes configAttributes = null)
		{
			var grouped = Map(section);
			// Runs before the bind so the value moved into the orphans under the grouped name is
			// there when the entry is bound.
			Move(config, section, key, grouped, key);
			// The author default replaces the caller's default and is looked up under the plain
			// section name.
			if (AuthorDefaults.TryGet<T>(Plain(section), key, acceptableValues, out var authorDefault))
				defaultValue = authorDefault;
			var entry = Jotunn.Extensions.ConfigFileExtensions.BindConfig(config, grouped, key, defaultValue, Localize(description), synced, order, acceptableValues, customDrawer, configAttributes);
			// The casts compare references, so the reset and language entries keep their values;
			// only entries that actually differ are counted.
			if (_resetting && (object)entry != _reset && (object)entry != _language
				&& !EqualityComparer<T>.Default.Equals(entry.Value, (T)entry.DefaultValue))
			{
				entry.Value = (T)entry.DefaultValue;
				_resetCount++;
			}
			return entry;
		}

		internal static void BindLanguage(ConfigFile config)
		{
			// Not synced, and bound through BindConfig, so it is itself grouped and moved like any
			// setting.
			_language = BindConfig(config, "Language", "Language", DescriptionLanguage.Auto,
				"EN: Language of the descriptions in this file. Auto = the game's language (Russian gives RU, any other EN), RU = Russian only, EN = English only, Both = both, as before. Takes effect at the next start of the game or server. Only the descriptions change: the sections, keys and values stay the same. RU: Язык описаний в этом файле. Auto = язык игры (русский даёт RU, любой другой EN), RU = только русский, EN = только английский, Both = оба, как раньше. Действует со следующего запуска игры или сервера. Меняются только описания: секции, ключи и значения остаются прежними.",
				false, 1);
			// Descriptions bound before this line stay in both languages, since Localize leaves
			// them whole while _keep is null.
			_keep = Resolve(_language.Value);
			Shared.Log.LogInfo("QUAVETO: config descriptions in " + (_keep ?? "EN+RU") + " ([Language] " + _language.Value + ").");
		}

		private static string Resolve(DescriptionLanguage language)
		{
			switch (language)
			{
				case DescriptionLanguage.RU:
					return "RU";
				case DescriptionLanguage.EN:
					return "EN";
				case DescriptionLanguage.Both:
					return null;
				default:
					var gameLanguage = "";
					try
					{
						// The game's stored language name, trimmed of null characters and spaces;
						// any failure leaves it empty.
						gameLanguage = (PlayerPrefs.GetString("language", "") ?? "").Trim('\0', ' ');
					}
					catch (Exception)
					{
					}
					if (gameLanguage.Length > 0)
						return gameLanguage.Equals("Russian", StringComparison.OrdinalIgnoreCase) ? "RU" : "EN";
					// With no stored game language, the UI culture decides: "ru" gives RU,
					// anything else EN.
					return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "RU" : "EN";
			}
		}

		/// <summary>
		/// Needs both tags with RU after EN, otherwise the text is returned whole. Example "EN: a
		/// RU: b": the EN match ends at 4 and the RU match " RU: " starts at 5, so RU keeps "b" and
		/// EN keeps the substring from 4 of length 1, "a".
		/// </summary>
		private static string Localize(string description)
		{
			if (_keep == null || string.IsNullOrEmpty(description)) return description;
			var en = EnTag.Match(description);
			var ru = RuTag.Match(description);
			if (!en.Success || !ru.Success || ru.Index <= en.Index) return description;
			var enStart = en.Index + en.Length;
			if (_keep == "RU") return description.Substring(ru.Index + ru.Length).Trim();
			return description.Substring(enStart, ru.Index - enStart).Trim();
		}

		internal static void BindReset(ConfigFile config)
		{
			_reset = BindConfig(config, "Reset", "ResetAllToDefaults", false,
				"EN: Set everything to default: true, then start the game or the server — every QUAVETO setting takes its default (the author's config of this version) and this turns back to false. Also works in a running game. The old file is kept as quaveto.quaveto.cfg.before-reset. RU: Выставить все по умолчанию: true и запустить игру или сервер — все настройки QUAVETO встанут по умолчанию (текущий конфиг автора этой версии), после чего здесь снова false. Работает и в запущенной игре. Старый файл сохраняется как quaveto.quaveto.cfg.before-reset.",
				false, 1);
			// A reset found at startup backs up the file and forces defaults only on entries bound
			// after this call; FinishReset ends it.
			if (_reset.Value)
			{
				CopyBeforeReset(config);
				_resetting = true;
			}
			// A change at runtime schedules ResetNow through the plugin's coroutine; with no
			// plugin instance nothing happens.
			_reset.SettingChanged += (sender, args) =>
			{
				if (_reset.Value && !_resetting && Plugin.Instance != null)
					Plugin.Instance.StartCoroutine(ResetNextFrame(config));
			};
		}

		/// <summary>
		/// Waits one frame so ResetNow runs outside the SettingChanged callback.
		/// </summary>
		private static IEnumerator ResetNextFrame(ConfigFile config)
		{
			yield return null;
			ResetNow(config);
		}

		internal static void FinishReset()
		{
			if (!_resetting) return;
			// Cleared before _reset is set to false, and the handler then sees a false value, so
			// no runtime reset is scheduled.
			_resetting = false;
			_reset.Value = false;
			Shared.Log.LogInfo(string.Format("QUAVETO: every setting set to its default ({0} changed).", _resetCount));
		}

		/// <summary>
		/// Saving per set is turned off so that resetting many entries writes the file once, at the
		/// end; the finally block restores the caller's setting even if the loop throws.
		/// </summary>
		private static void ResetNow(ConfigFile config)
		{
			if (_resetting || _reset == null || !_reset.Value) return;
			CopyBeforeReset(config);
			var saveOnSet = config.SaveOnConfigSet;
			config.SaveOnConfigSet = false;
			var changed = 0;
			try
			{
				// Iterates a snapshot of the keys rather than the live collection.
				foreach (var definition in new List<ConfigDefinition>(config.Keys))
				{
					var entry = config[definition];
					// Values are compared boxed, so value-equal defaults are skipped and not
					// counted.
					if (entry == null || entry == _reset || entry == _language || Equals(entry.BoxedValue, entry.DefaultValue)) continue;
					// One entry that refuses its default is logged and skipped, and the loop goes
					// on.
					try
					{
						entry.BoxedValue = entry.DefaultValue;
						changed++;
					}
					catch (Exception error)
					{
						Shared.Log.LogWarning("QUAVETO: could not reset [" + definition.Section + "] " + definition.Key + ": " + error.Message);
					}
				}
				_reset.Value = false;
			}
			finally
			{
				config.SaveOnConfigSet = saveOnSet;
			}
			config.Save();
			Shared.Log.LogInfo(string.Format("QUAVETO: every setting set to its default ({0} changed).", changed));
		}

		private static void CopyBeforeReset(ConfigFile config)
		{
			try
			{
				var path = config.ConfigFilePath;
				// Overwrites any copy left by an earlier reset.
				if (File.Exists(path)) File.Copy(path, path + ".before-reset", true);
			}
			catch (Exception error)
			{
				Shared.Log.LogWarning("QUAVETO: could not copy the config before the reset: " + error.Message);
			}
		}

		/// <summary>
		/// Both section names may be plain or grouped, since each is reduced with Plain first. Call
		/// it before the new key is bound: Move drops the value if the target is already bound.
		/// </summary>
		internal static void MoveKey(this ConfigFile config, string oldSection, string oldKey, string newSection, string newKey)
		{
			Move(config, Plain(oldSection), oldKey, Map(Plain(newSection)), newKey);
		}

		/// <summary>
		/// The saved line is always removed, but it lands on the target only when neither an orphan
		/// nor a bound entry exists there, so a value already under the new name wins.
		/// </summary>
		private static void Move(ConfigFile config, string plain, string key, string grouped, string newKey)
		{
			var orphans = Orphans(config);
			if (orphans == null) return;
			var saved = FindSaved(orphans, plain, key);
			var target = new ConfigDefinition(grouped, newKey);
			if (saved == null || saved.Equals(target)) return;
			Backup(config);
			var value = orphans[saved];
			orphans.Remove(saved);
			if (!orphans.ContainsKey(target) && !config.ContainsKey(target))
			{
				orphans[target] = value;
				_moved++;
			}
		}

		private static void Backup(ConfigFile config)
		{
			if (_backedUp) return;
			_backedUp = true;
			try
			{
				var path = config.ConfigFilePath;
				var backup = path + ".before-2.0.70";
				// An existing copy is never overwritten, so the earliest pre-move file is kept.
				if (File.Exists(path) && !File.Exists(backup))
				{
					File.Copy(path, backup);
					Shared.Log.LogInfo("QUAVETO: the config changes (sections renamed or old lines removed); the old file is kept as " + Path.GetFileName(backup) + ".");
				}
			}
			catch (Exception error)
			{
				Shared.Log.LogWarning("QUAVETO: could not copy the config before moving its sections: " + error.Message);
			}
		}

		/// <summary>
		/// Checks the grouped name first, then the plain and outdated grouped names through
		/// FindSaved.
		/// </summary>
		internal static bool HasSaved(ConfigFile config, string section, string key)
		{
			var orphans = Orphans(config);
			return orphans != null && (orphans.ContainsKey(new ConfigDefinition(Map(section), key)) || FindSaved(orphans, Plain(section), key) != null);
		}

		/// <summary>
		/// Every orphan still left is removed. Only lines under a current category prefix are
		/// logged as unknown settings; plain or outdated grouped leftovers go silently. The file is
		/// saved only when a line was removed or a value moved, and the removed count covers all of
		/// them.
		/// </summary>
		internal static void Tidy(ConfigFile config)
		{
			try
			{
				var orphans = Orphans(config);
				if (orphans == null) return;
				var removed = new List<ConfigDefinition>();
				var unknown = new List<string>();
				foreach (var orphan in orphans.Keys)
				{
					removed.Add(orphan);
					if (orphan.Section.Contains(Separator) && !IsOlderGrouped(orphan.Section))
						unknown.Add("[" + Plain(orphan.Section) + "] " + orphan.Key);
				}
				if (unknown.Count > 0)
				{
					Backup(config);
					Shared.Log.LogInfo("QUAVETO: config lines of settings the mod no longer has removed: " + string.Join(", ", unknown) + ".");
				}
				foreach (var definition in removed)
					orphans.Remove(definition);
				_older = null;
				if (removed.Count > 0 || _moved > 0)
				{
					config.Save();
					Shared.Log.LogInfo(string.Format("QUAVETO: config grouped by category ({0} saved values moved, {1} unused lines removed).", _moved, removed.Count));
				}
			}
			catch (Exception error)
			{
				Shared.Log.LogWarning("QUAVETO: could not tidy the grouped config: " + error.Message);
			}
		}

		/// <summary>
		/// Stored in the config by name; Auto defers to Resolve's game-language check.
		/// </summary>
		internal enum DescriptionLanguage
		{
			Auto = 0,
			RU = 1,
			EN = 2,
			Both = 3
		}
	}
}
