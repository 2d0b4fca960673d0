/*
 * Three mage abilities on a shared Ability base, plus a helper that turns the mage's weapon into a
 * damage base. IceShards fires a timed volley of frost projectiles cloned from a game prefab, each
 * aimed where the crosshair points as it leaves, and tags every hit with a chill status effect
 * registered once. FrostBreath keeps the mage standing and deals cone damage on each tick, with
 * the total split evenly over the ticks, while it refreshes a visible beam. Teleport moves the
 * player forward along the ground after a wall check and a ground check, then opens a short window
 * in which a Harmony prefix drops incoming damage to the local player. MageNumbers gives each
 * ability the base it scales by its Power and share, and writes the cast log line.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace QUAVETO
{
    internal sealed class IceShards : Ability
    {
        internal IceShards() : base("IceShards", "ability_ice_shards") { }

        protected override float DefaultCost => 50f;
        protected override float DefaultCooldown => 10f;
        protected override string English => "Ice Shards";
        protected override string Russian => "Ледяные осколки";

        private const string ShardPrefab = "dragon_ice_projectile";

        private ConfigEntry<int> _count;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _interval;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _slow;
        private ConfigEntry<float> _slowSeconds;
        /// <summary>
        /// Static, so every IceShards instance shares one chill effect; Register fills it, and
        /// until then hits carry no status effect.
        /// </summary>
        private static MageChillEffect _chill;

        /// <summary>
        /// Each property clamps again to the range the config accepts and falls back to the default
        /// while the entry is null, before BindExtra has run; Share only has a floor of 0.
        /// </summary>
        private int Count => Mathf.Clamp(_count?.Value ?? 4, 1, 16);
        private float Share => Mathf.Max(0f, _damage?.Value ?? 0.4f);
        private float Speed => Mathf.Clamp(_speed?.Value ?? 45f, 10f, 120f);
        private float Range => Mathf.Clamp(_range?.Value ?? 40f, 5f, 100f);
        private float Interval => Mathf.Clamp(_interval?.Value ?? 0.6f, 0.05f, 2f);
        private float Radius => Mathf.Clamp(_radius?.Value ?? 2.5f, 0f, 10f);

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _count = ConfigCategories.BindConfig(config, section, "IceShardsCount", 4, "EN: Ice balls a cast throws, one after another; the mage stands meanwhile. RU: Сколько ледяных шаров вылетает за каст, один за другим; маг всё это время стоит.",
                true, order++, new AcceptableValueRange<int>(1, 16), null, null);
            _damage = ConfigCategories.BindConfig(config, section, "IceShardsDamage", 0.4f, "EN: Frost of each ball as a share of the weapon damage, to the target and everyone within IceShardsRadius. RU: Урон холодом каждого шара в долях урона оружия — цели и всем в радиусе IceShardsRadius.",
                true, order++, new AcceptableValueRange<float>(0f, 5f), null, null);
            _speed = ConfigCategories.BindConfig(config, section, "IceShardsSpeed", 45f, "EN: Speed of the balls in meters a second. RU: Скорость шаров в метрах в секунду.",
                true, order++, new AcceptableValueRange<float>(10f, 120f), null, null);
            _range = ConfigCategories.BindConfig(config, section, "IceShardsRange", 40f, "EN: Meters a ball flies before it melts. RU: Сколько метров летит шар, прежде чем растает.",
                true, order++, new AcceptableValueRange<float>(5f, 100f), null, null);
            _interval = ConfigCategories.BindConfig(config, section, "IceShardsInterval", 0.6f, "EN: Seconds between two balls; each one flies where the crosshair points at that moment. RU: Через сколько секунд вылетает следующий шар; каждый летит туда, куда в этот миг смотрит прицел.",
                true, order++, new AcceptableValueRange<float>(0.05f, 2f), null, null);
            _radius = ConfigCategories.BindConfig(config, section, "IceShardsRadius", 2.5f, "EN: Meters around the burst that the frost reaches (0 = the target only). Buildings are not hurt. RU: На сколько метров вокруг разрыва достаёт холод (0 — только цель). Постройки не страдают.",
                true, order++, new AcceptableValueRange<float>(0f, 10f), null, null);
            _slow = ConfigCategories.BindConfig(config, section, "IceShardsSlowPercent", 30f, "EN: How much slower a target hit moves, in percent. RU: Насколько медленнее двигается задетая цель, в процентах.",
                true, order++, new AcceptableValueRange<float>(0f, 90f), null, null);
            _slowSeconds = ConfigCategories.BindConfig(config, section, "IceShardsSlowSeconds", 3f, "EN: Seconds the slow lasts. RU: Сколько секунд держится замедление.",
                true, order++, new AcceptableValueRange<float>(0.5f, 30f), null, null);
            Shared.ForceOnce(_count, 4, "2.0.73c");
            Shared.ForceOnce(_damage, 0.4f, "2.0.73c");
            Shared.ForceOnce(_interval, 0.2f, "2.0.73c");
            Shared.ForceOnce(_interval, 0.6f, "2.0.73e");
            // The slow values live in static fields on MageChillEffect, so they are pushed on
            // every change and once right away, so the statics match the config before the first
            // cast.
            _slow.SettingChanged += (_, __) => ApplySlow();
            _slowSeconds.SettingChanged += (_, __) => ApplySlow();
            ApplySlow();
        }

        private void ApplySlow()
        {
            MageChillEffect.Percent = _slow?.Value ?? 30f;
            MageChillEffect.Seconds = _slowSeconds?.Value ?? 3f;
        }

        internal override void Register()
        {
            // RegisterPrefabs may be called again, and the static check keeps the status effect
            // from being created and added to the ItemManager twice.
            if (_chill != null) return;
            _chill = ScriptableObject.CreateInstance<MageChillEffect>();
            _chill.name = "SE_QUAVETO_MageChill";
            _chill.m_name = Name;
            _chill.m_icon = Icon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_chill, false));
        }

        internal override bool Activate(Player player)
        {
            // Refuses, returning false, while another mage cast is running or when the shard
            // prefab is not in ZNetScene. Frost damage is worked out once here, so changing
            // weapons mid-volley does not change it.
            if (MageCast.Busy(player) || ZNetScene.instance?.GetPrefab(ShardPrefab) == null) return false;
            float frost = MageNumbers.WeaponDamage(player) * Power * Share;
            int shot = 0;
            // The logged share is Share times Count and the per-hit value is frost, so the logged
            // total is frost times Count.
            MageNumbers.LogCast(English, MageNumbers.WeaponDamage(player), Share * Count, Count, frost);
            // The cast lasts half an interval less than Count intervals: 4 balls at 0.6 s give (4
            // - 0.5) × 0.6 = 2.1 s. The lambda captures shot, so only the first call gets first =
            // true.
            MageCast.Start(player, Name, (Count - 0.5f) * Interval, Interval, Range, p => Shoot(p, frost, shot++ == 0), null);
            return true;
        }

        private void Shoot(Player player, float frost, bool first)
        {
            // The prefab is looked up again on every shot, and a shot is silently skipped if it
            // has gone; a clone without a Projectile is destroyed at once.
            var prefab = ZNetScene.instance?.GetPrefab(ShardPrefab);
            if (prefab == null) return;
            var item = player.GetCurrentWeapon();
            Vector3 from = MageCast.HandPoint(player);
            // Every shot heads to where the crosshair points when it leaves, so the volley can reach things well outside the mage's own cone.
            Vector3 dir = MageCast.AimOf(player);
            var go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            var proj = go.GetComponent<Projectile>();
            if (proj == null) { UnityEngine.Object.Destroy(go); return; }
            // Strips the prefab's own on-hit spawns and item respawn, and stops it from hitting
            // its owner or friends, so the clone only delivers the hit built below.
            proj.m_respawnItemOnHit = false;
            proj.m_spawnOnHit = null;
            proj.m_randomSpawnOnHit?.Clear();
            proj.m_hitOwner = false;
            proj.m_hitFriendly = false;
            proj.m_noDamageFriendly = true;
            // The area of effect uses Radius directly: 0 hits the target only, and WearNTear
            // pieces are skipped.
            proj.m_aoe = Radius;
            proj.m_aoeSkipWearNTear = true;
            // Each ball rolls its own skill factor, so balls in one volley can deal different
            // frost.
            float power = frost * player.GetRandomSkillFactor(Skills.SkillType.ElementalMagic);
            var hit = AbilityHits.Make(player, new HitData.DamageTypes { m_frost = power }, Skills.SkillType.ElementalMagic, 5f, item);
            // A hash of 0 means the hit carries no status effect; that is the case when Register
            // has not yet created the chill.
            hit.m_statusEffectHash = _chill != null ? _chill.NameHash() : 0;
            // Only the first ball of a cast raises the skill, so one volley raises it once
            // whatever Count is.
            hit.m_skillRaiseAmount = first ? 1f : 0f;
            // The flag is true only while Setup runs and is reset in finally, even if Setup
            // throws.
            ArmedBolt.SpawningChild = true;
            try { proj.Setup(player, dir * Speed, -1f, hit, item, null); }
            finally { ArmedBolt.SpawningChild = false; }
            // A straight shot, melting mid-air at its range; without this the ball just falls.
            proj.m_gravity = 0f;
            // Lifetime is distance over speed: 40 m at 45 m/s gives about 0.89 s before the ball
            // melts.
            proj.m_ttl = Range / Speed;
            AbilityFx.Play(from, Quaternion.LookRotation(dir), "sfx_dragon_coldball_launch");
        }

        internal override string Numbers(Player player)
        {
            // Without a staff in hand this returns the hint text. Example: weapon 100, Power 1,
            // Share 0.4 and Count 4 give 40 frost per ball and 160 if all hit.
            if (!MageNumbers.Power(player, out float weapon, out string why)) return why;
            float each = weapon * Power * Share;
            return string.Format(Levels.L(
                "{0} ice balls, one every {4} s, towards the crosshair: {2} frost each to the target and all within {1} m, {5}% slower for {6} s ({3} if all hit).",
                "{0} ледяных шаров, раз в {4} с, по прицелу: по {2} холодом цели и всем в {1} м, замедление {5}% на {6} с ({3}, если попадут все)."),
                Count, Levels.Num(Radius), TalentNumbers.N(each), TalentNumbers.N(each * Count), Levels.Num(Interval), Levels.Num(MageChillEffect.Percent), Levels.Num(MageChillEffect.Seconds));
        }
    }

    internal sealed class FrostBreath : Ability
    {
        internal FrostBreath() : base("FrostBreath", "ability_frost_breath") { }

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 40f;
        protected override string English => "Frost Breath";
        protected override string Russian => "Морозное дыхание";

        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _interval;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _angle;
        private ConfigEntry<float> _damage;
        /// <summary>
        /// Counts the ticks of the running cast. Activate resets it, and a second cast cannot start
        /// while one runs because of the Busy check.
        /// </summary>
        private int _tick;

        private float Seconds => Mathf.Clamp(_seconds?.Value ?? 3f, 0.5f, 10f);
        private float Interval => Mathf.Clamp(_interval?.Value ?? 0.25f, 0.1f, 2f);
        private float Range => Mathf.Clamp(_range?.Value ?? 18f, 3f, 40f);
        private float Angle => Mathf.Clamp(_angle?.Value ?? 21f, 5f, 90f);
        private float Share => Mathf.Max(0f, _damage?.Value ?? 2f);
        /// <summary>
        /// The 0.001 keeps an exact division from rounding up through float error: 3 s / 0.25 s
        /// gives 12 ticks, not 13, while 3 s / 0.4 s = 7.5 gives 8.
        /// </summary>
        private int Ticks => Mathf.Max(1, Mathf.CeilToInt(Seconds / Interval - 0.001f));
        /// <summary>
        /// Ticks between two beam refreshes, about one a second: 0.25 s gives 4. At a 2 s interval,
        /// 1/2 rounds to 0 and the floor of 1 applies.
        /// </summary>
        private int TicksPerLook => Mathf.Max(1, Mathf.RoundToInt(1f / Interval));

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, "FrostBreathSeconds", 3f, "EN: Seconds the cast lasts; the mage stands still meanwhile (a dodge breaks it). RU: Сколько секунд длится каст; маг всё это время стоит на месте (уворот прерывает).",
                true, order++, new AcceptableValueRange<float>(0.5f, 10f), null, null);
            _interval = ConfigCategories.BindConfig(config, section, "FrostBreathInterval", 0.25f, "EN: Seconds between two hits of the breath. RU: Через сколько секунд дыхание бьёт снова.",
                true, order++, new AcceptableValueRange<float>(0.1f, 2f), null, null);
            _range = ConfigCategories.BindConfig(config, section, "FrostBreathRange", 18f, "EN: Length of the cone in meters; the beam one sees reaches as far (a wall or the ground stops it). RU: Длина конуса в метрах; видимый луч достаёт так же далеко (стена или земля его обрывают).",
                true, order++, new AcceptableValueRange<float>(3f, 40f), null, null);
            _angle = ConfigCategories.BindConfig(config, section, "FrostBreathAngle", 21f, "EN: Half the cone's opening, in degrees: how far to the sides the hits reach; the beam one sees stays thin. RU: Половина раствора конуса в градусах: насколько в стороны достают удары; видимый луч остаётся тонким.",
                true, order++, new AcceptableValueRange<float>(5f, 90f), null, null);
            _damage = ConfigCategories.BindConfig(config, section, "FrostBreathDamage", 2f, "EN: Frost the whole breath deals to each enemy that stays in it, as a share of the weapon damage, split over the hits of the whole cast; frost brings the game's frostbite, and every hit also slows like Frost Bolt. RU: Сколько холода всё дыхание наносит каждому врагу, который в нём остаётся, в долях урона оружия, поровну на удары всего каста; холод вешает игровое обморожение, и каждый удар ещё замедляет, как Ледяной болт.",
                true, order++, new AcceptableValueRange<float>(0f, 20f), null, null);
            Shared.ForceOnce(_range, 18f, "2.0.73c");
            Shared.ForceOnce(_angle, 21f, "2.0.73c");
            Shared.ForceOnce(_damage, 2f, "2.0.73c");
        }

        internal override bool Activate(Player player)
        {
            if (MageCast.Busy(player)) return false;
            _tick = 0;
            // The whole breath's frost is split over the ticks: weapon 100, Power 1, Share 2 gives
            // 200 in all, or about 16.7 per hit over 12 ticks.
            float perHit = MageNumbers.WeaponDamage(player) * Power * Share / Ticks;
            AbilityFx.Play(MageCast.HandPoint(player), player.transform.rotation, "sfx_dragon_coldbreath_start");
            MageNumbers.LogCast(English, MageNumbers.WeaponDamage(player), Share, Ticks, perHit);
            MageCast.Start(player, Name, Seconds, Interval, Range, p => Breathe(p, perHit), p => MageFx.Send(p, 0, 0f, 1f, 1f));
            return true;
        }

        // The beam one sees lasts longer than a tick and is refreshed a few times a second: one short object started
        // every 0.25 s would restart its particles on the way and never finish a spray.
        private void Breathe(Player player, float perHit)
        {
            // The beam lives Interval × TicksPerLook + 0.3 s, so at 0.25 s it lasts 1.3 s and
            // overlaps the next refresh by 0.3 s. The impact effect plays every second tick and
            // only where the beam ray hit something. Cone damage comes on every tick and carries
            // FrostBolt's status hash.
            if (_tick % TicksPerLook == 0) MageFx.Send(player, 2, Interval * TicksPerLook + 0.3f, Range, 1f);
            if (_tick++ % 2 == 0)
            {
                var end = MageCast.BeamEnd(player, Range, out bool hit);
                if (hit) AbilityFx.Play(end, Quaternion.identity, "vfx_dragon_ice_hit");
            }
            MageCast.Cone(player, Range, Angle, new HitData.DamageTypes { m_frost = perHit }, FrostBolt.DeepFrostHash);
        }

        internal override string Numbers(Player player)
        {
            if (!MageNumbers.Power(player, out float weapon, out string why)) return why;
            float total = weapon * Power * Share;
            return string.Format(Levels.L(
                "{0} s standing, a hit every {1} s towards the crosshair: each enemy in the cone of {2} m takes {3} frost over the whole cast ({4} a hit), frostbitten and slowed.",
                "{0} с на месте, удар раз в {1} с по прицелу: каждый враг в конусе {2} м получает {3} холодом за весь каст (по {4} за удар), обморожение и замедление."),
                Levels.Num(Seconds), Levels.Num(Interval), Levels.Num(Range), TalentNumbers.N(total), TalentNumbers.N(total / Ticks));
        }
    }

    internal sealed class Teleport : Ability
    {
        internal Teleport() : base("Teleport", "ability_teleport") { }

        protected override float DefaultCost => 30f;
        protected override float DefaultCooldown => 10f;
        protected override string English => "Blink";
        protected override string Russian => "Телепорт";

        /// <summary>
        /// Layer masks filled on the first blink. The wall mask includes the vehicle layer but the
        /// ground mask does not, so a vehicle can stop a blink but cannot be landed on.
        /// </summary>
        private static int _solid;
        private static int _ground;

        private ConfigEntry<float> _distance;
        private ConfigEntry<float> _guard;
        /// <summary>
        /// Static end time of the damage window, in Time.time seconds; it is read by GuardPatch.
        /// </summary>
        private static float _guardUntil;

        private float Distance => Mathf.Clamp(_distance?.Value ?? 12f, 2f, 40f);
        private float Guard => Mathf.Clamp(_guard?.Value ?? 0.3f, 0f, 3f);

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _distance = ConfigCategories.BindConfig(config, section, "TeleportDistance", 12f, "EN: Meters the blink carries the mage forward (less when a wall is closer). RU: На сколько метров телепорт переносит мага вперёд (меньше, если ближе стена).",
                true, order++, new AcceptableValueRange<float>(2f, 40f), null, null);
            _guard = ConfigCategories.BindConfig(config, section, "TeleportGuardSeconds", 0.3f, "EN: Seconds after the blink during which nothing hurts the mage. RU: Сколько секунд после телепорта мага ничто не ранит.",
                true, order++, new AcceptableValueRange<float>(0f, 3f), null, null);
        }

        internal override bool Activate(Player player)
        {
            if (_solid == 0)
            {
                _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                _ground = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }
            Vector3 look = MageCast.LookOf(player);
            // Only the horizontal part of the look is used. When the look is nearly straight up or
            // down (horizontal length under 0.1), the body's facing is used instead.
            Vector3 fwd = new Vector3(look.x, 0f, look.z);
            if (fwd.sqrMagnitude < 0.01f) fwd = player.transform.forward;
            fwd.Normalize();
            Vector3 origin = player.transform.position + Vector3.up;
            float distance = Distance;
            // A 0.4 m sphere from 1 m above the feet; the blink stops 0.6 m short of any wall hit.
            // A wall at 5 m gives 4.4 m, and a wall under 1.6 m away leaves less than 1 m, so the
            // blink is refused.
            if (Physics.SphereCast(origin, 0.4f, fwd, out var wall, distance, _solid))
                distance = wall.distance - 0.6f;
            if (distance < 1f)
            {
                player.Message(MessageHud.MessageType.Center, Levels.L("No room to blink.", "Некуда переместиться."));
                return false;
            }
            Vector3 target = origin + fwd * distance;
            // The ray starts 1.5 m above the target point, which is itself 1 m above the feet, and
            // reaches 30 m down. So ground is found from 2.5 m above the mage's feet level to 27.5
            // m below it, and the mage lands 5 cm above the hit point.
            if (!Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out var ground, 30f, _ground))
            {
                player.Message(MessageHud.MessageType.Center, Levels.L("No ground there.", "Там нет опоры."));
                return false;
            }
            target = ground.point + Vector3.up * 0.05f;
            AbilityFx.Play(player.transform.position, player.transform.rotation, "fx_DvergerMage_Support_start", "sfx_raven_teleport");
            // Both the transform and the Rigidbody are moved, and velocity is zeroed so momentum
            // from before the blink does not carry over.
            player.transform.position = target;
            var body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = target;
                body.linearVelocity = Vector3.zero;
            }
            // A Guard of 0 sets no window, because the check in GuardPatch needs Time.time to be
            // strictly below this value.
            _guardUntil = Time.time + Guard;
            AbilityFx.Play(target, player.transform.rotation, "fx_DvergerMage_Support_hit");
            return true;
        }

        internal override string Numbers(Player player)
            => string.Format(Levels.L("Up to {0} m forward along the ground; {1} s of no damage after it.", "До {0} м вперёд по земле; {1} с без урона после."), Levels.Num(Distance), Levels.Num(Guard));

        // Anything still aiming at the mage when the blink lands deals no damage for the short grace window.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class GuardPatch
        {
            /// <summary>
            /// Returning false skips the game's RPC_Damage. That happens only for the local player
            /// and only before _guardUntil; every other character and every later hit go through as
            /// usual.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return !(Time.time < _guardUntil && __instance != null && __instance == Player.m_localPlayer);
            }
        }
    }

    internal static class MageNumbers
    {
        /// <summary>
        /// Only an ElementalMagic or BloodMagic weapon counts. With any other weapon, why gets the
        /// hint text; with a staff whose damage comes out at 0 or less, it returns false and leaves
        /// why null.
        /// </summary>
        internal static bool Power(Player player, out float power, out string why)
        {
            power = 0f;
            why = null;
            var item = player != null ? player.GetCurrentWeapon() : null;
            var skill = item?.m_shared != null ? item.m_shared.m_skillType : Skills.SkillType.None;
            if (skill != Skills.SkillType.ElementalMagic && skill != Skills.SkillType.BloodMagic)
            {
                why = Levels.L("Take a staff in hand to see the damage.", "Возьмите посох в руки — здесь появится урон.");
                return false;
            }
            power = WeaponDamage(player);
            return power > 0;
        }

        /// <summary>
        /// Invariant formatting keeps the number format the same whatever the culture; the share
        /// prints as a percent, so 0.4 shows as 40%.
        /// </summary>
        internal static void LogCast(string spell, float weapon, float share, int hits, float perHit)
        {
            Shared.Log.LogInfo(FormattableString.Invariant(
                $"QUAVETO mage: {spell}: weapon damage {weapon:0}, {share * 100f:0}% = {perHit * hits:0} per enemy over the whole cast ({hits} hits of {perHit:0}, before resistances and runes)."));
        }

        internal static float WeaponDamage(Player player)
        {
            // No equipped ability class means 0 damage. A staff's combat damage above 0.01 is
            // scaled by the level factor from the amulet's quality.
            var abilityClass = Abilities.Equipped(player, out var amulet);
            if (abilityClass == null) return 0f;
            var item = player.GetCurrentWeapon();
            var skill = item?.m_shared != null ? item.m_shared.m_skillType : Skills.SkillType.None;
            if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic)
            {
                float fromWeapon = Abilities.CombatDamage(item.GetDamage());
                if (fromWeapon > 0.01f) return fromWeapon * Abilities.LevelFactor(abilityClass, amulet.m_quality);
            }
            // Without a damaging staff, spell power is used, or BloodServants power when spell
            // power is 0 or less, and then cut to StafflessPercent: 15% of 200 gives 30.
            float power = Abilities.SpellPower(player);
            if (power <= 0f) power = BloodServants.Power(player);
            return power * Mathf.Max(0f, StafflessPercent) / 100f;
        }

        /// <summary>
        /// A static, changeable field; a negative value counts as 0 through the Mathf.Max in
        /// WeaponDamage.
        /// </summary>
        internal static float StafflessPercent = 15f;
    }
}
