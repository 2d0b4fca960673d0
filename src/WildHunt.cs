/*
 * Raises spirits from the pack's essences and boosts the caster's nearby tamed beasts for a while.
 * Activate gathers the caster's live, tamed, non-summoned beasts within Radius and declines when
 * there are neither such beasts nor home essences. Otherwise it starts a swing whose callback,
 * Release, has BeastPack raise the spirits and gives each gathered beast still alive the howl
 * effect that Register adds. Which spirit-caller prefab each essence kind rises as comes from a
 * Kind: prefab setting parsed lazily into the static Kinds map. SharesFor caches a kind's health
 * and damage ratios against its spirit.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>Ultimate: for a while the pack's own strongest essences fight beside it, and every
    /// tamed beast you own within reach deals more damage.</summary>
    internal sealed class WildHunt : Ability
    {
        /// <summary>
        /// Set by the constructor; SpiritPrefabs parses through it, so before construction it
        /// returns the wolf plus whatever Kinds already holds.
        /// </summary>
        internal static WildHunt Instance;

        /// <summary>
        /// Register sets this as the effect's object name, which NameHash in Release hashes.
        /// </summary>
        internal const string EffectName = "SE_QUAVETO_WildHunt";

        /// <summary>
        /// Lox shares the moose and Asksvin the wolf, so the defaults name only four distinct
        /// spirits.
        /// </summary>
        private const string DefaultKinds = "Boar: Boar_spiritcaller, Wolf: Wolf_spiritcaller, Bjorn: Bjorn_spiritcaller," +
            " Moose: Moose_spiritcaller, Lox: Moose_spiritcaller, Asksvin: Wolf_spiritcaller";

        /// <summary>The beast a spirit of each essence kind rises as, parsed from Kind: prefab pairs.
        /// A kind without one rises as the wolf.</summary>
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>Health and damage shares of a kind against its spirit, keyed by "kind|spirit".</summary>
        private static readonly Dictionary<string, Vector2> Shares = new Dictionary<string, Vector2>(System.StringComparer.Ordinal);

        /// <summary>
        /// The setting string last parsed; ParseKinds skips work while the value is unchanged, and
        /// the initial null makes the first call parse.
        /// </summary>
        private string _kindsFrom;

        private ConfigEntry<int> _spirits;
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _health;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _beasts;
        private ConfigEntry<float> _radius;
        private ConfigEntry<string> _kinds;
        private ConfigEntry<float> _scale;

        internal WildHunt() : base("WildHunt", "ability_wild_hunt") => Instance = this;

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 60f;
        protected override bool OwnCooldown => true;

        protected override string English => "Wild Hunt";
        protected override string Russian => "Дикая охота";

        /// <summary>
        /// Clamped to the config range even when the file holds more: 12 spirits read as 10.
        /// </summary>
        private int Spirits => Mathf.Clamp(_spirits?.Value ?? 2, 1, 10);
        private float Seconds => Mathf.Clamp(_seconds?.Value ?? 30f, 3f, 120f);

        /// <summary>How small a spirit is next to its spirit caller beast: the caller's own size
        /// times this, 10% to 50%.</summary>
        internal float SpiritScale => Mathf.Clamp(_scale?.Value ?? 50f, 10f, 50f) / 100f;
        /// <summary>
        /// Only floored at 0; a value of 0 skips the beasts' bonus in Release.
        /// </summary>
        private float Beasts => Mathf.Max(0f, _beasts?.Value ?? 25f);
        private float Radius => Mathf.Clamp(_radius?.Value ?? 30f, 5f, 100f);

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _spirits = ConfigCategories.BindConfig(config, section, "WildHuntSpirits", 2,
                "EN: Spirits that rise: the strongest essences at home in the pack (most stars first)." +
                " RU: Сколько духов встаёт: сильнейшие сущности в копилке (сначала со звёздами побольше).",
                true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 10));

            _seconds = ConfigCategories.BindConfig(config, section, "WildHuntSeconds", 30f,
                "EN: Seconds the spirits fight and the beasts' bonus lasts." +
                " RU: Сколько секунд бьются духи и держится прибавка зверям.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(3f, 120f));
            Shared.Retune(_seconds, 20f);

            // Which spirit caller beast walks as a spirit of each essence kind: pairs separated by
            // commas, a kind missing falls back to the wolf.
            _kinds = ConfigCategories.BindConfig(config, section, "WildHuntSpiritKinds", DefaultKinds,
                "EN: Which Spirit Caller beast rises for an essence of each kind, as Kind: prefab pairs," +
                " comma separated (the Deep North staff has the boar, the wolf, the bear and the moose)." +
                " A kind not listed rises as the wolf. Applies when a world loads." +
                " RU: Какой зверь Призывателя духов встаёт за сущность каждого вида, парами Вид: префаб" +
                " через запятую (у посоха Глубокого Севера есть кабан, волк, медведь и лось). Вид не" +
                " из списка встаёт волком. Действует при загрузке мира.",
                true, order: order++);

            _scale = ConfigCategories.BindConfig(config, section, "WildHuntSpiritScalePercent", 50f,
                "EN: A spirit's size in percent of its Spirit Caller beast (at most 50)." +
                " RU: Размер духа в процентах от зверя Призывателя духов (не больше 50).",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(10f, 50f));

            _health = ConfigCategories.BindConfig(config, section, "WildHuntHealthPercent", 100f,
                "EN: A spirit's health in percent of a tamed beast of its kind with the same stars." +
                " RU: Здоровье духа в процентах от прирученного зверя его вида с теми же звёздами.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 1000f));

            _damage = ConfigCategories.BindConfig(config, section, "WildHuntDamagePercent", 100f,
                "EN: A spirit's damage in percent, the same way." +
                " RU: Урон духа в процентах, так же.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 1000f));

            _beasts = ConfigCategories.BindConfig(config, section, "WildHuntBeastPercent", 25f,
                "EN: Percent more damage of your living tamed beasts around while it lasts." +
                " RU: На сколько процентов больше урон ваших живых прирученных зверей вокруг," +
                " пока она длится.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 500f));

            _radius = ConfigCategories.BindConfig(config, section, "WildHuntRadius", 30f,
                "EN: Meters around you within which your beasts get it." +
                " RU: В скольких метрах от вас звери её получают.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(5f, 100f));
        }

        /// <summary>
        /// The distinct spirit prefabs in use: the parsed values plus the wolf fallback, which is
        /// added even if no pair names it. The defaults give four names.
        /// </summary>
        internal static IEnumerable<string> SpiritPrefabs()
        {
            Instance?.ParseKinds();
            var all = new HashSet<string>(Kinds.Values, System.StringComparer.Ordinal);
            all.Add("Wolf_spiritcaller");
            return all;
        }

        private void ParseKinds()
        {
            string value = _kinds?.Value ?? DefaultKinds;
            if (value == _kindsFrom) return;
            // Shares is cleared with Kinds, so cached ratios are recomputed for the new mapping.
            Kinds.Clear();
            Shares.Clear();
            // Each comma piece must split on colons into exactly two non-blank parts, or it is
            // dropped. A repeated kind keeps its last prefab, and keys match case-sensitively, so
            // wolf is not Wolf.
            foreach (string pair in value.Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && parts[0].Trim().Length > 0 && parts[1].Trim().Length > 0)
                    Kinds[parts[0].Trim()] = parts[1].Trim();
            }
            _kindsFrom = value;
        }

        internal string SpiritOf(string kind)
        {
            ParseKinds();
            return kind != null && Kinds.TryGetValue(kind, out string spirit) ? spirit : "Wolf_spiritcaller";
        }

        /// <summary>The kind's health (x) and first attack's damage (y) over its spirit's, kept once
        /// the scene is loaded.</summary>
        internal Vector2 SharesFor(string kind, string spirit)
        {
            string key = kind + "|" + spirit;
            if (Shares.TryGetValue(key, out Vector2 shares)) return shares;

            GameObject kindPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind) : null;
            GameObject spiritPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spirit) : null;
            Character kindCharacter = kindPrefab != null ? kindPrefab.GetComponent<Character>() : null;
            Character spiritCharacter = spiritPrefab != null ? spiritPrefab.GetComponent<Character>() : null;

            // Missing prefabs, a missing Character or a non-positive spirit health give a ratio of
            // 1; otherwise, say, 500 kind health over 250 spirit health gives 2.
            float health = kindCharacter != null && spiritCharacter != null && spiritCharacter.m_health > 0f
                ? kindCharacter.m_health / spiritCharacter.m_health : 1f;
            float kindAttack = FirstAttack(kindPrefab);
            float spiritAttack = FirstAttack(spiritPrefab);
            // The damage ratio compares each side's first default item with damage, and falls back
            // to 1 when either side has none.
            float damage = kindAttack > 0f && spiritAttack > 0f ? kindAttack / spiritAttack : 1f;

            shares = new Vector2(Mathf.Clamp(health, 0.01f, 100f), Mathf.Clamp(damage, 0.01f, 100f));
            // Ratios worked out before ZNetScene exists fall back to 1 and are not kept, so a
            // later call computes them again.
            if (ZNetScene.instance != null) Shares[key] = shares;
            return shares;
        }

        private static float FirstAttack(GameObject creature)
        {
            Humanoid humanoid = creature != null ? creature.GetComponent<Humanoid>() : null;
            // A prefab that is not a Humanoid, or one with no default items, gives 0, which
            // SharesFor treats as having no attack.
            if (humanoid?.m_defaultItems == null) return 0f;

            // Items are checked in list order, and the first with positive combat damage wins.
            foreach (GameObject item in humanoid.m_defaultItems)
            {
                ItemDrop.ItemData.SharedData shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                float damage = shared != null ? Abilities.CombatDamage(shared.m_damages) : 0f;
                if (damage > 0f) return damage;
            }
            return 0f;
        }

        internal string Text() => Levels.L(
            $"Ultimate: the spirits of the {Spirits} strongest essences of your pack fight for {Levels.Num(Seconds)} s" +
            $" (their fall loses no essence); your living beasts within {Levels.Num(Radius)} m deal" +
            $" {Levels.Num(Beasts)}% more damage meanwhile.",
            $"Ульта: духи {Spirits} сильнейших сущностей копилки бьются {Levels.Num(Seconds)} с (их гибель сущность" +
            $" не теряет); ваши живые звери в {Levels.Num(Radius)} м всё это время наносят на {Levels.Num(Beasts)}%" +
            " больше урона.");

        /// <summary>Gathers your living tamed beasts in reach and starts the summon swing; the spirits
        /// rise and the beasts howl when it lands.</summary>
        internal override bool Activate(Player player)
        {
            var beasts = new List<Character>();
            long me = player.GetPlayerID();
            // Beasts are gathered at activation; Release skips any that are gone or dead by the
            // time the swing releases.
            foreach (BeastTag tag in BeastTag.Live)
            {
                if (tag != null && tag.Character != null && !tag.Character.IsDead() && tag.Character.IsTamed()
                    && !tag.Summoned && BeastTaming.OwnerOf(tag.Character) == me
                    && Vector3.Distance(tag.transform.position, player.transform.position) <= Radius)
                    beasts.Add(tag.Character);
            }
            // Either home essences or one beast in reach is enough to go on; with neither, the
            // player only gets a message.
            if (BeastPack.HomeCount(player) == 0 && beasts.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_wildhunt_none"));
                return false;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            GameObject spearProjectile = PrefabManager.Instance?.GetPrefab("bronzespear_projectile");
            // The spear projectile only fills the template, which has zero projectiles. Without
            // it, or without a weapon that has an attack, activation fails.
            if (weapon?.m_shared?.m_attack == null || spearProjectile == null) return false;

            ItemDrop.ItemData.SharedData staff = PrefabManager.Instance.GetPrefab("StaffSkeleton")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // The staff's own summon animation is borrowed when it has one, otherwise
            // staff_summon.
            string animation = staff?.m_attack != null && !string.IsNullOrEmpty(staff.m_attack.m_attackAnimation)
                ? staff.m_attack.m_attackAnimation : "staff_summon";

            Attack template = MeleeRunner.Template(weapon, animation, 1);
            template.m_attackType = Attack.AttackType.Projectile;
            template.m_attackProjectile = spearProjectile;
            template.m_projectiles = 0;
            template.m_projectileBursts = 1;
            template.m_consumeItem = false;
            template.m_useCharacterFacing = false;

            // Settings are captured here, so the release uses the values from when the ability was
            // pressed; 150% health becomes 1.5.
            float seconds = Seconds;
            float health = Mathf.Clamp(_health?.Value ?? 100f, 1f, 1000f) / 100f;
            float damage = Mathf.Clamp(_damage?.Value ?? 100f, 1f, 1000f) / 100f;
            int spirits = Spirits;

            // The summon effect plays only when the swing started.
            if (!AbilityRelease.Start(player, template, weapon, 1f, p => Release(p, beasts, spirits, seconds, health, damage), false))
                return false;

            AbilityFx.Play(player.transform.position, player.transform.rotation, "fx_summon_skeleton");
            return true;
        }

        private void Release(Player player, List<Character> beasts, int spirits, float seconds, float health, float damage)
        {
            // risen is the number of spirits BeastPack raised, shown in the closing message.
            int risen = BeastPack.ReleaseSpirits(player, spirits, seconds, health, damage);

            int howled = 0;
            // Before Register has run there is no effect, so no beast is boosted; none is boosted
            // either when the bonus is 0. The registered effect's time is set to this cast's
            // seconds before it is handed out.
            if (_effect != null && Beasts > 0f)
            {
                _effect.m_ttl = seconds;
                int hash = _effect.NameHash();
                foreach (Character beast in beasts)
                {
                    if (beast == null || beast.IsDead()) continue;
                    // The bonus percent goes as the skill-level argument, and resetTime true
                    // restarts the bonus on a beast that still has one.
                    beast.GetSEMan()?.AddStatusEffect(hash, true, 0, Beasts, -1);
                    AbilityFx.Play(beast.GetCenterPoint(), Quaternion.identity, "vfx_HealthUpgrade");
                    // howled counts the boosted beasts for the message.
                    howled++;
                }
            }

            AbilityFx.Play(player.GetCenterPoint(), player.transform.rotation, "fx_GP_Activation", "sfx_wolf_haul");
            player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_wildhunt", risen, howled));
        }

        /// <summary>The beasts' damage bonus, registered once.</summary>
        private static PackHowlEffect _effect;

        internal override void Register()
        {
            // Guarded, so repeated calls register one effect only; the time set here is
            // overwritten by Release on each cast.
            if (_effect != null) return;
            _effect = ScriptableObject.CreateInstance<PackHowlEffect>();
            _effect.name = EffectName;
            _effect.m_name = Name;
            _effect.m_icon = Icon;
            _effect.m_ttl = Seconds;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_effect, false));
        }
    }
}
