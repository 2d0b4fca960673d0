/*
 * Keeps a talent tree for each class of the local player. Ranks and three bar slots per class are
 * parsed on first use from the player's custom data into caches, changed through Confirm, Reset
 * and Assign, and written back by Save, which bumps a version counter. Prerequisite, WhyNot and
 * CanTakeBack judge a node against confirmed ranks plus a pending dictionary of unconfirmed
 * points, so a panel can preview choices before confirming them. Twice a second the local player's
 * update re-reads the worn amulet, rebuilds one status effect when the version has moved, and adds
 * adrenaline. Damage patches stamp the last fight time that locks bar changes and resets, and a
 * second class quiets repeated fuel requests and nested repair messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Talents of the classes that have a tree. Points come from the character level, the
    // ranks and the three bar slots of each class are saved in the character's custom data,
    // and the worn class's tree builds one status effect from its learned ranks.
    internal static class ClassTalents
    {
        /// <summary>
        /// Prefixes of the custom-data keys. The class Id is appended, so each class keeps its own
        /// ranks entry ("id:rank,id:rank") and its own slots entry ("a,b,c").
        /// </summary>
        private const string KeyRanks = "quaveto_talents_";
        private const string KeySlots = "quaveto_talentslots_";
        private static ConfigEntry<bool>  _enabled;
        private static ConfigEntry<int>   _pointsPerLevel;
        private static ConfigEntry<int>   _ultNeed;
        private static ConfigEntry<int>   _ultCost;
        private static ConfigEntry<int>   _resetCoins;
        private static ConfigEntry<float> _adrenaline;
        private static ConfigEntry<float> _combatSeconds;
        internal static ConfigEntry<KeyCode> WindowKey;
        /// <summary>
        /// A null entry reads as on, so the feature counts as enabled until Bind has run.
        /// </summary>
        internal static bool  Enabled      => _enabled == null || _enabled.Value;
        /// <summary>
        /// Each value falls back to its default before binding and is clamped again here, so an
        /// out-of-range hand edit still lands in range. For example, an UltCost of 0 reads as 1.
        /// </summary>
        internal static int   UltCost      => Mathf.Clamp(_ultCost?.Value ?? 2, 1, 10);
        internal static int   UltNeed      => Mathf.Clamp(_ultNeed?.Value ?? 10, 0, 50);
        internal static int   ResetCoinsPerPoint => Mathf.Max(0, _resetCoins?.Value ?? 5);
        internal static float AdrenalinePerSecond => Mathf.Clamp(_adrenaline?.Value ?? 1f, 0f, 100f);
        // Rate of a class with talents: the base per second plus what the tree and the class's gems add.
        internal static float AdrenalineRate(TalentTree tree) => AdrenalinePerSecond + (tree?.ExtraAdrenaline?.Invoke() ?? 0f) + (tree?.Class != null ? Gems.TalentAdrenaline(tree.Class.Id) : 0f);
        // Time after the last hit given or taken during which the bar and the reset are locked; 0 = never locked.
        internal static float CombatSeconds => Mathf.Clamp(_combatSeconds?.Value ?? 10f, 0f, 600f);
        /// <summary>
        /// With CombatSeconds at 10 and the last hit at time 100, this holds until 110. _lastFight
        /// starts far in the past, so it is false at load. A CombatSeconds of 0 makes it always
        /// false.
        /// </summary>
        internal static bool  InCombat     => Time.time - _lastFight < CombatSeconds;

        /// <summary>
        /// True only for a class that has a tree while both the talent and ability features are on.
        /// </summary>
        internal static bool  IsOn(AbilityClass c) => c?.Talents != null && Enabled && Abilities.Enabled;

        /// <summary>
        /// The tree of the worn class, kept current by Tick. It is null when no talent class is
        /// worn.
        /// </summary>
        internal static TalentTree Active => _active;

        /// <summary>
        /// The level comes from Vegvisir, or is its maximum level when that system is off. For
        /// example, level 12 with 2 points per level gives 24 points.
        /// </summary>
        internal static int Points
            => (Levels.Enabled ? Levels.Level : Levels.MaxLevel) * Mathf.Clamp(_pointsPerLevel?.Value ?? 1, 1, 10);
        /// <summary>
        /// Adds rank times cost over every node, pending points included. Three ranks at cost 1
        /// plus an ultimate of cost 2 spend 5. A null class or tree spends nothing.
        /// </summary>
        internal static int Spent(AbilityClass c, Dictionary<string, int> pending = null)
        {
            var tree = c?.Talents;
            if (tree == null) return 0;
            int sum = 0;
            foreach (var node in tree.Nodes) sum += Total(c, node.Id, pending) * node.Cost;
            return sum;
        }
        /// <summary>
        /// The confirmed rank plus whatever the pending dictionary adds for that id. Pending may be
        /// null.
        /// </summary>
        internal static int Total(AbilityClass c, string id, Dictionary<string, int> pending)
            => Rank(c, id) + (pending != null && pending.TryGetValue(id, out var n) ? n : 0);
        // Spent in one branch above the ultimate, which is what its prerequisite counts.
        internal static int BranchSpent(AbilityClass c, char column, Dictionary<string, int> pending)
        {
            var tree = c?.Talents;
            int sum = 0;
            if (tree == null) return 0;
            // Ultimates are left out, so an ultimate's own points never count toward its gate.
            foreach (var node in tree.Nodes)
                if (node.Column == column && node.Kind != TalentKind.Ult) sum += Total(c, node.Id, pending) * node.Cost;
            return sum;
        }
        // Node descriptions and refusals follow the client's language.
        private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;

        /// <summary>
        /// Returns null when the node may take a point, otherwise a localized refusal. The checks
        /// run in order: an explicit After gate, then row 0, then the middle column, then the node
        /// directly above, then the ultimate's branch total.
        /// </summary>
        internal static string Prerequisite(AbilityClass c, TalentNode node, Dictionary<string, int> pending)
        {
            var tree = c.Talents;
            // A node with After depends only on that named node. If no node with that name exists,
            // the gate counts as open.
            if (node.After != null)
            {
                // A node that opens from a named node of the tree.
                var gate = tree.Find(node.After);
                return gate == null || Total(c, gate.Id, pending) > 0 ? null
                    : string.Format(L("Learn «{0}» first.", "Сначала изучите «{0}»."), gate.Name);
            }
            // Row 0 has no prerequisite unless it names one through After.
            if (node.Row == 0) return null;
            // Middle nodes open from whichever branch node of the row before has a rank.
            if (node.Column == 'C')
            {
                // Ids are a column letter plus a row, so the middle node of row 3 looks for "L2"
                // and "R2". A rank in either one opens it.
                var left = tree.Find("L" + (node.Row - 1));
                var right = tree.Find("R" + (node.Row - 1));
                return left != null && Total(c, left.Id, pending) > 0
                       || right != null && Total(c, right.Id, pending) > 0
                    ? null
                    : string.Format(L("Needs a rank in «{0}» or «{1}»: it opens from either branch.", "Нужен ранг в «{0}» или «{1}»: открывается из любой ветки."), left?.Name, right?.Name);
            }
            // A side node in column L, row 3, looks up "L2". If no such node exists, nothing is
            // refused on its account.
            var before = tree.Find(node.Column + (node.Row - 1).ToString());
            if (before != null && Total(c, before.Id, pending) <= 0)
                return string.Format(L("Learn «{0}» first.", "Сначала изучите «{0}»."), before.Name);
            if (node.Kind == TalentKind.Ult)
            {
                int spent = BranchSpent(c, node.Column, pending);
                // With UltNeed at 10 and 7 points in the left branch, the refusal reports 10
                // needed and 7 now, under the tree's Left label. Any column other than 'L' uses
                // the Right label.
                if (spent < UltNeed) return string.Format(L("The ultimate opens with {0} points in «{1}» (now {2}).", "Ульта открывается при {0} очках в ветке «{1}» (сейчас {2})."), UltNeed, node.Column == 'L' ? tree.Left : tree.Right, spent);
            }
            return null;
        }
        // Why the node cannot take its next point, for an echo in the panel.
        internal static string WhyNot(AbilityClass c, TalentNode node, Dictionary<string, int> pending)
        {
            // The order is fixed: a full node reports its maximum first, then any prerequisite,
            // then the one-ultimate rule, then the point count.
            if (Total(c, node.Id, pending) >= node.Max) return L("Maximum rank.", "Максимальный ранг.");
            var need = Prerequisite(c, node, pending);
            if (need != null) return need;
            // Ultimates exclude each other. If another ultimate holds any rank, confirmed or
            // pending, this one is refused. The wording tells a confirmed choice, which needs a
            // reset, from a pending one that a right click can undo.
            if (node.Kind == TalentKind.Ult)
                foreach (var mate in c.Talents.Nodes)
                    if (mate != node && mate.Kind == TalentKind.Ult && Total(c, mate.Id, pending) > 0)
                        return Rank(c, mate.Id) > 0
                            ? string.Format(L("«{0}» is your ultimate. Only one can be learned; a reset for coins frees the choice.", "Ваша ульта — «{0}». Взять можно только одну; выбор освобождает сброс за монеты."), mate.Name)
                            : string.Format(L("«{0}» is chosen (not confirmed). Take it back with a right click to choose this one.", "Выбрана «{0}» (не подтверждена). Снимите её правым щелчком, чтобы взять эту."), mate.Name);
            // Pending points count as spent here. With 24 points, 23 spent and a cost of 2, the
            // refusal reads "needs 2, 1 free".
            int free = Points - Spent(c, pending);
            if (free < node.Cost) return string.Format(L("Not enough points: needs {0}, {1} free.", "Не хватает очков: нужно {0}, свободно {1}."), node.Cost, free);
            return null;
        }
        // A pending point can be taken back only if no other node with a rank
        // depends on it.
        internal static bool CanTakeBack(AbilityClass c, TalentNode node, Dictionary<string, int> pending)
        {
            // Only pending points can be taken back. Confirmed ranks leave only through Reset.
            if (pending == null || !pending.TryGetValue(node.Id, out var have) || have <= 0) return false;
            // An ordinal copy of pending with one point fewer on this node, so the test leaves the
            // caller's dictionary untouched.
            var probe = new Dictionary<string, int>(pending, StringComparer.Ordinal) { [node.Id] = have - 1 };
            // Every other node that would still hold a rank is checked against the reduced copy.
            // If any of them would lose its prerequisite, the point stays.
            foreach (var other in c.Talents.Nodes)
                if (other != node && Total(c, other.Id, probe) > 0 && Prerequisite(c, other, probe) != null) return false;
            return true;
        }

        /// <summary>
        /// Adds each pending amount to the confirmed rank, capped at the node's Max, and skips
        /// unknown ids and amounts of zero or less. It then writes to custom data. Nothing happens
        /// without local player data.
        /// </summary>
        internal static void Confirm(AbilityClass c, Dictionary<string, int> pending)
        {
            var persisted = RanksOf(c);
            if (persisted == null || pending == null) return;
            foreach (var entry in pending)
            {
                var node = c.Talents.Find(entry.Key);
                if (node != null && entry.Value > 0)
                    persisted[entry.Key] = Mathf.Min(node.Max, Rank(c, entry.Key) + entry.Value);
            }
            Save(c);
        }

        /// <summary>
        /// The price covers confirmed points only: 8 points at 5 coins each cost 40.
        /// </summary>
        internal static int ResetCost(AbilityClass c) => Spent(c, null) * ResetCoinsPerPoint;

        // Back to zero: every point returns at once and the coins leave the character's inventory. The
        // bar slots go with it. In combat the reset is refused.
        internal static bool Reset(AbilityClass c, out string message)
        {
            var player = Player.m_localPlayer;
            int spent = Spent(c, null);
            // Refused with no local player or nothing confirmed, then during combat, then when
            // coins fall short. No coins leave the inventory until all three checks pass.
            if (player == null || spent <= 0) { message = L("Nothing to reset: no confirmed points.", "Сбрасывать нечего: подтверждённых очков нет."); return false; }
            if (InCombat) { message = CombatRefusal; return false; }
            int cost = spent * ResetCoinsPerPoint;
            var inventory = player.GetInventory();
            int coins = inventory?.CountItems("$item_coins", -1, true) ?? 0;
            if (coins < cost) { message = string.Format(L("Not enough coins: the reset costs {0}, you carry {1}.", "Не хватает монет: сброс стоит {0}, у вас {1}."), cost, coins); return false; }
            // A price of 0 leaves the inventory untouched.
            if (cost > 0) inventory.RemoveItem("$item_coins", cost, -1, true);

            // Clearing the cached dictionary makes Save remove the ranks key. The slots are
            // emptied too, since they could name nodes that no longer hold a rank.
            RanksOf(c).Clear();
            var slots = SlotsOf(c);
            for (int i = 0; i < slots.Length; i++) slots[i] = null;
            Save(c);
            message = string.Format(L("The tree is reset for {0} coins, {1} points are back.", "Древо сброшено за {0} монет, {1} очков вернулись."), cost, spent);
            return true;
        }

        /// <summary>
        /// A slot index outside 0 to 2, or missing player data, gives null.
        /// </summary>
        internal static string SlotId(AbilityClass c, int slot)
        {
            var slots = SlotsOf(c);
            return slots != null && slot >= 0 && slot < slots.Length ? slots[slot] : null;
        }
        internal static Ability SlotAbility(AbilityClass c, int slot)
        {
            var id = SlotId(c, slot);
            // A slot id whose node is gone, or has no confirmed rank, yields no ability, so a
            // stale slot stays inert.
            var node = id != null ? c.Talents.Find(id) : null;
            return node?.Ability != null && Rank(c, id) > 0 ? node.Ability : null;
        }

        // The message both a bar change and a reset are refused with in combat.
        internal static string CombatRefusal => L("Not during a fight: change the bar or reset the tree once it is over.", "В бою нельзя: панель и сброс древа — после боя.");

        /// <summary>
        /// Refused outside 0 to 2 or during combat. Any slot already holding the id is cleared
        /// first, so the ability moves instead of appearing twice. A null id empties the slot.
        /// </summary>
        internal static bool Assign(AbilityClass c, int slot, string id)
        {
            var slots = SlotsOf(c);
            if (slots == null || slot < 0 || slot >= slots.Length || InCombat) return false;
            for (int i = 0; i < slots.Length; i++) if (slots[i] == id) slots[i] = null;
            slots[slot] = id;
            Save(c);
            return true;
        }

        /// <summary>
        /// The player the cached ranks and slots belong to. When the local player instance changes,
        /// Ensure empties the caches.
        /// </summary>
        private static Player _for;
        private static TalentTree _active;
        private static AbilityClass _worn;
        private static float _nextCheck, _pendingAdrenaline;
        /// <summary>
        /// Bumped by every change that can alter the talent effect. RefreshEffect compares it with
        /// _effectVersion to decide when to rebuild.
        /// </summary>
        private static int _version = 0;
        /// <summary>
        /// One effect instance, created on the first refresh and reused for every rebuild.
        /// </summary>
        private static SE_Stats _effect;

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "Talents", "Enabled", true,
                "EN: When true, classes with a talent tree (from 2.0.63: the crossbowman) play by it: the window K, abilities put on the Z/B/N bar by hand, the amulet gives only adrenaline (it fills by itself, attacks give none), no charges, and the amulet's worn bonuses and passive come from the tree instead. When false, those classes play the old way. The server value wins. RU: Если true, классы с древом талантов (с 2.0.63 — арбалетчик) играют по нему: окно K, способности ставятся на панель Z/B/N вручную, амулет даёт только адреналин (копится сам, атаки его не дают), зарядов нет, а бонусы и пассивка амулета берутся из древа. Если false, эти классы играют по-старому. Решает сервер.",
                true, 1);
            _pointsPerLevel = ConfigCategories.BindConfig(config, "Talents", "PointsPerLevel", 1,
                "EN: Talent points per character level, apart from the Vegvisir's (every class counts its own from the same level). RU: Очков талантов за уровень персонажа, отдельно от Вегвизира (каждый класс считает свои от того же уровня).",
                true, 2, new AcceptableValueRange<int>(1, 10));
            _ultNeed = ConfigCategories.BindConfig(config, "Talents", "UltNeed", 10,
                "EN: Points that must be in a branch (its nodes above the ultimate) before its ultimate can be learned. RU: Сколько очков должно быть вложено в ветку (в её узлы над ультой), прежде чем можно взять ульту.",
                true, 3, new AcceptableValueRange<int>(0, 50));
            _ultCost = ConfigCategories.BindConfig(config, "Talents", "UltCost", 2,
                "EN: Points an ultimate costs. Only one of the two can be learned. RU: Сколько очков стоит ульта. Взять можно только одну из двух.",
                true, 4, new AcceptableValueRange<int>(1, 10));
            _resetCoins = ConfigCategories.BindConfig(config, "Talents", "ResetCoinsPerPoint", 5,
                "EN: Coins a reset of the tree costs for every confirmed point; the points come back at once. RU: Сколько монет стоит сброс древа за каждое подтверждённое очко; очки возвращаются сразу.",
                true, 5, new AcceptableValueRange<int>(0, 10000));
            _adrenaline = ConfigCategories.BindConfig(config, "Talents", "AdrenalinePerSecond", 1f,
                "EN: Adrenaline the amulet of a talent class gains every second by itself; attacks, blocks and parries give it none. RU: Сколько адреналина амулет класса с талантами набирает сам каждую секунду; атаки, блоки и парирования его не дают.",
                true, 6, new AcceptableValueRange<float>(0f, 100f));
            WindowKey = ConfigCategories.BindConfig(config, "Talents", "WindowKey", KeyCode.K,
                "EN: Key of the talent window. Each player's own setting. RU: Клавиша окна талантов. Своя у каждого игрока.",
                false, 7);
            _combatSeconds = ConfigCategories.BindConfig(config, "Talents", "CombatSeconds", 10f,
                "EN: Seconds after your last hit on a creature, or its last hit on you, during which the abilities on the Z/B/N bar cannot be swapped and the tree cannot be reset. 0 = always allowed. RU: Сколько секунд после вашего последнего удара по существу или его удара по вам способности на панели Z/B/N нельзя переставлять, а древо — сбрасывать. 0 — можно всегда.",
                true, 8, new AcceptableValueRange<float>(0f, 600f));

            Shared.ForceOnce(_resetCoins, 5, "2.0.63");
            Shared.ForceOnce(_adrenaline, 2f, "2.0.63");
            Shared.ForceOnce(_adrenaline, 1f, "2.0.66");
            // Turning the feature on or off bumps the version, so the effect is rebuilt at the
            // next check.
            _enabled.SettingChanged += (_, __) => _version++;

            // Only classes that have a tree and one of these exact Ids bind extra settings. Any
            // other class binds none here.
            foreach (var c in Abilities.Classes)
                if (c.Talents != null && c.Id == "Crossbowman") CrossbowTalents.Bind(config);
                else if (c.Talents != null && c.Id == "Tank") TankTalents.Bind(config);
                else if (c.Talents != null && c.Id == "Archer") ArcherTalents.Bind(config);
                else if (c.Talents != null && c.Id == "Beastmaster") BeastmasterTalents.Bind(config);
                else if (c.Talents != null && c.Id == "Swordsman") SwordsmanTalents.Bind(config);
                else if (c.Talents != null && c.Id == "Mage") MageTalents.Bind(config);
        }

        internal static void Register()
        {
            CrossbowTalents.Register();
            TankTalents.Register();
            ArcherTalents.Register();
            BeastmasterTalents.Register();
            SwordsmanTalents.Register();
            MageTalents.Register();
        }
        /// <summary>
        /// Returns false without a local player or its custom data, and callers then return null or
        /// do nothing. A new player instance drops both caches, so the next read parses that
        /// player's data.
        /// </summary>
        private static bool Ensure()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null) return false;
            if (!ReferenceEquals(player, _for))
            {
                _for = player;
                Ranks.Clear();
                SlotIds.Clear();
                _version++;
            }
            return true;
        }
        /// <summary>
        /// Parses comma-separated "id:rank" pairs once per class. Pairs that do not split in two,
        /// do not parse as integers or are not positive are dropped, so "L0:2,bad,C1:0" yields only
        /// L0 = 2. The cached dictionary is changed in place by Confirm and Reset.
        /// </summary>
        private static Dictionary<string, int> RanksOf(AbilityClass c)
        {
            if (c == null || !Ensure()) return null;
            if (!Ranks.TryGetValue(c.Id, out var ranks))
            {
                ranks = new Dictionary<string, int>(StringComparer.Ordinal);
                if (_for.m_customData.TryGetValue(KeyRanks + c.Id, out var text))
                    foreach (var pair in text.Split(','))
                    {
                        var parts = pair.Split(':');
                        if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) && r > 0)
                            ranks[parts[0].Trim()] = r;
                    }
                Ranks[c.Id] = ranks;
            }
            return ranks;
        }
        /// <summary>
        /// Always three entries. The stored text "L1,,R2" fills slots 0 and 2 and leaves slot 1
        /// null. Parts beyond the third are ignored.
        /// </summary>
        private static string[] SlotsOf(AbilityClass c)
        {
            if (c == null || !Ensure()) return null;
            if (!SlotIds.TryGetValue(c.Id, out var ids))
            {
                ids = new string[3];
                if (_for.m_customData.TryGetValue(KeySlots + c.Id, out var text))
                {
                    var parts = text.Split(',');
                    for (int i = 0; i < ids.Length && i < parts.Length; i++) ids[i] = parts[i].Length > 0 ? parts[i] : null;
                }
                SlotIds[c.Id] = ids;
            }
            return ids;
        }
        /// <summary>
        /// Zero ranks are skipped, and an empty set removes the key instead of storing an empty
        /// string. Slots are always written, with nulls as empty parts, so three empty slots store
        /// ",,".
        /// </summary>
        private static void Save(AbilityClass c)
        {
            if (c == null || !Ensure()) return;
            var ranks = RanksOf(c);
            var text = new System.Text.StringBuilder();
            foreach (var pair in ranks)
                if (pair.Value > 0)
                {
                    if (text.Length > 0) text.Append(',');
                    text.Append(pair.Key).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
                }
            if (text.Length > 0) _for.m_customData[KeyRanks + c.Id] = text.ToString();
            else _for.m_customData.Remove(KeyRanks + c.Id);
            var ids = SlotsOf(c);
            _for.m_customData[KeySlots + c.Id] = string.Join(",", Array.ConvertAll(ids, s => s ?? string.Empty));
            _version++;
        }

        /// <summary>
        /// Gives 0 for an unknown or null id, or when there is no player data.
        /// </summary>
        internal static int Rank(AbilityClass c, string id)
        {
            var ranks = RanksOf(c);
            return ranks != null && id != null && ranks.TryGetValue(id, out var rank) ? rank : 0;
        }
        /// <summary>
        /// Looks the key up only in the active tree and caps the rank at Max, so a stored rank
        /// above Max still reads as Max. Gives 0 when no talent class is worn.
        /// </summary>
        internal static int RankOf(string key)
        {
            var tree = _active;
            var node = tree?.FindKey(key);
            return node == null ? 0 : Mathf.Min(node.Max, Rank(tree.Class, node.Id));
        }
        /// <summary>
        /// Uses the ability's own class tree, whether or not that class is worn.
        /// </summary>
        internal static bool Learned(Ability ability)
        {
            var tree = ability?.Class?.Talents;
            var node = tree?.NodeOf(ability);
            return node != null && Rank(tree.Class, node.Id) > 0;
        }

        // Ticked from Player.Update for the local player.
        internal static void Tick(Player player)
        {
            if (!ReferenceEquals(player, Player.m_localPlayer)) return;

            // The worn amulet is checked every half second, not every frame. A change of tree
            // bumps the version, so the effect is rebuilt in the same pass.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.5f;
                var next = Abilities.Enabled ? Abilities.Equipped(player, out _) : null;
                _worn = next;
                var tree = IsOn(next) ? next.Talents : null;
                if (!ReferenceEquals(tree, _active)) { _active = tree; _version++; }
                RefreshEffect(player);
            }

            // Nothing builds up with no amulet worn or while dead, and any partial amount is
            // dropped.
            if (_worn == null || player.IsDead()) { _pendingAdrenaline = 0f; return; }
            // A talent class uses its tree's rate. Any other worn class uses the general ability
            // rate.
            float rate = _active != null ? AdrenalineRate(_active) : Abilities.AdrenalinePerSecond;
            _pendingAdrenaline += rate * Time.deltaTime;
            // Adrenaline is handed over once the total reaches at least 1. At 1.5 per second that
            // happens about every two thirds of a second, and the whole total, fraction included,
            // goes to AddCharge.
            if (_pendingAdrenaline >= 1f) { Abilities.AddCharge(player, _pendingAdrenaline); _pendingAdrenaline = 0f; }
        }

        private static void RefreshEffect(Player player)
        {
            var sm = player.GetSEMan();
            if (sm == null) return;
            if (_effect == null)
            {
                _effect = ScriptableObject.CreateInstance<SE_Stats>();
                _effect.name = "SE_QUAVETO_Talents";
                _effect.m_name = "$quaveto_tal_title";
                _effect.m_ttl = 0f;
            }
            int hash = _effect.NameHash();
            // Without an active tree the effect is removed and _effectVersion goes back to -1, so
            // wearing a talent class again always rebuilds.
            if (_active == null)
            {
                if (sm.HaveStatusEffect(hash)) sm.RemoveStatusEffect(hash, true);
                _effectVersion = -1;
                return;
            }
            // Skipped only when nothing changed and the effect is still present. If something else
            // removed it, it is added again at the same version.
            if (_effectVersion == _version && sm.HaveStatusEffect(hash)) return;
            // Rebuilt from scratch so no line outlives its talent's rank.
            _effect.m_skillLevel = Skills.SkillType.None;
            _effect.m_skillLevelModifier = 0f;
            _effect.m_skillLevel2 = Skills.SkillType.None;
            _effect.m_skillLevelModifier2 = 0f;
            _effect.m_modifyAttackSkill = Skills.SkillType.None;
            _effect.m_damageModifier = 1f;
            _effect.m_blockStaminaUseModifier = 0f;
            _effect.m_staggerModifier = 0f;
            _effect.m_tooltip = string.Empty;
            // The status icon is the class's first icon, or none if the class has none.
            _effect.m_icon = _active.Class.Icons != null && _active.Class.Icons.Length != 0 ? _active.Class.Icons[0] : null;
            // The tree's Configure fills in the fields for the current ranks, on top of the
            // neutral values set above.
            _active.Configure?.Invoke(_effect);
            // Removing first means the add that follows does not find an effect of the same name
            // already in place.
            sm.RemoveStatusEffect(hash, true);
            sm.AddStatusEffect(_effect, true, 0, 0f, -1);
            _effectVersion = _version;
        }

        // Stacking buffs: one status per template, its stack count raised up to the cap on every call.
        internal static TalentStackEffect Stack(Player player, TalentStackEffect template, float seconds, int most)
        {
            var sm = player.GetSEMan();
            if (sm == null) return null;
            // The template's duration is set before any add, so a first stack starts with the
            // requested seconds.
            template.m_ttl = seconds;
            var current = sm.GetStatusEffect(template.NameHash()) as TalentStackEffect;
            if (current == null)
            {
                current = sm.AddStatusEffect(template, true, 0, 0f, -1) as TalentStackEffect;
                // Gives null if the manager did not add the effect.
                if (current == null) return null;
                current.m_stacks = 1;
                return current;
            }
            // With most at 3, successive calls give 1, 2, 3, 3. Each later call also renews the
            // duration.
            current.m_stacks = Mathf.Min(most, current.m_stacks + 1);
            current.m_ttl = seconds;
            current.ResetTime();
            return current;
        }

        /// <summary>
        /// Multiplies the factor for the worn amulet's tier by the growth computed from the
        /// player's gear armor.
        /// </summary>
        internal static float ArmorScale(Player player)
            => ArmorLevels.ArmorBaseFactor(Abilities.AmuletTier(player)) * ArmorLevels.ArmorGrowth(player, ShieldWall.GearArmor(player));

        /// <summary>
        /// Runs the active tree's kill hook only for a living local player. A failure is logged as
        /// a warning instead of reaching the caller.
        /// </summary>
        internal static void OnKill()
        {
            var player = Player.m_localPlayer;
            if (player != null && _active != null && !player.IsDead())
            {
                try { _active.OnKill?.Invoke(player); }
                catch (Exception e) { Shared.Log.LogWarning("QUAVETO: talent kill effect failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Only bumps the version, so the effect is rebuilt at the next check. The rank caches are
        /// untouched.
        /// </summary>
        internal static void ForgetCache() => _version++;

        /// <summary>
        /// Parsed ranks per class Id, compared ordinally. Entries stay until the player instance
        /// changes or a load happens.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> Ranks = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string[]> SlotIds = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// -1 matches no version the counter reaches from 0, so the first refresh with a tree
        /// always builds the effect.
        /// </summary>
        private static int _effectVersion = -1;
        /// <summary>
        /// Starts far in the past, so no combat lock applies right after loading.
        /// </summary>
        private static float _lastFight = -1000f;

        // Localization keys with their English and Russian texts.
        internal static readonly (string, string, string)[] Texts =
        {
            ("quaveto_tal_title",   "Class talents", "Таланты класса"),
            ("quaveto_tal_tooltip", "Talents: window {0}. The amulet gives only adrenaline, {1} a second.", "Таланты: окно {0}. Амулет даёт только адреналин, {1} в секунду."),
            ("msg_quaveto_tal_empty", "Slot {0} is empty: put a learned ability on it in the talent window ({1}).", "Слот {0} пуст: поставьте на него изученную способность в окне талантов ({1}).")
        };

        /// <summary>
        /// After any player load, the owner is forgotten and both caches are dropped, so the loaded
        /// custom data is parsed fresh.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load")]
        private static class LoadPatch
        {
            private static void Postfix()
            {
                _for = null;
                Ranks.Clear();
                SlotIds.Clear();
                _version++;
            }
        }

        // A hit the local player gives a creature starts the combat time.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class FightGivenPatch
        {
            /// <summary>
            /// Only hits by the local player on characters that are not players count. Hitting
            /// another player starts no combat time.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                var player = Player.m_localPlayer;
                if (player != null && !(__instance is Player) && hit != null && hit.GetAttacker() == player)
                    _lastFight = Time.time;
            }
        }

        // A hit a creature gives the local player starts it too.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class FightTakenPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only hits landing on the local player from a non-player attacker count. Hits
                // without an attacker do not.
                if (__instance == Player.m_localPlayer && hit != null)
                {
                    var attacker = hit.GetAttacker();
                    if (attacker != null && !(attacker is Player)) _lastFight = Time.time;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                // Runs the talent tick after each update of the local player.
                if (__instance == Player.m_localPlayer) Tick(__instance);
            }
        }
    }

    // A status whose icon text shows the stack count.
    internal sealed class TalentStackEffect : SE_Stats
    {
        /// <summary>
        /// Set by Stack: 1 on the first add, raised up to the cap on later calls.
        /// </summary>
        public int m_stacks;

        public override string GetIconText()
        {
            var text = base.GetIconText();
            // A single stack shows the base text. Three stacks show "x3 " before it.
            return m_stacks <= 1 ? text : "x" + m_stacks + " " + text;
        }
    }

    /// <summary>
    /// Two switchable patches that cut the noise of other mods' bulk requests: repeated fuel
    /// settings on fires and per-piece area repair messages.
    /// </summary>
    internal static class Compat
    {
        private static ConfigEntry<bool> _quietAreaRepair;
        private static ConfigEntry<bool> _quietRefuel;
        internal static void Bind(ConfigFile config)
        {
            _quietAreaRepair = ConfigCategories.BindConfig(config, "Compatibility", "QuietAreaRepair", true,
                "EN: When true, area repair from other mods (JGQoL) no longer queues one top-left message per building piece. You get the message for the piece you hit and one summary line. Vanilla shows one queued message per second, so a 10 m repair could delay pickup messages for minutes. RU: Если true, ремонт по области из других модов (JGQoL) больше не ставит в очередь по сообщению на каждую постройку. Остаётся сообщение о постройке, по которой вы ударили, и одна итоговая строка. Игра показывает одно сообщение в секунду, поэтому ремонт в радиусе 10 м мог задерживать сообщения о подборе на минуты.",
                false, 1);
            _quietRefuel = ConfigCategories.BindConfig(config, "Compatibility", "SkipRepeatFireFuel", true,
                "EN: When true, a request to set a fire's fuel to the amount it already has does nothing: no refuel flash, no sound, no log warning. JGQoL NoFuelRequired sends such a request for every torch and fire each time an area loads. RU: Если true, запрос выставить огню то же топливо, что уже есть, ничего не делает: без вспышки, звука и предупреждения в логе. JGQoL NoFuelRequired шлёт такой запрос для каждого факела и костра при каждой загрузке области.",
                true, 2);
        }

        // A request to set a fire's fuel to the amount it already has changes
        // nothing, so it is skipped on the owner.
        [HarmonyPatch(typeof(Fireplace), "RPC_SetFuelAmount")]
        private static class RepeatFuelPatch
        {
            /// <summary>
            /// Returning false skips the request. That happens only on the owner of a valid object
            /// whose stored fuel is within 0.001 of the request. A fire with no stored fuel reads
            /// as -1, so it is never skipped for a request of 0 or more.
            /// </summary>
            private static bool Prefix(Fireplace __instance, float fuel)
            {
                if (_quietRefuel == null || !_quietRefuel.Value || __instance == null) return true;
                var zNetView = __instance.GetComponent<ZNetView>();
                // Non-owners and invalid views let the request through unchanged.
                var zdo = zNetView != null && zNetView.IsValid() && zNetView.IsOwner() ? zNetView.GetZDO() : null;
                if (zdo == null) return true;
                return Mathf.Abs(zdo.GetFloat(ZDOVars.s_fuel, -1f) - fuel) > 0.001f;
            }
        }

        // Area mods repair a piece per call through Player.Repair, which queues one
        // top-left message per piece. Nested calls only count their pieces, and one
        // summary is said after the outermost call.
        [HarmonyPatch(typeof(Player), "Repair")]
        private static class AreaRepairPatch
        {
            /// <summary>
            /// How deep Repair calls are nested, and how many nested pieces were repaired or did
            /// not need it.
            /// </summary>
            private static int _depth, _repaired, _notNeeded;
            internal static bool Nested => _depth > 1; // depth 1 is the piece the player hit
            /// <summary>
            /// Runs before other prefixes of Repair, so the depth is raised before anything else in
            /// the call happens.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix()
            {
                // The outermost call starts the count from zero.
                if (_depth == 0) { _repaired = 0; _notNeeded = 0; }
                _depth++;
            }
            private static void Finalizer(Player __instance)
            {
                // A finalizer runs even when Repair throws, so the depth still comes down. Max
                // keeps it from going below zero.
                _depth = Math.Max(0, _depth - 1);
                // Only the outermost call with at least one counted piece speaks, as in "Area
                // repair: 12 repaired, 3 fine".
                if (_depth != 0 || _repaired + _notNeeded == 0 || __instance == null) return;
                string message = Shared.IsRussian()
                    ? "Ремонт по области: отремонтировано " + _repaired + ", не требуется " + _notNeeded
                    : "Area repair: " + _repaired + " repaired, " + _notNeeded + " fine";
                _repaired = 0; _notNeeded = 0;
                ((Character)__instance).Message(MessageHud.MessageType.TopLeft, message);
            }
            internal static void Count(string message)
            {
                // A message ending in the not-needed key counts as fine. Any other counted message
                // counts as repaired.
                if (message != null && message.EndsWith("$msg_doesnotneedrepair", StringComparison.Ordinal)) _notNeeded++;
                else _repaired++;
            }
        }

        // Top-left messages of nested repairs are counted instead of queued.
        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        private static class AreaRepairMessagePatch
        {
            private static bool Prefix(MessageHud.MessageType type, string msg)
            {
                // Only top-left messages inside a nested call are swallowed. The piece at depth 1
                // still shows its own message.
                if (_quietAreaRepair == null || !_quietAreaRepair.Value || type != MessageHud.MessageType.TopLeft || !AreaRepairPatch.Nested) return true;
                AreaRepairPatch.Count(msg);
                // Returning false skips the original Message, so the text is counted instead of
                // queued.
                return false;
            }
        }
    }
}
