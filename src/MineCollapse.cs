/*
 * Turns a piece-by-piece ore deposit into one that collapses: after each hit, on the peer that
 * owns the deposit, once the broken share of its hit areas reaches Percent, every standing area is
 * zeroed, the drop table is rolled once per area, and the totals are spawned as stacks at the hit
 * point. The hit areas and their health and collider are reached by reflection. The rolls run
 * between BodyLoot.EnterMining and LeaveMining. The deposit is then flagged as all destroyed and
 * handed to MineRegrow.Finish. An exception on a hit is caught, and only the first one is logged.
 */
namespace QUAVETO;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using RockDrop = DropTable.DropData;
using Object = UnityEngine.Object;

/// <summary>
/// Ore deposits that break into pieces collapse once a share of their pieces has been mined: the rest breaks at once
/// and everything it holds drops in stacks where the deposit was hit.
/// </summary>
[HarmonyPatch]
static class MineCollapse
{
  /// <summary>
  /// Rough cap on burst effects per collapse; the stepping in Collapse can play one more than this.
  /// </summary>
  const int MaxEffects = 6;

  static readonly AccessTools.FieldRef<MineRock5, ZNetView> NviewRef = Shared.FieldRef<MineRock5, ZNetView>("m_nview");
  static readonly AccessTools.FieldRef<MineRock5, bool> AllDestroyedRef = Shared.FieldRef<MineRock5, bool>("m_allDestroyed");

  static readonly FieldInfo HitAreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
  static readonly Type HitAreaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
  /// <summary>
  /// Null when the nested type is missing, and then Collapse returns before changing anything.
  /// </summary>
  static readonly FieldInfo AreaHealthField = HitAreaType == null ? null : AccessTools.Field(HitAreaType, "m_health");
  static readonly FieldInfo AreaColliderField = HitAreaType == null ? null : AccessTools.Field(HitAreaType, "m_collider");
  /// <summary>On by default; off keeps the vanilla piece-by-piece mining.</summary>
  static ConfigEntry<bool> _enabled = null!;

  /// <summary>How much of a deposit must be broken off before the rest collapses.</summary>
  static ConfigEntry<int> _percent = null!;
  static bool _warned;
  internal static void Bind(ConfigFile config)
  {
    _enabled = config.BindConfig("MineCollapse", "Enabled", true,
      "EN: When true, an ore deposit that breaks into pieces (copper, silver deposits and veins, Deep North gold veins, frozen troll remains) collapses once Percent of its pieces are mined: the rest breaks at once and everything it holds drops in stacks where you hit, as much as mining it piece by piece would give, with the world's resource modifier the same way (x3 gives three times as much). Stone boulders, cliffs, giant bones and small veins stay vanilla. False = vanilla. The server value wins. " +
      "RU: Если true, рудная залежь, которая разбивается на куски (медь, серебро — залежи и жилы, золотые жилы Глубокого Севера, останки ледяного тролля), обрушивается, когда добыто Percent её кусков: остаток ломается сразу, и всё, что в нём было, падает стопками там, куда вы били, — столько же, сколько дала бы добыча по кускам, и модификатор ресурсов мира считается так же (x3 — втрое больше). Валуны, скалы, кости великанов и маленькие жилы — как в ванили. False — ваниль. Решает сервер.",
      true, 1);
    _percent = config.BindConfig("MineCollapse", "Percent", 50,
      "EN: Share of the deposit's pieces, in percent, that must be mined (or fall for lack of support) before the rest " +
      "collapses. A copper deposit has 130 pieces, so 50 = 65 pieces, about 65 of its ~130 copper ore. 100 = vanilla. " +
      "RU: Доля кусков залежи в процентах, которую нужно добыть (или которая обвалилась без опоры), чтобы остаток " +
      "обрушился. В медной залежи 130 кусков, так что 50 — это 65 кусков, около 65 из ~130 медной руды. " +
      "100 — ваниль.",
      true, 2, new AcceptableValueRange<int>(1, 100));
  }
  static bool Enabled => _enabled == null || _enabled.Value;
  /// <summary>
  /// Clamped again on top of the config range, and 50 when the entry is not bound yet.
  /// </summary>
  static int Percent => Mathf.Clamp(_percent?.Value ?? 50, 1, 100);

  /// <summary>A deposit counts as ore when one of its drops has "Ore" in its name.</summary>
  static bool IsOreDeposit(MineRock5 rock)
  {
    List<RockDrop> drops = rock.m_dropItems?.m_drops;
    if (drops == null) return false;
    foreach (RockDrop drop in drops)
      if (drop.m_item != null && ((Object)drop.m_item).name.IndexOf("Ore", StringComparison.Ordinal) >= 0) return true;
    return false;
  }
  static void WarnOnce(Exception ex)
  {
    if (_warned) return;
    _warned = true;
    Shared.Log.LogWarning("QUAVETO: ore deposit collapse failed, deposits stay vanilla. " + ex);
  }

