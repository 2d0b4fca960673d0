/*
 * Keeps mined-out MineRock5 ore deposits in the world with emptied health, and later restores them
 * to full health instead of letting them be deleted. A transpiler sends the ZNetView.Destroy call
 * inside DamageArea through Finish. On the owning peer, Finish saves the zeroed health, stamps a
 * due time or the crypt Waiting marker on the ZDO, and tells every peer to reload. The
 * CheckForUpdate postfix later reads those ZDO marks on the owner. It regrows the deposit once the
 * time has passed and its space is empty, or drops it when regrowth no longer applies. Rest and
 * Regrow both end in the reload RPC, which the Awake finalizer registers, so each peer redraws the
 * mesh from the saved health.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    internal static class MineRegrow
    {
        /// <summary>
        /// ZDO long holding the network time in seconds when the deposit may regrow; 0 means
        /// nothing is pending, and Waiting marks a crypt deposit that has no timer.
        /// </summary>
        internal const string ZdoDue = "quaveto_regrowAt";
        /// <summary>
        /// ZDO int flag; any nonzero value makes CheckPatch regrow the deposit as soon as its space
        /// is free, ignoring ZdoDue. This file only ever clears it.
        /// </summary>
        internal const string ZdoWake = "quaveto_regrowNow";
        private const long Waiting = -1;
        /// <summary>
        /// RPC name each MineRock5 registers in its Awake finalizer; invoking it for everybody
        /// makes every peer, owner included, run Reload.
        /// </summary>
        private const string ReloadRpc = "QUAVETO_MineReload";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _ores;
        private static ConfigEntry<int> _minDays, _maxDays;
        private static string _oresRaw;
        /// <summary>
        /// Parsed form of _oresRaw, rebuilt by Ores only when the config string changes.
        /// </summary>
        private static HashSet<string> _oreSet = new HashSet<string>();
        /// <summary>
        /// _inAwake is set while MineRock5.Awake runs so CheckPatch ignores CheckForUpdate calls
        /// made during it; _warned limits WarnOnce to a single log line.
        /// </summary>
        private static bool _inAwake, _warned;
        /// <summary>
        /// One-slot buffer: Blocked only needs to know whether any collider overlaps, not which
        /// one.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[1];
        /// <summary>
        /// Filled lazily by BlockMask; 0 means not computed yet.
        /// </summary>
        private static int _blockMask;

        /// <summary>
        /// Handles into MineRock5 internals, resolved once when the class loads. Rest, Drop and
        /// CheckPatch null-check the health and method handles and fall back to removal when they
        /// are missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<MineRock5, ZNetView> NviewRef = Shared.FieldRef<MineRock5, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MineRock5, bool> AllDestroyedRef = Shared.FieldRef<MineRock5, bool>("m_allDestroyed");
        private static readonly FieldInfo HitAreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly System.Type HitAreaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
        private static readonly FieldInfo AreaHealthField = HitAreaType == null ? null : AccessTools.Field(HitAreaType, "m_health");
        private static readonly FieldInfo AreaMeshField = HitAreaType == null ? null : AccessTools.Field(HitAreaType, "m_meshFilter");
        private static readonly System.Action<MineRock5> SaveHealth = Shared.BindMethod<System.Action<MineRock5>>(AccessTools.Method(typeof(MineRock5), "SaveHealth"));
        private static readonly System.Action<MineRock5> LoadHealth = Shared.BindMethod<System.Action<MineRock5>>(AccessTools.Method(typeof(MineRock5), "LoadHealth"));
        private static readonly System.Action<MineRock5> UpdateMesh = Shared.BindMethod<System.Action<MineRock5>>(AccessTools.Method(typeof(MineRock5), "UpdateMesh"));

        /// <summary>
        /// Registers the four server-synced options. Until this runs, Enabled reads true and the
        /// other getters use 15 days, 20 days and "CopperOre, SilverOre".
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "MineRegrow", "Enabled", true,
                "EN: When true, a mined-out ore deposit that drops one of Ores grows back in MinDays..MaxDays game days, in the same place, whole, with the usual drops (copper: 130 pieces, ore one roll in three). Only the deposit comes back, not the ground: a dug-out deposit stands in its pit. It does not grow into buildings or creatures and waits until the place is free; it appears when someone comes near after that time. Deposits mined out before this version do not come back. False = vanilla (resting deposits are removed). The server value wins. RU: Если true, выработанная рудная залежь, из которой падает руда из списка Ores, вырастает заново через MinDays..MaxDays игровых дней на том же месте, целиком и с обычным лутом (медь: 130 кусков, руда — каждый третий бросок). Возвращается только залежь, не земля: выкопанная залежь стоит в своей яме. В постройки и существ она не вырастает и ждёт, пока место освободится; появляется, когда кто-то подходит после этого срока. Залежи, выработанные до этой версии, не вернутся. False — ваниль (ждущие залежи удаляются). Решает сервер.",
                synced: true, order: 1);
            _ores = ConfigCategories.BindConfig(config, "MineRegrow", "Ores", "CopperOre, SilverOre",
                "EN: Comma-separated ore prefab names: a deposit that drops one of them grows back. CopperOre = copper deposits, SilverOre = silver deposits and veins. Tin deposits come back through WorldSpawns. GoldOre (Deep North gold veins and giants' remains) is left out on purpose: gold comes from killing giants. IronScrap would also bring back the muddy scrap piles of the sunken crypts (and the Mistlands giants' armor). RU: Имена префабов руды через запятую: залежь, из которой падает одна из них, вырастает заново. CopperOre — медные залежи, SilverOre — серебряные залежи и жилы. Оловянные залежи возвращаются через WorldSpawns. GoldOre (золотые жилы Глубокого Севера и останки великанов) не включено намеренно: золото добывается убийством великанов. IronScrap вернул бы и кучи грязного лома в затопленных склепах (и доспехи великанов Туманных земель).",
                synced: true, order: 2);
            _minDays = ConfigCategories.BindConfig(config, "MineRegrow", "MinDays", 15,
                "EN: Fewest game days before a mined-out deposit grows back. RU: Через сколько игровых дней самое раннее выработанная залежь вырастает заново.",
                synced: true, order: 3, range: new AcceptableValueRange<int>(1, 1000));
            _maxDays = ConfigCategories.BindConfig(config, "MineRegrow", "MaxDays", 20,
                "EN: Most game days before it grows back; each deposit picks its own time between MinDays and MaxDays. RU: Через сколько игровых дней самое позднее; каждая залежь выбирает свой срок между MinDays и MaxDays.",
                synced: true, order: 4, range: new AcceptableValueRange<int>(1, 1000));
        }

        internal static bool Enabled { get { return _enabled == null || _enabled.Value; } }

        /// <summary>
        /// Splits on comma or semicolon, trims, drops empty names and compares case-insensitively.
        /// The set is rebuilt only when the raw string differs from the last one seen, so a synced
        /// value takes effect on the next read. Example: " copperore;;SilverOre " gives {copperore,
        /// SilverOre}, which matches CopperOre.
        /// </summary>
        internal static HashSet<string> Ores
        {
            get
            {
                string v = _ores == null ? null : _ores.Value;
                if (v == null)
                    v = "CopperOre, SilverOre";
                if (v != _oresRaw)
                {
                    _oresRaw = v;
                    _oreSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (string part in v.Split(new[] { ',', ';' }))
                    {
                        string n = part.Trim();
                        if (n.Length > 0)
                            _oreSet.Add(n);
                    }
                }
                return _oreSet;
            }
        }

        /// <summary>
        /// True only when regrowth is enabled and some drop entry's item name is in Ores; a deposit
        /// without a drop table never regrows.
        /// </summary>
        private static bool Regrows(MineRock5 rock)
        {
            List<DropTable.DropData> drops = rock.m_dropItems == null ? null : rock.m_dropItems.m_drops;
            if (!Enabled || drops == null)
                return false;
            HashSet<string> ores = Ores;
            foreach (DropTable.DropData d in drops)
                if (d.m_item != null && ores.Contains(d.m_item.name))
                    return true;
            return false;
        }

        /// <summary>
        /// Only the first failure is logged; later ones are silent. Finish then removes the
        /// deposit, while Reload and CheckPatch just skip that call.
        /// </summary>
        private static void WarnOnce(System.Exception ex)
        {
            if (_warned)
                return;
            _warned = true;
            Shared.Log.LogWarning("QUAVETO: ore deposit regrowth failed, mined-out deposits are removed as in vanilla. " + ex);
        }

        // Patched over the Destroy() of DamageArea: a deposit that still drops ore rests instead of being removed.
        public static void Finish(ZNetView nview, MineRock5 rock)
        {
            // If Rest declines or throws, the deposit is destroyed exactly as the replaced call
            // would have done.
            try
            {
                if (Rest(nview, rock))
                    return;
            }
            catch (System.Exception ex)
            {
                WarnOnce(ex);
            }
            if (nview != null)
                nview.Destroy();
        }

        /// <summary>
        /// Runs only on the ZDO owner, so one peer decides and writes the marks. A crypt position
        /// takes precedence over the ore list: such a deposit rests with Waiting and no timer even
        /// if its drops are not in Ores.
        /// </summary>
        private static bool Rest(ZNetView nview, MineRock5 rock)
        {
            if (rock == null || nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null
                || SaveHealth == null || LoadHealth == null || UpdateMesh == null || AreaHealthField == null)
                return false;
            bool crypt = LocationReset.RestsWithCrypt(rock.transform.position);
            long due;
            if (crypt)
                due = Waiting;
            else if (Regrows(rock))
                due = DueTime();
            else
                return false;
            SaveHealth(rock); // persists the emptied areas
            // Written after SaveHealth and before the RPC, so peers reloading from the ZDO find
            // both the emptied areas and the mark.
            nview.GetZDO().Set(ZdoDue, due);
            nview.InvokeRPC(ZNetView.Everybody, ReloadRpc);
            return true;
        }

        /// <summary>
        /// Restores every area to max = m_health × (1 + worldLevel × multiplier). Example: m_health
        /// 100, world level 2 and multiplier 0.5 give 100 + 2 × 100 × 0.5 = 200 per area. Both
        /// marks are cleared and m_allDestroyed is reset before the reload RPC, so the deposit
        /// counts as intact again everywhere.
        /// </summary>
        private static void Regrow(MineRock5 rock, ZNetView nview)
        {
            float max = rock.m_health + Game.m_worldLevel * rock.m_health *
                (Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f);
            foreach (object a in (IList)HitAreasField.GetValue(rock))
                if (a != null)
                    AreaHealthField.SetValue(a, max);
            SaveHealth(rock);
            nview.GetZDO().Set(ZdoDue, 0L);
            nview.GetZDO().Set(ZdoWake, 0);
            AllDestroyedRef(rock) = false;
            nview.InvokeRPC(ZNetView.Everybody, ReloadRpc);
        }

        // A deposit that still has health only loses its regrowth marks; a mined-out one is removed.
        private static void Drop(MineRock5 rock, ZNetView nview)
        {
            // Without the health handle no area can be read, so the deposit is removed.
            if (AreaHealthField != null)
            {
                IList areas = HitAreasField == null ? null : HitAreasField.GetValue(rock) as IList;
                if (areas != null)
                    foreach (object a in areas)
                        if (a != null && (float)AreaHealthField.GetValue(a) > 0f)
                        {
                            nview.GetZDO().Set(ZdoDue, 0L);
                            nview.GetZDO().Set(ZdoWake, 0);
                            return;
                        }
            }
            nview.Destroy();
        }

        /// <summary>
        /// Picks a random float between min and max days, where min is at least 1 and max at least
        /// min. It converts that with the day length, falling back to Plugin.TotalSeconds when
        /// EnvMan is absent or reports 0. Example: 15..20 days at 1800 s per day lands 27000 to
        /// 36000 s after the current network time. Needs ZNet.instance, which Rest checks before
        /// calling.
        /// </summary>
        internal static long DueTime()
        {
            int min = Mathf.Max(1, _minDays == null ? 15 : _minDays.Value);
            int max = Mathf.Max(min, _maxDays == null ? 20 : _maxDays.Value);
            long secondsPerDay = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : Plugin.TotalSeconds;
            return (long)(ZNet.instance.GetTimeSeconds() + (double)Random.Range((float)min, (float)max) * secondsPerDay);
        }

        // Regrowth waits until no building piece, creature or vehicle is inside the ore body.
        internal static int BlockMask
        {
            get
            {
                if (_blockMask == 0)
                    _blockMask = LayerMask.GetMask("piece", "piece_nonsolid", "character", "character_net", "character_ghost", "vehicle");
                return _blockMask;
            }
        }

        /// <summary>
        /// Builds a world-space box from each hit area's mesh bounds, scaled by the lossy scale and
        /// rotated with the mesh transform. Abs keeps the extents positive under mirrored scale.
        /// Any overlap on BlockMask blocks regrowth; areas without a mesh are skipped, and without
        /// the mesh handle nothing is ever blocked.
        /// </summary>
        private static bool Blocked(MineRock5 rock)
        {
            IList areas = AreaMeshField == null ? null : HitAreasField.GetValue(rock) as IList;
            if (areas == null)
                return false;
            foreach (object a in areas)
            {
                MeshFilter mf = a == null ? null : AreaMeshField.GetValue(a) as MeshFilter;
                Mesh mesh = mf == null ? null : mf.sharedMesh;
                if (mesh == null)
                    continue;
                Transform t = mf.transform;
                Bounds b = mesh.bounds;
                Vector3 ext = Vector3.Scale(b.extents, t.lossyScale);
                ext = new Vector3(Mathf.Abs(ext.x), Mathf.Abs(ext.y), Mathf.Abs(ext.z));
                if (Physics.OverlapBoxNonAlloc(t.TransformPoint(b.center), ext, Hits, t.rotation, BlockMask) > 0)
                    return true;
            }
            return false;
        }

        // Every peer reloads the deposit's health and mesh from its ZDO.
        private static void Reload(MineRock5 rock)
        {
            try
            {
                ZNetView nview = rock != null ? NviewRef(rock) : null;
                if (nview == null || !nview.IsValid() || LoadHealth == null || UpdateMesh == null)
                    return;
                LoadHealth(rock);
                UpdateMesh(rock);
                // Clears m_allDestroyed as soon as one area has health left, which a regrown
                // deposit needs on peers that saw it mined out; an emptied deposit keeps its flag.
                foreach (object a in (IList)HitAreasField.GetValue(rock))
                    if (a != null && (float)AreaHealthField.GetValue(a) > 0f)
                    {
                        AllDestroyedRef(rock) = false;
                        break;
                    }
            }
            catch (System.Exception ex)
            {
                WarnOnce(ex);
            }
        }

        /// <summary>
        /// Replaces every nview.Destroy() call in DamageArea. The ZNetView already on the stack
        /// becomes Finish's first argument, ldarg.0 pushes the MineRock5 as the second, and Finish
        /// is called in place of Destroy. Labels move to the inserted load so jumps still land
        /// before the whole sequence, and i++ steps past the replaced call. If no call is found,
        /// the method is left unchanged and a warning is logged.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static class DamageAreaPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo destroy = AccessTools.Method(typeof(ZNetView), "Destroy");
                MethodInfo finish = AccessTools.Method(typeof(MineRegrow), "Finish");
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                bool patched = false;
                for (int i = 0; i < code.Count; i++)
                    if (code[i].Calls(destroy))
                    {
                        CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[i]);
                        code[i] = new CodeInstruction(OpCodes.Call, finish);
                        code.Insert(i, load);
                        i++;
                        patched = true;
                    }
                if (!patched)
                    Shared.Log.LogWarning("QUAVETO: MineRock5.DamageArea layout changed; mined-out ore deposits are removed as in vanilla.");
                return code;
            }
        }

        [HarmonyPatch(typeof(MineRock5), "Awake")]
        private static class AwakePatch
        {
            /// <summary>
            /// Finalizer runs even if Awake throws, so _inAwake is always reset. The reload RPC is
            /// registered only when the view has a ZDO, and the handler is bound to this instance.
            /// </summary>
            private static void Prefix()
            {
                _inAwake = true;
            }

            private static void Finalizer(MineRock5 __instance)
            {
                _inAwake = false;
                ZNetView nview = __instance != null ? NviewRef(__instance) : null;
                if (nview != null && nview.GetZDO() != null)
                    nview.Register(ReloadRpc, delegate(long sender) { Reload(__instance); });
            }
        }

        [HarmonyPatch(typeof(MineRock5), "CheckForUpdate")]
        private static class CheckPatch
        {
            /// <summary>
            /// Owner-side state machine over the ZDO marks. No marks means nothing to do. Missing
            /// health handles mean Drop. ZdoWake regrows as soon as the space is unblocked. Waiting
            /// is kept while LocationReset.CryptPilesOn is true, is otherwise dropped, and is never
            /// regrown by time. A timed deposit that no longer qualifies is dropped.
            /// </summary>
            private static void Postfix(MineRock5 __instance)
            {
                if (_inAwake || __instance == null)
                    return;
                try
                {
                    ZNetView nview = NviewRef(__instance);
                    if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null)
                        return;
                    ZDO zdo = nview.GetZDO();
                    long due = zdo.GetLong(ZdoDue, 0);
                    bool wakeNow = zdo.GetInt(ZdoWake, 0) != 0;
                    if (due == 0 && !wakeNow)
                        return;
                    if (SaveHealth == null || AreaHealthField == null)
                    {
                        Drop(__instance, nview);
                        return;
                    }
                    if (wakeNow)
                    {
                        if (!Blocked(__instance))
                            Regrow(__instance, nview);
                        return;
                    }
                    bool crypt = due == Waiting;
                    if (!(crypt ? LocationReset.CryptPilesOn : Regrows(__instance)))
                    {
                        Drop(__instance, nview);
                        return;
                    }
                    // A deposit that is still early or blocked keeps its marks and is checked
                    // again on a later CheckForUpdate.
                    if (!crypt && ZNet.instance.GetTimeSeconds() >= due && !Blocked(__instance))
                        Regrow(__instance, nview);
                }
                catch (System.Exception ex)
                {
                    WarnOnce(ex);
                }
            }
        }
    }
}
