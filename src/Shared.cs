using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Small things two files need.
    internal static class Shared
    {
        internal const string JgQoLGuid = "com.example.qol";
        internal const string ReBallistaGuid = "com.example.reballista";
        internal const string AchievementEnablerGuid = "example.AchievementEnabler";

        // The attack whose animation stands for casting, or null: a projectile attack first, else the first with an animation.
        internal static Attack CastAttack(Character character)
        {
            if (!(character is Humanoid humanoid)) return null;

            // What it carries.
            Attack casting = null;
            Inventory inventory = humanoid.GetInventory();
            if (inventory != null)
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (Better(item?.m_shared?.m_attack, ref casting)) return casting;
                }
            // A non-projectile candidate from the inventory is still preferred over anything the
            // spawn lists could give, so spawn lists are read only when nothing carried has an
            // animated attack.
            if (casting != null) return casting;

            // Nothing carried: what it can spawn with.
            var sets = new List<GameObject[]>{humanoid.m_defaultItems, humanoid.m_randomWeapon};
            if (humanoid.m_randomSets != null)
                foreach (Humanoid.ItemSet set in humanoid.m_randomSets) sets.Add(set?.m_items);
            foreach (GameObject[] items in sets)
            {
                if (items == null) continue;
                foreach (GameObject item in items)
                    if (Better(item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null, ref casting)) return casting;
            }
            return casting;
        }

        private static bool Better(Attack attack, ref Attack best)
        {
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return false;
            // A projectile attack ends the search at once, even over an earlier animated one,
            // since it marks the spell pose and gives a usable origin.
            if (attack.m_attackType == Attack.AttackType.Projectile) { best = attack; return true; }
            // Otherwise only the first animated attack is kept; later ones never replace it.
            best = best ?? attack;
            return false;
        }

        // Found animations, keyed on prefab and attack animation.
        private static readonly System.Collections.Generic.Dictionary<string, string[]> CastTriggers =
            new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        private static readonly MethodInfo AddWordMethod =
            AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });

        private static HashSet<string> _forced;

        // The animation to play while the spell is cast, or null.
        internal static string CastTrigger(Character character)
        {
            Attack cast = CastAttack(character);
            string prefab = character != null ? Utils.GetPrefabName(character.gameObject) : string.Empty;
            // The key holds the attack animation as well as the prefab, so one prefab carrying
            // different weapons caches each pose separately. An empty array is cached too, so a
            // failed search is logged and done only once per key.
            string key = prefab + "|" + (cast?.m_attackAnimation ?? string.Empty);
            if (!CastTriggers.TryGetValue(key, out string[] clips))
            {
                clips = cast != null ? TriggersOf(character, cast) : new string[0];
                CastTriggers[key] = clips;
                Log.LogInfo($"QUAVETO: cast animation of {prefab}: "
                    + (clips.Length != 0 ? string.Join(", ", clips) : (cast == null ? "no attack with an animation" : $"none found for '{cast.m_attackAnimation}'")));
            }
            // With several numbered variants, each cast picks one at random; null means no pose
            // should be played.
            return clips.Length != 0 ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
        }

        // Where a projectile attack would start from, or the fallback.
        internal static Vector3 CastOrigin(Character character, Vector3 fallback)
        {
            Attack cast = CastAttack(character);
            if (cast == null || cast.m_attackType != Attack.AttackType.Projectile) return fallback;

            Transform joint = character.transform;
            if (!string.IsNullOrEmpty(cast.m_attackOriginJoint))
            {
                Transform found = Utils.FindChild(character.transform, cast.m_attackOriginJoint, default(Utils.IterativeSearchType));
                if (found != null) joint = found;
            }

            // m_attackOffset is to the side and m_attackHeight is up.
            Transform basis = character.transform;
            // The offsets follow the character's own axes, not the joint's, so a rotated bone does
            // not tilt the origin.
            return joint.position + basis.up * cast.m_attackHeight + basis.forward * cast.m_attackRange + basis.right * cast.m_attackOffset;
        }

        // Cast-pose animation candidates on an attack, in the order the animator reads them.
        private static string[] TriggersOf(Character character, Attack attack)
        {
            var exists = new HashSet<string>(StringComparer.Ordinal);
            Animator animator = character.GetComponentInChildren<Animator>();
            if (animator != null && animator.runtimeAnimatorController != null)
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                    if (parameter.type == AnimatorControllerParameterType.Trigger) exists.Add(parameter.name);

            string baseClip = attack.m_attackAnimation;
            var candidates = new List<string>();
            // A chained attack starts at step 0, so only "name0" is a candidate. Random variants
            // run 0 to count-1, for example "swing0", "swing1" and "swing2" for a count of 3. The
            // bare name is always the last candidate.
            if (attack.m_attackChainLevels > 1) candidates.Add(baseClip + "0");
            else if (attack.m_attackRandomAnimations >= 2)
                for (int i = 0; i < attack.m_attackRandomAnimations; i++) candidates.Add(baseClip + i);
            candidates.Add(baseClip);

            // With no animator or no trigger parameters there is nothing to check against, so the
            // first candidate is trusted as is.
            if (exists.Count == 0) return new[] { candidates[0] };
            var found = candidates.FindAll(exists.Contains);
            // When numbered variants exist, the bare name is dropped so that a random pick lands
            // only on real variants.
            if (found.Count > 1 && found.Contains(baseClip) && candidates[0] != baseClip) found.Remove(baseClip);
            // As a last resort, any trigger that begins with the base name is accepted, in the
            // animator's parameter order.
            if (found.Count == 0)
                foreach (string name in exists)
                    if (name.StartsWith(baseClip, StringComparison.Ordinal)) found.Add(name);
            return found.ToArray();
        }

        // Adds a TMPro component with the given font already on it. With a font, the object is inactive while the component is added.
        internal static TextMeshProUGUI AddText(GameObject go, TMP_FontAsset font, Material material)
        {
            bool active = go.activeSelf;
            // The object is switched off so that TMPro's setup on enable runs after the font is
            // set, not with its default font. It is switched back on only if it was active before.
            if (font != null && active) go.SetActive(false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
                if (material != null) text.fontSharedMaterial = material;
                if (active) go.SetActive(true);
            }
            return text;
        }

        // The log of the loaded copy when there is one, else the shared source.
        internal static ManualLogSource Log => Plugin.Log ?? _fallbackLog ?? (_fallbackLog = BepInEx.Logging.Logger.CreateLogSource("QUAVETO"));
        private static ManualLogSource _fallbackLog;

        // The game's language, from its own setting.
        internal static string Language()
        {
            string selected = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
            return !string.IsNullOrEmpty(selected) ? selected : "English";
        }

        internal static bool IsRussian() => Language() == "Russian";

        internal static void AddTexts(IEnumerable<(string token, string english, string russian)> texts)
        {
            foreach ((string token, string english, string russian) in texts) AddText(token, english, russian);
        }

        // English and Russian for a token in the mod's localization, and the text for the language
        // in use into the running Localization.
        internal static void AddText(string token, string english, string russian)
        {
            // Tokens may come with or without the leading '$'; both languages are stored under the
            // bare token.
            token = token.TrimStart('$');
            if (LocalizationManager.Instance == null) return;

            var custom = LocalizationManager.Instance.GetLocalization();
            string language = "English"; custom.AddTranslation(ref language, ref token, english);
            language = "Russian"; custom.AddTranslation(ref language, ref token, russian);

            if (Localization.instance == null || AddWordMethod == null) return;
            // The running table gets only the text for the language in use; a language change
            // later relies on the two translations stored above.
            AddWordMethod.Invoke(Localization.instance, new object[] { token, IsRussian() ? russian : english });
        }

        // Points the attack's projectile, and a spawn matching the vanilla one, at the spawner.
        internal static bool RetargetSummon(Attack attack, GameObject spawner, string vanillaSpawn)
        {
            if (attack == null) return false;
            bool any = false;
            if (attack.m_attackProjectile != null) { attack.m_attackProjectile = spawner; any = true; }
            if (attack.m_spawnOnTrigger != null && attack.m_spawnOnTrigger.name.IndexOf(vanillaSpawn, StringComparison.OrdinalIgnoreCase) >= 0)
            { attack.m_spawnOnTrigger = spawner; any = true; }
            return any;
        }

        // Who a tamed minion follows, from the ZDO it is saved with, or null.
        internal static string FollowName(Component component)
        {
            ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Null means no valid network object; an empty string means one exists with no follow
            // target. FindPlayer treats both as no owner.
            return zdo != null ? zdo.GetString(ZDOVars.s_follow, "") : null;
        }

        internal static Player FindPlayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            List<Player> players = Player.GetAllPlayers();
            if (players != null) foreach (Player player in players) if (player != null && player.GetPlayerName() == name) return player;
            return null;
        }

        internal static Player SummonOwner(Tameable tameable) => FindPlayer(FollowName(tameable));

        // The item by its name token and its prefab.
        internal static bool IsItem(ItemDrop.ItemData item, string nameToken, string prefab)
        {
            if (item == null) return false;
            if (item.m_shared != null && item.m_shared.m_name == nameToken) return true;
            // Matching by prefix also accepts names with suffixes such as "(Clone)" on spawned
            // copies.
            return item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(prefab, StringComparison.Ordinal);
        }

        // The best quality of this item the player holds or carries.
        internal static int BestQuality(Player player, string nameToken, string prefab, bool heldWins)
        {
            if (player == null) return 0;
            int quality = 0;
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            if (IsItem(held, nameToken, prefab))
            {
                // A held match returns at once and counts as at least quality 1, even if its
                // stored quality is 0.
                if (heldWins) return Math.Max(1, held.m_quality);
                quality = held.m_quality;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null) return quality;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (IsItem(item, nameToken, prefab)) quality = Math.Max(quality, item.m_quality);
            // 0 means the item was found neither held nor in the inventory.
            return quality;
        }

        // The recipe ObjectDB has for an item prefab, or null.
        internal static Recipe RecipeOf(string itemPrefab)
        {
            ItemDrop item = ObjectDB.instance?.GetItemPrefab(itemPrefab)?.GetComponent<ItemDrop>();
            return item?.m_itemData == null ? null : ObjectDB.instance.GetRecipe(item.m_itemData);
        }

        // A copy of the recipe's costs with extraPercent more of each, rounded up (10 at 25% gives
        // 13); the upgrade item keeps its amount.
        internal static Piece.Requirement[] ScaledResources(Recipe recipe, int extraPercent)
        {
            List<Piece.Requirement> scaled = new List<Piece.Requirement>();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null) continue;
                scaled.Add(new Piece.Requirement
                {
                    m_resItem = req.m_resItem,
                    m_amount = Scaled(req.m_amount, req.m_upgraderResource, extraPercent),
                    m_amountPerLevel = Scaled(req.m_amountPerLevel, req.m_upgraderResource, extraPercent),
                    m_recover = req.m_recover,
                    m_upgraderResource = req.m_upgraderResource,
                });
            }
            return scaled.ToArray();
        }

        private static int Scaled(int amount, bool upgrader, int extraPercent) =>
            upgrader || amount <= 0 ? amount : (int)Math.Ceiling(amount * (1f + extraPercent / 100f));

        // The donor's recipe into an item config: its stations, level and scaled costs. False when
        // the donor has no recipe with costs.
        internal static bool CopyScaledRecipe(ItemConfig config, string donorPrefab, int extraPercent)
        {
            Recipe source = RecipeOf(donorPrefab);
            if (source?.m_resources == null) return false;
            if (source.m_craftingStation != null) config.CraftingStation = source.m_craftingStation.name;
            // Without a repair station on the donor, the item is repaired where it is crafted.
            config.RepairStation = source.m_repairStation != null ? source.m_repairStation.name : config.CraftingStation;
            config.MinStationLevel = source.m_minStationLevel;
            foreach (Piece.Requirement req in ScaledResources(source, extraPercent))
                config.AddRequirement(req.m_resItem.name, req.m_amount, req.m_amountPerLevel);
            return true;
        }

        // One answer per mod per session.
        private static readonly Dictionary<string, bool> OtherMods = new Dictionary<string, bool>();

        // A mod that rebinds the same hooks makes two versions of everything.
        internal static bool Replaced(string guid, string what)
        {
            // Each guid is checked once per session, so the notice below is logged at most once
            // per mod.
            if (OtherMods.TryGetValue(guid, out bool replaced)) return replaced;
            replaced = Chainloader.PluginInfos.ContainsKey(guid);
            OtherMods[guid] = replaced;
            if (replaced) Log.LogInfo($"QUAVETO: {guid} is installed, so QUAVETO {what} stays off. Remove that mod to use QUAVETO's own.");
            return replaced;
        }

        // Binds a delegate once at startup instead of once per call.
        internal static T BindMethod<T>(MethodInfo method) where T : Delegate
        {
            // A null result, from a missing method or a failed bind, must be checked by callers
            // before use.
            if (method == null) return null;
            try { return AccessTools.MethodDelegate<T>(method); }
            catch (Exception error) { Log.LogWarning($"QUAVETO: cannot bind {method.DeclaringType?.Name}.{method.Name}: {error.Message}"); return null; }
        }

        // Gets a private field once at startup instead of once per call.
        internal static AccessTools.FieldRef<TObject, TField> FieldRef<TObject, TField>(string name)
        {
            try { return AccessTools.FieldRefAccess<TObject, TField>(name); }
            catch (Exception error) { Log.LogWarning($"QUAVETO: cannot bind field {typeof(TObject).Name}.{name}: {error.Message}"); return null; }
        }

        // Whether the config file holds a saved value for the key.
        internal static bool HasSaved(ConfigFile config, string section, string key)
        {
            // Any failure to read the file counts as no saved value.
            try { return ConfigCategories.HasSaved(config, section, key); }
            catch (Exception) { return false; }
        }

        // Valheim's armour rule: a blow over twice the armour loses the armour whole;
        // a smaller blow is scaled down by how it compares to four times the armour.
        internal static float ApplyArmor(float damage, float armor)
        {
            // Zero or negative damage gives 0, and no armour passes the damage through unchanged.
            if (damage <= 0f || armor <= 0f) return Mathf.Max(0f, damage);
            // Damage 100 against armour 20 gives 80. Against armour 60 it gives 100/240 × 100 ≈
            // 41.7. At damage exactly twice the armour, for example 100 against 50, both branches
            // give 50, so the curve has no jump.
            return armor < damage / 2f ? damage - armor : Mathf.Clamp01(damage / (armor * 4f)) * damage;
        }

        // A value left by an older release, put on a changed default; Bind remembers only the first one.
        internal static void Retune<T>(ConfigEntry<T> entry, T old)
        {
            if (entry == null) return;
            // Only a value still equal to the old default is moved; anything the user chose
            // differently is left alone.
            if (!EqualityComparer<T>.Default.Equals(entry.Value, old)) return;
            // An old value that is the default already needs nothing.
            if (EqualityComparer<T>.Default.Equals(old, (T)entry.DefaultValue)) return;
            Log.LogInfo($"QUAVETO: [{entry.Definition.Section}] {entry.Definition.Key} {old} -> {entry.DefaultValue} (new default).");
            entry.Value = (T)entry.DefaultValue;
        }

        // Sets an entry to a value once per config and tag; a mark in a file keeps it from
        // being set again.
        internal static void ForceOnce<T>(ConfigEntry<T> entry, T value, string tag)
        {
            if (entry == null) return;
            string folder = Path.Combine(Paths.ConfigPath, "QUAVETO");
            string path = Path.Combine(folder, "forced.txt");
            // A mark looks like "file.cfg|tag|Section/Key", so the same tag can force the same key
            // once in each config file.
            string mark = Path.GetFileName(entry.ConfigFile.ConfigFilePath) + "|" + tag + "|" + ConfigCategories.Plain(entry.Definition.Section) + "/" + entry.Definition.Key;
            try
            {
                if (_forced == null)
                {
                    _forced = new HashSet<string>(StringComparer.Ordinal);
                    // The file is read once per session, and old marks are made plain the same way
                    // new ones are, so both compare equal.
                    if (File.Exists(path)) foreach (string line in File.ReadAllLines(path)) _forced.Add(PlainForced(line.Trim()));
                }
                // A mark already present means this value was forced before; the user's later
                // edits then stand.
                if (!_forced.Add(mark)) return;

                if (!EqualityComparer<T>.Default.Equals(entry.Value, value))
                {
                    Log.LogInfo($"QUAVETO: [{entry.Definition.Section}] {entry.Definition.Key} {entry.Value} -> {value} (set by {tag}).");
                    entry.Value = value;
                }
                // The mark is written even when the value already matched, so the entry is not
                // forced later after the user changes it.
                Directory.CreateDirectory(folder);
                File.AppendAllText(path, mark + Environment.NewLine);
            }
            catch (Exception error) { Log.LogWarning($"QUAVETO: a forced value could not be set: {error.Message}"); }
        }

        // Reads a mark with its section made plain, as new marks are written.
        private static string PlainForced(string line)
        {
            int tag = line.IndexOf('|');
            int key = tag >= 0 ? line.IndexOf('|', tag + 1) : -1;
            // Only the part after the second '|' passes through Plain; a line with fewer than two
            // bars is kept as it is.
            return key < 0 ? line : line.Substring(0, key + 1) + ConfigCategories.Plain(line.Substring(key + 1));
        }
    }
}