  [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
  static class DamagePatch
  {
    static void Postfix(MineRock5 __instance, HitData hit)
    {
      // At 100 percent nothing is left to collapse early, so vanilla mining is untouched.
      if (!Enabled || Percent >= 100 || __instance == null || hit == null) return;
      try { Collapse(__instance, hit); }
      catch (Exception ex) { WarnOnce(ex); }
    }
  }

  static void Collapse(MineRock5 rock, HitData hit)
  {
    ZNetView nview = NviewRef(rock);
    // Only the owner acts, so the drops spawn once. A deposit already flagged as all destroyed is
    // skipped, which is also what stops later hits after a collapse.
    if (nview == null || !nview.IsValid() || !nview.IsOwner() || AllDestroyedRef(rock) || AreaHealthField == null) return;
    if (!(HitAreasField?.GetValue(rock) is IList areas) || areas.Count == 0 || !IsOreDeposit(rock)) return;

    List<object> standing = new();
    foreach (object area in areas)
      if (area != null && (float)AreaHealthField.GetValue(area) > 0f) standing.Add(area);
    int broken = areas.Count - standing.Count;

    // The integer test avoids float rounding. With 130 areas at 50 percent, 65 broken gives 6500
    // >= 6500 and collapses, while 64 gives 6400 and waits.
    if (standing.Count == 0 || broken * 100 < Percent * areas.Count) return;

    Player attacker = hit.GetAttacker() as Player;
    bool cheated = attacker != null && attacker.GetInventory().CheatedDamagingItemEquipped();
    Dictionary<GameObject, int> drops = new();
    List<Vector3> cutOffAreas = new();
    // The leave call sits in finally, so the mining context is closed even when a drop roll
    // throws.
    int run = BodyLoot.EnterMining(rock);
    try
    {
      foreach (object area in standing)
      {
        AreaHealthField.SetValue(area, 0f);
        Collider collider = AreaColliderField?.GetValue(area) as Collider;
        if (collider != null && collider != null) cutOffAreas.Add(collider.bounds.center);

        // Each standing area rolls the full drop table once, as breaking it alone would, and the
        // results are counted per prefab so they can later spawn as stacks.
        foreach (GameObject piece in rock.m_dropItems.GetDropList())
          if (piece != null) drops[piece] = drops.TryGetValue(piece, out int had) ? had + 1 : 1;
      }
    }
    finally { BodyLoot.LeaveMining(run); }

    // With 40 cut-off areas the step is 40 / 6 = 6, so bursts play at indices 0, 6 … 36, seven in
    // all. With fewer than 6 areas the step is 1 and every area bursts.
    int burstStep = Mathf.Max(1, cutOffAreas.Count / MaxEffects);
    for (int i = 0; i < cutOffAreas.Count; i += burstStep) rock.m_destroyedEffect.Create(cutOffAreas[i], Quaternion.identity);

    // A zero hit point falls back to one unit above the deposit's position.
    Vector3 spot = hit.m_point != Vector3.zero ? hit.m_point : rock.gameObject.transform.position + Vector3.up;
    foreach (KeyValuePair<GameObject, int> clutch in drops)
      Spawn(clutch.Key, clutch.Value, spot, cheated);

    // Counts every area broken by the collapse, and only when the attacker is the local player.
    if (hit.GetAttacker() == Player.m_localPlayer && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Mines, standing.Count, cheated);

    // Set before Finish runs, so a repeated damage call on this deposit returns at the first
    // check.
    AllDestroyedRef(rock) = true;
    MineRegrow.Finish(nview, rock);
  }

  /// <summary>Drops the amount in full stacks around the point.</summary>
  static void Spawn(GameObject prefab, int amount, Vector3 at, bool cheated)
  {
    ItemDrop probe = prefab.GetComponent<ItemDrop>();
    // The stack size is never below 1. A prefab without ItemDrop spawns one instance per unit.
    int stack = probe != null ? Mathf.Max(1, probe.m_itemData.m_shared.m_maxStackSize) : 1;
    while (amount > 0)
    {
      int portion = Mathf.Min(stack, amount);
      amount -= portion;

      ItemDrop drop = Object.Instantiate(prefab, at + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity).GetComponent<ItemDrop>();
      // The portion is already subtracted, so the loop still ends when the clone has no ItemDrop.
      if (drop == null) continue;
      ItemDrop.OnCreateNew(drop, cheated);
      drop.SetStack(portion);
    }
  }
}
