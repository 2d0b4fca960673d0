/*
 * Keeps a fully mined ore deposit in the world on a timer and brings it back at full health
 * instead of deleting it. A transpiler reroutes the deletion call in MineRock5.DamageArea to
 * Finish. Rest then saves the empty state, stamps a due time (or the Waiting marker for a crypt
 * deposit) into the ZDO, and tells every client through an RPC to reload. Later, the owner's
 * CheckForUpdate postfix reads that ZDO data: it regrows the deposit once its time has come and
 * nothing stands in the way, or it drops the timer. The Awake patch registers the reload RPC and
 * marks the Awake pass so the update check skips it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // A mined-out mineral deposit whose drops include ore comes back whole
    // after MinDays..MaxDays game days. Only the deposit regrows, not the
    // ground, and it waits while a building or creature stands in its way.
    // Deposits mined out before this version carry no time and do not come back.
    // A crypt's deposit waits for the location's reset instead of a day.

    // MineRock5.DamageArea finishes with nview.Destroy(); the transpiler
    // reroutes it to Finish, which runs this first. Every failure falls
    // through to Destroy, vanilla behaviour.
    internal static class MineRegrow
    {
        /// <summary>
        /// Game time in seconds at which the deposit regrows, kept as a long in the ZDO. 0 means no
        /// timer, Waiting (-1) means the deposit waits for its crypt, and any other value is
        /// compared with ZNet time.
        /// </summary>
        internal const string ZdoDue = "quaveto_regrowAt";
        /// <summary>
        /// Int flag in the ZDO. Any nonzero value makes the owner regrow the deposit on its next
        /// update check as soon as nothing blocks it, whatever the due time or the ore list say.
        /// </summary>
        internal const string ZdoWake = "quaveto_regrowNow";
        private const long Waiting = -1;
        /// <summary>
        /// Name of the RPC that the Awake finalizer registers and that Rest and Regrow send to
        /// everybody after changing saved health.
        /// </summary>
        private const string ReloadRpc = "QUAVETO_MineReload";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _ores;
        private static ConfigEntry<int> _minDays;
        private static ConfigEntry<int> _maxDays;
        /// <summary>
        /// The ore string the current set was built from. It starts null, so the first read of Ores
        /// always builds the set.
        /// </summary>
        private static string _oresRaw;
        // True while MineRock5.Awake runs; the update check skips that pass.
        private static bool _inAwake;
        private static bool _warned;
        /// <summary>
        /// Cached layer mask; 0 means it has not been computed yet.
        /// </summary>
        private static int _blockMask;

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "MineRegrow", "Enabled", true,
                "EN: When true, a mined-out ore deposit that drops one of Ores grows back in MinDays..MaxDays " +
                "game days, in the same place, whole, with the usual drops (copper: 130 pieces, ore one roll in three). " +
                "Only the deposit comes back, not the ground: a dug-out deposit stands in its pit. " +
                "It does not grow into buildings or creatures and waits until the " +
                "place is free; it appears when someone comes near after that time. Deposits mined out before this " +
                "version do not come back. " +
                "False = vanilla (resting deposits are removed). The server value wins. " +
                "RU: Если true, выработанная рудная залежь, из которой падает руда из списка Ores, вырастает " +
                "заново через MinDays..MaxDays игровых дней на том же месте, целиком и с обычным лутом (медь: 130 кусков, руда — каждый третий бросок). " +
                "Возвращается только залежь, не земля: выкопанная залежь стоит в своей яме. В постройки и существ она " +
                "не вырастает и ждёт, пока место освободится; появляется, когда кто-то подходит после этого срока. " +
                "Залежи, выработанные до этой версии, не вернутся. False — ваниль (ждущие залежи удаляются). " +
                "Решает сервер.", true, 1);
            _ores = ConfigCategories.BindConfig(config, "MineRegrow", "Ores", "CopperOre, SilverOre",
                "EN: Comma-separated ore prefab names: a deposit that drops one of them grows back. CopperOre = copper " +
                "deposits, SilverOre = silver deposits and veins. Tin deposits come back through WorldSpawns. " +
                "GoldOre (Deep North gold veins and giants' remains) is left out on purpose: gold comes from killing giants. " +
                "IronScrap would also bring back the muddy scrap piles of the sunken crypts (and the Mistlands giants' armor). " +
                "RU: Имена префабов руды через запятую: залежь, из которой падает одна из них, вырастает заново. " +
                "CopperOre — медные залежи, SilverOre — серебряные залежи и жилы. Оловянные залежи возвращаются через WorldSpawns. " +
                "GoldOre (золотые жилы Глубокого Севера и останки великанов) не включено намеренно: золото добывается убийством великанов. " +
                "IronScrap вернул бы и кучи грязного лома в затопленных склепах (и доспехи великанов Туманных земель).", true, 2);
            _minDays = ConfigCategories.BindConfig(config, "MineRegrow", "MinDays", 15, "EN: Fewest game days before a mined-out deposit grows back. RU: Через сколько игровых дней самое раннее выработанная залежь вырастает заново.", true, 3, new AcceptableValueRange<int>(1, 1000));
            _maxDays = ConfigCategories.BindConfig(config, "MineRegrow", "MaxDays", 20, "EN: Most game days before it grows back; each deposit picks its own time between MinDays and MaxDays. RU: Через сколько игровых дней самое позднее; каждая залежь выбирает свой срок между MinDays и MaxDays.", true, 4, new AcceptableValueRange<int>(1, 1000));
        }

        /// <summary>
        /// Counts as on until the config is bound, so code that runs before Bind still regrows
        /// deposits.
        /// </summary>
        internal static bool Enabled => _enabled == null || _enabled.Value;
        // The set is read everywhere; rebuild only when the string changed.
        internal static HashSet<string> Ores
        {
            get
            {
                // Falls back to the default list while the config is unbound.
                var raw = _ores?.Value ?? "CopperOre, SilverOre";
                if (raw != _oresRaw)
                {
                    _oresRaw = raw;
                    _oreSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Commas or semicolons separate names, each entry is trimmed, blanks are
                    // skipped and matching ignores case. For example, "CopperOre; silverore,"
                    // gives two names and still matches the SilverOre prefab.
                    foreach (var name in raw.Split(new[] { ',', ';' }))
                        if (name.Trim().Length > 0) _oreSet.Add(name.Trim());
                }
                return _oreSet;
            }
        }

        private static HashSet<string> _oreSet = new HashSet<string>();

        private static readonly AccessTools.FieldRef<MineRock5, ZNetView> NviewRef =
            Shared.FieldRef<MineRock5, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MineRock5, bool> AllDestroyedRef =
            Shared.FieldRef<MineRock5, bool>("m_allDestroyed");
        /// <summary>
        /// AccessTools returns null for a member it cannot find. Rest and the update check test
        /// these members for null and then fall back to removal or to dropping the timer.
        /// </summary>
        private static readonly FieldInfo HitAreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly Type HitAreaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
        private static readonly FieldInfo AreaHealthField = HitAreaType == null ? null : AccessTools.Field(HitAreaType, "m_health");
        private static readonly FieldInfo AreaMeshField = HitAreaType == null ? null : AccessTools.Field(HitAreaType, "m_meshFilter");
        // Cached so an API change drops the feature instead of every call
        // inside a patch.
        private static readonly Action<MineRock5> SaveHealth =
            Shared.BindMethod<Action<MineRock5>>(AccessTools.Method(typeof(MineRock5), "SaveHealth"));
        private static readonly Action<MineRock5> LoadHealth =
            Shared.BindMethod<Action<MineRock5>>(AccessTools.Method(typeof(MineRock5), "LoadHealth"));
        private static readonly Action<MineRock5> UpdateMesh =
            Shared.BindMethod<Action<MineRock5>>(AccessTools.Method(typeof(MineRock5), "UpdateMesh"));

        /// <summary>
        /// One-slot buffer for OverlapBoxNonAlloc. Blocked only asks whether the count is above
        /// zero, so one hit is enough.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[1];

        // True when this deposit drops one of the listed ores.
        private static bool Regrows(MineRock5 rock)
        {
            // A drop entry with a null item is skipped. A deposit with no drop table, or with the
            // feature off, never regrows.
            var drops = rock.m_dropItems?.m_drops;
            if (!Enabled || drops == null) return false;
            var names = Ores;
            foreach (var d in drops)
                if (d.m_item != null && names.Contains(d.m_item.name)) return true;
            return false;
        }

        // Once per session: a signature change must not fire on every
        // mined node.
        private static void WarnOnce(Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                Shared.Log.LogWarning("QUAVETO: ore deposit regrowth failed, mined-out deposits are removed as in vanilla. " + ex);
            }
        }
        // When Rest declines, the rock goes to Destroy() as in vanilla.
        // Never ends the rock silently.
        public static void Finish(ZNetView nview, MineRock5 rock)
        {
            // If Rest returns true, the rock stays; if it returns false or throws, execution
            // continues to Destroy below.
            try { if (Rest(nview, rock)) return; }
            catch (Exception ex) { WarnOnce(ex); }
            if (nview != null) nview.Destroy();
        }

        private static bool Rest(ZNetView nview, MineRock5 rock)
        {
            // Only the ZDO owner decides, and every reflected member that Regrow and Reload need
            // must exist; otherwise the rock is destroyed as before.
            if (rock == null || nview == null || !nview.IsValid() || !nview.IsOwner() ||
                ZNet.instance == null || SaveHealth == null || LoadHealth == null || UpdateMesh == null ||
                AreaHealthField == null)
                return false;
            // A crypt's deposit waits for the location's reset.
            long due;
            // The crypt check comes first, so a crypt deposit waits even when its ore is not in
            // the Ores list.
            if (LocationReset.RestsWithCrypt(rock.transform.position)) due = Waiting;
            else if (Regrows(rock)) due = DueTime();
            else return false;
            // The empty state is saved so every client loads it.
            SaveHealth(rock);
            // Set after SaveHealth and before the RPC, so the saved empty health and the timer are
            // both in the ZDO when clients reload.
            nview.GetZDO().Set(ZdoDue, due);
            nview.InvokeRPC(ZNetView.Everybody, ReloadRpc);
            return true;
        }

        // Restores every area to full health and clears the timer.
        private static void Regrow(MineRock5 rock, ZNetView nview)
        {
            // Full health grows with world level. With m_health 100, world level 2 and multiplier
            // 0.5, each area gets 100 + 2 × 100 × 0.5 = 200.
            var health = rock.m_health + Game.m_worldLevel * rock.m_health *
                          (Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f);
            foreach (var area in (IList)HitAreasField.GetValue(rock))
                if (area != null) AreaHealthField.SetValue(area, health);
            SaveHealth(rock);
            // Both markers are cleared so that the update check returns early from now on.
            nview.GetZDO().Set(ZdoDue, 0L);
            nview.GetZDO().Set(ZdoWake, 0);
            // Cleared directly on the owner; the RPC then reloads health and mesh on every client.
            AllDestroyedRef(rock) = false;
            nview.InvokeRPC(ZNetView.Everybody, ReloadRpc);
        }

        // A deposit with an area left only loses its timer; an empty one is
        // removed as in vanilla.
        private static void Drop(MineRock5 rock, ZNetView nview)
        {
            // Without the health field no area can be checked, so the deposit is destroyed.
            if (AreaHealthField != null)
            {
                var areas = HitAreasField?.GetValue(rock) as IList;
                if (areas != null)
                    foreach (var area in areas)
                        if (area != null && (float)AreaHealthField.GetValue(area) > 0f)
                        {
                            nview.GetZDO().Set(ZdoDue, 0L);
                            nview.GetZDO().Set(ZdoWake, 0);
                            return;
                        }
            }
            nview.Destroy();
        }

        // A random point MinDays..MaxDays game days from now; MaxDays is
        // raised to MinDays if the server sends them out of order.
        internal static long DueTime()
        {
            // The minimum is at least one day; defaults 15 and 20 are used while the config is
            // unbound.
            var minDays = Mathf.Max(1, _minDays?.Value ?? 15);
            var maxDays = Mathf.Max(minDays, _maxDays?.Value ?? 20);
            // Uses the day length from EnvMan when it exists and is positive, otherwise
            // Plugin.TotalSeconds.
            long day = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : Plugin.TotalSeconds;
            // With 15..20 days and an 1800-second day, the due time lands 27000 to 36000 seconds
            // after now. MinDays 20 with MaxDays 15 gives exactly 20 days.
            return (long)(ZNet.instance.GetTimeSeconds() + (double)UnityEngine.Random.Range((float)minDays, (float)maxDays) * day);
        }
        // Buildings, creatures and vehicles a regrown deposit must not grow into.
        internal static int BlockMask
        {
            get
            {
                // Built on first read. If none of these layers exist, the mask stays 0 and is
                // rebuilt on every read.
                if (_blockMask == 0)
                    _blockMask = LayerMask.GetMask("piece", "piece_nonsolid",
                        "character", "character_net", "character_ghost", "vehicle");
                return _blockMask;
            }
        }

        // True while something of BlockMask stands where one of this
        // deposit's areas grows.
        private static bool Blocked(MineRock5 rock)
        {
            // Without the mesh field or the area list nothing is checked, and the deposit counts
            // as free.
            if (AreaMeshField == null || !(HitAreasField.GetValue(rock) is IList areas)) return false;
            foreach (var area in areas)
            {
                var mf = area != null ? AreaMeshField.GetValue(area) as MeshFilter : null;
                var mesh = mf != null ? mf.sharedMesh : null;
                // An area with no mesh cannot be measured and is skipped.
                if (mesh == null) continue;
                var t = mf.transform;
                var ext = mesh.bounds.extents;
                // Mesh extents are half sizes, which is what OverlapBox expects. They are scaled
                // by the world scale and made positive, because a mirrored transform gives a
                // negative scale.
                var size = Vector3.Scale(ext, t.lossyScale);
                size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                // The box centre is moved from mesh space to world space and rotated with the
                // transform, so the box covers the area where it actually stands.
                if (Physics.OverlapBoxNonAlloc(t.TransformPoint(mesh.bounds.center), size,
                        Hits, t.rotation, BlockMask) > 0)
                    return true;
            }
            return false;
        }

        // The RPC every client runs: reloads health and mesh from the save.
        private static void Reload(MineRock5 rock)
        {
            try
            {
                // Runs on every client that receives the RPC, the owner included. A view without a
                // valid ZDO leaves the rock untouched.
                var nview = rock != null ? NviewRef(rock) : null;
                if (nview == null || !nview.IsValid() || LoadHealth == null || UpdateMesh == null) return;
                LoadHealth(rock);
                UpdateMesh(rock);
                // m_allDestroyed is cleared only when some area has health; an empty deposit keeps
                // whatever flag it already had.
                foreach (var area in (IList)HitAreasField.GetValue(rock))
                    if (area != null && (float)AreaHealthField.GetValue(area) > 0f)
                    {
                        AllDestroyedRef(rock) = false;
                        break;
                    }
            }
            catch (Exception ex) { WarnOnce(ex); }
        }

        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static class DamageAreaPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var destroy = AccessTools.Method(typeof(ZNetView), "Destroy");
                var finish = AccessTools.Method(typeof(MineRegrow), "Finish");
                var codes = new List<CodeInstruction>(instructions);
                var patched = false;
                for (var i = 0; i < codes.Count; i++)
                {
                    // Every call to ZNetView.Destroy inside DamageArea is rerouted, not only the
                    // first one.
                    if (!codes[i].Calls(destroy)) continue;
                    // nview is already on the stack; the rock goes after it.
                    var load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(codes[i]);
                    // Finish is static and takes (nview, rock), which matches the stack order:
                    // nview from the original code, then this.
                    codes[i] = new CodeInstruction(OpCodes.Call, finish);
                    codes.Insert(i, load);
                    // Steps past the replaced call, which now sits one index further down, so the
                    // loop does not see it again.
                    i++;
                    patched = true;
                }
                if (!patched)
                    Shared.Log.LogWarning("QUAVETO: MineRock5.DamageArea layout changed; mined-out ore deposits are removed as in vanilla.");
                return codes;
            }
        }

        [HarmonyPatch(typeof(MineRock5), "Awake")]
        private static class AwakePatch
        {
            private static void Prefix()
            {
                // Set before Awake, so the postfix skips any CheckForUpdate that runs inside it.
                _inAwake = true;
            }

            private static void Finalizer(MineRock5 __instance)
            {
                // A finalizer runs even when Awake throws, so the flag never stays set.
                _inAwake = false;
                var nview = __instance != null ? NviewRef(__instance) : null;
                // The RPC needs a live ZDO. Each rock registers its own handler, bound to its own
                // instance.
                if (nview != null && nview.GetZDO() != null)
                    nview.Register(ReloadRpc, new Action<long>(sender => Reload(__instance)));
            }
        }

        [HarmonyPatch(typeof(MineRock5), "CheckForUpdate")]
        private static class CheckPatch
        {
            private static void Postfix(MineRock5 __instance)
            {
                if (_inAwake || __instance == null) return;
                try
                {
                    var nview = NviewRef(__instance);
                    if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) return;
                    var zdo = nview.GetZDO();
                    // Missing keys read as 0, so a deposit that never rested returns right away.
                    var due = zdo.GetLong(ZdoDue, 0L);
                    var wake = zdo.GetInt(ZdoWake, 0) != 0;
                    if (due == 0L && !wake) return;
                    // Without these members the deposit cannot be regrown, so it loses its timer
                    // or is removed.
                    if (SaveHealth == null || AreaHealthField == null)
                    {
                        Drop(__instance, nview);
                        return;
                    }
                    if (wake)
                    {
                        // A blocked wake stays set and is tried again on a later check.
                        if (!Blocked(__instance)) Regrow(__instance, nview);
                        return;
                    }
                    // A crypt deposit is dropped once crypt piles are off. A timed deposit is
                    // dropped once it no longer drops a listed ore or the feature is off.
                    if (due == Waiting ? !LocationReset.CryptPilesOn : !Regrows(__instance))
                    {
                        Drop(__instance, nview);
                        return;
                    }
                    // Waiting deposits never regrow by time here. A timed deposit that is past due
                    // but blocked is retried on later checks.
                    if (due != Waiting && ZNet.instance.GetTimeSeconds() >= due && !Blocked(__instance))
                        Regrow(__instance, nview);
                }
                catch (Exception ex) { WarnOnce(ex); }
            }
        }
    }
}
