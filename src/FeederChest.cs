/*
 * Adds a buildable chest that, on the peer that owns it, hands one matching food item to each
 * nearby hungry tamed animal at every interval. Bind creates the config entries and must run
 * before Register. Register clones the wooden chest, attaches the Feeder component and adds the
 * hammer piece, with a cost read from config. Apply shows or hides the piece whenever Enabled
 * changes. The chest's owner removes the food; for animals without a BeastTaming tag, a routed RPC
 * registered at game start carries the animal's ZDOID to OnFed, which acts only on the animal's
 * owner.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// A chest that feeds hungry tamed animals around it. At every interval, each hungry tamed
/// animal within the radius eats one piece of its own food from the chest's inventory.
///
/// The chest's owner takes the food from the chest. The animal's owner then marks the
/// animal as fed and plays the soothe effect. The chest routes the feeding to that owner
/// when it is someone else.
/// </summary>
internal static class FeederChest
{
    internal const string PrefabName = "QUAVETO_FeederChest";
    private const string Source = "piece_chest_wood";
    private const string Token = "$quaveto_piece_feederchest";
    private const string Section = "FeederChest";
    private const string DefaultRecipe = "Wood:10, Resin:5";
    /// <summary>
    /// The sender in Feeder.Update and the handler registered in RpcPatch must use this same
    /// string.
    /// </summary>
    private const string FedRpc = "QUAVETO_FeederFed";

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _radius = null!;
    private static ConfigEntry<float> _interval = null!;
    private static ConfigEntry<string> _recipe = null!;
    private static bool _registered;

    /// <summary>
    /// This is false until Bind has run, so a Feeder that updates before config is bound does
    /// nothing.
    /// </summary>
    internal static bool Enabled => _enabled != null && _enabled.Value;
    /// <summary>
    /// The value is clamped again on read, so a file value of 150 gives 100. Before Bind, the
    /// default of 25 is used.
    /// </summary>
    internal static float Radius => Mathf.Clamp(_radius?.Value ?? 25f, 1f, 100f);
    internal static float Interval => Mathf.Clamp(_interval?.Value ?? 10f, 1f, 600f);

    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
            "EN: When true, the hammer can build the feeder chest (Furniture), and it feeds the hungry tamed beasts around it from the food put inside. Chests already built stay either way. " +
            "RU: Если true, молотом можно построить сундук-кормушку (Мебель), и он кормит голодных прирученных зверей вокруг едой, положенной внутрь. Уже построенные остаются в любом случае.",
            order: 1);
        // Toggling Enabled at runtime shows or hides the hammer piece at once. The recipe has no
        // such hook and is read only in Register.
        _enabled.SettingChanged += (_, __) => Apply();
        _radius = ConfigCategories.BindConfig(config, Section, "Radius", 25f,
            "EN: Meters around the feeder chest where tamed beasts are fed. " +
            "RU: В скольких метрах от сундука-кормушки кормятся прирученные звери.", order: 2,
            acceptableValues: new AcceptableValueRange<float>(1f, 100f));
        _interval = ConfigCategories.BindConfig(config, Section, "IntervalSeconds", 10f,
            "EN: Seconds between two feedings; each feeds every hungry beast around one piece of its food. " +
            "RU: Секунд между кормлениями; каждое даёт каждому голодному зверю рядом одну единицу его корма.", order: 3,
            acceptableValues: new AcceptableValueRange<float>(1f, 600f));
        _recipe = ConfigCategories.BindConfig(config, Section, "Recipe", DefaultRecipe,
            "EN: The feeder chest's cost at the workbench: Prefab:amount, comma separated. A broken list keeps the default. Applies on restart. " +
            "RU: Цена сундука-кормушки на верстаке: Префаб:количество через запятую. Ошибка в списке — цена по умолчанию. Действует после перезапуска.", order: 4);
    }

    internal static void Register()
    {
        // This guard keeps a second call from cloning the prefab or adding the piece twice.
        if (_registered)
        {
            return;
        }
        var craft = PrefabManager.Instance.GetPrefab(Source);
        // The clone needs the source to have both a Container and a Piece. _registered stays false
        // on failure, so a later call can try again.
        if (craft == null || craft.GetComponent<Container>() == null || craft.GetComponent<Piece>() == null)
        {
            Shared.Log.LogWarning("QUAVETO: cannot make the feeder chest, " + Source + " is missing.");
            return;
        }
        _registered = true;

        Shared.AddText(Token, "Feeder chest", "Сундук-кормушка");
        Shared.AddText("$quaveto_piece_feederchest_description",
            "Feeds the hungry tamed beasts within 25 m from the food put inside.",
            "Кормит голодных прирученных зверей в 25 м едой, положенной внутрь.");

        // The clone keeps the wooden chest's Container and ZNetView, which Feeder looks up in
        // Awake.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, Source);
        prefab.GetComponent<Container>().m_name = Token;
        prefab.AddComponent<Feeder>();

        var piece = new PieceConfig
        {
            Name = Token,
            Description = "$quaveto_piece_feederchest_description",
            PieceTable = PieceTables.Hammer,
            Category = "Furniture",
            CraftingStation = CraftingStations.Workbench,
            Icon = craft.GetComponent<Piece>().m_icon
        };
        // Each parsed pair becomes a requirement with no per-level amount and the recover flag
        // set.
        foreach (var requirement in ParseRecipe(_recipe?.Value))
        {
            piece.AddRequirement(new RequirementConfig(requirement.Item1, requirement.Item2, 0, true));
        }

        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, piece));
        Apply();
    }

    /// <summary>
    /// Parses "Prefab:amount" pairs, so "Wood:10, Resin:5" gives (Wood,10) and (Resin,5). A single
    /// bad pair throws away the whole list and DefaultRecipe is parsed instead. A bad pair is one
    /// with no colon, a blank name, a non-numeric or non-positive amount, or an unknown prefab. A
    /// null or empty value fails the same way, because it splits into one empty pair.
    /// </summary>
    private static List<(string, int)> ParseRecipe(string? value)
    {
        var parsed = new List<(string, int)>();
        foreach (var pair in (value ?? string.Empty).Split(','))
        {
            var parts = pair.Split(':');
            if (parts.Length != 2 || parts[0].Trim().Length == 0 ||
                !int.TryParse(parts[1].Trim(), out int amt) || amt <= 0 ||
                PrefabManager.Instance.GetPrefab(parts[0].Trim()) == null)
            {
                // The equality test ends the recursion. If the default itself fails, the result is
                // a single Wood:10.
                return value == DefaultRecipe ? new List<(string, int)> { ("Wood", 10) } : ParseRecipe(DefaultRecipe);
            }
            parsed.Add((parts[0].Trim(), amt));
        }
        return parsed;
    }

    /// <summary>
    /// Sets m_enabled on the registered prefab's Piece, which decides whether the hammer offers it.
    /// Chests already placed stay, but Feeder stops feeding while Enabled is false.
    /// </summary>
    internal static void Apply()
    {
        if (!_registered || _enabled == null)
        {
            return;
        }
        Piece? piece = PrefabManager.Instance.GetPrefab(PrefabName)?.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_enabled = _enabled.Value;
        }
    }

    /// <summary>
    /// Registers the handler each time Game.Start runs. Without it, FedRpc calls reach no handler.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class RpcPatch
    {
        private static void Postfix()
        {
            ZRoutedRpc.instance?.Register<ZDOID>(FedRpc, Feeder.OnFed);
        }
    }

    /// <summary>
    /// Sits on the chest's own prefab (Container + ZNetView). On the chest's owner, it feeds
    /// the hungry tamed animals around it from the chest's inventory.
    /// </summary>
    internal sealed class Feeder : MonoBehaviour
    {
        /// <summary>
        /// The number of seconds an animal is skipped after being fed by any feeder on this peer,
        /// even while it is still hungry.
        /// </summary>
        private const float Wait = 30f;
        /// <summary>
        /// This field is static, so every feeder on this peer shares it. An animal fed by one chest
        /// is not fed by another within Wait seconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> FedAt = new();
        private Container? _container;
        private ZNetView? _view;
        /// <summary>
        /// Holds the Time.time of the next feeding attempt.
        /// </summary>
        private float _next;

        private void Awake()
        {
            _container = GetComponent<Container>();
            _view = GetComponent<ZNetView>();
            // The first attempt falls at a random point within one interval, which spreads out the
            // first runs of chests created together.
            _next = Time.time + UnityEngine.Random.Range(1f, FeederChest.Interval);
        }

        private void Update()
        {
            if (Time.time < _next)
            {
                return;
            }
            // The next attempt is scheduled before the checks below. A chest that is not owned, or
            // is empty, therefore tries again only after a full interval.
            _next = Time.time + FeederChest.Interval;
            // Only the chest's owner goes on, so only one peer takes food from a given chest.
            if (!FeederChest.Enabled || _view == null || !_view.IsValid() || !_view.IsOwner() ||
                _container == null || _container.GetInventory() == null)
            {
                return;
            }
            Inventory inventory = _container.GetInventory();
            if (inventory.NrOfItems() == 0)
            {
                return;
            }
            Forget();

            // Comparing squared distances avoids a square root per animal. With a radius of 25,
            // the limit is 625.
            float radiusSqr = FeederChest.Radius * FeederChest.Radius;
            Vector3 at = transform.position;
            foreach (Character? animal in Character.GetAllCharacters())
            {
                if (animal == null || animal.IsPlayer() || !animal.IsTamed() || animal.IsDead() ||
                    (animal.transform.position - at).sqrMagnitude > radiusSqr)
                {
                    continue;
                }
                var tag = BeastTaming.TagOf(animal);
                var tameable = animal.GetComponent<Tameable>();
                var view = animal.GetComponent<ZNetView>();
                // Skips animals without a MonsterAI (FoodFor needs its diet list), summoned or
                // spirit beasts tagged by BeastTaming, and animals that are not hungry.
                if (tameable == null || animal.GetBaseAI() is not MonsterAI monster || view == null || !view.IsValid() ||
                    (tag != null && (tag.Summoned || tag.Spirit)) || !tameable.IsHungry())
                {
                    continue;
                }
                ZDOID id = view.GetZDO().m_uid;
                // An animal fed at 100 s is skipped until 130 s.
                if (FedAt.TryGetValue(id, out float last) && Time.time - last < Wait)
                {
                    continue;
                }
                ItemDrop.ItemData? food = FoodFor(monster, inventory);
                if (food == null)
                {
                    continue;
                }
                // One item is taken per animal per round, so several hungry animals can each take
                // from the same stack in one pass.
                inventory.RemoveItem(food, 1);
                // The time is recorded here on the chest's owner, whichever route then marks the
                // animal fed.
                FedAt[id] = Time.time;
                if (tag != null)
                {
                    // Tagged animals go through BeastTaming.FeedFromChest instead of the RPC.
                    BeastTaming.FeedFromChest(tag);
                }
                else
                {
                    // The animal's owner marks it fed; the food was already taken here.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(view.GetZDO().GetOwner() != 0 ? view.GetZDO().GetOwner() : 0L,
                        FedRpc, id);
                }
            }
        }

        /// <summary>
        /// Removes FedAt entries older than Wait, but only once the map holds 32 or more entries.
        /// Keys are collected first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static void Forget()
        {
            if (FedAt.Count < 32)
            {
                return;
            }
            var done = new List<ZDOID>();
            foreach (var pair in FedAt)
            {
                if (Time.time - pair.Value >= Wait)
                {
                    done.Add(pair.Key);
                }
            }
            foreach (var id in done)
            {
                FedAt.Remove(id);
            }
        }

        /// <summary>
        /// Runs on the beast's owner. It stores the feeding time and plays the soothe effect.
        /// </summary>
        internal static void OnFed(long sender, ZDOID id)
        {
            // Resolves the ZDOID to the local instance. Peers that have not loaded the beast, or
            // do not own it, return below.
            GameObject? beast = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var view = beast != null ? beast.GetComponent<ZNetView>() : null;
            var tameable = beast != null ? beast.GetComponent<Tameable>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || tameable == null || ZNet.instance == null)
            {
                return;
            }
            // Stores the network time in ticks as the last feeding, the value Tameable's hunger
            // check is measured against, so the beast stops counting as hungry.
            view.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            var character = beast!.GetComponent<Character>();
            if (character != null)
            {
                tameable.m_sootheEffect?.Create(character.GetCenterPoint(), Quaternion.identity, null, 1f);
            }
        }

        /// <summary>
        /// The first item in the inventory that the animal eats.
        /// </summary>
        private static ItemDrop.ItemData? FoodFor(MonsterAI monster, Inventory inventory)
        {
            // m_consumeItems is the animal's diet. An empty diet means nothing in the chest can
            // feed it.
            var eats = monster.m_consumeItems;
            if (eats == null || eats.Count == 0)
            {
                return null;
            }
            // The outer loop walks the chest and the inner loop the diet. The first matching item
            // in the chest's order is therefore chosen, not the first food in the diet.
            foreach (var item in inventory.GetAllItems())
            {
                string? name = item?.m_shared?.m_name;
                if (name == null)
                {
                    continue;
                }
                foreach (ItemDrop drop in eats)
                {
                    // Items are matched by their shared m_name, so any stack of that item type
                    // matches.
                    if (drop != null && drop.m_itemData.m_shared.m_name == name)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
    }
}
