/*
 * Throws a net that slows enemies where it lands and holds animals in place. Activate gets a donor
 * projectile from NetPrefab, turns the held weapon's attack into a projectile template and passes
 * AbilityRelease.Start a callback. Throw, run by that callback, spawns the projectile along the
 * aim, strips its on-hit effects and hooks its hit event to Catch. Catch slows each enemy around
 * the hit point and holds animals that are not bosses or chieftains.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>A thrown net: whatever it lands near is slowed, and the beasts and animals under it
    /// stand held while the hunters come.</summary>
    internal sealed class HuntingNet : Ability
    {
        internal static HuntingNet Instance;

        /// <summary>Throwing weapons whose projectile and throw animation the net borrows.</summary>
        private static readonly string[] Donors = { "BombOoze", "BombBile" };

        /// <summary>
        /// Cached once a donor lookup finds a projectile; while ObjectDB is not up or no donor
        /// qualifies, it stays null and each activation looks again.
        /// </summary>
        private GameObject _projectile;
        private string _throwAnimation = "throw_bomb";

        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _slow;
        private ConfigEntry<float> _slowSeconds;
        private ConfigEntry<float> _hold;

        /// <summary>
        /// AddStatusEffect finds effects by this hash, so the name has to match the hold effect's
        /// registered name.
        /// </summary>
        private static readonly int HoldHash = "SE_QUAVETO_Snare0".GetStableHashCode();

        internal HuntingNet() : base("HuntingNet", "ability_hunting_net") => Instance = this;

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 10f;

        protected override string English => "Hunting Net";
        protected override string Russian => "Ловчая сеть";

        /// <summary>
        /// The clamps repeat the config ranges, so an out-of-range file value, or the default used
        /// before binding, still lands in range: a radius of 20 reads as 15.
        /// </summary>
        private float Radius => Mathf.Clamp(_radius?.Value ?? 4f, 1f, 15f);
        private float Slow => Mathf.Clamp(_slow?.Value ?? 60f, 0f, 90f);
        private float SlowSeconds => Mathf.Clamp(_slowSeconds?.Value ?? 4f, 0.5f, 30f);
        private float Hold => Mathf.Clamp(_hold?.Value ?? 1.5f, 0f, 10f);

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _speed = ConfigCategories.BindConfig(config, section, "HuntingNetSpeed", 22f,
                "EN: Speed of the throw in meters a second (about 20 m away on flat ground). RU: Скорость броска" +
                " в метрах в секунду (около 20 м по ровному месту).",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(5f, 60f));

            _radius = ConfigCategories.BindConfig(config, section, "HuntingNetRadius", 4f,
                "EN: Meters around the net's landing within which it catches. RU: В скольких метрах от места падения сеть ловит.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 15f));

            _slow = ConfigCategories.BindConfig(config, section, "HuntingNetSlowPercent", 60f,
                "EN: Percent slower the enemies caught are. RU: На сколько процентов медленнее пойманные враги.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 90f));

            _slowSeconds = ConfigCategories.BindConfig(config, section, "HuntingNetSlowSeconds", 4f,
                "EN: Seconds the slowing lasts. RU: Сколько секунд длится замедление.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(0.5f, 30f));

            _hold = ConfigCategories.BindConfig(config, section, "HuntingNetHoldSeconds", 1.5f,
                "EN: Seconds the beasts and animals caught are held in place (bosses and chieftains are not)." +
                " RU: Сколько секунд пойманные звери и животные удержаны на месте (боссы и вожаки — нет).",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 10f));
        }

        internal string Text() => Levels.L(
            $"A thrown net: enemies within {Levels.Num(Radius)} m of it are {Levels.Num(Slow)}% slower for" +
            $" {Levels.Num(SlowSeconds)} s, beasts and animals are held {Levels.Num(Hold)} s; bosses and" +
            " chieftains are only slowed. No damage.",
            $"Брошенная сеть: враги в {Levels.Num(Radius)} м от неё на {Levels.Num(SlowSeconds)} с медленнее на" +
            $" {Levels.Num(Slow)}%, звери и животные удержаны {Levels.Num(Hold)} с; боссы и вожаки только замедлены." +
            " Без урона.");

        /// <summary>The net is a projectile borrowed from a throwing weapon; the throw clears its
        /// spawn-on-hit, so it does no damage and leaves nothing where it lands.</summary>
        private GameObject NetPrefab()
        {
            // With ObjectDB not yet up, the null cache comes back and Activate declines.
            if (_projectile != null || ObjectDB.instance == null) return _projectile;

            foreach (string donor in Donors)
            {
                GameObject weapon = ObjectDB.instance.GetItemPrefab(donor);
                Attack attack = weapon != null ? weapon.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                // A donor is skipped unless its projectile has a Projectile component, since Throw
                // configures that component directly.
                if (attack?.m_attackProjectile == null || attack.m_attackProjectile.GetComponent<Projectile>() == null)
                    continue;

                _projectile = attack.m_attackProjectile;
                if (!string.IsNullOrEmpty(attack.m_attackAnimation)) _throwAnimation = attack.m_attackAnimation;
                break;
            }
            return _projectile;
        }

        internal override bool Activate(Player player)
        {
            GameObject prefab = NetPrefab();
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (prefab == null || weapon?.m_shared?.m_attack == null) return false;

            // Zero projectiles means the swing itself launches nothing, so the net comes only from
            // Throw; with m_consumeItem off, the held weapon is not used up.
            Attack template = MeleeRunner.Template(weapon, _throwAnimation, 1);
            template.m_attackType = Attack.AttackType.Projectile;
            template.m_attackProjectile = prefab;
            template.m_projectiles = 0;
            template.m_projectileBursts = 1;
            template.m_consumeItem = false;
            template.m_useCharacterFacing = false;

            return AbilityRelease.Start(player, template, weapon, 1f, p => Throw(p, prefab, weapon), true);
        }

        private void Throw(Player player, GameObject prefab, ItemDrop.ItemData weapon)
        {
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // The camera's forward is the aim when a camera exists, otherwise the player's look
            // direction; the net starts 0.8 m along it from the eye point.
            Vector3 direction = camera != null ? camera.forward : player.GetLookDir();
            Vector3 eye = player.GetEyePoint() + direction * 0.8f;

            GameObject net = Object.Instantiate(prefab, eye, Quaternion.LookRotation(direction));
            Projectile projectile = net.GetComponent<Projectile>();

            // Random spawns, item respawn and area damage are cleared as well, so the hit does
            // nothing but raise m_onHit; the owner and friendly targets are not hit.
            projectile.m_spawnOnHit = null;
            projectile.m_randomSpawnOnHit.Clear();
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_respawnItemOnHit = false;
            projectile.m_aoe = 0f;
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;

            float radius = Radius;
            // The radius is fixed at throw time, while the slow and hold settings are read only
            // when the net lands.
            projectile.m_onHit += (_, point, _) => Catch(player, point, radius);

            // Default damage types are all zero, so the hit carries no damage.
            HitData hit = AbilityHits.Make(player, default(HitData.DamageTypes), Skills.SkillType.None, 0f, weapon);
            float speed = Mathf.Clamp(_speed?.Value ?? 22f, 5f, 60f);

            // The flag is lowered in finally, so an exception in Setup cannot leave it raised for
            // later projectiles.
            ArmedBolt.SpawningChild = true;
            try
            {
                projectile.Setup(player, direction * speed + Vector3.up * 2f, -1f, hit, weapon, null);
            }
            finally
            {
                ArmedBolt.SpawningChild = false;
            }
        }

        private void Catch(Player player, Vector3 point, float radius)
        {
            if (player == null) return;

            int slowHash = "SE_QUAVETO_BeastSlow".GetStableHashCode();
            // The duration travels as the item-level argument in tenths of a second: 4 s becomes
            // 40 and 30 s becomes 300. The slow percent goes as the skill-level argument.
            int slowTenths = Mathf.Clamp(Mathf.RoundToInt(SlowSeconds * 10f), 1, 300);
            // Hold is in tenths too: 1.5 s becomes 15, and 0 switches the hold off below.
            int hold = Mathf.Clamp(Mathf.RoundToInt(Hold * 10f), 0, 100);

            AbilityFx.Play(point, Quaternion.identity, "vfx_creature_soothed");

            foreach (Character character in AbilityHits.EnemiesAround(player, point, radius))
            {
                SEMan effects = character.GetSEMan();
                if (effects == null) continue;

                // With resetTime true, netting an already slowed enemy again restarts its slow.
                effects.AddStatusEffect(slowHash, true, slowTenths, Slow, -1);

                bool exempt = Plugin.IsBoss(character) || Chieftains.Is(character);
                // A BeastTaming tag or an AnimalAI marks an animal; bosses and chieftains are left
                // with the slow alone.
                bool animal = BeastTaming.TagOf(character) != null || character.GetComponent<AnimalAI>() != null;
                if (animal && !exempt && hold > 0) effects.AddStatusEffect(HoldHash, true, hold, 0f, -1);
            }
        }
    }
}
