/*
 * Handles what special creatures do when they die and how Arcane ones cast spells. OnDeath picks
 * one effect per affix, and each effect scales its numbers from MobHit (a per-prefab cached base
 * hit times the creature's own damage factor) through Affixes.Amount with a config entry. A fused
 * explosion is delayed through After, which gives the action to a temporary GameObject whose
 * Update runs it once its time has passed and then destroys itself. TryCast finds the home-biome
 * spell through SpellFor. SpellFor parses the biome-to-spell config again only when its text
 * changes, and builds each of its two spells once, on first use. Explode, Ring and Heal share one
 * scratch list of nearby characters.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>Death and spell effects of special creatures, scaled by how hard
    /// the creature hits — the strongest of the weapons it came with, times its
    /// damage.</summary>
    internal static class AffixEffects
    {
        /// <summary>
        /// Layers searched by Explode's overlap sphere for building pieces, resolved once when the
        /// class is first used.
        /// </summary>
        private static readonly int PieceMask =
            LayerMask.GetMask(new string[] { "piece", "piece_nonsolid", "vehicle" });
        /// <summary>
        /// Unscaled hit per prefab name, case-insensitive, so "Troll" and "troll" share one entry.
        /// An entry stays until ForgetHit removes it.
        /// </summary>
        private static readonly Dictionary<string, float> BaseHits =
            new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scratch list reused by Explode, Ring and Heal. Each one clears it before filling it, so
        /// it only ever holds the latest range query.
        /// </summary>
        private static readonly List<Character> Around = new List<Character>();

        /// <summary>A spell an Arcane creature can cast: the projectile, its
        /// flight speed and gravity, and the cast effect. Which one a creature
        /// uses depends on its home biome.</summary>
        private sealed class Spell
        {
            /// <summary>
            /// Chooses the damage mix in TryCast: blunt plus an optional burn when true, all frost
            /// when false.
            /// </summary>
            internal bool Fire;
            /// <summary>
            /// Null when the item had no attack projectile; TryCast then returns without casting.
            /// </summary>
            internal GameObject Projectile;
            internal float Speed;
            internal float Gravity;
            internal string CastFx;
        }

        /// <summary>
        /// Filled lazily by SpellFor and kept from then on, including a spell built without a
        /// projectile.
        /// </summary>
        private static Spell _fire;
        private static Spell _frost;

        /// <summary>Drops the cached hit for a prefab, so it is worked out again.</summary>
        internal static void ForgetHit(string prefab)
        {
            // The next MobHit call for this prefab scans its weapons again. Removing a name that
            // is not cached does nothing.
            BaseHits.Remove(prefab);
        }

        /// <summary>Strongest natural max-damage of the prefab's weapons —
        /// its gear and sets — times the creature's damage factor. Cached per
        /// prefab; creatures without any get a fixed baseline.</summary>
        internal static float MobHit(Character character)
        {
            // The cache is keyed by prefab name, so every creature of one prefab shares one base
            // hit; only the damage factor differs per creature.
            string prefab = Plugin.GetPrefabName(character.gameObject);
            if (!BaseHits.TryGetValue(prefab, out float hit))
            {
                hit = 0f;
                // A non-Humanoid character has no item lists to scan, so it falls through to the
                // baseline.
                Humanoid humanoid = character as Humanoid;
                if (humanoid != null)
                {
                    hit = Mathf.Max(hit, Strongest(humanoid.m_defaultItems));
                    hit = Mathf.Max(hit, Strongest(humanoid.m_randomWeapon));
                    if (humanoid.m_randomSets != null)
                    {
                        foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                            hit = Mathf.Max(hit, Strongest(set != null ? set.m_items : null));
                    }
                }
                // With no weapons, or only zero-damage ones, the base is 20. This baseline is
                // cached like a real value, so a factor of 1.5 gives 30.
                if (hit <= 0f) hit = 20f;
                BaseHits[prefab] = hit;
            }
            // The factor is applied after the cache on each call and is never stored. For example,
            // a best weapon summing to 45 with a factor of 2 returns 90.
            return hit * Plugin.CreatureDamageFactor(character);
        }

        /// <summary>
        /// Each item's eight damage types are added up and the largest sum wins. For example, blunt
        /// 20 plus fire 15 gives 35, which beats a slash-30 item. A null array, null entries and
        /// items without ItemDrop data count as zero.
        /// </summary>
        private static float Strongest(GameObject[] items)
        {
            float strongest = 0f;
            if (items == null) return strongest;
            foreach (GameObject item in items)
            {
                ItemDrop.ItemData.SharedData shared = item != null
                    ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null) continue;
                HitData.DamageTypes d = shared.m_damages;
                strongest = Mathf.Max(strongest,
                    d.m_blunt + d.m_slash + d.m_pierce + d.m_fire
                    + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit);
            }
            return strongest;
        }

        internal static void OnDeath(Character character, Affix affix)
        {
            // Feet position for the cloud and the split copies; the center point serves the blast,
            // the ring and the heal.
            Vector3 position = character.transform.position;
            Vector3 center = character.GetCenterPoint();
            // Affixes not listed here have no death effect.
            switch (affix)
            {
                case Affix.Explosive:
                    Explosive(character, center);
                    break;
                case Affix.Poisonous:
                    Cloud(position, Affixes.Amount(Affixes.CloudPoison?.Value, MobHit(character)));
                    break;
                case Affix.Frost:
                    Ring(center, Affixes.Amount(Affixes.RingDamage?.Value, MobHit(character)));
                    break;
                case Affix.Bloody:
                    Heal(character, center);
                    break;
                case Affix.Splitting:
                    Split(character, position);
                    break;
            }
        }

        /// <summary>A burst of damage, with the fire version set on fire.</summary>
        private static void Explosive(Character character, Vector3 center)
        {
            // Computed once and carried into the delayed burst, so a fused explosion uses the
            // values from the moment of death.
            float hit = MobHit(character);
            float damage = Affixes.Amount(Affixes.ExplosionDamage?.Value, hit);
            float building = Affixes.Amount(Affixes.ExplosionBuildingDamage?.Value, hit);
            // Burn mode swaps only the damage to creatures for ExplosionBurn; building damage
            // stays the same.
            if ((Affixes.ExplosionModeEntry?.Value ?? ExplosionMode.Instant) == ExplosionMode.Burn)
                damage = Affixes.Amount(Affixes.ExplosionBurn?.Value, hit);
            float radius = Mathf.Clamp(Affixes.ExplosionRadius?.Value ?? 4f, 1f, 15f);
            bool burn = (Affixes.ExplosionModeEntry?.Value ?? ExplosionMode.Instant) == ExplosionMode.Burn;
            // A zero or negative fuse clamps to 0 and takes the immediate branch. Longer fuses are
            // capped at 10 seconds.
            float fuse = Mathf.Clamp(Affixes.ExplosionFuse?.Value ?? 1.5f, 0f, 10f);
            if (fuse <= 0f)
            {
                Explode(center, radius, damage, building, burn, hit);
                return;
            }
            // A fuse first, then the burst.
            AbilityFx.Play(center, Quaternion.identity, "fx_charred_firestaff_chargeup");
            WorldFx.Fuse(center, fuse);
            // The lambda captures plain values, not the creature, so the burst lands at the death
            // spot even if the body is gone by then.
            After(fuse, () => Explode(center, radius, damage, building, burn, hit));
        }

        private static void Explode(Vector3 center, float radius, float damage,
            float building, bool burn, float mobHit)
        {
            WorldFx.Blast(center, radius, 1f);
            // The blast throws sparks out, between a minimum and a maximum count.
            Sparks.Throw(center,
                Affixes.ExplosionSparksMin?.Value ?? 8,
                Affixes.ExplosionSparksMax?.Value ?? 12,
                Mathf.Clamp(Affixes.ExplosionSparksRadius?.Value ?? 10f, 1f, 40f),
                Affixes.ExplosionSparksSpeed?.Value ?? 70f,
                40f, 74f);
            // At zero or less damage no creature is hit, but the blast visual and the sparks above
            // still play.
            if (damage > 0f)
            {
                Around.Clear();
                Character.GetCharactersInRange(center, radius, Around);
                foreach (Character other in Around)
                {
                    // No faction filter is applied; every living character in the radius is hit,
                    // and dead ones are skipped.
                    if (other == null || other.IsDead()) continue;
                    HitData hit = new HitData();
                    hit.m_point = other.GetCenterPoint();
                    // Pushes each target directly away from the blast center with a fixed force of
                    // 60.
                    hit.m_dir = (other.transform.position - center).normalized;
                    hit.m_pushForce = 60f;
                    // Burn mode sends the whole amount as fire with the Burning hit type;
                    // otherwise it is all blunt.
                    hit.m_hitType = burn ? HitData.HitType.Burning : HitData.HitType.EnemyHit;
                    hit.m_dodgeable = false;
                    hit.m_blockable = false;
                    hit.m_radius = radius;
                    if (burn) hit.m_damage.m_fire = damage;
                    else hit.m_damage.m_blunt = damage;
                    other.Damage(hit);
                }
            }
            if (building > 0f)
            {
                // A piece can own several colliders in the sphere; the set makes sure it takes the
                // building damage only once.
                HashSet<WearNTear> pieces = new HashSet<WearNTear>();
                foreach (Collider collider in Physics.OverlapSphere(center, radius, PieceMask))
                {
                    WearNTear piece = collider != null
                        ? collider.GetComponentInParent<WearNTear>() : null;
                    if (piece == null || !pieces.Add(piece)) continue;
                    HitData hit = new HitData();
                    // The hit point is the collider's nearest point to the blast, not the piece's
                    // origin.
                    hit.m_point = collider.ClosestPoint(center);
                    hit.m_dir = (piece.transform.position - center).normalized;
                    hit.m_hitType = HitData.HitType.Structural;
                    hit.m_damage.m_blunt = building;
                    piece.Damage(hit);
                }
            }
        }

        /// <summary>The death cloud, reusing the oozebomb's explosion — poison
        /// over an area for a while.</summary>
        private static void Cloud(Vector3 position, float poison)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject cloud = scene != null
                ? scene.GetPrefab("oozebomb_explosion") : null;
            // Nothing spawns when the oozebomb prefab cannot be found or the poison amount is zero
            // or less.
            if (cloud == null || poison <= 0f) return;
            GameObject instance = UnityEngine.Object.Instantiate(
                cloud, position, Quaternion.identity);
            Aoe aoe = instance.GetComponentInChildren<Aoe>();
            if (aoe == null) return;
            // Radius is clamped to 1–10 and lifetime to 1–30 seconds, defaulting to 4 and 10 when
            // the entries are missing.
            aoe.m_radius = Mathf.Clamp(Affixes.CloudRadius?.Value ?? 4f, 1f, 10f);
            aoe.m_ttl = Mathf.Clamp(Affixes.CloudSeconds?.Value ?? 10f, 1f, 30f);
            aoe.m_hitProps = false;
            // Hits friendly and enemy characters alike, but not props.
            aoe.m_hitFriendly = true;
            aoe.m_hitEnemy = true;
            aoe.m_hitTypeOverride = HitData.HitType.Poisoned;
            aoe.m_useAttackSettings = true;
            HitData hit = new HitData();
            hit.m_damage.m_poison = poison;
            // The cloud's only damage is the poison amount set in the hit above, and no owner is
            // passed.
            aoe.Setup(null, Vector3.zero, -1f, hit, null, null);
        }

        /// <summary>The frost ring — frost damage around the creature, and a
        /// freeze on anything that is not a boss.</summary>
        private static void Ring(Vector3 center, float frost)
        {
            float radius = Mathf.Clamp(Affixes.RingRadius?.Value ?? 5f, 1f, 15f);
            AbilityFx.Play(center, Quaternion.identity, "fx_fenring_icenova");
            // Only the sign of FreezeSeconds is checked here: above zero applies the Frozen status
            // by hash, otherwise hash 0 applies none.
            int frozen = (Affixes.FreezeSeconds?.Value ?? 3f) > 0f
                ? Affixes.FrozenHash : 0;
            Around.Clear();
            Character.GetCharactersInRange(center, radius, Around);
            foreach (Character other in Around)
            {
                if (other == null || other.IsDead()) continue;
                HitData hit = new HitData();
                hit.m_point = other.GetCenterPoint();
                hit.m_dir = (other.transform.position - center).normalized;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                // Bosses take the frost damage but never the status.
                hit.m_statusEffectHash = Plugin.IsBoss(other) ? 0 : frozen;
                hit.m_radius = radius;
                hit.m_damage.m_frost = frost;
                other.Damage(hit);
            }
        }

        /// <summary>Heal the other creatures nearby — never the dying one,
        /// players or tamed ones.</summary>
        private static void Heal(Character dying, Vector3 center)
        {
            // The percent is clamped to 0–100 and divided by 100. With the default of 30, a nearby
            // creature with 500 max health heals 150.
            float fraction = Mathf.Clamp(Affixes.HealPercent?.Value ?? 30, 0, 100) / 100f;
            float radius = Mathf.Clamp(Affixes.HealRadius?.Value ?? 10f, 1f, 30f);
            // The visual plays even when the fraction is zero and nobody is healed.
            AbilityFx.Play(center, Quaternion.identity, "vfx_HealthUpgrade");
            if (fraction <= 0f) return;
            Around.Clear();
            Character.GetCharactersInRange(center, radius, Around);
            foreach (Character other in Around)
            {
                if (other == null || other == dying) continue;
                if (other.IsPlayer() || other.IsTamed() || other.IsDead()) continue;
                // Scaled by each healed creature's own max health, not by the dying one.
                other.Heal(other.GetMaxHealth() * fraction, true);
            }
        }

        /// <summary>Spawns smaller copies of the dying creature, or of the
        /// creature a chieftain splits into.</summary>
        private static void Split(Character character, Vector3 position)
        {
            // A non-empty result names the prefab a chieftain splits into; otherwise the dying
            // creature's own prefab is copied.
            string chieftain = Chieftains.SplitInto(character);
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null
                ? scene.GetPrefab(string.IsNullOrEmpty(chieftain)
                    ? Plugin.GetPrefabName(character.gameObject) : chieftain) : null;
            if (prefab == null) return;
            int min = Mathf.Clamp(Affixes.MinCopies?.Value ?? 2, 1, 10);
            // Max is clamped to at least min. Random.Range's int upper bound is exclusive, hence
            // the +1, so the defaults 2 and 3 give two or three copies.
            int max = Mathf.Clamp(Affixes.MaxCopies?.Value ?? 3, min, 10);
            int amount = UnityEngine.Random.Range(min, max + 1);
            // Fewer stars than the mother.
            int lessStars = Mathf.Max(0,
                StarTiers.Stars(character.GetLevel())
                - Mathf.Max(0, Affixes.StarsLess?.Value ?? 2));
            // The copies bear the mother's own home biome.
            Heightmap.Biome dividedHome = BiomeSettings.HomeBiome(character);
            // Raid spawns stay part of the raid after they divide.
            ZNetView motherView = character.GetComponent<ZNetView>();
            // Read only when the mother's network view is valid. Zero means not part of a raid,
            // and in that case the copies get no raid tier.
            int motherRaidTier = motherView != null && motherView.IsValid()
                ? motherView.GetZDO().GetInt("quaveto_raidTier", 0) : 0;
            AbilityFx.Play(position, Quaternion.identity, "vfx_spawn");
            for (int i = 0; i < amount; i++)
            {
                // Scatters copies within 1.5 units around the death spot, 0.5 units up, each
                // facing a random direction.
                Vector2 ring = UnityEngine.Random.insideUnitCircle * 1.5f;
                Vector3 where = position + new Vector3(ring.x, 0.5f, ring.y);
                GameObject copy = UnityEngine.Object.Instantiate(prefab, where,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character copyCharacter = copy.GetComponent<Character>();
                ZNetView netView = copy.GetComponent<ZNetView>();
                // A copy without a Character or a valid ZNetView gets none of the marks below.
                if (copyCharacter == null || netView == null || !netView.IsValid()) continue;
                ZDO zdo = netView.GetZDO();
                // A copy is plain — it carries no affix — and has fewer stars
                // than the mother.
                zdo.Set("quaveto_affix", -1);
                zdo.Set("quaveto_affixCopy", true);
                // A home biome of None writes no biome key to the copy.
                if (dividedHome != Heightmap.Biome.None)
                    zdo.Set("quaveto_biome", (int)dividedHome);
                if (motherRaidTier > 0)
                    zdo.Set("quaveto_raidTier", motherRaidTier);
                // The level passed is lessStars + 1. For example, a mother at 3 stars with
                // StarsLess 2 gives 1, so 2 is passed; at 1 star, max(0, −1) gives 0, so 1 is
                // passed.
                Plugin.SetRolledLevel(copyCharacter, lessStars + 1);
                // Copies must not idle where they landed.
                copyCharacter.GetBaseAI()?.Alert();
            }
        }

        // ---- spells -----------------------------------------------------------

        /// <summary>Builds a spell from a vanilla item's attack projectile,
        /// without handing the item to the creature. The projectile, its flight
        /// speed and gravity are the item's own; an item without a projectile
        /// gives a spell that cannot be cast.</summary>
        private static Spell Make(string item, bool fire, string castFx)
        {
            // The prefab lookup goes through Jotunn's PrefabManager, and a missing manager yields
            // a null prefab.
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance?.GetPrefab(item);
            ItemDrop.ItemData.SharedData shared = prefab != null
                ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            GameObject projectile = shared?.m_attack?.m_attackProjectile;
            if (projectile == null)
            {
                Shared.Log.LogWarning("QUAVETO: no projectile on " + item
                    + "; Arcane creatures cannot cast that spell.");
                // This result is still cached by SpellFor, so the warning is logged once per spell
                // type.
                return new Spell { Fire = fire };
            }
            // A projectile velocity of 1 or less is replaced by 20.
            float speed = shared.m_attack.m_projectileVel > 1f
                ? shared.m_attack.m_projectileVel : 20f;
            return new Spell
            {
                Fire = fire,
                Projectile = projectile,
                Speed = speed,
                Gravity = projectile.GetComponent<Projectile>()?.m_gravity ?? 0f,
                CastFx = castFx,
            };
        }

        /// <summary>
        /// Maps a biome to true when the config names frost for it; listed biomes with any other
        /// word map to false.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, bool> FrostBiomes =
            new Dictionary<Heightmap.Biome, bool>();
        /// <summary>
        /// The config text that was last parsed. Starting as null, it differs from any real string,
        /// so the first call always parses.
        /// </summary>
        private static string _spellsRaw;

        private static Spell SpellFor(Heightmap.Biome biome)
        {
            string config = Affixes.Spells?.Value ?? string.Empty;
            if (config != _spellsRaw)
            {
                _spellsRaw = config;
                FrostBiomes.Clear();
                // For example, "Mountain:frost, Meadows:fire" maps Mountain to true and Meadows to
                // false. Malformed pairs and unknown biome names are skipped, and a later
                // duplicate overwrites an earlier one.
                foreach (string pair in config.Split(','))
                {
                    string[] kv = pair.Split(':');
                    Heightmap.Biome b;
                    if (kv.Length == 2 && System.Enum.TryParse(kv[0].Trim(), true, out b))
                        FrostBiomes[b] = kv[1].Trim().Equals("frost",
                            System.StringComparison.OrdinalIgnoreCase);
                }
            }
            bool frost;
            // A biome that is unlisted or not mapped to frost gets the fire spell. The frost spell
            // is built with Fire false.
            return FrostBiomes.TryGetValue(biome, out frost) && frost
                ? _frost ?? (_frost = Make("DvergerStaffIce", false, "vfx_ColdBall_launch"))
                : _fire ?? (_fire = Make("GoblinShaman_attack_fireball", true,
                    "vfx_FlameBall_launch"));
        }

        /// <summary>Casts the spell of the creature's home biome at its target,
        /// once the cooldown is over and the target is in range and in sight.</summary>
        internal static void TryCast(AffixState state)
        {
            Character character = state.Character;
            // NextCast is a time stamp on Time.time, and an earlier cast has pushed it forward by
            // the cooldown.
            if (Time.time < state.NextCast || character == null) return;
            // No casting while attacking or staggered.
            if (character.InAttack() || character.IsStaggering()) return;
            MonsterAI ai = character.GetBaseAI() as MonsterAI;
            Character target = ai != null ? ai.GetTargetCreature() : null;
            if (target == null || target.IsDead()) return;
            Vector3 from = character.GetEyePoint();
            Vector3 to = target.GetCenterPoint();
            float distance = Vector3.Distance(from, to);
            // Range is clamped to 5–60, default 25, and is measured from the eye to the target's
            // center.
            if (distance > Mathf.Clamp(Affixes.SpellRange?.Value ?? 25f, 5f, 60f)
                || !ai.CanSeeTarget(target)) return;
            // The cooldown starts whether or not the cast ends up happening.
            float cooldown = Mathf.Clamp(Affixes.SpellCooldown?.Value ?? 8f, 2f, 60f);
            // Set before the spell and damage checks, so a cast dropped below still waits the full
            // cooldown of 2–60 seconds.
            state.NextCast = Time.time + cooldown;
            Spell spell = SpellFor(BiomeSettings.HomeBiome(character));
            float damage = Affixes.Amount(Affixes.SpellDamage?.Value,
                MobHit(character));
            if (spell?.Projectile == null || damage <= 0f) return;
            // A little forward, and far enough that it does not hit the caster.
            Vector3 direction = (to - from).normalized;
            // Starts the projectile one unit along the aim line.
            from += direction;
            // Lobbed, given the spell's own flight speed and gravity: aim above
            // the target to make up for the drop over the flight time.
            float flight = distance / spell.Speed;
            // After raising the aim point, the direction is normalized and scaled back to the
            // spell's speed, so only the angle changes.
            Vector3 velocity = ((to + Vector3.up * (0.5f * spell.Gravity * flight * flight))
                - from).normalized * spell.Speed;
            Projectile instance = UnityEngine.Object.Instantiate(spell.Projectile, from,
                Quaternion.LookRotation(velocity)).GetComponent<Projectile>();
            if (instance == null) return;
            // A fire spell hits blunt and may burn; an ice one is all frost.
            float burn = spell.Fire ? Affixes.Amount(Affixes.SpellBurn?.Value, MobHit(character)) : 0f;
            bool onFire = burn > 0f;
            HitData hit = new HitData();
            hit.m_pushForce = 20f;
            // CinderFire is used only when a burn amount is present; otherwise the hit is a plain
            // EnemyHit.
            hit.m_hitType = onFire ? HitData.HitType.CinderFire : HitData.HitType.EnemyHit;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            if (spell.Fire)
            {
                hit.m_damage.m_blunt = damage;
                if (onFire) hit.m_damage.m_fire = burn;
            }
            else hit.m_damage.m_frost = damage;
            hit.SetAttacker(character);
            // The caster is both the owner passed to Setup and the hit's attacker.
            instance.Setup(character, velocity, -1f, hit, null, null);
            AbilityFx.Play(from, Quaternion.LookRotation(velocity), spell.CastFx);
        }
        /// <summary>Runs an action a few seconds from now.</summary>
        internal static void After(float seconds, System.Action action)
        {
            // Each call creates its own object, so several delays can run side by side.
            Delayed.Run(seconds, action);
        }

        private sealed class Delayed : MonoBehaviour
        {
            private float _at;
            private System.Action _action;

            internal static void Run(float seconds, System.Action action)
            {
                // One temporary GameObject per delayed action; it destroys itself after running.
                GameObject go = new GameObject("QUAVETO_AffixDelay");
                Delayed delayed = go.AddComponent<Delayed>();
                delayed._at = Time.time + seconds;
                delayed._action = action;
            }

            private void Update()
            {
                // Checked every frame against Time.time, so the delay follows the scaled game
                // clock.
                if (Time.time < _at) return;
                // A thrown exception is logged by its message only, and the object is still
                // destroyed, so the action runs at most once.
                try { _action?.Invoke(); }
                catch (System.Exception ex)
                {
                    Shared.Log.LogWarning("QUAVETO: a delayed special-creature effect failed: "
                        + ex.Message);
                }
                Destroy(gameObject);
            }
        }

    }
}
