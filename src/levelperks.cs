using System;
using System.Collections.Generic;

using HarmonyLib;

using UnityEngine;

namespace QUAVETO
{
    internal static class LevelPerks
    {
        private static readonly HashSet<int> Cold = new()
        {
            "Cold".GetStableHashCode(),
            "Freezing".GetStableHashCode(),
            "SE_QUAVETO_Frostbite".GetStableHashCode()
        };
        private static readonly int WetHash = "Wet".GetStableHashCode();
        private static readonly HashSet<int> HeatAsh = new()
        {
            "SE_QUAVETO_Heat".GetStableHashCode(),
            "SE_QUAVETO_AshRain".GetStableHashCode()
        };
        private static readonly HashSet<Skills.SkillType> Melee = new()
        {
            Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs,
            Skills.SkillType.Knives, Skills.SkillType.Polearms, Skills.SkillType.Spears,
            Skills.SkillType.Unarmed
        };
        private static readonly HashSet<string> Ores = new(StringComparer.Ordinal)
        {
            "Stone", "Flint", "CopperOre", "TinOre", "CopperScrap", "IronScrap", "IronOre",
            "SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew", "Obsidian",
            "Grausten", "BronzeScrap"
        };
        private static readonly HashSet<string> MetalOres = new(StringComparer.Ordinal)
        {
            "CopperOre", "TinOre", "CopperScrap", "IronScrap", "IronOre", "SilverOre",
            "BlackMetalScrap", "FlametalOre", "FlametalOreNew", "BronzeScrap"
        };
        private static readonly Dictionary<string, bool> OreDeposits = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, bool> RockDeposits = new(StringComparer.Ordinal);
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedRef = Shared.FieldRef<Pickable, bool>("m_picked");
        private static readonly AccessTools.FieldRef<StatusEffect, float> TimeRef = Shared.FieldRef<StatusEffect, float>("m_time");
        private static readonly AccessTools.FieldRef<Player, float> RegenTimerRef = Shared.FieldRef<Player, float>("m_foodRegenTimer");
        private static readonly AccessTools.FieldRef<MineRock, Collider[]> RockAreasRef = Shared.FieldRef<MineRock, Collider[]>("m_hitAreas");
        private static readonly AccessTools.FieldRef<MineRock, ZNetView> RockViewRef = Shared.FieldRef<MineRock, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MineRock5, ZNetView> VeinViewRef = Shared.FieldRef<MineRock5, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MineRock5, bool> VeinGoneRef = Shared.FieldRef<MineRock5, bool>("m_allDestroyed");
        private static readonly Func<MineRock5, Collider, int> VeinAreaIndex =
            Shared.BindMethod<Func<MineRock5, Collider, int>>(AccessTools.Method(typeof(MineRock5), "GetAreaIndex"));
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharacterRef = Shared.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimAnimatorRef = Shared.FieldRef<CharacterAnimEvent, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestRef = Shared.FieldRef<Humanoid, ItemDrop.ItemData>("m_chestItem");
        /// <summary>
        /// Shared buffer for the non-allocating overlap queries; at most 64 colliders are seen per
        /// query.
        /// </summary>
        private static readonly Collider[] Nearby = new Collider[64];
        private static readonly int FrostbiteHash = "SE_QUAVETO_Frostbite".GetStableHashCode();
        private static float OreRadius => LevelTree.OreRadius;
        private static float SpringHeal => LevelTree.SpringHeal;
        private static float BurdenShare => LevelTree.BurdenShare;
        private static float ThriftShare => LevelTree.ThriftShare;

        private static bool Local(Character character) =>
            character != null && character == Player.m_localPlayer && Levels.Enabled;

        internal static float FireGivenFactor => Levels.Enabled ? 1f + Levels.Value("u1") / 100f : 1f;

        internal static float FireTakenFactor(Character character) =>
            Local(character) ? 1f - Mathf.Clamp01(Levels.Value("u2") / 100f) : 1f;

        internal static float ColdTakenFactor(Character character) =>
            Local(character) ? 1f - Mathf.Clamp01(Levels.Value("n2") / 100f) : 1f;

