using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // EN: Frost Bolt, part of the live CrossbowTalents path. RU: Ледяной болт, часть живого пути CrossbowTalents.
    // A bolt that also hits cold and rolls the deep frost status effect, scaling with the bolt
    // damage you mix in.
    internal sealed class FrostBolt : ArmedBolt
    {
        /// <summary>
        /// Also the name of deep-frost variant 0; the other variants append "_" and their index to
        /// it, so each one registers under its own name.
        /// </summary>
        internal const string EffectName = "SE_QUAVETO_DeepFrost";

        /// <summary>
        /// Zeroed on every copy so its hash is recomputed from the new name instead of keeping the
        /// cached hash of the vanilla Frost it was copied from.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, int>
            NameHash = Shared.FieldRef<StatusEffect, int>("m_nameHash");

        // EN: One deep-frost status copy per level. RU: По одному статус-эффекту глубокого мороза на уровень.
        private static readonly SE_Frost[] DeepFrost = new SE_Frost[11];

        private ConfigEntry<float> _frost, _slow, _slowSeconds, _secondsPerRank;

        internal static FrostBolt Instance;

        /// <summary>
        /// Zero until Register has built the variants; callers must treat zero as "no deep frost
        /// yet".
        /// </summary>
        internal static int DeepFrostHash
        {
            get { return DeepFrost[0] != null ? DeepFrost[0].NameHash() : 0; }
        }

        internal FrostBolt() : base("FrostBolt", "ability_frost_bolt")
        {
            Instance = this;
        }

        protected override float DefaultCost { get { return 30f; } }
        protected override float DefaultCooldown { get { return 8f; } }
        protected override int DefaultCharges { get { return 2; } }
        protected override int DefaultChargeLevels { get { return 3; } }
        protected override string English { get { return "Frost Bolt"; } }
        protected override string Russian { get { return "Ледяной болт"; } }

        protected override void BindBolt(ConfigFile config, string section, ref int order)
        {
            _frost = ConfigCategories.BindConfig(config, section, "FrostBoltDamage", 0.3f,
                "EN: Frost damage added to the bolt as a share of its damage. " +
                "RU: Урон морозом, добавленный к болту, в долях его урона.",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _slow = ConfigCategories.BindConfig(config, section, "FrostBoltSlow", 70f,
                "EN: How much slower the target moves right after the hit, in percent; it wears off over " +
                "FrostBoltSlowSeconds. " +
                "RU: Насколько медленнее двигается цель сразу после попадания, в процентах; эффект спадает " +
                "за FrostBoltSlowSeconds.",
                true, order++, new AcceptableValueRange<float>(0f, 95f));
            _slowSeconds = ConfigCategories.BindConfig(config, section, "FrostBoltSlowSeconds", 6f,
                "EN: Seconds the deep frost lasts. RU: Сколько секунд держится глубокий мороз.",
                true, order++, new AcceptableValueRange<float>(1f, 30f));
            // Each rank adds this many seconds to the base length, so variant i lasts base +
            // perRank × i.
            _secondsPerRank = BindPerRank(config, section, ref order, "SecondsPerRank", 1f,
                "the deep frost lasts this many seconds longer.",
                "глубокий мороз держится на столько секунд дольше.",
                30f);
            // Length and slow are baked into the prebuilt statuses, so a change must be pushed
            // into all of them at once; frost damage is read live on each shot and needs no hook.
            _slow.SettingChanged += (_, __) => ApplySettings();
            _slowSeconds.SettingChanged += (_, __) => ApplySettings();
            _secondsPerRank.SettingChanged += (_, __) => ApplySettings();
        }

        protected override void UpgradeParts(List<string> parts, int level)
        {
            parts.Add(string.Format(Levels.L("+{0} s of frost", "+{0} с мороза"),
                Levels.Num((_secondsPerRank?.Value ?? 1f) * level)));
        }

        // EN: The tooltip reads the bolt damage off the weapon in hand, so the bolt row shows the frost
        // read from it. RU: Подсказка берёт урон болта с оружия в руке, так что строка болта показывает
        // мороз, прочитанный с него.
        internal override string Numbers(Player player)
        {
            float bolt;
            string any;
            if (!TalentNumbers.Bolt(player, this, out bolt, out any))
            {
                return any;
            }
            return HitText(bolt);
        }

        // EN: The one number both the tooltip and the log line share: what the class keeps bolt for, the
        // level's mixed share otherwise. RU: Единственное число, общее для подсказки и строки лога: на что
        // его тратит класс, иначе доля уровня.
        internal string HitText(float bolt)
        {
            bool classes = ClassTalents.IsOn(Class);
            // With the class on, the class rank picks the length, not the ability's own upgrade;
            // Apply must choose the same way or the tooltip and the bolt disagree.
            int level = classes ? CrossbowTalents.LongFrost : Upgrade;
            float seconds = (_slowSeconds?.Value ?? 6f) +
                            Mathf.Max(0f, _secondsPerRank?.Value ?? 1f) * level;
            // With the class on, the bolt's damage is all frost at FrostShare; otherwise frost is
            // added on top of the bolt's own damage.
            string frost = classes
                ? string.Format(Levels.L("{0} frost", "{0} холодом"),
                    TalentNumbers.N(bolt * CrossbowTalents.FrostShare))
                : string.Format(Levels.L("{0} + {1} frost", "{0} + {1} холодом"),
                    TalentNumbers.N(bolt), TalentNumbers.N(bolt * (_frost?.Value ?? 0.3f)));
            return string.Format(Levels.L("The target: {0}, slowed by {1}% for {2} s.",
                                          "Цель: {0}, замедление на {1}% на {2} с."),
                frost, Levels.Num(_slow?.Value ?? 70f), Levels.Num(seconds));
        }

        // EN: One fixed copy per level, since the length is the status's own field.
        // RU: По одной фиксированной копии на уровень, потому что длительность - поле самого эффекта.
        internal override void Register()
        {
            base.Register();
            // The variants are static and shared, so a second Register, or another instance, must
            // not build or register them again.
            if (DeepFrost[0] != null)
            {
                return;
            }
            for (int i = 0; i < DeepFrost.Length; i++)
            {
                // Variant 0 keeps the bare name, so DeepFrostHash stays the same whatever the
                // rank.
                DeepFrost[i] = MakeDeepFrost(i == 0 ? EffectName : EffectName + "_" + i);
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(DeepFrost[i], false));
            }
            ApplySettings();
        }

        private void ApplySettings()
        {
            for (int i = 0; i < DeepFrost.Length; i++)
            {
                if (DeepFrost[i] != null)
                {
                    // Example: 6 s base and 1 s per rank give variant 3 a length of 9 s.
                    DeepFrost[i].m_ttl = (_slowSeconds?.Value ?? 6f) +
                                         Mathf.Max(0f, _secondsPerRank?.Value ?? 1f) * i;
                    // The slow is stored as the lowest speed factor: a 70% slow gives 0.3, and the
                    // clamp keeps it within 0 to 1.
                    DeepFrost[i].m_minSpeedFactor = Mathf.Clamp01(1f - (_slow?.Value ?? 70f) / 100f);
                }
            }
        }

        private static SE_Frost MakeDeepFrost(string name)
        {
            // EN: Build on the vanilla Frost copy, not a blank SE_Frost: SE_Frost is what makes the game
            // draw the ice cubes around the target, and a blank one kept the slow but lost the look.
            // RU: Строим на копии ванильного Frost, а не на пустом SE_Frost: именно SE_Frost
            // заставляет игру рисовать кубики льда вокруг цели, а пустой сохранял замедление, но терял
            // вид.
            SE_Frost vanilla = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) as SE_Frost
                : null;
            if (vanilla == null)
            {
                // EN: Loaded but not in the ObjectDB this early: ask Unity instead. RU: Загружен, но в
                // ObjectDB так рано его ещё нет: спрашиваем у Unity.
                foreach (SE_Frost frost in Resources.FindObjectsOfTypeAll<SE_Frost>())
                {
                    if (frost.name == "Frost")
                    {
                        vanilla = frost;
                        break;
                    }
                }
            }
            // Without a vanilla Frost this stays a plain SE_Frost; it still slows, but without the
            // ice look.
            SE_Frost copy = ScriptableObject.CreateInstance<SE_Frost>();
            if (vanilla != null)
            {
                // EN: Copy every field declared from SE_Frost up to ScriptableObject. RU: Копируем все
                // поля, объявленные от SE_Frost до ScriptableObject.
                for (Type walk = typeof(SE_Frost);
                    walk != null && walk != typeof(ScriptableObject);
                    walk = walk.BaseType)
                {
                    foreach (FieldInfo field in walk.GetFields(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        // This copies references too, so the copy shares the vanilla effect's
                        // lists and prefabs and does not own them.
                        field.SetValue(copy, field.GetValue(vanilla));
                    }
                }
            }
            else
            {
                Shared.Log.LogWarning("QUAVETO: vanilla Frost effect not found; deep frost slows without its look.");
            }
            // Name and display name are set after the copy, or the field copy would leave them as
            // vanilla Frost's.
            copy.name = name;
            if (NameHash != null)
            {
                NameHash(copy) = 0;
            }
            copy.m_name = "$se_quaveto_deepfrost";
            return copy;
        }

        protected override void Apply(Projectile bolt)
        {
            ProjectileLooks.Set(bolt, ProjectileLooks.ProjectileOf("ArrowFrost"), 1f);
            // EN: Frost is drawn off the bolt's own weapon damage. RU: Мороз берётся от собственного
            // урона болта.
            float damage = CombatDamage(bolt.m_damage);
            // EN: CrossbowTalents turns the level into a different potency and length, so the frost is
            // the bolt's own damage and the deep frost is the status of the tier those charges buy, read
            // back off the charge. RU: CrossbowTalents превращает уровень в другую силу и длину, так что
            // мороз - собственный урон болта, а глубокий мороз - статус ранга, который покупают заряды,
            // считанный назад с заряда.
            int level = Upgrade;
            if (ClassTalents.IsOn(Class))
            {
                // This replaces the whole damage set, so with the class on the bolt deals only
                // frost and its other damage is dropped.
                bolt.m_damage = new HitData.DamageTypes { m_frost = damage * CrossbowTalents.FrostShare };
                level = CrossbowTalents.LongFrost;
            }
            else
            {
                bolt.m_damage.m_frost += damage * (_frost?.Value ?? 0.3f);
            }
            // Ranks above 10 use the longest variant, and a negative level falls back to variant
            // 0.
            int variant = Mathf.Clamp(level, 0, DeepFrost.Length - 1);
            SE_Frost effect = DeepFrost[variant] ?? DeepFrost[0];
            if (effect != null)
            {
                ArmedBolt.SetStatusEffect(bolt, effect.NameHash());
            }
            // EN: Play the vanilla frost arrow's hit effects on a hit, to give the bolt a visible sign.
            // RU: На попадании проигрываем эффекты попадания ванильной ледяной стрелы, чтобы дать болту
            // видимый знак.
            if (_chill == null)
            {
                // Looked up once and cached; later shots reuse the same list.
                _chill = ArmedBolt.HitEffectsOf("ArrowFrost");
            }
            bolt.m_hitEffects = ArmedBolt.Merge(bolt.m_hitEffects, _chill);
        }

        private EffectList _chill;
    }
}
