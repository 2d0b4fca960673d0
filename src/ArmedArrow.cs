using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// The Archer bow shots: the button prepares one, and the next bow fired is shaped by it and
/// spends it. They share the arm state and the fire hook here,- each subclass is only the shot it
/// sends out and the numbers it offers,- and none of them does anything with a bow that has
/// nothing set.
/// </summary>
internal abstract class ArmedArrow : Ability
{
    /// <summary>
    /// Set in BindExtra; until then Activate falls back to a 20-second wait.
    /// </summary>
    private ConfigEntry<float> _seconds;
    /// <summary>
    /// One marker per shot, made once in Register; its presence on the player is what "armed"
    /// means.
    /// </summary>
    private SE_Stats _marker;
    /// <summary>The attack the last prepared shot was fired with.</summary>
    internal static Attack Prepared;

    protected ArmedArrow(string id, string iconFile) : base(id, iconFile) { }

    protected sealed override void BindExtra(ConfigFile config, string section, ref int order)
    {
        // The wait becomes the marker's lifetime, so an unused shot expires with the status
        // effect.
        _seconds = ConfigCategories.BindConfig(config, section, Id + "Seconds", 20f,
            "EN: Seconds the prepared shot waits; if no arrow is shot, it is lost. " +
            "RU: Сколько секунд подготовленный выстрел ждёт; если стрела не выпущена, он пропадает.",
            true, order++, new AcceptableValueRange<float>(3f, 120f));

        BindShot(config, section, ref order);
    }

    /// <summary>The shot-specific config and text, called right after the wait time.</summary>
    protected abstract void BindShot(ConfigFile config, string section, ref int order);

    /// <summary>Reshapes the attack as this shot goes out; runs once per fire.</summary>
    protected abstract void Apply(Attack attack);

    /// <summary>True if this shot changes nothing until the bow is drawn to its end (Aimed Shot).</summary>
    protected virtual bool NeedsFullDraw => false;

    internal override void Register()
    {
        // Register may run more than once; the marker is created only the first time.
        if (_marker != null) return;
        _marker = ScriptableObject.CreateInstance<SE_Stats>();
        _marker.name = "SE_QUAVETO_" + Id;
        _marker.m_name = Name;
        _marker.m_tooltip = "$quaveto_ab_armedarrow";
        _marker.m_icon = Icon;
    }

    internal override bool Activate(Player player)
    {
        SEMan se = player.GetSEMan();
        if (_marker == null || se == null) return false;
        // Clamped again here so an edited config outside 3 to 120 cannot give a zero or endless
        // wait.
        _marker.m_ttl = Mathf.Clamp(_seconds?.Value ?? 20f, 3f, 120f);
        _marker.m_icon = Icon;
        // The icon is refreshed on every activation, so a changed icon shows on the next use.
        se.AddStatusEffect(_marker, true);
        return true;
    }

    /// <summary>True while this shot is waiting for its next bow.</summary>
    internal override bool IsArmed(Player player)
    {
        SEMan se = player != null ? player.GetSEMan() : null;
        return _marker != null && se != null && se.HaveStatusEffect(_marker.NameHash());
    }

    private void Disarm(Player player)
    {
        // Removing only when armed, so a shot that already expired is not removed twice.
        if (IsArmed(player)) player.GetSEMan().RemoveStatusEffect(_marker.NameHash(), true);
    }

    /// <summary>
    /// The shot is decided here, once Attack.Start has started a bow attack for the local player:
    /// each prepared shot is spent, the first one scales the damage by the ability factor and its
    /// power, and each one reshapes the attack. A shot that needs a full draw waits for one.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class ShotPatch
    {
        private static void Postfix(Attack __instance, bool __result,
            Humanoid character, ItemDrop.ItemData weapon, float attackDrawPercentage)
        {
            // Only a successful bow attack by the local player counts; other attacks and other
            // players' shots leave prepared shots armed.
            if (!__result || character == null || character != Player.m_localPlayer
                || weapon?.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Bows) return;

            Player player = (Player)character;
            bool scaled = false;    // one shot, one multiplier,- in case two shots are prepared at once

            foreach (AbilityClass cls in Abilities.Classes)
            {
                foreach (Ability ability in cls.Pool)
                {
                    if (!(ability is ArmedArrow shot) || !shot.IsArmed(player)) continue;
                    // A partly drawn shot keeps Aimed Shot armed, so it still waits for a full
                    // draw; 0.999 allows for draw values just under 1.
                    if (shot.NeedsFullDraw && attackDrawPercentage < 0.999f) continue;

                    // Disarmed before reshaping, so the same prepared shot is never spent on two
                    // attacks.
                    shot.Disarm(player);
                    ArmedArrow.Prepared = __instance;

                    // With two shots prepared, both reshape the attack but the ability factor and
                    // power are applied once; the first shot found supplies the power.
                    if (!scaled)
                    {
                        scaled = true;
                        __instance.m_damageMultiplier *= Abilities.AbilityFactor(player, weapon) * shot.Power;
                    }

                    shot.Apply(__instance);
                }
            }
        }
    }
}
