/*
 * Adds two three-piece armor sets to the game through Jotunn and Harmony. Each piece clones a
 * vanilla armor prefab, or another item's mesh, and gets its own stats, set name and a shared
 * SE_Stats set effect that raises two skills. Bind wires the config so that toggles call Register
 * and number changes update the effects, texts and recipe costs. Register creates the items and
 * effects once per set. EnsureRecipes, which also runs after ZNetScene.Awake, keeps each piece's
 * ObjectDB recipe equal to its vanilla source recipe plus a percentage markup, and turns it on or
 * off with the toggle. The Harmony patches find equipped pieces by name token: the crossbow helmet
 * scales pierce damage by its quality, and each blood piece adds max eitr, plus eitr regen for
 * each quality level above 1.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace QUAVETO
{
    internal static class ArmorSets
    {
        /// <summary>
        /// Fixed description of one armor piece: the new prefab name, the vanilla prefab it is
        /// costed and stat-copied from, its localization tokens, its base stats and an optional
        /// mesh donor. Worn pieces are found by comparing an item's shared m_name with NameToken,
        /// so changing a token changes which equipped items count.
        /// </summary>
        private readonly struct PieceSpec
        {
            internal readonly string Prefab;
            internal readonly string Source;
            internal readonly string NameToken;
            internal readonly string DescriptionToken;
            internal readonly float Armor;
            internal readonly float Durability;
            internal readonly float Movement;
            internal readonly float EitrRegen;
            internal readonly string Visual;

            internal PieceSpec(string prefab, string source, string name, string description, float armor, float durability, float movement, float eitrRegen, string visual = null)
            {
                Prefab = prefab;
                Source = source;
                NameToken = name;
                DescriptionToken = description;
                Armor = armor;
                Durability = durability;
                Movement = movement;
                EitrRegen = eitrRegen;
                // Visual equals Source when no visual is given. RegisterSet compares the two to
                // decide whether carried stats must be copied from the source.
                Visual = string.IsNullOrEmpty(visual) ? source : visual;
            }
        }

        /// <summary>
        /// ApplyStats writes this into every piece's m_maxQuality. The pierce bonus has its own
        /// cap, so 2% per level at quality 100 still stops at MaxPierceBonus, which defaults to
        /// 50%.
        /// </summary>
        private const int ForgeQualityCap = 100;

        /// <summary>
        /// Order matters here, because CrossbowPierceBonus reads CrossbowPieces[0] as the helmet.
        /// The helmet has to stay first.
        /// </summary>
        private static readonly PieceSpec[] CrossbowPieces = new[]
        {
            new PieceSpec("QUAVETO_HelmetCrossbowHeavy", "HelmetFlametal", "$item_quaveto_crossbow_helm", "$item_quaveto_crossbow_helm_desc", 30f, 800f, 0f, 0f),
            new PieceSpec("QUAVETO_ArmorCrossbowHeavyChest", "ArmorFlametalChest", "$item_quaveto_crossbow_chest", "$item_quaveto_crossbow_chest_desc", 30f, 1000f, -0.05f, 0f),
            new PieceSpec("QUAVETO_ArmorCrossbowHeavyLegs", "ArmorFlametalLegs", "$item_quaveto_crossbow_legs", "$item_quaveto_crossbow_legs_desc", 30f, 1000f, -0.05f, 0f),
        };

        /// <summary>
        /// The hood is cloned from HelmetPointyHat for its look, but its recipe comes from
        /// HelmetMage_Ashlands, and so do its carried stats through CopyCarriedStats. The robes use
        /// their sources' own meshes. Each piece sets a base eitr regen modifier of 0.25.
        /// </summary>
        private static readonly PieceSpec[] BloodPieces = new[]
        {
            new PieceSpec("QUAVETO_HelmetBloodMage", "HelmetMage_Ashlands", "$item_quaveto_blood_helm", "$item_quaveto_blood_helm_desc", 18f, 1000f, 0f, 0.25f, "HelmetPointyHat"),
            new PieceSpec("QUAVETO_ArmorBloodMageLegs", "ArmorMageLegs_Ashlands", "$item_quaveto_blood_legs", "$item_quaveto_blood_legs_desc", 18f, 1000f, -0.03f, 0.25f),
            new PieceSpec("QUAVETO_ArmorBloodMageChest", "ArmorMageChest_Ashlands", "$item_quaveto_blood_chest", "$item_quaveto_blood_chest_desc", 18f, 1000f, -0.02f, 0.25f),
        };

        /// <summary>
        /// Bound in Bind. Every reader checks for null and falls back to the config defaults, so
        /// the patches and helpers still work before Bind has run.
        /// </summary>
        private static ConfigEntry<bool> _crossbowEnabled;
        private static ConfigEntry<bool> _bloodEnabled;
        private static ConfigEntry<float> _piercePercent;
        private static ConfigEntry<float> _pierceMax;
        private static ConfigEntry<float> _crossbowSkill;
        private static ConfigEntry<float> _sneakSkill;
        private static ConfigEntry<int> _crossbowCraft;
        private static ConfigEntry<float> _bloodEitr;
        private static ConfigEntry<float> _bloodRegen;
        private static ConfigEntry<float> _bloodRegenMax;
        private static ConfigEntry<float> _bloodSkill;
        private static ConfigEntry<float> _elementalSkill;
        private static ConfigEntry<int> _bloodCraft;

        /// <summary>
        /// Created in Register and shared by reference through each piece's m_setStatusEffect.
        /// ApplyEffectNumbers edits them in place, and PublishEffect adds them to ObjectDB.
        /// </summary>
        private static StatusEffect _crossbowEffect;
        private static StatusEffect _bloodEffect;
        /// <summary>
        /// Set to true once RegisterSet succeeds for that set. Register skips a set that is already
        /// registered, and EnsureRecipes and the regen patch do nothing for one that is not.
        /// </summary>
        private static bool _crossbowRegistered;
        private static bool _bloodRegistered;

        /// <summary>
        /// Rewrites recipes and republishes effects after each ZNetScene.Awake. Priority.Last runs
        /// this postfix after the other postfixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPriority(Priority.Last)]
        private static class WorldRecipePatch
        {
            private static void Postfix()
            {
                EnsureRecipes();
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CrossbowPiercePatch
        {
            /// <summary>
            /// Runs before Character.Damage applies the hit, so scaling m_pierce here changes the
            /// damage dealt. Any hit whose attacker is a player wearing the helmet is scaled,
            /// whatever weapon made it, and other damage types are left alone. Example: helmet
            /// quality 4 at 2% gives a bonus of 0.08, so 100 pierce becomes 108.
            /// </summary>
            private static void Prefix(HitData hit)
            {
                if (hit == null)
                {
                    return;
                }

                Player player = hit.GetAttacker() as Player;
                if (player == null)
                {
                    return;
                }

                float bonus = CrossbowPierceBonus(player);
                if (bonus > 0f)
                {
                    hit.m_damage.m_pierce *= (1f + bonus);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "SetMaxEitr")]
        private static class BloodEitrPoolPatch
        {
            /// <summary>
            /// Raises the value passed into SetMaxEitr before the game uses it, by one EitrPerPiece
            /// (clamped to 0..200, default 25) for each worn blood piece. Three pieces at 25 add
            /// 75. Unlike the regen patch this does not check _bloodRegistered; the count is 0
            /// unless items carrying the blood tokens are equipped.
            /// </summary>
            private static void Prefix(Player __instance, ref float eitr)
            {
                if (__instance == null)
                {
                    return;
                }

                float amount = _bloodEitr != null ? Mathf.Clamp(_bloodEitr.Value, 0f, 200f) : 25f;
                eitr += amount * BloodPiecesWorn(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
        private static class BloodEitrRegenPatch
        {
            /// <summary>
            /// Adds to the equipment eitr regen modifier the game has computed. Each equipped blood
            /// piece adds EitrRegenPercentPerLevel percent for every quality level above 1, and the
            /// total is capped at MaxEitrRegenBonus percent. Example: 5% with three pieces at
            /// quality 3 gives 3 × 0.05 × 2 = 0.30, well under the default cap of 2.00.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                Inventory inventory = _bloodRegistered && __instance != null ? __instance.GetInventory() : null;
                if (inventory == null)
                {
                    return;
                }

                float percent = _bloodRegen != null ? Mathf.Clamp(_bloodRegen.Value, 0f, 50f) : 5f;
                float sum = 0f;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // A quality-1 piece would add percent × (1 − 1) = 0, so skipping it here
                    // changes nothing in the sum.
                    if (item == null || !item.m_equipped || item.m_shared == null || item.m_quality < 2)
                    {
                        continue;
                    }

                    string name = item.m_shared.m_name;
                    foreach (PieceSpec piece in BloodPieces)
                    {
                        if (name == piece.NameToken)
                        {
                            sum += percent / 100f * (item.m_quality - 1);
                            // The break stops a single item from adding more than once, even if
                            // several specs shared its token.
                            break;
                        }
                    }
                }

                // The cap is read on every call, so it needs no change handler. A negative value
                // clamps to 0, which removes the whole regen bonus.
                float cap = _bloodRegenMax != null ? Mathf.Max(0f, _bloodRegenMax.Value) : 200f;
                __result += Mathf.Min(sum, cap / 100f);
            }
        }

        /// <summary>
        /// Binds every setting of both sets and hooks their change handlers. The toggles lead to
        /// Register. The number settings update the effects, the localized texts and the recipe
        /// costs. MaxPierceBonus and MaxEitrRegenBonus get no handler because their readers fetch
        /// them on each use.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _crossbowEnabled = ConfigCategories.BindConfig(config, "CrossbowArmor", "Enabled", false,
                "EN: When true, adds Heavy Crossbowman plate (Flametal look). "
                + "Craft costs are vanilla Flametal plus 25%. "
                + "The helmet gives +2% pierce damage per quality level. "
                + "The full set shows Skilled Crossbowman: +15 Crossbows and +30 Sneak. "
                + "Off by default. The server value wins. Every client still loads the prefab, so a dropped piece stays visible. "
                + "RU: Если true, добавляет Латы тяжелого арбалетчика (вид фламеталла). "
                + "Крафт — ванильный фламеталл плюс 25%. "
                + "Шлем даёт +2% колющего урона за уровень. "
                + "Полный сет показывает «Искусный арбалетчик»: +15 к арбалетам и +30 к скрытности. "
                + "По умолчанию выключено. Решает сервер. Префаб грузится на каждом клиенте, поэтому брошенная часть брони видна всем.",
                true, 1);
            _piercePercent = ConfigCategories.BindConfig(config, "CrossbowArmor", "PiercePercentPerLevel", 2f,
                "EN: Extra pierce damage from the helmet, in percent, multiplied by the helmet quality, up to MaxPierceBonus. 2 at quality 4 is +8%. "
                + "RU: Добавка к колющему урону от шлема, в процентах, умноженная на качество шлема, не выше MaxPierceBonus. 2 при качестве 4 — это +8%.",
                true, 2, new AcceptableValueRange<float>(0f, 50f));
            _pierceMax = ConfigCategories.BindConfig(config, "CrossbowArmor", "MaxPierceBonus", 50f,
                "EN: The helmet's extra pierce damage stops at this many percent, whatever its quality "
                + "(2% a level reaches 50% at quality 25). "
                + "RU: Добавка к колющему урону от шлема не выше стольких процентов при любом качестве "
                + "(2% за уровень доходят до 50% на 25-м).",
                true, 2, new AcceptableValueRange<float>(0f, 500f));
            _crossbowSkill = ConfigCategories.BindConfig(config, "CrossbowArmor", "SetCrossbowSkill", 15f,
                "EN: Crossbows skill added by the full set. "
                + "RU: Навык арбалетов от полного комплекта.",
                true, 3, new AcceptableValueRange<float>(0f, 100f));
            _sneakSkill = ConfigCategories.BindConfig(config, "CrossbowArmor", "SetSneakSkill", 30f,
                "EN: Sneak skill added by the full set. "
                + "RU: Навык скрытности от полного комплекта.",
                true, 4, new AcceptableValueRange<float>(0f, 100f));
            _crossbowCraft = ConfigCategories.BindConfig(config, "CrossbowArmor", "CraftExtraPercent", 25,
                "EN: Extra craft and upgrade cost on top of the vanilla Flametal recipe, in percent. 25 means one quarter more. "
                + "RU: Надбавка к крафту и улучшению поверх ванильного рецепта фламеталла, в процентах. 25 — на четверть дороже.",
                true, 5, new AcceptableValueRange<int>(0, 200));
            _bloodEnabled = ConfigCategories.BindConfig(config, "BloodMageArmor", "Enabled", false,
                "EN: When true, adds the Blood Mage set. Robes use the Embla look, "
                + "the hood uses the Pointy Hat model and icon. Craft costs are vanilla Embla plus 25%. "
                + "Each piece gives eitr regen and +25 max eitr. "
                + "The full set shows Blood Mage: +15 Blood magic and +15 Elemental magic. "
                + "Off by default. The server value wins. Every client still loads the prefab, so a dropped piece stays visible. "
                + "RU: Если true, добавляет Набор Мага крови. "
                + "Мантия и штаны как у Эмблы, капюшон использует модель и иконку Pointy Hat. "
                + "Крафт — ванильная Эмбла плюс 25%. "
                + "Каждая часть даёт реген эйтра и +25 к запасу эйтра. "
                + "Полный сет показывает «Кровавый маг»: +15 к магии крови и стихиям. "
                + "По умолчанию выключено. Решает сервер. Префаб грузится на каждом клиенте, поэтому брошенная часть брони видна всем.",
                true, 1);
            _bloodEitr = ConfigCategories.BindConfig(config, "BloodMageArmor", "EitrPerPiece", 25f,
                "EN: Max eitr added by each worn piece. Three pieces at 25 add 75. "
                + "RU: Запас эйтра от каждой надетой части. Три части по 25 дают 75.",
                true, 2, new AcceptableValueRange<float>(0f, 200f));
            _bloodRegen = ConfigCategories.BindConfig(config, "BloodMageArmor", "EitrRegenPercentPerLevel", 5f,
                "EN: Extra eitr regen from each piece, in percent, for every quality level above 1, "
                + "all pieces together up to MaxEitrRegenBonus. Quality 1 adds none. "
                + "RU: Добавка к регену эйтра от каждой части, в процентах, за каждый уровень качества выше 1, "
                + "все части вместе не выше MaxEitrRegenBonus. Качество 1 ничего не добавляет.",
                true, 3, new AcceptableValueRange<float>(0f, 50f));
            _bloodRegenMax = ConfigCategories.BindConfig(config, "BloodMageArmor", "MaxEitrRegenBonus", 200f,
                "EN: The set's extra eitr regen, all pieces together, stops at this many percent. "
                + "RU: Добавка к регену эйтра от комплекта, все части вместе, не выше стольких процентов.",
                true, 3, new AcceptableValueRange<float>(0f, 2000f));
            _bloodSkill = ConfigCategories.BindConfig(config, "BloodMageArmor", "SetBloodSkill", 15f,
                "EN: Blood magic skill added by the full set. "
                + "RU: Навык магии крови от полного комплекта.",
                true, 4, new AcceptableValueRange<float>(0f, 100f));
            _elementalSkill = ConfigCategories.BindConfig(config, "BloodMageArmor", "SetElementalSkill", 15f,
                "EN: Elemental magic skill added by the full set. "
                + "RU: Навык магии стихий от полного комплекта.",
                true, 5, new AcceptableValueRange<float>(0f, 100f));
            _bloodCraft = ConfigCategories.BindConfig(config, "BloodMageArmor", "CraftExtraPercent", 25,
                "EN: Extra craft and upgrade cost on top of the vanilla Embla recipe, in percent. 25 means one quarter more. "
                + "RU: Надбавка к крафту и улучшению поверх ванильного рецепта Эмблы, в процентах. 25 — на четверть дороже.",
                true, 6, new AcceptableValueRange<int>(0, 200));

            // Either toggle calls Register whichever way it flips. Register registers any set not
            // yet registered, then EnsureRecipes enables or disables each set's recipes from the
            // current toggle values.
            _crossbowEnabled.SettingChanged += (_, __) => Register();
            _bloodEnabled.SettingChanged += (_, __) => Register();
            // One handler serves all the number settings. ApplyEffectNumbers pushes skill values
            // into the existing effects and rewrites the texts, then EnsureRecipes rebuilds the
            // costs from the vanilla recipes with the current markup.
            EventHandler numbers = (_, __) => { ApplyEffectNumbers(); EnsureRecipes(); };
            _piercePercent.SettingChanged += numbers;
            _crossbowSkill.SettingChanged += numbers;
            _sneakSkill.SettingChanged += numbers;
            _crossbowCraft.SettingChanged += numbers;
            _bloodEitr.SettingChanged += numbers;
            _bloodRegen.SettingChanged += numbers;
            _bloodSkill.SettingChanged += numbers;
            _elementalSkill.SettingChanged += numbers;
            _bloodCraft.SettingChanged += numbers;
        }

        internal static void Register()
        {
            // RegisterSet and the icon lookups need PrefabManager. Returning here leaves both
            // flags false, so a later Register call, for example from a toggle change, can still
            // register the sets.
            if (PrefabManager.Instance == null)
            {
                return;
            }

            try
            {
                // Each set is built only once. If RegisterSet returns false the flag stays false,
                // and the next Register call makes a fresh effect and tries again; pieces that
                // ItemManager already holds are skipped.
                if (!_crossbowRegistered)
                {
                    _crossbowEffect = MakeCrossbowEffect();
                    _crossbowRegistered = RegisterSet(CrossbowPieces, "$set_quaveto_crossbow", _crossbowEffect);
                }
                if (!_bloodRegistered)
                {
                    _bloodEffect = MakeBloodEffect();
                    _bloodRegistered = RegisterSet(BloodPieces, "$set_quaveto_blood", _bloodEffect);
                }
                // Runs on every Register call, so the recipes follow the toggles even when both
                // sets were already registered.
                EnsureRecipes();
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed. The flags keep whatever values they had
                // when it was thrown.
                Shared.Log.LogError("QUAVETO armor sets failed. " + e);
            }
        }

        // Every piece is registered up front; only its Recipe comes and goes with the toggle, and a
        // dropped part stays visible because the prefab is still loaded.
        internal static void EnsureRecipes()
        {
            // Without ObjectDB there are no recipe or status effect lists to edit. The
            // ZNetScene.Awake postfix calls this again later.
            if (ObjectDB.instance == null)
            {
                return;
            }

            // A missing toggle entry counts as off, which disables the set's recipes.
            if (_crossbowRegistered)
            {
                RewriteRecipes(CrossbowPieces, _crossbowEnabled != null && _crossbowEnabled.Value);
            }
            if (_bloodRegistered)
            {
                RewriteRecipes(BloodPieces, _bloodEnabled != null && _bloodEnabled.Value);
            }

            // Effects are published whether the set's recipes are on or off. PublishEffect skips
            // null effects and ones already listed.
            PublishEffect(_crossbowEffect);
            PublishEffect(_bloodEffect);
        }

        /// <summary>
        /// Checks every source prefab first, so a missing source stops the set before any text or
        /// item is added. Then, for each piece ItemManager does not yet know, it fills an
        /// ItemConfig with a scaled copy of the source recipe, clones the visual prefab, copies
        /// carried stats when the mesh came from another prefab, writes the piece stats and adds
        /// the item. It returns false on the first failure, and pieces added before that stay
        /// registered.
        /// </summary>
        private static bool RegisterSet(PieceSpec[] pieces, string setName, StatusEffect effect)
        {
            foreach (PieceSpec piece in pieces)
            {
                if (PrefabManager.Instance.GetPrefab(piece.Source) == null)
                {
                    Shared.Log.LogWarning("QUAVETO: armor source missing: " + piece.Source);
                    return false;
                }
                // A missing visual falls back to the source's own mesh, which is a clean result.
                if (PrefabManager.Instance.GetPrefab(piece.Visual) == null && piece.Visual != piece.Source)
                {
                    Shared.Log.LogWarning("QUAVETO: armor visual missing, using source: " + piece.Visual);
                }
            }

            // AddTexts ends by calling RefreshBonusWords, so the descriptions that carry numbers
            // match the config from the start.
            AddTexts();

            foreach (PieceSpec piece in pieces)
            {
                ItemConfig config = new ItemConfig { Name = piece.NameToken, Description = piece.DescriptionToken };

                // This check keeps a retried registration from adding the same piece twice.
                if (ItemManager.Instance.GetItem(piece.Prefab) == null)
                {
                    // Checked again because the first loop only warns. A missing visual means the
                    // source itself is cloned.
                    string visual = PrefabManager.Instance.GetPrefab(piece.Visual) != null ? piece.Visual : piece.Source;
                    // The costs go into the ItemConfig here. Afterwards RewriteRecipes edits the
                    // ObjectDB recipe whose m_item is this prefab.
                    CopyScaledRecipe(config, piece.Source, piece.Prefab);

                    CustomItem item = new CustomItem(piece.Prefab, visual, config);
                    ItemDrop drop = item.ItemDrop;
                    // The visual, when it is not the source, only swaps the mesh: the source's weight,
                    // value and material still decide how the piece behaves when carried.
                    if (visual != piece.Source)
                    {
                        CopyCarriedStats(drop, piece.Source);
                    }
                    // Runs after CopyCarriedStats and overwrites the cloned prefab's armor,
                    // durability, quality and set fields, so the spec values win over the visual
                    // donor's.
                    ApplyStats(drop, piece, setName, effect);

                    if (!ItemManager.Instance.AddItem(item))
                    {
                        Shared.Log.LogError("QUAVETO: failed to register " + piece.Prefab);
                        return false;
                    }
                }
            }

            Shared.Log.LogInfo("QUAVETO: registered armor set " + setName);
            return true;
        }

        /// <summary>
        /// Writes the fixed stats and set membership into the item's shared data. m_armorPerLevel
        /// is 2 for every piece, and m_setSize 3 matches the three pieces in each set. Heat
        /// resistance is set to 0 whatever the cloned prefab had.
        /// </summary>
        private static void ApplyStats(ItemDrop drop, PieceSpec piece, string setName, StatusEffect effect)
        {
            ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            if (shared == null)
            {
                return;
            }

            shared.m_name = piece.NameToken;
            shared.m_description = piece.DescriptionToken;
            shared.m_armor = piece.Armor;
            shared.m_armorPerLevel = 2f;
            shared.m_maxDurability = piece.Durability;
            shared.m_movementModifier = piece.Movement;
            shared.m_heatResistanceModifier = 0f;
            shared.m_eitrRegenModifier = piece.EitrRegen;
            shared.m_maxQuality = ForgeQualityCap;
            shared.m_setName = setName;
            shared.m_setSize = 3;
            shared.m_setStatusEffect = effect;
        }

        /// <summary>
        /// Copies only weight, value, durability per level and armor material from the source's
        /// shared data. Everything else comes from the visual clone or from ApplyStats. Nothing
        /// changes when either side has no shared data.
        /// </summary>
        private static void CopyCarriedStats(ItemDrop drop, string sourcePrefab)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(sourcePrefab);
            ItemDrop sourceDrop = source != null ? source.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData from = sourceDrop?.m_itemData?.m_shared;
            ItemDrop.ItemData.SharedData to = drop?.m_itemData?.m_shared;
            if (from == null || to == null)
            {
                return;
            }
            to.m_weight = from.m_weight;
            to.m_value = from.m_value;
            to.m_durabilityPerLevel = from.m_durabilityPerLevel;
            to.m_armorMaterial = from.m_armorMaterial;
        }

        /// <summary>
        /// Copies the crafting station, repair station, minimum station level and every requirement
        /// from the source's recipe into config, scaling the amounts by ExtraFor. When the source
        /// has no recipe, config gets no station and no requirements.
        /// </summary>
        private static void CopyScaledRecipe(ItemConfig config, string sourcePrefab, string ownPrefab)
        {
            Recipe source = FindRecipe(sourcePrefab);
            if (source == null)
            {
                return;
            }
            if (source.m_craftingStation != null)
            {
                config.CraftingStation = source.m_craftingStation.name;
            }
            // If the source recipe has no repair station, the crafting station name is used; that
            // may still be unset when the source had no crafting station.
            config.RepairStation = source.m_repairStation != null ? source.m_repairStation.name : config.CraftingStation;
            config.MinStationLevel = source.m_minStationLevel;

            if (source.m_resources == null)
            {
                return;
            }
            foreach (Piece.Requirement req in source.m_resources)
            {
                if (req?.m_resItem == null)
                {
                    continue;
                }
                bool upgrader = req.m_upgraderResource;
                int extra = ExtraFor(ownPrefab);
                // Both the base amount and the per-level amount are scaled. Upgrader resources
                // keep their vanilla counts.
                config.AddRequirement(req.m_resItem.name, Scale(req.m_amount, upgrader, extra), Scale(req.m_amountPerLevel, upgrader, extra));
            }
        }

        /// <summary>
        /// For each piece, this either disables its recipe (toggle off), or makes sure a recipe
        /// exists and rebuilds its resources from the source recipe with the current markup.
        /// Disabling keeps the Recipe object in ObjectDB, so turning the toggle back on reuses it.
        /// Because the array is built fresh from the vanilla recipe every time, repeated calls
        /// never compound the markup: 10 at 25% is always 13, never 13 and then 17.
        /// </summary>
        private static void RewriteRecipes(PieceSpec[] pieces, bool enabled)
        {
            foreach (PieceSpec piece in pieces)
            {
                // The recipe the toggle owns is looked up by the prefab it points at; the plain one
                // sits on the source piece, which FindRecipe reaches through the source's own lookup.
                Recipe own = FindOwnRecipe(piece.Prefab);
                if (!enabled)
                {
                    if (own != null)
                    {
                        own.m_enabled = false;
                    }
                    continue;
                }

                Recipe source = FindRecipe(piece.Source);
                GameObject ownPrefab = ObjectDB.instance.GetItemPrefab(piece.Prefab);
                ItemDrop ownDrop = ownPrefab != null ? ownPrefab.GetComponent<ItemDrop>() : null;
                // A piece whose prefab ObjectDB does not hold gets no recipe on this pass.
                if (ownDrop?.m_itemData == null)
                {
                    continue;
                }
                if (source?.m_resources == null)
                {
                    Shared.Log.LogWarning("QUAVETO: recipe source missing for " + piece.Prefab);
                    continue;
                }
                // Created only when no recipe points at this prefab yet. It is named Recipe_ plus
                // the prefab name and yields one item per craft.
                if (own == null)
                {
                    own = ScriptableObject.CreateInstance<Recipe>();
                    own.name = "Recipe_" + piece.Prefab;
                    own.m_item = ownDrop;
                    own.m_enabled = true;
                    own.m_amount = 1;
                    ObjectDB.instance.m_recipes.Add(own);
                    Shared.Log.LogInfo("QUAVETO: created recipe " + piece.Prefab);
                }
                own.m_enabled = true;

                // A null source entry becomes a requirement with no item and zero amounts, so the
                // indices stay in line with the source.
                Piece.Requirement[] resources = new Piece.Requirement[source.m_resources.Length];
                for (int i = 0; i < source.m_resources.Length; i++)
                {
                    Piece.Requirement req = source.m_resources[i];
                    bool upgrader = req != null && req.m_upgraderResource;
                    int extra = ExtraFor(piece.Prefab);
                    resources[i] = new Piece.Requirement
                    {
                        m_resItem = req?.m_resItem,
                        m_amount = Scale(req?.m_amount ?? 0, upgrader, extra),
                        m_amountPerLevel = Scale(req?.m_amountPerLevel ?? 0, upgrader, extra),
                        m_recover = req != null && req.m_recover,
                        m_upgraderResource = upgrader,
                    };
                }
                own.m_resources = resources;
                // Station and level are copied from the live source recipe on each call, so the
                // next rewrite follows any change made to it.
                own.m_craftingStation = source.m_craftingStation;
                own.m_repairStation = source.m_repairStation;
                own.m_minStationLevel = source.m_minStationLevel;
            }
        }

        // The recipe to reshape is the one whose m_item is this prefab.
        private static Recipe FindOwnRecipe(string prefabName)
        {
            // A linear scan that returns the first recipe whose m_item GameObject has this name,
            // or null.
            if (ObjectDB.instance?.m_recipes == null)
            {
                return null;
            }
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                ItemDrop drop = recipe?.m_item;
                if (drop != null && drop.gameObject.name == prefabName)
                {
                    return recipe;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the recipe ObjectDB gives for the prefab's item data. For a source prefab, this
        /// is the recipe whose resources get copied and scaled. Returns null when the prefab or its
        /// ItemDrop is missing.
        /// </summary>
        private static Recipe FindRecipe(string prefabName)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }
            GameObject item = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData == null)
            {
                return null;
            }
            return ObjectDB.instance.GetRecipe(drop.m_itemData);
        }

        /// <summary>
        /// Rounds up, so a fractional result costs one more: 10 at 25% is 12.5, which becomes 13,
        /// while 4 at 25% is exactly 5. Upgrader resources and amounts of 0 or less pass through
        /// unchanged.
        /// </summary>
        private static int Scale(int amount, bool upgrader, int extraPercent)
        {
            if (upgrader || amount <= 0)
            {
                return amount;
            }
            return (int)Math.Ceiling(amount * (1f + extraPercent / 100f));
        }

        /// <summary>
        /// Any prefab not found in CrossbowPieces gets the blood markup, so the result is only
        /// meaningful for prefabs from one of the two lists.
        /// </summary>
        private static int ExtraFor(string prefab)
        {
            foreach (PieceSpec piece in CrossbowPieces)
            {
                if (piece.Prefab == prefab)
                {
                    return CraftExtra(_crossbowCraft);
                }
            }
            return CraftExtra(_bloodCraft);
        }

        /// <summary>
        /// A missing entry means the default of 25. The clamp matches the config range of 0 to 200.
        /// </summary>
        private static int CraftExtra(ConfigEntry<int> entry)
        {
            return Mathf.Clamp(entry != null ? entry.Value : 25, 0, 200);
        }

        /// <summary>
        /// Also used for the pierce percent, whose config range of 0 to 50 lies inside this clamp.
        /// </summary>
        private static float SkillValue(ConfigEntry<float> entry, float fallback)
        {
            return Mathf.Clamp(entry != null ? entry.Value : fallback, 0f, 100f);
        }

        /// <summary>
        /// Edits the existing effect objects instead of replacing them, so the pieces'
        /// m_setStatusEffect references see the new skill values. Then it rewrites the texts that
        /// show those numbers.
        /// </summary>
        private static void ApplyEffectNumbers()
        {
            if (_crossbowEffect is SE_Stats crossbow)
            {
                crossbow.m_skillLevelModifier = SkillValue(_crossbowSkill, 15f);
                crossbow.m_skillLevelModifier2 = SkillValue(_sneakSkill, 30f);
            }
            if (_bloodEffect is SE_Stats mage)
            {
                mage.m_skillLevelModifier = SkillValue(_bloodSkill, 15f);
                mage.m_skillLevelModifier2 = SkillValue(_elementalSkill, 15f);
            }
            RefreshBonusWords();
        }

        /// <summary>
        /// The full-set effect of the crossbow plate: its first skill is Crossbows and its second
        /// is Sneak. The icon comes from the CrossbowArbalest item, or from the Crossbows skill
        /// when that item is missing.
        /// </summary>
        private static StatusEffect MakeCrossbowEffect()
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = "SE_QUAVETO_CrossbowPlate";
            effect.m_name = "$se_quaveto_crossbow";
            effect.m_tooltip = "$se_quaveto_crossbow_tt";
            effect.m_skillLevel = Skills.SkillType.Crossbows;
            effect.m_skillLevelModifier = SkillValue(_crossbowSkill, 15f);
            effect.m_skillLevel2 = Skills.SkillType.Sneak;
            effect.m_skillLevelModifier2 = SkillValue(_sneakSkill, 30f);
            effect.m_modifyAttackSkill = Skills.SkillType.Crossbows;
            effect.m_icon = ItemIcon("CrossbowArbalest") ?? SkillIcon(Skills.SkillType.Crossbows);
            KeepRegen(effect);
            return effect;
        }

        /// <summary>
        /// The full-set effect of the blood set: Blood magic first, Elemental magic second. The
        /// icon is the Blood magic skill icon.
        /// </summary>
        private static StatusEffect MakeBloodEffect()
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = "SE_QUAVETO_BloodMage";
            effect.m_name = "$se_quaveto_blood";
            effect.m_tooltip = "$se_quaveto_blood_tt";
            effect.m_skillLevel = Skills.SkillType.BloodMagic;
            effect.m_skillLevelModifier = SkillValue(_bloodSkill, 15f);
            effect.m_skillLevel2 = Skills.SkillType.ElementalMagic;
            effect.m_skillLevelModifier2 = SkillValue(_elementalSkill, 15f);
            effect.m_modifyAttackSkill = Skills.SkillType.BloodMagic;
            effect.m_icon = SkillIcon(Skills.SkillType.BloodMagic);
            KeepRegen(effect);
            return effect;
        }

        /// <summary>
        /// Registers English and Russian text for every token. The descriptions and tooltips here
        /// carry default numbers, which the RefreshBonusWords call at the end replaces at once with
        /// the configured values.
        /// </summary>
        private static void AddTexts()
        {
            Shared.AddTexts(new (string token, string english, string russian)[]
            {
                ("item_quaveto_crossbow_helm", "Heavy Crossbowman's Helmet", "Шлем тяжелого арбалетчика"),
                ("item_quaveto_crossbow_helm_desc", "Plate of a heavy crossbowman. +2% pierce damage per helmet level.",
                    "Часть Лат тяжелого арбалетчика. Колющий урон +2% за каждый уровень шлема."),
                ("item_quaveto_crossbow_chest", "Heavy Crossbowman's Breastplate", "Нагрудник тяжелого арбалетчика"),
                ("item_quaveto_crossbow_chest_desc", "Plate of a heavy crossbowman. Part of a set.",
                    "Часть Лат тяжелого арбалетчика."),
                ("item_quaveto_crossbow_legs", "Heavy Crossbowman's Greaves", "Поножи тяжелого арбалетчика"),
                ("item_quaveto_crossbow_legs_desc", "Plate of a heavy crossbowman. Part of a set.",
                    "Часть Лат тяжелого арбалетчика."),
                ("set_quaveto_crossbow", "Heavy Crossbowman's Plate", "Латы тяжелого арбалетчика"),
                ("se_quaveto_crossbow", "Skilled Crossbowman", "Искусный арбалетчик"),
                ("se_quaveto_crossbow_tt", "+15 Crossbows. +30 Sneak.", "+15 к арбалетам. +30 к скрытности."),
                ("item_quaveto_blood_helm", "Hood of Blood", "Капюшон Крови"),
                ("item_quaveto_blood_helm_desc", "Blood mage cloth. +25 max eitr. Part of a set.", "Одежда мага крови. +25 к запасу эйтра. Часть набора."),
                ("item_quaveto_blood_legs", "Trousers of Blood", "Штаны Крови"),
                ("item_quaveto_blood_legs_desc", "Blood mage cloth. +25 max eitr. Part of a set.", "Одежда мага крови. +25 к запасу эйтра. Часть набора."),
                ("item_quaveto_blood_chest", "Robes of Blood", "Мантия Крови"),
                ("item_quaveto_blood_chest_desc", "Blood mage cloth. +25 max eitr. Part of a set.", "Одежда мага крови. +25 к запасу эйтра. Часть набора."),
                ("set_quaveto_blood", "Blood Mage Set", "Набор Мага крови"),
                ("se_quaveto_blood", "Blood Mage", "Кровавый маг"),
                ("se_quaveto_blood_tt", "+15 Blood magic and +15 Elemental magic.",
                    "+15 к магии крови и +15 к магии стихий."),
            });
            RefreshBonusWords();
        }

        // The numbers in the item descriptions and set tooltips follow their own labels.
        private static void RefreshBonusWords()
        {
            // Eitr and regen use the same clamps and defaults as the eitr patches, and the skill
            // values use the same clamps as the effects, so the text shows the numbers that apply.
            string pierce = Whole(SkillValue(_piercePercent, 2f));
            string crossbows = Whole(SkillValue(_crossbowSkill, 15f));
            string sneak = Whole(SkillValue(_sneakSkill, 30f));
            string eitr = Whole(_bloodEitr != null ? Mathf.Clamp(_bloodEitr.Value, 0f, 200f) : 25f);
            string regen = Whole(_bloodRegen != null ? Mathf.Clamp(_bloodRegen.Value, 0f, 50f) : 5f);
            string blood = Whole(SkillValue(_bloodSkill, 15f));
            string elemental = Whole(SkillValue(_elementalSkill, 15f));

            // Only these tokens contain numbers. Item and set names keep the text from AddTexts.
            WriteWord("item_quaveto_crossbow_helm_desc",
                "Plate of a heavy crossbowman. +" + pierce + "% pierce damage per helmet level.",
                "Часть Лат тяжелого арбалетчика. Колющий урон +" + pierce + "% за каждый уровень шлема.");
            string mageEn = "Blood mage cloth. +" + eitr + " max eitr. Eitr regen +" + regen + "% for each level above 1. Part of a set.";
            string mageRu = "Одежда мага крови. +" + eitr + " к запасу эйтра. Реген эйтра +" + regen + "% за каждый уровень выше 1. Часть набора.";
            WriteWord("item_quaveto_blood_helm_desc", mageEn, mageRu);
            WriteWord("item_quaveto_blood_legs_desc", mageEn, mageRu);
            WriteWord("item_quaveto_blood_chest_desc", mageEn, mageRu);
            WriteWord("se_quaveto_crossbow_tt", "+" + crossbows + " Crossbows. +" + sneak + " Sneak.", "+" + crossbows + " к арбалетам. +" + sneak + " к скрытности.");
            WriteWord("se_quaveto_blood_tt", "+" + blood + " Blood magic and +" + elemental + " Elemental magic.", "+" + blood + " к магии крови и +" + elemental + " к магии стихий.");
        }

        /// <summary>
        /// Whole numbers print without a decimal point, and others print with at most one decimal
        /// in invariant culture: 15 gives "15", and 2.5 gives "2.5".
        /// </summary>
        private static string Whole(float value)
        {
            return Mathf.Approximately(value, Mathf.Round(value)) ? Mathf.RoundToInt(value).ToString() : value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void WriteWord(string token, string english, string russian)
        {
            Shared.AddText(token, english, russian);
        }

        /// <summary>
        /// True only when every piece in the list is equipped. A null player gives false, and an
        /// empty list gives true.
        /// </summary>
        private static bool WearsAll(Player player, PieceSpec[] pieces)
        {
            if (player == null)
            {
                return false;
            }
            foreach (PieceSpec piece in pieces)
            {
                if (!Wears(player, piece))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches by localization token, not by prefab, so any equipped item whose shared name
        /// equals the token counts.
        /// </summary>
        private static bool Wears(Player player, PieceSpec piece)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_equipped && item.m_shared != null
                    && item.m_shared.m_name == piece.NameToken)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pierce bonus fraction from the equipped crossbow helmet: PiercePercentPerLevel percent per
        /// helmet level, capped at MaxPierceBonus percent.
        /// </summary>
        internal static float CrossbowPierceBonus(Player player)
        {
            // Index 0 is the helmet, so the chest and legs play no part here. Quality 4 at 2%
            // gives min(8, 50) / 100 = 0.08. Quality 30 at 2% gives min(60, 50) / 100 = 0.5.
            int quality = EquippedQuality(player, CrossbowPieces[0]);
            if (quality < 1)
            {
                return 0f;
            }
            float percent = _piercePercent != null ? Mathf.Clamp(_piercePercent.Value, 0f, 50f) : 2f;
            // A negative MaxPierceBonus clamps to 0, which turns the bonus off.
            float cap = _pierceMax != null ? Mathf.Max(0f, _pierceMax.Value) : 50f;
            return Mathf.Min(percent * quality, cap) / 100f;
        }

        /// <summary>
        /// Returns the quality of the first equipped item with the piece's token. It returns 0 when
        /// there is no such item or no inventory, and CrossbowPierceBonus reads 0 as no bonus.
        /// </summary>
        private static int EquippedQuality(Player player, PieceSpec piece)
        {
            if (player?.GetInventory() == null)
            {
                return 0;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item != null && item.m_equipped && item.m_shared != null
                    && item.m_shared.m_name == piece.NameToken)
                {
                    return item.m_quality;
                }
            }
            return 0;
        }

        /// <summary>
        /// Multipliers of 1 leave health, stamina and eitr regen unchanged while the set effect is
        /// active. The blood set's regen bonus comes from the patch instead.
        /// </summary>
        private static void KeepRegen(SE_Stats effect)
        {
            effect.m_healthRegenMultiplier = 1f;
            effect.m_staminaRegenMultiplier = 1f;
            effect.m_eitrRegenMultiplier = 1f;
        }

        /// <summary>
        /// The Contains check stops repeated EnsureRecipes calls from listing the same effect
        /// twice.
        /// </summary>
        private static void PublishEffect(StatusEffect effect)
        {
            if (effect == null || ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null)
            {
                return;
            }
            if (!ObjectDB.instance.m_StatusEffects.Contains(effect))
            {
                ObjectDB.instance.m_StatusEffects.Add(effect);
            }
        }

        /// <summary>
        /// Returns the prefab's first icon, or null when the prefab, its ItemDrop or its icons are
        /// missing.
        /// </summary>
        private static Sprite ItemIcon(string prefabName)
        {
            GameObject prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop?.m_itemData?.m_shared?.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Looks up the skill definition on the Player prefab's Skills component. It returns null
        /// when the prefab, the component or the skill is missing, and the effect then has no icon.
        /// </summary>
        private static Sprite SkillIcon(Skills.SkillType skill)
        {
            GameObject playerPrefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("Player") : null;
            Skills skills = playerPrefab != null ? playerPrefab.GetComponent<Skills>() : null;
            if (skills?.m_skills == null)
            {
                return null;
            }
            foreach (Skills.SkillDef def in skills.m_skills)
            {
                if (def != null && def.m_skill == skill)
                {
                    return def.m_icon;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts how many blood specs have an equipped match, from 0 to 3. Each spec counts at
        /// most once, however many equipped items share its token.
        /// </summary>
        private static int BloodPiecesWorn(Player player)
        {
            int count = 0;
            foreach (PieceSpec piece in BloodPieces)
            {
                if (Wears(player, piece))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
