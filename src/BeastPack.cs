/*
 * Keeps a per-player list of stored beasts and moves beasts between the world and that list. The
 * list is loaded lazily from the local player's custom data into one shared cache, and every
 * change is written back at once. A counter held in that data marks each load and each recall, and
 * it is also published on the player's network object. Summoned beasts carry the counter from
 * their summon, and a watch step removes a beast once the owner's published counter passes it.
 * Deaths of summoned beasts travel back to the owner by a routed RPC, which then drops the stored
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Beast mistress pack. Tamed beasts are taken into the caller's pack as
    /// essences, summoned back out, and recalled or lost on death. Essences
    /// are persisted as a compact record in the player's custom data.
    /// </summary>
    internal static class BeastPack
    {
        /// <summary>
        /// One stored beast: its prefab, clamped level, pet name and unboosted stats, plus whether
        /// it is currently summoned and the random token that ties a summoned instance back to this
        /// entry.
        /// </summary>
        internal sealed class Essence
        {
            /// <summary>
            /// Prefab name, used to look the prefab up again in ZNetScene when summoning.
            /// </summary>
            internal string Prefab;
            internal int Level;
            internal string Name;
            /// <summary>
            /// Not restored from saved data: loading always starts every entry at home.
            /// </summary>
            internal bool Out;
            /// <summary>
            /// A 12-character hex string from NewToken, or whatever the saved record held.
            /// </summary>
            internal string Token;
            /// <summary>
            /// Zero means no stats are known; FitSpirit then leaves the health share untouched.
            /// </summary>
            internal float Health;
            internal float Damage;
        }

        /// <summary>
        /// Cached pack of the player in _for only; Of clears and reloads it whenever a different
        /// player is asked for.
        /// </summary>
        private static readonly List<Essence> Pack = new List<Essence>();
        /// <summary>
        /// Reused scratch buffer for range queries in Watch, so each watch step doesn't allocate a
        /// new list.
        /// </summary>
        private static readonly List<Character> Around = new List<Character>();

        /// <summary>
        /// Reflection accessors for private game members; any of them may be null if lookup fails,
        /// and callers check before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef =
            Shared.FieldRef<Character, ZNetView>("m_nview");
        private static readonly Func<MonsterAI, Character> TargetMethod =
            Shared.BindMethod<Func<MonsterAI, Character>>(AccessTools.Method(
                typeof(MonsterAI), "GetTargetCreature", Type.EmptyTypes));
        private static readonly Action<MonsterAI, bool> AlertMethod =
            Shared.BindMethod<Action<MonsterAI, bool>>(AccessTools.Method(
                typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) }));
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetField =
            Shared.FieldRef<MonsterAI, Character>("m_targetCreature");

        private const string DataKey = "quaveto_pack";
        private const string EpochKey = "quaveto_packEpoch";

        /// <summary>
        /// Rescales a spirit's stored health and damage shares so the spawned spirit ends up near
        /// the essence's recorded stats. With a current share of 1, essence health 200,
        /// healthPercent 0.5 and a beast maximum of 400, the new share is 1 × 200 × 0.5 / 400 =
        /// 0.25. Results are clamped to 0.01–100 so a tiny or zero divisor can't yield a vanishing
        /// or huge beast.
        /// </summary>
        private static void FitSpirit(Character beast, ZDO zdo, Essence essence, float healthPercent, float damageTarget)
        {
            float maximum = beast.GetMaxHealth();
            if (essence.Health > 0f && maximum > 0f)
            {
                float share = zdo.GetFloat(BeastTaming.SummonHealthKey, 1f) * essence.Health * healthPercent / maximum;
                zdo.Set(BeastTaming.SummonHealthKey, Mathf.Clamp(share, 0.01f, 100f));
            }
            float scale = Plugin.CreatureDamageFactor(beast);
            if (essence.Damage > 0f && scale > 0f)
            {
                float share = zdo.GetFloat(BeastTaming.SummonDamageKey, 1f) * essence.Damage * damageTarget / scale;
                zdo.Set(BeastTaming.SummonDamageKey, Mathf.Clamp(share, 0.01f, 100f));
            }
            // Refills health after the shares change, so the spirit doesn't spawn damaged relative
            // to its new maximum.
            BeastTaming.FullHealth(beast);
        }
        private const string LostRpc = "QUAVETO_EssenceLost";
        /// <summary>
        /// Bumped on each load and each recall; pending spawns and live summons from an older value
        /// are dropped.
        /// </summary>
        private static int _epoch;
        /// <summary>
        /// Last value written to the player's network object, together with _publishedFor; this
        /// lets Publish skip redundant writes.
        /// </summary>
        private static int _published = -1;
        private static Player _for, _publishedFor;

        // --- network ------------------------------------------------------

        internal static void RegisterRpc()
        {
            // Registration also forgets the cached player, so the next Of reloads from custom data
            // instead of reusing a previous session's list.
            ZRoutedRpc.instance?.Register<long, string>(LostRpc, OnLost);
            _for = null;
            _publishedFor = null;
            Pack.Clear();
        }

        /// <summary>
        /// Returns the cached pack, loading it first if the player differs from the cached one.
        /// Saved records are joined by '|', each being prefab;level;out;health/damage;token;name.
        /// Records with fewer than six fields or an empty prefab are skipped.
        /// </summary>
        private static List<Essence> Of(Player player)
        {
            // A null player also matches a null _for, returning whatever the cache holds.
            if (player == _for) return Pack;

            _for = player;
            Pack.Clear();
            _epoch = 0;

            // A player without custom data gets an empty pack and a zero counter.
            if (player?.m_customData == null) return Pack;

            if (player.m_customData.TryGetValue(EpochKey, out string epochText))
                int.TryParse(epochText, NumberStyles.Integer, CultureInfo.InvariantCulture, out _epoch);

            if (player.m_customData.TryGetValue(DataKey, out string data) && !string.IsNullOrEmpty(data))
            {
                foreach (string entry in data.Split('|'))
                {
                    string[] parts = entry.Split(';');
                    if (parts.Length < 6 || parts[0].Length == 0) continue;
                    // An unparsable level becomes 0 and is then clamped up to 1.
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level);
                    var essence = new Essence
                    {
                        Prefab = parts[0],
                        Level = Mathf.Clamp(level, 1, 16),
                        Out = false,
                        Token = parts[4],
                        Name = Unescape(parts[5])
                    };
                    string[] stats = parts[3].Split('/');
                    // A saved "0" has no slash, so Health and Damage stay 0.
                    if (stats.Length == 2)
                    {
                        float.TryParse(stats[0], NumberStyles.Float, CultureInfo.InvariantCulture, out essence.Health);
                        float.TryParse(stats[1], NumberStyles.Float, CultureInfo.InvariantCulture, out essence.Damage);
                    }
                    Pack.Add(essence);
                }
            }
            // Every load bumps the counter and saves it. Beasts summoned under the previous value
            // therefore no longer match, because loading reset all entries to home.
            _epoch++;
            Save(player);
            return Pack;
        }

        /// <summary>
        /// Writes the cached pack back as a single string. This only happens when the player is the
        /// cached one, so one player's list can't be written into another's data.
        /// </summary>
        private static void Save(Player player)
        {
            if (player?.m_customData == null || player != _for) return;
            var builder = new StringBuilder();
            foreach (Essence essence in Pack)
            {
                if (builder.Length > 0) builder.Append('|');
                // Health keeps one decimal and damage three, e.g. health 212.46 and damage 1.2345
                // become "212.5/1.235".
                string stats = essence.Health > 0f
                    ? essence.Health.ToString("0.#", CultureInfo.InvariantCulture) + "/"
                      + essence.Damage.ToString("0.###", CultureInfo.InvariantCulture)
                    : "0";
                builder.Append(essence.Prefab).Append(';')
                       .Append(essence.Level.ToString(CultureInfo.InvariantCulture)).Append(';')
                       .Append(essence.Out ? "1" : "0").Append(';')
                       .Append(stats).Append(';')
                       .Append(essence.Token ?? string.Empty).Append(';')
                       .Append(Escape(essence.Name));
            }
            // An empty pack removes the key instead of storing an empty string.
            if (builder.Length > 0) player.m_customData[DataKey] = builder.ToString();
            else player.m_customData.Remove(DataKey);
            player.m_customData[EpochKey] = _epoch.ToString(CultureInfo.InvariantCulture);
            Publish(player);
        }

        /// <summary>
        /// Copies the counter onto the player's network object so every client running Watch can
        /// compare it. Only the object's owner writes it, and only when the player or value changed
        /// since the last write.
        /// </summary>
        private static void Publish(Player player)
        {
            ZNetView view = player != null && ViewRef != null ? ViewRef(player) : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || (player == _publishedFor && _published == _epoch))
                return;
            view.GetZDO().Set(BeastTaming.PlayerEpochKey, _epoch, false);
            _publishedFor = player;
            _published = _epoch;
        }

        /// <summary>
        /// URI-escaping the name keeps ';' and '|' in pet names from breaking the record split in
        /// Of.
        /// </summary>
        private static string Escape(string text)
        {
            return Uri.EscapeDataString(text ?? string.Empty);
        }
        private static string Unescape(string text)
        {
            // A malformed escape sequence yields an empty name rather than throwing during load.
            try { return Uri.UnescapeDataString(text ?? string.Empty); }
            catch (Exception) { return string.Empty; }
        }

        // --- queries ------------------------------------------------------

        /// <summary>Essences currently at home, not summoned out.</summary>
        internal static int HomeCount(Player player)
        {
            // Counts entries not marked Out.
            return player == null ? 0 : Of(player).FindAll(essence => !essence.Out).Count;
        }

        /// <summary>Strongest stored essence of the given prefab, or null.</summary>
        internal static Essence Strongest(Player player, string prefab)
        {
            Essence best = null;
            if (player == null || prefab == null) return null;
            foreach (Essence essence in Of(player))
                if (essence.Prefab == prefab && (best == null || essence.Level > best.Level)) best = essence;
            return best;
        }

        internal static bool AnyOut(Player player)
        {
            return player != null && Of(player).Exists(essence => essence.Out);
        }

        internal static string FirstPrefab(Player player)
        {
            // Pack order is insertion order, so this is the earliest stored essence.
            List<Essence> pack = player != null ? Of(player) : null;
            return pack != null && pack.Count > 0 ? pack[0].Prefab : null;
        }

        // --- take & summon ------------------------------------------------

        private static string Label(Essence essence)
        {
            // Uses the prefab's localized creature name; the raw prefab name is the fallback when
            // the prefab or its Character is missing.
            string species = Abilities.Localize(ZNetScene.instance?.GetPrefab(essence.Prefab)
                ?.GetComponent<Character>()?.m_name ?? essence.Prefab);
            string who = string.IsNullOrEmpty(essence.Name) ? species : essence.Name + " (" + species + ")";
            // Stars are level minus one, e.g. a level 3 "Fang" wolf reads "Fang (Wolf) 2★".
            return essence.Level <= 1 ? who
                : who + " " + (essence.Level - 1).ToString(CultureInfo.InvariantCulture) + "★";
        }

        /// <summary>Whether the player may take this tamed, owned combat beast
        /// into the pack while the pack class is equipped.</summary>
        internal static bool CanTake(Player player, BeastTag tag)
        {
            // Refuses disabled taming, non-combat species, missing or dead characters, untamed
            // beasts and invalid network views before touching the ZDO.
            if (!BeastTaming.Enabled || player == null || tag == null || tag.Species == null
                || !tag.Species.Combat || CallOfThePack.Instance == null || tag.Character == null
                || tag.Character.IsDead() || !tag.Character.IsTamed() || tag.View == null || !tag.View.IsValid()) return false;
            // Only the player whose ID is stored as the beast's owner may take it.
            if (tag.View.GetZDO().GetLong(BeastTaming.OwnerKey, 0L) != player.GetPlayerID()) return false;
            AbilityClass equipped = Abilities.Equipped(player, out _);
            // The equipped class must be the exact same instance as the pack class.
            return equipped != null && ReferenceEquals(equipped, CallOfThePack.Instance.Class);
        }

        /// <summary>Stores a tamed beast as an essence, or takes a summoned one
        /// back home, and removes it from the world.</summary>
        internal static void Take(Player player, BeastTag tag)
        {
            // A summoned beast is sent home, releasing its entry. An unsummoned tame is stored as
            // a new essence if there is room.
            if (!CanTake(player, tag)) return;
            List<Essence> pack = Of(player);
            ZDO zdo = tag.View.GetZDO();
            if (tag.Summoned)
            {
                // Recalled: match the recorded essence by its one-use token.
                string token = zdo.GetString(BeastTaming.SummonTokenKey, string.Empty);
                // A spirit's token carries a "spirit:" prefix, so it is not equal to its essence's
                // bare token. A beast with no matching entry still vanishes, and its hover name is
                // shown.
                Essence record = pack.Find(essence => essence.Token == token);
                if (record != null)
                {
                    record.Out = false;
                    Save(player);
                }
                Vanish(tag);
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Format("$msg_quaveto_bm_back", record != null ? Label(record) : tag.Character.GetHoverName()));
                return;
            }
            int capacity = CallOfThePack.Instance.Capacity;
            // Capacity counts every entry, including those currently out.
            if (pack.Count >= capacity)
            {
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Format("$msg_quaveto_bm_full", capacity));
                return;
            }
            // Stored stats exclude the taming boost. For example, max health 300 with boost 1.5 is
            // stored as 200. The 0.01 floor avoids dividing by zero.
            float boost = Mathf.Max(0.01f, BeastTaming.BoostFactor(tag.Character));
            var essence = new Essence
            {
                Prefab = Plugin.GetPrefabName(tag.gameObject),
                Level = Mathf.Clamp(tag.Character.GetLevel(), 1, 16),
                Name = tag.Tameable != null ? tag.Tameable.GetText() : string.Empty,
                // Stats without the taming boost.
                Token = NewToken(), Health = tag.Character.GetMaxHealth() / boost,
                Damage = Plugin.CreatureDamageFactor(tag.Character) / boost
            };
            pack.Add(essence);
            // The pack is saved before the saddle and carried items drop and the beast is
            // destroyed.
            Save(player);
            tag.Tameable?.DropSaddle(player.transform.position);
            LoxPack.DropAll(tag.Character);
            Vanish(tag);
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_bm_taken", Label(essence), pack.Count, capacity));
        }

        private static string NewToken()
        {
            // The GUID's "N" form is 32 hex digits; the first 12 serve as the token.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>Destroys a beast with a spawn cloud.</summary>
        private static void Vanish(BeastTag tag)
        {
            // Ownership is claimed first so this client may destroy the networked object.
            if (tag?.View == null || !tag.View.IsValid() || ZNetScene.instance == null) return;
            tag.View.ClaimOwnership();
            AbilityFx.Play(tag.Character.GetCenterPoint(), Quaternion.identity, new[] { "vfx_spawn" });
            ZNetScene.instance.Destroy(tag.gameObject);
        }

        /// <summary>
        /// Marks every entry home and bumps the counter. Spawns still pending from ReleaseAll then
        /// fail their counter check in Spawn, and Watch on any client removes summons from the old
        /// counter once it is published. Always returns true.
        /// </summary>
        internal static bool Recall(Player player)
        {
            List<Essence> pack = Of(player);
            int recalled = 0;
            foreach (Essence essence in pack)
                if (essence.Out) { essence.Out = false; recalled++; }
            _epoch++;
            Save(player);
            long owner = player.GetPlayerID();
            // Iterates a copy, so the loop is unaffected if destroying a beast changes Live. Only
            // this player's summoned beasts with valid views are removed here.
            foreach (BeastTag tag in BeastTag.Live.ToArray())
            {
                if (tag != null && tag.Summoned && tag.View != null && tag.View.IsValid()
                    && tag.View.GetZDO().GetLong(BeastTaming.OwnerKey, 0L) == owner)
                    Vanish(tag);
            }
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_bm_recalled", recalled));
            return true;
        }

        // --- Call of the Beast Master -------------------------------------

        /// <summary>Summons every stored, home essence in a small arc around
        /// the caster after one shared delay.</summary>
        internal static void ReleaseAll(Player player, float boost)
        {
            // Entries are flagged Out at once and saved after the loop, before any beast exists. A
            // failed spawn later flips its flag back.
            List<Essence> home = Of(player).FindAll(essence => !essence.Out);
            if (home.Count == 0) return;
            // Borrow the skeleton staff's wind-up delay and effects.
            GameObject borrow = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("staff_skeleton_spawn") : null;
            SpawnAbility gesture = borrow != null ? borrow.GetComponent<SpawnAbility>() : null;
            // Uses the borrowed prefab's pre-spawn delay clamped to 0–5 seconds, or 2.5 seconds if
            // that prefab or component is missing.
            float delay = gesture != null ? Mathf.Clamp(gesture.m_preSpawnDelay, 0f, 5f) : 2.5f;
            // Captured now so a recall or reload before the delay ends cancels these spawns.
            int epoch = _epoch;
            for (int i = 0; i < home.Count; i++)
            {
                Essence essence = home[i];
                essence.Out = true;
                // Spreads beasts 40° apart, centred on the facing direction: three beasts sit at
                // −40°, 0° and 40°, and four at −60°, −20°, 20° and 60°.
                float angle = (i - (home.Count - 1) / 2f) * 40f;
                Vector3 offset = Quaternion.Euler(0f, angle, 0f) * player.transform.forward;
                Vector3 spot = player.transform.position + offset * 3f + Vector3.up * 0.5f;
                // Snaps to solid ground only if it lies within 3 m of the intended height.
                // Otherwise the point stays 0.5 m above the player's height, 3 m out.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000)
                    && ground > spot.y - 3f && ground < spot.y + 3f)
                    spot.y = ground + 0.2f;
                if (gesture != null) AbilityFx.PlayList(gesture.m_preSpawnEffects, spot, Quaternion.identity);
                else AbilityFx.Play(spot, Quaternion.identity, new[] { "fx_summon_skeleton_spawn" });
                Quaternion facing = Quaternion.LookRotation(player.transform.forward);
                // Each closure captures its own essence and spot, so each delayed spawn gets its
                // own entry and place.
                AffixEffects.After(delay, () => Spawn(player, essence, spot, facing, boost, epoch));
            }
            Save(player);
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_bm_called", home.Count));
        }

        /// <summary>Wild Hunt: the strongest home essences (at most
        /// <paramref name="count"/>) return as time-limited spirits. Essences
        /// stay home.</summary>
        internal static int ReleaseSpirits(Player player, int count, float seconds,
            float health, float damage)
        {
            // Sorted by level, highest first, then cut to count. Entries are not marked Out, so
            // spirits don't use up home essences.
            List<Essence> home = Of(player).FindAll(essence => !essence.Out);
            home.Sort((a, b) => b.Level.CompareTo(a.Level));
            if (home.Count > count) home.RemoveRange(count, home.Count - count);
            GameObject borrow = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("staff_skeleton_spawn") : null;
            SpawnAbility gesture = borrow != null ? borrow.GetComponent<SpawnAbility>() : null;
            float delay = gesture != null ? Mathf.Clamp(gesture.m_preSpawnDelay, 0f, 5f) : 2.5f;
            int epoch = _epoch;
            for (int i = 0; i < home.Count; i++)
            {
                Essence essence = home[i];
                float angle = (i - (home.Count - 1) / 2f) * 40f;
                Vector3 offset = Quaternion.Euler(0f, angle, 0f) * player.transform.forward;
                Vector3 spot = player.transform.position + offset * 3f + Vector3.up * 0.5f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000)
                    && ground > spot.y - 3f && ground < spot.y + 3f)
                    spot.y = ground + 0.2f;
                if (gesture != null) AbilityFx.PlayList(gesture.m_preSpawnEffects, spot, Quaternion.identity);
                else AbilityFx.Play(spot, Quaternion.identity, new[] { "fx_summon_skeleton_spawn" });
                Quaternion facing = Quaternion.LookRotation(player.transform.forward);
                // The end time includes the spawn delay. For example, 30 seconds with a 2.5 second
                // delay ends 32,500 ms after now.
                long end = Chieftains.NowMs + (long)((seconds + delay) * 1000f);
                AffixEffects.After(delay, () => Spawn(player, essence, spot, facing, 0f, epoch, end, health, damage));
            }
            return home.Count;
        }

        /// <summary>
        /// Creates one beast once the delay ends. A nonzero spiritEnd marks a spirit, which uses
        /// the WildHunt spirit prefab, is given the spirit health and damage shares, and keeps the
        /// essence at home.
        /// </summary>
        private static void Spawn(Player player, Essence essence, Vector3 at, Quaternion rotation,
            float boost, int epoch, long spiritEnd = 0L,
            float spiritHealth = 1f, float spiritDamage = 1f)
        {
            bool spirit = spiritEnd > 0L;
            // Drops the spawn if the player changed, the counter moved on, the entry was recalled
            // (for non-spirits), or the entry left the pack meanwhile.
            if (player == null || player != _for || epoch != _epoch
                || (!essence.Out && !spirit) || !Pack.Contains(essence)) return;
            string prefab = spirit && WildHunt.Instance != null
                ? WildHunt.Instance.SpiritOf(essence.Prefab) : essence.Prefab;
            GameObject template = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            // The unscaled spirit values are kept for FitSpirit, while the values written to the
            // ZDO also include the species shares from WildHunt.
            float healthScale = spiritHealth, damageScale = spiritDamage, speciesDamageShare = 1f;
            if (spirit && WildHunt.Instance != null)
            {
                Vector2 spiritShare = WildHunt.Instance.SharesFor(essence.Prefab, prefab);
                spiritHealth *= spiritShare.x;
                spiritDamage *= spiritShare.y;
                speciesDamageShare = spiritShare.y;
            }
            if (template == null || template.GetComponent<Character>() == null)
            {
                // A failed non-spirit spawn flips the entry back to home so it can be called
                // again.
                if (!spirit)
                {
                    essence.Out = false;
                    Save(player);
                }
                player.Message(MessageHud.MessageType.Center,
                    Abilities.Localize("$msg_quaveto_bm_untameable"));
                return;
            }
            GameObject beast = UnityEngine.Object.Instantiate(template, at, rotation);
            Character character = beast.GetComponent<Character>();
            ZNetView view = beast.GetComponent<ZNetView>();
            BeastTag tag = beast.GetComponent<BeastTag>();
            // A beast without a Character or a valid view is destroyed, and the entry is returned
            // home without a message.
            if (character == null || view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(beast);
                if (!spirit)
                {
                    essence.Out = false;
                    Save(player);
                }
                return;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set(BeastTaming.BeastKey, 1);
            zdo.Set(BeastTaming.OwnerKey, player.GetPlayerID());
            zdo.Set(BeastTaming.OwnerNameKey, player.GetPlayerName());
            // Spirits get a prefixed token, keeping them distinct from the essence's own summoned
            // instance when matched by token.
            zdo.Set(BeastTaming.SummonTokenKey, spirit ? "spirit:" + (essence.Token ?? string.Empty) : essence.Token ?? string.Empty);
            // Watch compares this against the owner's published counter to decide when the beast
            // is stale.
            zdo.Set(BeastTaming.SummonEpochKey, epoch);
            zdo.Set(BeastTaming.SummonBoostKey, Mathf.Max(0f, boost));
            zdo.Set(BeastTaming.SummonHealthKey, spirit ? spiritHealth : CallOfThePack.Instance != null ? CallOfThePack.Instance.SummonHealthShare : 1f);
            zdo.Set(BeastTaming.SummonDamageKey, spirit ? spiritDamage : CallOfThePack.Instance != null ? CallOfThePack.Instance.SummonDamageShare : 1f);
            if (spirit)
            {
                zdo.Set(BeastTaming.SpiritEndKey, spiritEnd);
                tag?.MarkSpirit();
                // A spirit is retired by its own end time, not by timed destruction.
                foreach (CharacterTimedDestruction timer in beast.GetComponents<CharacterTimedDestruction>())
                {
                    timer.CancelInvoke();
                    UnityEngine.Object.Destroy(timer);
                }
            }
            tag?.MarkSummoned(epoch);
            MonsterAI ai = beast.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetDespawnInDay(false);
                ai.SetEventCreature(false);
                ai.MakeTame();
                ai.SetFollowTarget(player.gameObject);
            }
            else
            {
                // No MonsterAI: set the tamed flag directly.
                character.SetTamed(true);
            }
            // Stores the follow target by player name in the ZDO as well as through the AI.
            zdo.Set(ZDOVars.s_follow, player.GetPlayerName());
            Plugin.SetBeastLevel(character, essence.Level);
            // FitSpirit runs after the level is set, so it divides by the beast's leveled maximum
            // health.
            if (spirit) FitSpirit(character, zdo, essence, healthScale, damageScale * speciesDamageShare);
            if (!string.IsNullOrEmpty(essence.Name))
                beast.GetComponent<Tameable>()?.SetText(essence.Name);
            AbilityFx.Play(character.GetCenterPoint(), Quaternion.identity, new[] { "vfx_spawn" });
        }

        /// <summary>Vanishes an expired spirit or a beast whose owner has
        /// recalled the pack; otherwise picks the nearest enemy when the beast
        /// has no live target. Returns true when the beast was vanished.</summary>
        internal static bool Watch(BeastTag tag, ZDO zdo)
        {
            // An expired spirit is removed first, regardless of owner or target.
            long end = zdo.GetLong(BeastTaming.SpiritEndKey, 0L);
            if (end > 0L && Chieftains.NowMs >= end)
            {
                Vanish(tag);
                return true;
            }
            Player owner = BeastTaming.PlayerById(zdo.GetLong(BeastTaming.OwnerKey, 0L));
            ZNetView ownerView = owner != null && ViewRef != null ? ViewRef(owner) : null;
            // The owner's counter moves past this summon's counter after a recall or reload, and
            // the beast is then removed. An owner not found, or with no valid view, keeps the
            // beast.
            if (ownerView != null && ownerView.IsValid()
                && ownerView.GetZDO().GetInt(BeastTaming.PlayerEpochKey, 0) > tag.SummonEpoch)
            {
                Vanish(tag);
                return true;
            }
            MonsterAI ai = tag.Monster;
            if (ai == null || TargetField == null || CallOfThePack.Instance == null) return false;
            // Reads the target through the game method if it was bound, otherwise straight from
            // the field.
            Character current = TargetMethod != null ? TargetMethod(ai) : TargetField(ai);
            if (current != null && !current.IsDead()) return false;
            Character best = null;
            float bestDistance = float.MaxValue;
            Around.Clear();
            // Finds the closest living enemy within the pack class's aggro range.
            Character.GetCharactersInRange(tag.transform.position, CallOfThePack.Instance.AggroRange, Around);
            foreach (Character candidate in Around)
            {
                if (candidate == null || candidate == tag.Character || candidate.IsDead()
                    || !BaseAI.IsEnemy(tag.Character, candidate)) continue;
                float distance = Vector3.Distance(candidate.transform.position, tag.transform.position);
                if (distance < bestDistance) { best = candidate; bestDistance = distance; }
            }
            if (best != null)
            {
                // Writes the target directly and alerts the AI so it engages immediately.
                TargetField(ai) = best;
                AlertMethod?.Invoke(ai, true);
            }
            return false;
        }

        /// <summary>
        /// Called periodically. Loading through Of swaps the cache when the local player changes,
        /// and Publish pushes a changed counter out.
        /// </summary>
        internal static void Tick(long now)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            WildKinship.Instance?.Publish(player);
            Of(player);
            Publish(player);
        }

        /// <summary>
        /// Each client receives the routed call, but only the client whose local player is the
        /// owner acts on it. An unknown token, such as a spirit's prefixed one, is ignored.
        /// </summary>
        private static void OnLost(long sender, long owner, string token)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != owner) return;
            List<Essence> pack = Of(player);
            int index = pack.FindIndex(essence => essence.Token == token);
            if (index < 0) return;
            Essence lost = pack[index];
            // The entry is removed for good, unlike Take or Recall, which only mark it home.
            pack.RemoveAt(index);
            Save(player);
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_bm_lost", Label(lost)));
        }

        /// <summary>Beast mistress panel data: pack size and the essences.</summary>
        internal static string Describe(Player player)
        {
            if (player == null || CallOfThePack.Instance == null) return string.Empty;
            List<Essence> pack = Of(player);
            var sb = new StringBuilder();
            // Header line with pack size and capacity, then one bulleted line per entry, with a
            // marker on those currently out.
            sb.Append(Abilities.Format("$quaveto_bm_pack", pack.Count, CallOfThePack.Instance.Capacity));
            foreach (Essence essence in pack)
            {
                sb.Append("\n• ").Append(Label(essence));
                if (essence.Out) sb.Append(' ').Append(Abilities.Localize("$quaveto_bm_pack_out"));
            }
            return sb.ToString();
        }

        // --- loss handling ------------------------------------------------

        /// <summary>Tells the summoner (to drop its record) when one of their
        /// summoned, tamed beasts dies. Runs on the beast's owner, where the
        /// death is known.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            /// <summary>
            /// Runs before death handling, and only on the client owning the beast's view, so one
            /// death is reported once. The owner ID and token are sent to everyone, and OnLost
            /// filters by owner.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer() || !__instance.IsTamed()) return;
                BeastTag tag = __instance.GetComponent<BeastTag>();
                if (tag == null || !tag.Summoned || tag.View == null || !tag.View.IsValid() || !tag.View.IsOwner()) return;
                ZDO zdo = tag.View.GetZDO();
                long owner = zdo.GetLong(BeastTaming.OwnerKey, 0L);
                string token = zdo.GetString(BeastTaming.SummonTokenKey, string.Empty);
                if (owner != 0L && token.Length > 0)
                    ZRoutedRpc.instance?.InvokeRoutedRPC(0L, LostRpc, owner, token);
            }
        }
    }
}
