using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // EN: Riposte: while it lasts, blocks count as parries and timed blocks get a bonus.
    // RU: Контрудар: пока он длится, блоки считаются парированием, а активный блок получает бонус.
    internal sealed class Riposte : BuffAbility
    {
        private static Riposte _instance;

        internal Riposte() : base("Riposte", "ability_riposte")
        {
            _instance = this;
        }

        protected override float DefaultCost { get { return 30f; } }
        protected override float DefaultCooldown { get { return 15f; } }
        protected override float DefaultSeconds { get { return 5f; } }
        protected override float DefaultCooldownCutPerRank { get { return 2f; } }
        protected override float DefaultTalentCost { get { return 40f; } }
        protected override float DefaultTalentSeconds { get { return 8f; } }
        protected override string English { get { return "Riposte"; } }
        protected override string Russian { get { return "Контрудар"; } }

        // EN: Whether a block parries right now: riposte is up or the player is dancing.
        // RU: Парирует ли блок сейчас: контрудар активен или игрок танцует.
        internal static bool ForcesParry(Player player)
        {
            return (_instance != null && _instance.IsOn(player)) || BladeDance.IsDancing(player);
        }

        protected override void Configure(SE_Stats effect, Player player)
        {
            // EN: Higher ability level widens the timed-block window. RU: Более высокий уровень умения
            // расширяет окно активного блока.
            effect.m_timedBlockBonus = Mathf.Max(0f, Abilities.LevelFactor(player) - 1f);
        }

        // EN: Resetting the block timer makes each block count as freshly raised, so it parries.
        // RU: Сброс таймера блока делает каждый блок только что поднятым, так что он парирует.
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            Shared.FieldRef<Humanoid, float>("m_blockTimer");

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class ParryPatch
        {
            private static void Prefix(Humanoid __instance)
            {
                // Only the local player is touched; other characters' blocks run unchanged.
                if (BlockTimer == null || _instance == null || !(__instance is Player player) ||
                    player != Player.m_localPlayer)
                {
                    return;
                }
                // A negative timer means no block is being held, so it stays as it is; only a
                // raised block is reset to zero and counts as parried.
                if (BlockTimer(__instance) >= 0f && ForcesParry(player))
                {
                    BlockTimer(__instance) = 0f;
                }
            }
        }
    }

    // EN: Barrage: for its length, crossbow attacks fire one after another with a minimum gap,
    // the crossbow stays loaded after each shot and the shot's recoil does not push the player back.
    // RU: Шквал: на его время атаки арбалетом идут одна за другой с наименьшим интервалом,
    // арбалет остаётся заряженным после каждого выстрела, а отдача не отталкивает стрелка.
    internal sealed class RapidReload : BuffAbility
    {
        private static readonly System.Action<Player, ItemDrop.ItemData> SetWeaponLoaded =
            Shared.BindMethod<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "SetWeaponLoaded"));

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            Shared.FieldRef<Attack, Humanoid>("m_character");

        private static RapidReload _instance;

        // EN: Variants an activation can carry. RU: Разновидности, с которыми может идти активация.
        internal const int FireVariant = 1;
        internal const int IceVariant = 2;
        private static int _nextVariant;

        // EN: Minimum seconds between two shots of a barraged crossbow, configurable. RU: Минимальное
        // время в секундах между двумя выстрелами под шквалом, настраивается.
        private ConfigEntry<float> _interval;
        private float _lastShot = -100f;

        internal RapidReload() : base("RapidReload", "ability_rapid_reload")
        {
            _instance = this;
        }

        protected override float DefaultCost { get { return 100f; } }
        // EN: The cost the option shipped with. RU: Стоимость, с которой вышла настройка.
        protected override float OldCost { get { return 40f; } }
        protected override float DefaultCooldown { get { return 20f; } }
        protected override float DefaultSeconds { get { return 5f; } }
        protected override float DefaultSecondsPerRank { get { return 1f; } }
        protected override string English { get { return "Barrage"; } }
        protected override string Russian { get { return "Шквал"; } }

        // The configured interval, kept within its range.
        private float Interval
        {
            get { return Mathf.Clamp(_interval?.Value ?? 0.75f, 0.2f, 5f); }
        }

        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _interval = ConfigCategories.BindConfig(config, section, "RapidReloadShotInterval", 0.75f,
                "EN: Shortest time between two shots while Barrage lasts, in seconds; the crossbow " +
                "needs no reloading meanwhile. " +
                "RU: Наименьшее время между двумя выстрелами, пока длится Шквал, в секундах; " +
                "перезаряжать арбалет в это время не нужно.",
                true, order++, new AcceptableValueRange<float>(0.2f, 5f));
        }

        protected override void Configure(SE_Stats effect, Player player)
        {
            // EN: Nothing to set: the barrage works through the patches below.
            // RU: Настраивать нечего: шквал работает через патчи ниже.
        }

        private static bool IsCrossbow(ItemDrop.ItemData weapon)
        {
            // EN: A reloading crossbow that the heavy crossbow rule does not bar from abilities.
            // RU: Перезаряжаемый арбалет, которому правило тяжёлого арбалета не запрещает умения.
            return weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Crossbows &&
                   weapon.m_shared.m_attack.m_requiresReload && !HeavyCrossbow.BlocksAbilities(weapon);
        }

        // EN: For the HUD: the barrage's seconds and shot gap, or defaults before the ability exists.
        // RU: Для HUD: секунды шквала и интервал выстрелов, или значения по умолчанию, пока умения нет.
        internal static float BarrageSeconds { get { return _instance != null ? _instance.Duration : 5f; } }

        internal static float ShotGap { get { return _instance != null ? _instance.Interval : 0.75f; } }

        // EN: The variant the running barrage was started with. RU: Разновидность, с которой запущен
        // идущий шквал.
        internal static int Variant { get; private set; }

        internal static bool ActivateVariant(Player player, int variant)
        {
            if (_instance == null)
            {
                return false;
            }
            // The variant goes through a static field because Activate takes no variant of its
            // own.
            _nextVariant = variant;
            return _instance.Activate(player);
        }

        internal override bool Activate(Player player)
        {
            // Read and cleared before the base call, so a failed activation cannot leave a variant
            // behind for the next plain cast.
            int variant = _nextVariant;
            _nextVariant = 0;
            if (!base.Activate(player))
            {
                return false;
            }
            // Set only once activation succeeds; a failed cast leaves the running barrage's
            // variant as it was.
            Variant = variant;
            // EN: If already holding a crossbow, load it now. RU: Если арбалет уже в руках, зарядить сразу.
            var weapon = player.GetCurrentWeapon();
            if (IsCrossbow(weapon) && SetWeaponLoaded != null && !player.IsWeaponLoaded())
            {
                // EN: Drop any stale loaded state before loading. RU: Сбросить прежнее заряженное
                // состояние перед зарядкой.
                player.ResetLoadedWeapon();
                // Without this, a crossbow already in hand would need one manual reload before the
                // barrage starts firing.
                SetWeaponLoaded(player, weapon);
            }
            return true;
        }

        // EN: The button the HUD lights with the barrage. RU: Кнопка, которую HUD зажигает со шквалом.
        internal static bool IsOnFor(Player player)
        {
            return _instance != null && player == Player.m_localPlayer && _instance.IsOn(player);
        }

        // EN: Shared test: our barraged local player with a crossbow up. RU: Общая проверка: наш шквалящий локальный игрок, арбалет в руках.
        private static bool Barrage(Humanoid character, ItemDrop.ItemData weapon, out Player player)
        {
            player = character as Player;
            return _instance != null && player != null && player == Player.m_localPlayer &&
                   IsCrossbow(weapon) && _instance.IsOn(player);
        }

        // EN: Attack starts wait out the interval; a start that goes through stamps the time.
        // RU: Начало атаки ждёт интервала; прошедшее начало отмечает время.
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class IntervalPatch
        {
            /// <summary>
            /// Setting the result to false and skipping the original makes a start inside the gap
            /// simply fail; the gap is counted from the last shot that got through.
            /// </summary>
            private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
            {
                if (!Barrage(character, weapon, out _) ||
                    Time.time - _instance._lastShot >= _instance.Interval)
                {
                    return true;
                }
                // The start is refused while less than the interval has passed since the last
                // shot.
                __result = false;
                return false;
            }

            private static void Postfix(bool __result, Humanoid character, ItemDrop.ItemData weapon)
            {
                // The time is stamped only when the attack really started, so refused starts do
                // not push the gap further back.
                if (__result && Barrage(character, weapon, out _))
                {
                    // _lastShot starts at -100, so the first shot of a session is never held back.
                    _instance._lastShot = Time.time;
                }
            }
        }

        // EN: Around the shot, clear the recoil pushback and keep the crossbow loaded.
        // RU: Вокруг выстрела обнуляет отдачу и держит арбалет заряженным.
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class KeepLoadedPatch
        {
            private static void Prefix(Attack __instance, out float __state)
            {
                __state = 0f;
                var attacker = AttackCharacter != null ? AttackCharacter(__instance) : null;
                // The pushback is saved in __state so the Postfix can put it back; the Attack
                // keeps its value after the shot.
                if (__instance.m_recoilPushback != 0f && Barrage(attacker, __instance.GetWeapon(), out _))
                {
                    __state = __instance.m_recoilPushback;
                    __instance.m_recoilPushback = 0f;
                }
            }

            private static void Postfix(Attack __instance, float __state)
            {
                // Zero in __state means the Prefix changed nothing, so there is nothing to put
                // back.
                if (__state != 0f)
                {
                    __instance.m_recoilPushback = __state;
                }
                var attacker = AttackCharacter != null ? AttackCharacter(__instance) : null;
                ItemDrop.ItemData weapon = __instance.GetWeapon();
                if (SetWeaponLoaded != null && Barrage(attacker, weapon, out Player player))
                {
                    // Reloads right after the shot is fired, so the next attack needs no reload
                    // animation.
                    SetWeaponLoaded(player, weapon);
                }
            }
        }
    }
}
