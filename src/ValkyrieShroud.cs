/*
 * Builds the Valkyrie's Shroud ability: its settings, a ShroudEffect status effect with a
 * recoloured bubble, and the cast. Register creates the effect once, gives it a start effect from
 * MakeBubble, and adds it through Jotunn's ItemManager. Activate registers lazily if that has not
 * happened, then computes a duration (seconds times ten) and a heal percent. It adds ShroudEffect
 * by hash to each player among the caster's allies in the radius, passing both numbers. MakeBubble
 * returns the already-cloned prefab when it exists, so the staff bubble is cloned and recoloured
 * once.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Valkyrie's Shroud: every player in the radius (the priest too) gets the shroud
    // effect for a few seconds, wrapped in the shield staff's bubble toned to a pale warm
    // white. While it lasts the players take no damage; when it ends, each player under
    // it is healed a percentage of max health, grown with the caster's amulet level and
    // capped by ShroudHealMaxPercent.
    internal sealed class ValkyrieShroud : Ability
    {
        /// <summary>
        /// Name of the cloned bubble; MakeBubble looks it up first so the clone is built once.
        /// </summary>
        private const string BubblePrefab = "QUAVETO_vfx_ValkyrieShroud";

        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _secondsPerRank;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _heal;
        private ConfigEntry<float> _healMax;
        /// <summary>
        /// Stays null until Register has created the effect; Activate refuses to cast while it is
        /// null.
        /// </summary>
        private ShroudEffect _effect;

        internal ValkyrieShroud() : base("ValkyrieShroud", "ability_valkyrie_shroud") { }

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 40f;
        protected override string English => "Valkyrie's Shroud";
        protected override string Russian => "Покров валькирии";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, "ShroudSeconds", 5f,
                "EN: Seconds the players under the shroud take no damage at all (blows, falls, poison, fire). RU: Сколько секунд игроки под покровом не получают никакого урона (удары, падение, яд, огонь).", true, order++, new AcceptableValueRange<float>(1f, 60f));
            _secondsPerRank = BindPerRank(config, section, ref order, "SecondsPerRank", 1f,
                "the shroud lasts this many seconds longer.", "покров держится на столько секунд дольше.", 30f);
            _radius = ConfigCategories.BindConfig(config, section, "ShroudRadius", 20f,
                "EN: Radius in meters within which players get the shroud (the priest too). RU: Радиус в метрах, в котором игроки получают покров (и сам жрец).", true, order++, new AcceptableValueRange<float>(1f, 60f));
            _heal = ConfigCategories.BindConfig(config, section, "ShroudHealthBonus", 30f,
                "EN: Percent of max health every player under the shroud heals when it ends, with a level 1 amulet; it grows with the amulet level like ability damage ([Abilities] DamagePerLevel), at most to full health. RU: Сколько процентов максимального здоровья лечит каждый игрок под покровом, когда он кончается, с амулетом 1-го уровня; растёт с уровнем амулета, как урон способностей ([Abilities] DamagePerLevel), не больше полного здоровья.", true, order++, new AcceptableValueRange<float>(0f, 200f));
            _healMax = ConfigCategories.BindConfig(config, section, "ShroudHealMaxPercent", 50f,
                "EN: The heal at the shroud's end is at most this percent of max health, whatever the amulet level. RU: Лечение в конце покрова — не больше стольких процентов максимального здоровья, каким бы ни был уровень амулета.", true, order++, new AcceptableValueRange<float>(1f, 100f));
            Shared.ForceOnce(_seconds, 5f, "2.0.51b");
        }

        protected override void UpgradeParts(System.Collections.Generic.List<string> parts, int level)
        {
            // For example, 1 s per rank at level 3 reads "+3 s duration".
            parts.Add(string.Format(Levels.L("+{0} s duration", "+{0} с действия"),
                Levels.Num((_secondsPerRank?.Value ?? 1f) * level)));
        }

        internal override void Register()
        {
            // Skips when already built, or when neither ObjectDB nor PrefabManager exists yet to
            // build against.
            if (_effect != null || (ObjectDB.instance == null && PrefabManager.Instance == null))
            {
                return;
            }
            // A failure is logged instead of thrown, so loading carries on.
            try
            {
                // The bubble is a renamed, tinted clone of the shield staff's
                // vfx_StaffShield, attached to the player for as long as the effect lasts.
                _effect = ScriptableObject.CreateInstance<ShroudEffect>();
                _effect.name = "SE_QUAVETO_ValkyrieShroud";
                _effect.m_name = Name;
                _effect.m_icon = Icon;
                // This five-second lifetime belongs to the template; Activate passes its own
                // duration with each application.
                _effect.m_ttl = 5f;
                GameObject bubble = MakeBubble();
                if (bubble != null)
                {
                    _effect.m_startEffects = new EffectList
                    {
                        m_effectPrefabs = new[] { new EffectList.EffectData
                        {
                            // Attach and follow keep the bubble on the player as they move.
                            m_prefab = bubble, m_enabled = true, m_variant = -1, m_attach = true, m_follow = true, m_childTransform = ""
                        } }
                    };
                }
                ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_effect, false));
            }
            catch (System.Exception ex)
            {
                Shared.Log.LogError("QUAVETO: Valkyrie's Shroud failed. " + ex);
            }
        }

        // The staff's bubble under its own prefab name, its materials, particles and
        // lights toned toward a pale warm white.
        private static GameObject MakeBubble()
        {
            GameObject existing = PrefabManager.Instance.GetPrefab(BubblePrefab);
            if (existing != null)
            {
                return existing;
            }
            GameObject source = PrefabManager.Instance.GetPrefab("vfx_StaffShield");
            if (source == null)
            {
                Shared.Log.LogWarning("QUAVETO: vfx_StaffShield is missing; Valkyrie's Shroud has no bubble.");
                return null;
            }
            // Works on a named copy, so the staff's own vfx_StaffShield is left as it was.
            GameObject bubble = PrefabManager.Instance.CreateClonedPrefab(BubblePrefab, source);
            if (bubble == null)
            {
                return null;
            }
            bubble.transform.localScale = source.transform.localScale;
            // Without a graphics device there are no materials worth recolouring, but the prefab
            // is still added below so its name resolves.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                foreach (Renderer renderer in bubble.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] mats = renderer.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null)
                        {
                            continue;
                        }
                        // Each material slot gets a new Material, so the staff's shared materials
                        // are not recoloured.
                        Material mat = new Material(mats[i]) { name = mats[i].name + "_shroud" };
                        foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                        {
                            if (mat.HasProperty(prop))
                            {
                                // Each colour keeps its brightness (at least 0.8) but turns
                                // a pale warm white, at 30% of its alpha.
                                Color c = mat.GetColor(prop);
                                Color.RGBToHSV(c, out _, out _, out float value);
                                // Hue 0.13 with saturation 0.08 gives the warm near-white. A
                                // colour of value 0.5 is raised to 0.8; a blue of alpha 0.5 and
                                // value 1 becomes near-white at alpha 0.15.
                                Color shroud = Color.HSVToRGB(0.13f, 0.08f, Mathf.Max(value, 0.8f));
                                shroud.a = c.a * 0.3f;
                                mat.SetColor(prop, shroud);
                            }
                        }
                        mats[i] = mat;
                    }
                    // Unity's sharedMaterials getter hands back a copy of the array, so the edited
                    // array must be assigned back.
                    renderer.sharedMaterials = mats;
                }
                foreach (ParticleSystem ps in bubble.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // The main module is a handle onto the particle system, so setting startColor
                    // through the local copy changes the system itself.
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = new Color(1f, 0.98f, 0.92f, 0.25f);
                }
                foreach (Light light in bubble.GetComponentsInChildren<Light>(true))
                {
                    light.color = new Color(1f, 0.97f, 0.88f);
                }
            }
            // Added so the lookup at the start of MakeBubble finds it next time.
            PrefabManager.Instance.AddPrefab(bubble);
            return bubble;
        }

        internal override bool Activate(Player player)
        {
            if (_effect == null)
            {
                Register();
            }
            if (_effect == null)
            {
                return false;
            }
            // For example, 5 s plus 2 s from ranks gives (5 + 2) × 10 = 70; the clamp keeps the
            // value between 1 and 2000.
            int ticks = Mathf.Clamp(Mathf.RoundToInt(((_seconds?.Value ?? 5f) + PerRank(_secondsPerRank, 1f)) * 10f), 1, 2000);
            // The end-heal is fixed at apply from the caster's amulet level.
            float heal = Mathf.Min(Mathf.Clamp(_healMax?.Value ?? 50f, 1f, 100f),
                Mathf.Max(0f, _heal?.Value ?? 30f) * Abilities.LevelFactor(player));
            foreach (Character target in PriestHeal.AlliesAround(player, player.transform.position, _radius?.Value ?? 20f))
            {
                if (target.IsPlayer())
                {
                    // SEMan.AddStatusEffect takes the reset flag, an int item level and a float
                    // skill level, so the duration rides in the item level and the heal percent in
                    // the skill level; non-player allies are skipped.
                    target.GetSEMan()?.AddStatusEffect(ShroudEffect.Hash, true, ticks, heal);
                }
            }
            AbilityFx.Play(player.transform.position, Quaternion.identity, "fx_DvergerMage_Support_start");
            // Reports the cast as done even when no player was in range, since the caster's effect
            // has already played.
            return true;
        }
    }
}