        private static bool IsMySummon(Character character)
        {
            if (character == null || Player.m_localPlayer == null || !character.IsTamed())
                return false;
            var tame = character.GetComponent<Tameable>();
            // A positive unsummon distance marks a summon, as opposed to an ordinary tame.
            return tame != null && tame.m_unsummonDistance > 0f
                && Shared.SummonOwner(tame) == Player.m_localPlayer;
        }

        private static bool IsMyPet(Character character) =>
            IsMySummon(character) && !BeastTaming.Boosted(character);

        private static float StaminaUseFactor(Character character, bool movement)
        {
            var player = character as Player;
            var factor = movement ? 1f - Levels.Value("j2") / 100f : 1f;
            if (player != null && Levels.Has("n3") && InCold(player))
                factor *= 1f - Levels.Value("n3") / 100f;
            // Both cuts multiply, so large ranks could push the factor below zero; it is floored
            // at 0 so stamina use never turns into a gain.
            return Mathf.Max(0f, factor);
        }

        private static bool InCold(Player player)
        {
            var effects = player.GetSEMan();
            return effects != null && (effects.HaveStatusEffect(SEMan.s_statusEffectCold)
                || effects.HaveStatusEffect(SEMan.s_statusEffectFreezing)
                || effects.HaveStatusEffect(FrostbiteHash)
                || EnvMan.IsCold() || EnvMan.IsFreezing());
        }

        private static float PenaltyCut(StatusEffect effect)
        {
            if (effect == null || !Local(effect.m_character))
                return 0f;
            var hash = effect.NameHash();
            if (Cold.Contains(hash))
                return Levels.Value("n2") / 100f;
            if (hash == WetHash)
                return Levels.Value("m4") / 100f;
            return !HeatAsh.Contains(hash) ? 0f : Levels.Value("u3") / 100f;
        }

        private static bool IsMagic(ItemDrop.ItemData weapon) =>
            weapon?.m_shared != null && (weapon.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                || weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic);

