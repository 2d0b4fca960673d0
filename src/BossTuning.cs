/*
 * Holds per-boss tuning read from the config file and applies it to live characters. Bind creates
 * one group of settings for each boss in All and stores it in ByPrefab under every prefab name of
 * that boss. Lookups then resolve a character's prefab name to those shared settings. Other code
 * reads percent factors through the Character-based or key-based methods, and anything that is not
 * a configured wild boss gets neutral values. Harmony patches scale movement speed from the
 * prefab's own values when a character starts, and shrink incoming hits in RPC_Damage. Until Bind
 * has run, ByPrefab is empty and every lookup falls back to the neutral value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

internal static class BossTuning
{
	/// <summary>
	/// Key names the config section and is the internal boss key, En and Ru go into the setting
	/// descriptions, and every name in Prefabs maps to one shared settings object, so FrozenKing
	/// and FrozenKing_p3 are tuned together.
	/// </summary>
	private static readonly (string Key, string En, string Ru, string[] Prefabs)[] All =
	{
		("Eikthyr", "Eikthyr", "Эйктюр", ["Eikthyr"]),
		("TheElder", "The Elder", "Древний", ["gd_king"]),
		("Bonemass", "Bonemass", "Костемас", ["Bonemass"]),
		("Moder", "Moder", "Модер", ["Dragon"]),
		("Yagluth", "Yagluth", "Яглут", ["GoblinKing"]),
		("TheQueen", "The Queen", "Королева", ["SeekerQueen", "TheQueen"]),
		("Fader", "Fader", "Фейдер", ["Fader"]),
		("FrozenKing", "the Frozen King (phases 1 and 3; the ice dome stays vanilla)",
			"Ледяной король (фазы 1 и 3; ледяной купол остаётся ванильным)", ["FrozenKing", "FrozenKing_p3"])
	};

	/// <summary>
	/// Returns an empty string for a null or unknown prefab; the dictionary comparer makes the
	/// match case-insensitive.
	/// </summary>
	internal static string KeyOfPrefab(string prefab) =>
		prefab != null && ByPrefab.TryGetValue(prefab, out var entry) ? entry.Key : string.Empty;

	/// <summary>
	/// Several prefabs can share one Entries, so the linear search may meet the same entry more
	/// than once; the first match gives the answer, and an unknown key or an unbound setting yields
	/// an empty string.
	/// </summary>
	internal static string AbilitiesOf(string key)
	{
		foreach (var entry in ByPrefab.Values)
			if (entry.Key == key)
				return entry.Abilities?.Value ?? string.Empty;
		return string.Empty;
	}

	/// <summary>
	/// With which 0 the health setting is clamped to 10..5000, with 1 the damage setting the same,
	/// and any other value reads spell damage clamped to 0..1000; HealthPercent 150 gives 1.5f, and
	/// an unknown key gives 1f.
	/// </summary>
	internal static float FactorOfKey(string key, int which) // 0 hp, 1 damage, otherwise spell damage
	{
		foreach (var entry in ByPrefab.Values)
			if (entry.Key == key)
				return which == 0 ? Percent(entry.Health, 10, 5000)
					: which == 1 ? Percent(entry.Damage, 10, 5000) : Percent(entry.SpellDamage, 0, 1000);
		return 1f;
	}

	internal static void Bind(ConfigFile config)
	{
		foreach (var (key, en, ru, prefabs) in All)
		{
			// For example, key Eikthyr gives the section "Bosses.Eikthyr".
			var section = "Bosses." + key;
			var entry = new Entries
			{
				Key = key,
				Health = ConfigCategories.BindConfig(config, section,
					"HealthPercent", 100, $"EN: Health of {en}, percent, on top of the boss stars and the players online: 150 = 1.5x. Applies to a loaded boss at once. 100 = no change. RU: Здоровье босса «{ru}» в процентах, поверх звёзд боссов и игроков онлайн: 150 — в 1,5 раза больше. Загруженному боссу применяется сразу. 100 — без изменений.",
					true, 1, new AcceptableValueRange<int>(10, 5000)),
				Damage = ConfigCategories.BindConfig(config, section,
					"DamagePercent", 100, $"EN: Damage of {en}, percent, on top of the boss stars and the players online. 100 = no change. RU: Урон босса «{ru}» в процентах, поверх звёзд боссов и игроков онлайн. 100 — без изменений.",
					true, 2, new AcceptableValueRange<int>(10, 5000)),
				Loot = ConfigCategories.BindConfig(config, section,
					"LootPercent", 100, $"EN: Loot of {en}, percent, on top of Bosses/LootMultiplier (the trophy and the extra idols of BossIdols never change). 100 = no change. RU: Лут босса «{ru}» в процентах, поверх Bosses/LootMultiplier (трофей и доп. идолы из BossIdols не меняются). 100 — без изменений.",
					true, 3, new AcceptableValueRange<int>(10, 5000)),
				Speed = ConfigCategories.BindConfig(config, section,
					"SpeedPercent", 100, $"EN: Movement speed of {en} (walk, run, swim, fly), percent: 120 = 20% faster. Attacks keep their pace. 100 = vanilla. RU: Скорость передвижения босса «{ru}» (шаг, бег, плавание, полёт) в процентах: 120 — на 20% быстрее. Темп атак не меняется. 100 — ваниль.",
					true, 4, new AcceptableValueRange<int>(50, 200)),
				Resist = ConfigCategories.BindConfig(config, section,
					"ResistPercent", 0, $"EN: Percent of every hit {en} shrugs off, before armor and resistances: 20 = takes 80% damage. 0 = vanilla. RU: Сколько процентов каждого удара поглощает босс «{ru}», до брони и сопротивлений: 20 — получает 80% урона. 0 — ваниль.",
					true, 5, new AcceptableValueRange<int>(0, 90)),
				Abilities = ConfigCategories.BindConfig(config, section,
					"Abilities", DefaultAbilities.TryGetValue(key, out var def) ? def : string.Empty,
					$"EN: Spells of {en}, comma separated id:number. PoisonCocoon, Fireball and Lightning: cooldown in seconds; the boss casts each as soon as it is ready (the cooldowns start with the fight), never two within BossAbilities/CastGap. GravityField:15 = a gravity field every time the boss loses another 15% of its health. DoubleCast:120 = every 120 s the next spell comes with a second one (or the boss's own projectile or summon attack fires twice). Aspect:25 = the boss calls its own aspect once at 25% health (none for the Frozen King). Every spell is prepared for BossAbilities/ChargeSeconds first. Numbers of every spell are in [BossAbilities]. Empty = none. RU: Способности босса «{ru}» через запятую, ид:число. PoisonCocoon (ядовитый кокон), Fireball (огненный шар) и Lightning (удар молний): откат в секундах; босс применяет каждую, как только она готова (откаты начинаются с боя), но не две подряд чаще BossAbilities/CastGap. GravityField:15 — гравитационное поле каждый раз, когда босс теряет ещё 15% здоровья. DoubleCast:120 — раз в 120 с следующая способность идёт вместе со второй (или собственный снаряд или призыв босса срабатывает дважды). Aspect:25 — босс один раз призывает своего аспекта при 25% здоровья (у Ледяного короля аспекта нет). Каждую способность босс сначала готовит BossAbilities/ChargeSeconds. Числа способностей — в [BossAbilities]. Пусто — без способностей.",
					true, 6),
				SpellDamage = ConfigCategories.BindConfig(config, section,
					"SpellDamagePercent", 100, $"EN: Damage of the spells of {en} (cocoon poison, fireball blast and burn, lightning strikes), percent, on top of its DamagePercent; its aspect's spells too. 50 = half. 0 = the spells deal no damage (gravity and creatures stay). 100 = as [BossAbilities] says. RU: Урон способностей босса «{ru}» (яд кокона, взрыв и горение огненного шара, удары молний) в процентах, поверх его DamagePercent; способностей его аспекта тоже. 50 — вдвое меньше. 0 — способности без урона (гравитация и мобы остаются). 100 — как в [BossAbilities].",
					true, 7, new AcceptableValueRange<int>(0, 1000))
			};
			// Every prefab name points at the same Entries instance, so a setting change reaches
			// all phases of a boss at once.
			foreach (var prefab in prefabs)
				ByPrefab[prefab] = entry;
			// The Abilities setting is passed to Shared.Retune with the boss's FirstAbilities list
			// when one exists, then with the weight list and the chance list; both of those get ",
			// Aspect:25" appended for every boss except the Frozen King.
			if (FirstAbilities.TryGetValue(key, out var first))
				Shared.Retune(entry.Abilities, first);
			Shared.Retune(entry.Abilities, WeightAbilities + (key == "FrozenKing" ? string.Empty : ", Aspect:25"));
			Shared.Retune(entry.Abilities, ChanceAbilities + (key == "FrozenKing" ? string.Empty : ", Aspect:25"));
			// Health changes go through BiomeSettings.RefreshHealth, and speed changes are pushed
			// straight to characters already loaded; these handlers are attached once per boss
			// inside the loop.
			entry.Health.SettingChanged += (_, _) => BiomeSettings.RefreshHealth();
			entry.Speed.SettingChanged += (_, _) => ApplySpeedToLoaded();
		}
	}

	/// <summary>
	/// Null characters, players, tamed characters and prefabs missing from ByPrefab all give null,
	/// which makes every factor method below fall back to its neutral value.
	/// </summary>
	private static Entries Of(Character character) =>
		character == null || character.IsPlayer() || character.IsTamed()
		|| !ByPrefab.TryGetValue(Plugin.GetPrefabName(character.gameObject), out var entry) ? null : entry;

	/// <summary>
	/// A missing entry gives 1f; otherwise the value is clamped and divided by 100, so 250 becomes
	/// 2.5f and a spell setting of 0 becomes 0f.
	/// </summary>
	private static float Percent(ConfigEntry<int> entry, int min, int max) =>
		entry == null ? 1f : Mathf.Clamp(entry.Value, min, max) / 100f;

	internal static float HealthFactor(Character character) => Percent(Of(character)?.Health, 10, 5000);

	internal static float DamageFactor(Character character) => Percent(Of(character)?.Damage, 10, 5000);

	/// <summary>
	/// A BossCaster with a non-empty Key takes priority, so a caster whose own prefab is not a
	/// listed boss still uses the SpellDamagePercent of the boss named by that key. Otherwise the
	/// character's own prefab decides.
	/// </summary>
	internal static float SpellFactor(Character character)
	{
		var casterKey = character != null ? character.GetComponent<BossCaster>()?.Key : null;
		if (!string.IsNullOrEmpty(casterKey))
			foreach (var entry in ByPrefab.Values)
				if (entry.Key == casterKey)
					return Percent(entry.SpellDamage, 0, 1000);
		return Percent(Of(character)?.SpellDamage, 0, 1000);
	}

	internal static float LootFactor(Character character) => Percent(Of(character)?.Loot, 10, 5000);

	internal static string KeyOf(Character character) => Of(character)?.Key ?? string.Empty;

	[HarmonyPatch]
	private static class StartPatch
	{
		/// <summary>
		/// Both Start methods are patched and share one postfix.
		/// </summary>
		static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(Character), "Start");
			yield return AccessTools.Method(typeof(Humanoid), "Start");
		}

		private static void Postfix(Character __instance)
		{
			// The Count check skips the prefab lookup entirely before Bind has filled the table.
			if (__instance != null && !__instance.IsPlayer() && ByPrefab.Count > 0 && Of(__instance) != null)
				ApplySpeed(__instance);
		}
	}

	/// <summary>
	/// Speeds are always recomputed from the prefab's values, never from the current ones, so
	/// repeated calls do not compound. At 120 percent a prefab walk speed of 5 becomes 6 every
	/// time. SpeedMark records that an instance was changed, so setting 100 later restores the
	/// prefab speeds, while unmarked bosses at 100 are left untouched.
	/// </summary>
	private static void ApplySpeed(Character character)
	{
		var entry = Of(character);
		if (entry?.Speed == null)
			return;
		var percent = Mathf.Clamp(entry.Speed.Value, 50, 200);
		var marked = character.GetComponent<SpeedMark>() != null;
		if (percent == 100 && !marked)
			return;
		// Without a prefab Character to copy from, the instance keeps its current speeds.
		var prefab = PrefabOf(Plugin.GetPrefabName(character.gameObject));
		if (prefab == null)
			return;
		var factor = percent / 100f;
		character.m_walkSpeed = prefab.m_walkSpeed * factor;
		character.m_runSpeed = prefab.m_runSpeed * factor;
		character.m_speed = prefab.m_speed * factor;
		character.m_crouchSpeed = prefab.m_crouchSpeed * factor;
		character.m_swimSpeed = prefab.m_swimSpeed * factor;
		character.m_flySlowSpeed = prefab.m_flySlowSpeed * factor;
		character.m_flyFastSpeed = prefab.m_flyFastSpeed * factor;
		if (!marked)
			character.gameObject.AddComponent<SpeedMark>();
	}

	private static void ApplySpeedToLoaded()
	{
		// Runs from the Speed setting handler, so every loaded boss follows a live change.
		var all = Character.GetAllCharacters();
		if (all == null)
			return;
		foreach (var character in all)
			if (character != null && Of(character) != null)
				ApplySpeed(character);
	}

	[HarmonyPatch(typeof(Character), "RPC_Damage")]
	private static class ResistPatch
	{
		/// <summary>
		/// The prefix scales the hit before the body of RPC_Damage runs. The resist value is
		/// clamped to 0..90, so 20 multiplies the hit by 0.8 and at most 90 percent is removed;
		/// players and non-boss characters are skipped.
		/// </summary>
		private static void Prefix(Character __instance, HitData hit)
		{
			if (hit == null || __instance == null || __instance.IsPlayer())
				return;
			var entry = Of(__instance);
			var resist = entry?.Resist == null ? 0 : Mathf.Clamp(entry.Resist.Value, 0, 90);
			if (resist > 0)
				hit.ApplyModifier(1f - resist / 100f);
		}
	}

	/// <summary>
	/// One settings group per boss, shared by all of its prefab names; Key is the same key as in
	/// All.
	/// </summary>
	private sealed class Entries
	{
		internal ConfigEntry<int> Health, Damage, Loot, Speed, Resist, SpellDamage;
		internal ConfigEntry<string> Abilities;
		internal string Key;
	}
	/// <summary>
	/// Marker component that carries no data; only its presence is checked.
	/// </summary>
	private sealed class SpeedMark : MonoBehaviour;

	/// <summary>
	/// Used as the default spell list, with ", Aspect:25" added for every boss except the Frozen
	/// King.
	/// </summary>
	private const string AuthorAbilities = "PoisonCocoon:60, Fireball:90, Lightning:160, GravityField:15, DoubleCast:120";
	private const string ChanceAbilities = "PoisonCocoon:35, Fireball:20, GravityField:15, DoubleCast:10";
	private const string WeightAbilities = "PoisonCocoon:35, DoubleCast:25, Fireball:25, GravityField:10";

	/// <summary>
	/// Both tables compare names case-insensitively; PrefabCharacters caches the prefab's Character
	/// so ApplySpeed does not query ZNetScene on every call.
	/// </summary>
	private static readonly Dictionary<string, Entries> ByPrefab = new(StringComparer.OrdinalIgnoreCase);
	private static readonly Dictionary<string, Character> PrefabCharacters = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Initial values for the Abilities setting, keyed by the same keys as All.
	/// </summary>
	private static readonly Dictionary<string, string> DefaultAbilities = new()
	{
		{ "Eikthyr", AuthorAbilities + ", Aspect:25" },
		{ "TheElder", AuthorAbilities + ", Aspect:25" },
		{ "Bonemass", AuthorAbilities + ", Aspect:25" },
		{ "Moder", AuthorAbilities + ", Aspect:25" },
		{ "Yagluth", AuthorAbilities + ", Aspect:25" },
		{ "TheQueen", AuthorAbilities + ", Aspect:25" },
		{ "Fader", AuthorAbilities + ", Aspect:25" },
		{ "FrozenKing", "PoisonCocoon:60, Fireball:90, Lightning:160, GravityField:15, DoubleCast:120" }
	};

	/// <summary>
	/// Lists passed to Shared.Retune before the shared weight and chance lists.
	/// </summary>
	private static readonly Dictionary<string, string> FirstAbilities = new()
	{
		{ "Eikthyr", "GravityField:20, Aspect:25" },
		{ "TheElder", "PoisonCocoon:20, GravityField:20, Aspect:25" },
		{ "Bonemass", "PoisonCocoon:35, GravityField:20, DoubleCast:15, Aspect:25" },
		{ "Moder", "Fireball:30, DoubleCast:15, Aspect:25" },
		{ "Yagluth", "Fireball:35, GravityField:20, DoubleCast:20, Aspect:25" },
		{ "TheQueen", "PoisonCocoon:25, GravityField:25, DoubleCast:15, Aspect:25" },
		{ "Fader", "Fireball:30, GravityField:20, DoubleCast:20, Aspect:25" },
		{ "FrozenKing", "GravityField:20, DoubleCast:15" }
	};

	/// <summary>
	/// A missing or null cache entry triggers a new ZNetScene lookup, so a name cached as null
	/// while the scene was not ready is looked up again on the next call. A successful result is
	/// stored and reused.
	/// </summary>
	private static Character PrefabOf(string name)
	{
		if (!PrefabCharacters.TryGetValue(name, out var character) || character == null)
		{
			var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
			character = prefab != null ? prefab.GetComponent<Character>() : null;
			PrefabCharacters[name] = character;
		}
		return character;
	}
}