        private static void MinersEye(HitData hit, Component target, int minTier, DropTable drops)
        {
            var pick = hit != null && hit.m_skill == Skills.SkillType.Pickaxes && hit.m_damage.m_pickaxe > 0f;
            var axe = hit != null && hit.m_skill == Skills.SkillType.Axes && hit.m_damage.m_chop > 0f;
            if (!(pick || axe) || target == null || drops?.m_drops == null
                || hit.m_toolTier < minTier || !Local(hit.GetAttacker())
                || !Levels.Has("s2") || UnityEngine.Random.value >= Levels.Value("s2") / 100f)
                return;
            var candidates = new List<GameObject>();
            var wantMetal = false;
            foreach (var drop in drops.m_drops)
            {
                var name = drop.m_item != null ? drop.m_item.name : null;
                // Skips duplicates, so an item listed twice in the drop table does not weigh the
                // pick.
                if (name == null || candidates.Contains(drop.m_item))
                    continue;
                if (pick ? !Ores.Contains(name) : !IsWood(name))
                    continue;
                // Metal ores take priority. The first metal drop clears any stone gathered so far,
                // after which non-metal entries are skipped, so a mixed deposit only rolls a metal
                // bonus.
                if (pick && MetalOres.Contains(name) != wantMetal)
                {
                    if (wantMetal) continue;
                    wantMetal = true;
                    candidates.Clear();
                }
                candidates.Add(drop.m_item);
            }
            if (candidates.Count == 0)
                return;
            var item = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            var offset = UnityEngine.Random.insideUnitCircle * 0.3f;
            var position = hit.m_point + new Vector3(offset.x, 0.5f, offset.y);
            UnityEngine.Object.Instantiate(item, position,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            DamageText.instance?.ShowText(DamageText.TextType.Bonus, position, "+1", true);
        }

        private static bool IsWood(string name) =>
            name.IndexOf("Wood", StringComparison.Ordinal) >= 0 || name == "RoundLog" || name == "ElderBark";

        /// <summary>
        /// `_digging` stops the splash damage dealt by MudPatch from splashing again, which would
        /// otherwise recurse.
        /// </summary>
        private static bool OreHit(HitData hit, Component deposit, DropTable drops) =>
            !_digging && hit != null && deposit != null && hit.m_skill == Skills.SkillType.Pickaxes
            && Local(hit.GetAttacker()) && Levels.Has("sk") && IsRockDeposit(deposit, drops);

        /// <summary>
        /// Results are cached per prefab name on first sight, so later changes to a prefab's drop
        /// table are not picked up.
        /// </summary>
        private static bool IsRockDeposit(Component deposit, DropTable drops)
        {
            var name = Utils.GetPrefabName(deposit.gameObject);
            if (!RockDeposits.TryGetValue(name, out var value))
            {
                value = false;
                if (drops?.m_drops != null)
                    foreach (var drop in drops.m_drops)
                        value |= drop.m_item != null && Ores.Contains(drop.m_item.name);
                RockDeposits[name] = value;
            }
            return value;
        }

        private static HitData Share(HitData hit)
        {
            var share = hit.Clone();
            share.ApplyModifier(LevelTree.OreShare);
            // The radius is zeroed so the shared hit does not spread again as an area hit.
            share.m_radius = 0f;
            return share;
        }

        private static int _rockMask;
        /// <summary>
        /// A zero mask stands for "not yet computed"; the layer lookup is done lazily on first use.
        /// </summary>
        private static int RockMask =>
            _rockMask == 0 ? _rockMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain") : _rockMask;

        internal static bool IsOreDeposit(Component deposit, DropTable drops)
        {
            if (deposit == null)
                return false;
            var name = Utils.GetPrefabName(deposit.gameObject);
            if (!OreDeposits.TryGetValue(name, out var value))
            {
                value = false;
                if (drops?.m_drops != null)
                    foreach (var drop in drops.m_drops)
                        value |= drop.m_item != null && MetalOres.Contains(drop.m_item.name);
                OreDeposits[name] = value;
            }
            return value;
        }

        private static float _helHaste = 1f;
        private static float _helHasteAt = -1f;

        private static float HelHaste
        {
            get
            {
                // Refreshed at most once a second, since it is read every fixed update for each
                // animating character.
                if (Time.time >= _helHasteAt)
                {
                    _helHasteAt = Time.time + 1f;
                    _helHaste = Levels.Enabled && Player.m_localPlayer != null
                        ? 1f + Mathf.Max(0f, Levels.Value("h3")) / 100f
                        : 1f;
                }
                return _helHaste;
            }
        }

        private static float HasteOf(Character character)
        {
            // Only tamed non-player characters owned by this client are sped up, because only the
            // owner drives their animation.
            if (character == null || character is Player || !character.IsTamed() || !character.IsOwner())
                return 1f;
            if (BeastTaming.Boosted(character))
                return 1f + BeastTaming.TamerHel(character) / 100f;
            return !IsMySummon(character) ? 1f : HelHaste;
        }

        private static float _flameReady;
        private static float _breathReady;
        private static float _gatesReady;
        private static float _invulnerableUntil;

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class MaxValuesPatch
        {
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!Local(__instance)) return;
                hp += Levels.Value("j3");
                stamina += Levels.Value("j1");
                eitr += Levels.Value("f1");
            }
        }

        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        private static class CarryPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!Local(__instance)) return;
                __result += Levels.Value("m1");
                if (!Levels.Has("jk")) return;
                foreach (var item in __instance.GetInventory().GetEquippedItems())
                {
                    var stats = item?.m_shared?.m_equipStatusEffect as SE_Stats;
                    if (stats != null && stats.m_addMaxCarryWeight > 0f)
                        __result += stats.m_addMaxCarryWeight * BurdenShare;
                }
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        private static class StaminaRegenPatch
        {
            private static void Postfix(Character ___m_character, ref float staminaMultiplier)
            {
                if (Local(___m_character)) staminaMultiplier *= 1f + Levels.Value("m2") / 100f;
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
        private static class EitrRegenPatch
        {
            private static void Postfix(Character ___m_character, ref float eitrMultiplier)
            {
                if (Local(___m_character)) eitrMultiplier *= 1f + Levels.Value("f2") / 100f;
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
        private static class RunDrainPatch
        {
            private static void Postfix(Character ___m_character, ref float drain)
            {
                if (Local(___m_character)) drain *= StaminaUseFactor(___m_character, true);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyJumpStaminaUsage")]
        private static class JumpPatch
        {
            private static void Postfix(Character ___m_character, ref float staminaUse)
            {
                if (Local(___m_character)) staminaUse *= StaminaUseFactor(___m_character, true);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
        private static class AttackStaminaPatch
        {
            private static void Postfix(Character ___m_character, ref float staminaUse)
            {
                if (Local(___m_character)) staminaUse *= StaminaUseFactor(___m_character, false);
            }
        }

        [HarmonyPatch(typeof(SE_Stats), "ModifyHealthRegen")]
        private static class HealthPenaltyPatch
        {
            /// <summary>
            /// Captures the multiplier before the effect applies, so the postfix can tell how much
            /// this one effect lowered it.
            /// </summary>
            private static void Prefix(ref float regenMultiplier, out float __state) => __state = regenMultiplier;
            private static void Postfix(SE_Stats __instance, ref float regenMultiplier, float __state)
            {
                var cut = PenaltyCut(__instance);
                if (cut > 0f && regenMultiplier < __state)
                    regenMultiplier = __state - (__state - regenMultiplier) * (1f - Mathf.Clamp01(cut));
            }
        }

        [HarmonyPatch(typeof(SE_Stats), "ModifyStaminaRegen")]
        private static class StaminaPenaltyPatch
        {
            private static void Prefix(ref float staminaRegen, out float __state) => __state = staminaRegen;
            private static void Postfix(SE_Stats __instance, ref float staminaRegen, float __state)
            {
                var cut = PenaltyCut(__instance);
                if (cut > 0f && staminaRegen < __state)
                    staminaRegen = __state - (__state - staminaRegen) * (1f - Mathf.Clamp01(cut));
            }
        }

        [HarmonyPatch(typeof(SE_Stats), "ModifyRunStaminaDrain")]
        private static class DrainPenaltyPatch
        {
            private static void Prefix(ref float drain, out float __state) => __state = drain;
            private static void Postfix(SE_Stats __instance, ref float drain, float __state)
            {
                var cut = PenaltyCut(__instance);
                if (cut > 0f && drain > __state)
                    drain = __state + (drain - __state) * (1f - Mathf.Clamp01(cut));
            }
        }

        [HarmonyPatch(typeof(SE_Wet), "UpdateStatusEffect")]
        private static class DryPatch
        {
            private static void Prefix(float ___m_time, out float __state) => __state = ___m_time;
            private static void Postfix(SE_Wet __instance, ref float ___m_time, float __state)
            {
                var rank = Local(__instance.m_character) ? Levels.Rank("m4") : 0;
                if (rank > 0 && ___m_time > __state)
                    ___m_time += (___m_time - __state) * LevelTree.HardeningDry(rank);
            }
        }

        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        private static class ChestArmorPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                var chest = ChestRef != null && Local(__instance) && Levels.Has("ak")
                    ? ChestRef(__instance) : null;
                if (chest != null)
                    __result += chest.GetArmor() * LevelTree.OdinChestArmor;
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
        private static class RestedPatch
        {
            private static bool Prefix(SE_Rested __instance)
            {
                if (TimeRef != null && __instance.m_character is Player player && Local(player)
                    && Levels.Has("m5"))
                {
                    var effect = __instance;
                    // Recomputes the rested duration for the current comfort level; the bonus
                    // minutes go on only when that beats the time still left, so standing near
                    // comfort does not keep stacking the bonus.
                    var ttl = effect.m_baseTTL + (player.GetComfortLevel() - 1) * effect.m_TTLPerComfortLevel;
                    if (ttl > effect.m_ttl - TimeRef(effect))
                    {
                        effect.m_ttl = ttl + Levels.Value("m5") * 60f;
                        TimeRef(effect) = 0f;
                    }
                    // Returning false skips the game's own TTL update for this player, so the
                    // longer TTL set here is not reset by it.
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), "EatFood")]
        private static class FoodPatch
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Player __instance, out Dictionary<Player.Food, float> __state)
            {
                __state = null;
                if (!Local(__instance) || !Levels.Has("m3")) return;
                __state = new Dictionary<Player.Food, float>();
                // Takes a snapshot of each food timer so the postfix can spot the food that was
                // just eaten or refreshed.
                foreach (var food in __instance.GetFoods()) __state[food] = food.m_time;
            }
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, bool __result, Dictionary<Player.Food, float> __state)
            {
                var bonus = Levels.Value("m3") / 100f;
                if (!__result || __state == null || bonus <= 0f) return;
                foreach (var food in __instance.GetFoods())
                    if (!__state.TryGetValue(food, out var before) || food.m_time > before + 1.5f)
                        if (food.m_item?.m_shared != null)
                            food.m_time += food.m_item.m_shared.m_foodBurnTime * bonus;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class SpringPatch
        {
            private static void Prefix(Player __instance, float dt, bool forceUpdate, out bool __state) =>
                __state = !forceUpdate && RegenTimerRef != null && Local(__instance)
                    && Levels.Has("vk") && RegenTimerRef(__instance) + dt >= 10f;
            private static void Postfix(Player __instance, bool __state)
            {
                if (__state && !__instance.IsDead() && __instance.GetHealth() < __instance.GetMaxHealth())
                    __instance.Heal(SpringHeal);
            }
        }

        [HarmonyPatch(typeof(Character), "Heal")]
        private static class HealPatch
        {
            private static void Prefix(Character __instance, ref float hp)
            {
                if (hp > 0f && Local(__instance))
                    hp *= 1f + Levels.Value("v1") / 100f;
            }
        }

        [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
        private static class SkillLossPatch
        {
            private static void Prefix(Player ___m_player, ref float factor)
            {
                if (Local(___m_player))
                    factor *= 1f - Mathf.Clamp01(Levels.Value("h2") / 100f);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
        private static class TradesPatch
        {
            private static void Postfix(Character ___m_character, Skills.SkillType skill, ref float level)
            {
                // Pattern precedence: the `or` pattern binds to the skill first and `&& Local`
                // applies to the whole test, so only those three skills of the local player get
                // the bonus.
                if (skill is Skills.SkillType.Farming or Skills.SkillType.Crafting or Skills.SkillType.Cooking && Local(___m_character))
                    level += Levels.Value("s1");
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class HitPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !Levels.Enabled) return;
                var attacker = hit.GetAttacker();
                if (attacker == null) return;
                if (IsMyPet(attacker))
                {
                    hit.ApplyModifier(1f + Levels.Value("h1") / 100f);
                    return;
                }
                // Self-damage, such as fall or own area hits, is excluded so the player's bonuses
                // never hurt the player.
                if (!Local(attacker) || ReferenceEquals(__instance, attacker)) return;
                if (Melee.Contains(hit.m_skill))
                    hit.ApplyModifier(1f + Levels.Value("a1") / 100f);
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class ElementPatch
        {
            /// <summary>
            /// Runs after other Damage prefixes, so the burst shares are taken from the total after
            /// every earlier multiplier, including the melee bonus.
            /// </summary>
            [HarmonyPriority(Priority.VeryLow)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !Levels.Enabled) return;
                var attacker = hit.GetAttacker();
                if (!Local(attacker) || ReferenceEquals(__instance, attacker)) return;
                hit.m_damage.m_lightning *= 1f + Levels.Value("a2") / 100f;
                hit.m_damage.m_poison *= 1f + Levels.Value("v2") / 100f;
                hit.m_damage.m_frost *= 1f + Levels.Value("n1") / 100f;
                hit.m_damage.m_fire *= 1f + Levels.Value("u1") / 100f;
                // The total is taken once, so the frost burst is sized on the same base as the
                // fire burst and does not grow from the fire just added.
                var original = hit.GetTotalDamage();
                if (original <= 0f) return;
                if (Levels.Has("uk") && Time.time >= _flameReady && UnityEngine.Random.value < LevelTree.FlameChance)
                {
                    hit.m_damage.m_fire += original * LevelTree.FlameShare;
                    _flameReady = Time.time + LevelTree.FlameCooldown;
                    AbilityFx.Play(__instance.GetCenterPoint(), Quaternion.identity, "fx_fireball_staff_explosion");
                }
                if (Levels.Has("nk") && Time.time >= _breathReady && UnityEngine.Random.value < LevelTree.BreathChance)
                {
                    hit.m_damage.m_frost += original * LevelTree.BreathShare;
                    _breathReady = Time.time + LevelTree.BreathCooldown;
                    AbilityFx.Play(__instance.GetCenterPoint(), Quaternion.identity, "fx_fenring_icenova");
                }
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakenPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !Levels.Enabled) return;
                if (IsMyPet(__instance))
                {
                    var multiplier = 1f + Levels.Value("h1") / 100f;
                    // Dividing by the same factor that boosts pet damage means a pet with +20%
                    // damage takes 1/1.2 of incoming damage.
                    hit.ApplyModifier(1f / multiplier);
                    return;
                }
                if (!Local(__instance)) return;
                hit.m_damage.m_frost *= ColdTakenFactor(__instance);
                hit.m_damage.m_fire *= FireTakenFactor(__instance);
                // Ashland ocean damage comes as plain damage, so the fire reduction has to be
                // applied to that channel as well.
                if (hit.m_hitType == HitData.HitType.AshlandOcean)
                    hit.m_damage.m_damage *= FireTakenFactor(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class GatesPatch
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !Local(__instance) || !Levels.Has("hk"))
                    return true;
                // While the window from a prior trigger is open, the hit is dropped entirely.
                if (Time.time < _invulnerableUntil)
                    return false;
                var before = __instance.GetHealth();
                // Uses the local damage-taken rate so the lethality test matches what ApplyDamage
                // will actually remove.
                var damage = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
                // The shield triggers only on a hit that would kill, when off cooldown and above 1
                // health.
                if (damage < before || Time.time < _gatesReady || before <= 1f)
                    return true;
                _gatesReady = Time.time + LevelTree.GatesCooldown;
                _invulnerableUntil = Time.time + LevelTree.GatesSeconds;
                // Scales the hit so it leaves exactly 1 health: at 30 health and 50 damage the
                // factor is 29/50. The 0.01 floor guards against division by zero.
                hit.ApplyModifier(Mathf.Max(0f, before - 1f) / Mathf.Max(0.01f, damage));
                AbilityFx.Play(__instance.transform.position, Quaternion.identity, "vfx_HealthUpgrade");
                GatesShield.Raise(__instance, LevelTree.GatesSeconds);
                __instance.Message(MessageHud.MessageType.Center, Levels.L("The Gates of Hel stay shut", "Врата Хель не открылись"));
                return true;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(float) })]
        private static class BlockPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var player = Player.m_localPlayer;
                if (player != null && Levels.Enabled && Levels.Has("a3") && player.IsItemEquiped(__instance))
                    __result *= 1f + Levels.Value("a3") / 100f;
            }
        }

        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        private static class SpellCostPatch
        {
            private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                if (__result <= 0f || !Local(character) || !IsMagic(weapon)) return;
                // A free cast costs nothing; otherwise the cost is cut by f3 percent, clamped so
                // it never goes negative.
                __result = _freeSpell ? 0f : __result * (1f - Mathf.Clamp01(Levels.Value("f3") / 100f));
            }
        }

        private static int _spells;
        private static bool _freeSpell;

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class SpellCountPatch
        {
            private static void Prefix(Humanoid character, ItemDrop.ItemData weapon)
            {
                // Decided before the attack starts: the cast that would become number SongEvery,
                // 2·SongEvery and so on is free. The counter only rises in the postfix, and only
                // for successful casts.
                _freeSpell = Local(character) && IsMagic(weapon)
                    && Levels.Has("fk") && (_spells + 1) % LevelTree.SongEvery == 0;
            }
            private static void Postfix(Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                if (__result && Local(character) && IsMagic(weapon)) _spells++;
                // Cleared after every attack so the free flag cannot leak into later eitr cost
                // queries.
                _freeSpell = false;
            }
        }

        private static bool _crafting;

        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class HarvestPatch
        {
            private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
            {
                var nview = __instance.GetComponent<ZNetView>();
                // The state is read before Interact marks the pickable as picked, so only a real,
                // fresh harvest qualifies.
                __state = Local(character) && Levels.Has("v3") && nview != null && nview.IsValid()
                    && PickedRef != null && !PickedRef(__instance)
                    && (!ReferenceEquals(__instance, _lastHarvest) || Time.time - _lastHarvestAt >= HarvestRepeatSeconds);
            }
            private static void Postfix(Pickable __instance, Humanoid character, bool __state)
            {
                if (!__state) return;
                _lastHarvest = __instance;
                _lastHarvestAt = Time.time;
                if (__instance.m_itemPrefab == null || UnityEngine.Random.value >= Levels.Value("v3") / 100f)
                    return;
                // Spawns the same number of items the pickable gives, with at least one.
                var amount = Mathf.Max(1, __instance.m_amount);
                var position = __instance.transform.position + Vector3.up * 0.5f;
                for (var i = 0; i < amount; i++)
                    UnityEngine.Object.Instantiate(__instance.m_itemPrefab,
                        position + UnityEngine.Random.insideUnitSphere * 0.2f, Quaternion.identity);
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, position, "+" + amount, true);
            }
            private const float HarvestRepeatSeconds = 3f;
            private static Pickable _lastHarvest;
            private static float _lastHarvestAt;
        }

        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static class TreeEyePatch
        {
            private static void Prefix(TreeBase __instance, HitData hit) =>
                MinersEye(hit, __instance, __instance.m_minToolTier, __instance.m_dropWhenDestroyed);
        }

        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static class LogEyePatch
        {
            private static void Prefix(TreeLog __instance, HitData hit) =>
                MinersEye(hit, __instance, __instance.m_minToolTier, __instance.m_dropWhenDestroyed);
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class VeinPatch
        {
            private static void Prefix(MineRock5 __instance, HitData hit, out bool __state)
            {
                MinersEye(hit, __instance, __instance.m_minToolTier, __instance.m_dropItems);
                __state = OreHit(hit, __instance, __instance.m_dropItems);
            }
            private static void Postfix(MineRock5 __instance, HitData hit, bool __state)
            {
                var view = __state && VeinViewRef != null && VeinAreaIndex != null ? VeinViewRef(__instance) : null;
                if (view == null || !view.IsValid() || LevelTree.OreShare <= 0f)
                    return;
                var main = hit.m_hitCollider != null ? VeinAreaIndex(__instance, hit.m_hitCollider) : -1;
                var share = Share(hit);
                // The collider that was struck is marked done up front so it does not take damage
                // twice.
                var done = new HashSet<int> { main };
                var count = Physics.OverlapSphereNonAlloc(hit.m_point, OreRadius, Nearby, RockMask);
                var own = __instance.transform;
                for (var i = 0; i < count; i++)
                {
                    var parent = Nearby[i].transform.parent;
                    // Hit areas are children or grandchildren of the vein; colliders from other
                    // objects in the sphere are skipped.
                    if (parent != own && (parent == null || parent.parent != own))
                        continue;
                    var index = VeinAreaIndex(__instance, Nearby[i]);
                    if (index < 0 || !done.Add(index))
                        continue;
                    view.InvokeRPC("RPC_Damage", share, index);
                    // Each RPC can destroy the vein, so the loop stops once the view is invalid or
                    // every area is gone.
                    if (!view.IsValid() || (VeinGoneRef != null && VeinGoneRef(__instance)))
                        return;
                }
            }
        }

        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class RockPatch
        {
            private static void Prefix(MineRock __instance, HitData hit, out bool __state)
            {
                MinersEye(hit, __instance, __instance.m_minToolTier, __instance.m_dropItems);
                __state = OreHit(hit, __instance, __instance.m_dropItems);
            }
            private static void Postfix(MineRock __instance, HitData hit, bool __state)
            {
                var areas = __state && RockAreasRef != null ? RockAreasRef(__instance) : null;
                var view = areas != null && RockViewRef != null ? RockViewRef(__instance) : null;
                if (view == null || !view.IsValid() || hit.m_hitCollider == null || LevelTree.OreShare <= 0f)
                    return;
                var share = Share(hit);
                for (var i = 0; i < areas.Length; i++)
                {
                    var area = areas[i];
                    if (area == null || area == hit.m_hitCollider || !area.gameObject.activeInHierarchy
                        || Vector3.Distance(area.ClosestPoint(hit.m_point), hit.m_point) > OreRadius)
                        continue;
                    // The struck area is excluded, and only active areas whose closest point lies
                    // within the radius get the shared hit.
                    view.InvokeRPC("Hit", share, i);
                }
            }
        }

        private static bool _digging;

        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static class MudPatch
        {
            private static void Prefix(Destructible __instance, HitData hit, out bool __state)
            {
                var drop = __instance.GetComponent<DropOnDestroyed>();
                if (drop != null)
                    MinersEye(hit, __instance, __instance.m_minToolTier, drop.m_dropWhenDestroyed);
                __state = drop != null && OreHit(hit, __instance, drop.m_dropWhenDestroyed);
            }
            private static void Postfix(Destructible __instance, HitData hit, bool __state)
            {
                if (!__state || LevelTree.OreShare <= 0f) return;
                var share = Share(hit);
                var done = new HashSet<Destructible> { __instance };
                var count = Physics.OverlapSphereNonAlloc(hit.m_point, OreRadius, Nearby, RockMask);
                // Set around the nested Damage calls so OreHit rejects them; the finally block
                // makes sure it resets even if a call throws.
                _digging = true;
                try
                {
                    for (var i = 0; i < count; i++)
                    {
                        var mud = Nearby[i] != null ? Nearby[i].GetComponentInParent<Destructible>() : null;
                        var drop = mud != null ? mud.GetComponent<DropOnDestroyed>() : null;
                        // The `done` set keeps each destructible to one strike even when several
                        // of its colliders overlap the sphere.
                        if (drop == null || !done.Add(mud) || !IsRockDeposit(mud, drop.m_dropWhenDestroyed)) continue;
                        var strike = share.Clone();
                        strike.m_point = Nearby[i].ClosestPoint(hit.m_point);
                        strike.m_hitCollider = Nearby[i];
                        mud.Damage(strike);
                    }
                }
                finally { _digging = false; }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftingPatch
        {
            private static void Prefix() => _crafting = true;
            /// <summary>
            /// A finalizer clears the flag even if crafting throws, so later ConsumeResources calls
            /// outside crafting do not refund.
            /// </summary>
            private static void Finalizer() => _crafting = false;
        }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class ThriftPatch
        {
            private static void Postfix(Player __instance, Piece.Requirement[] requirements,
                int qualityLevel, int multiplier)
            {
                if (!_crafting || !Local(__instance) || requirements == null
                    || UnityEngine.Random.value >= Levels.Value("s3") / 100f)
                    return;
                var returned = false;
                var station = __instance.GetCurrentCraftingStation();
                foreach (var req in requirements)
                {
                    // Upgrade resources and upgrader stations are excluded from refunds.
                    if (req?.m_resItem == null || req.m_upgraderResource
                        || (station != null && station.m_upgrader))
                        continue;
                    var exact = req.GetAmount(qualityLevel) * Mathf.Max(1, multiplier) * ThriftShare;
                    // Rounds randomly by the fraction: an exact value of 2.5 gives 2, plus 1 with
                    // a 50% chance, so the average equals the share.
                    var give = Mathf.FloorToInt(exact) + (UnityEngine.Random.value < exact - Mathf.Floor(exact) ? 1 : 0);
                    if (give > 0 && __instance.GetInventory().AddItem(req.m_resItem.gameObject, give))
                        returned = true;
                }
                if (returned)
                    __instance.Message(MessageHud.MessageType.TopLeft, Levels.L("Thrift: half of the materials came back", "Бережливость: половина материалов вернулась"));
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
                LevelWindow.PlayerUpdate(__instance);
                TalentWindow.PlayerUpdate(__instance);
                if (!Levels.Enabled) return;
                Levels.Tick();
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class HelHastePatch
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                var character = AnimCharacterRef != null && AnimAnimatorRef != null
                    ? AnimCharacterRef(__instance) : null;
                var haste = character != null && character.InAttack() ? HasteOf(character) : 1f;
                if (haste <= 1f)
                    return;
                var animator = AnimAnimatorRef(__instance);
                // Speed is only raised when the animator is running at 1, so a speed set elsewhere
                // is not overridden and the boost does not compound.
                if (animator != null && Mathf.Abs(animator.speed - 1f) < 0.001f)
                    animator.speed = haste;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class HelHasteEventPatch
        {
            private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                var character = AnimCharacterRef != null ? AnimCharacterRef(__instance) : null;
                var haste = character != null && character.InAttack() ? HasteOf(character) : 1f;
                // Scales animation-event speed changes by the same haste as the animator so attack
                // timing stays consistent.
                if (haste > 1f)
                    speedScale *= haste;
            }
        }
    }
}
