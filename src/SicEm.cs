/*
 * Activates an aimed ability that sets the player's nearby tamed beasts on one creature. Activate
 * finds a target under the crosshair, then sends one routed RPC per qualifying beast. OnCommand
 * runs on each peer, but only the peer owning the beast's view acts: it stores the target and an
 * expiry on the BeastTag, overwrites the MonsterAI target by reflection and alerts the AI. The RPC
 * is registered in a Game.Start postfix. Range, radius and duration are clamped and fall back to
 * defaults while unbound.
 */
using BepInEx.Configuration; // ConfigEntry<>
using HarmonyLib; // AccessTools.FieldRef
using System.Collections.Generic; // the list of character
using UnityEngine; // GameObject, RaycastHit, LayerMask, Physics

namespace QUAVETO
{
  // The Beastmaster's ability: aim at an enemy and your beasts nearby turn on it. For a while they
  // fight only that target and hit it harder.
  internal sealed class SicEm : Ability
  {
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed SicEm.
    /// </summary>
    internal static SicEm Instance;
    private const string Rpc = "QUAVETO_SicEm";
    /// <summary>
    /// The layer mask is built on the first aim. Zero means it has not been built yet.
    /// </summary>
    private static int _mask;

    internal SicEm() : base("SicEm", "ability_sic_em")
    {
      SicEm.Instance = this;
    }

    protected override float DefaultCost
    {
      get { return 40f; }
    }

    protected override float DefaultCooldown
    {
      get { return 10f; }
    }

    protected override string English
    {
      get { return "Sic 'Em!"; }
    }

    protected override string Russian
    {
      get { return "Взять!"; }
    }

    private float Range
    {
      // Each getter clamps again and falls back to a default until BindExtra has run: Range 40,
      // Radius 30, Seconds 10.
      get { return Mathf.Clamp(this._range?.Value ?? 40f, 5f, 100f); }
    }

    private float Radius
    {
      get { return Mathf.Clamp(this._radius?.Value ?? 30f, 5f, 100f); }
    }

    private float Seconds
    {
      get { return Mathf.Clamp(this._seconds?.Value ?? 10f, 1f, 60f); }
    }

    internal float DamagePercent
    {
      // Floored at 0 but not capped here. The config range caps it at 300.
      get { return Mathf.Max(0.0f, this._damage?.Value ?? 20f); }
    }

    private ConfigEntry<float> _range;
    private ConfigEntry<float> _radius;
    private ConfigEntry<float> _seconds;
    private ConfigEntry<float> _damage;

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
      this._range = ConfigCategories.BindConfig<float>(
        config, section, "SicEmRange", 40f,
        "EN: Meters to the creature under the crosshair. RU: Дальность до существа под прицелом в метрах.",
        true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(5f, 100f));
      this._radius = ConfigCategories.BindConfig<float>(
        config, section, "SicEmRadius", 30f,
        "EN: Meters around you within which your beasts hear the command. RU: В скольких " +
        "метрах от вас звери слышат команду.",
        true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(5f, 100f));
      this._seconds = ConfigCategories.BindConfig<float>(
        config, section, "SicEmSeconds", 10f,
        "EN: Seconds the beasts keep to the target. RU: Сколько секунд звери держатся цели.",
        true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(1f, 60f));
      this._damage = ConfigCategories.BindConfig<float>(
        config, section, "SicEmDamagePercent", 20f,
        "EN: Percent more damage the beasts deal to the target meanwhile. RU: На сколько " +
        "процентов сильнее звери бьют цель всё это время.",
        true, new int?(order++), (AcceptableValueBase) new AcceptableValueRange<float>(0.0f, 300f));
    }

    internal string Text()
    {
      // Built from the current values, so the text follows setting changes.
      return Levels.L("Your beasts within " + Levels.Num(Radius) + " m go for the creature under your crosshair (up to " + Levels.Num(Range) + " m), fight only it for " + Levels.Num(Seconds) + " s and hit it " + Levels.Num(DamagePercent) + "% harder.", "Ваши звери в " + Levels.Num(Radius) + " м идут на существо под прицелом (до " + Levels.Num(Range) + " м), " + Levels.Num(Seconds) + " с бьют только его и на " + Levels.Num(DamagePercent) + "% сильнее.");
    }

    /// <summary>
    /// Returns false with a message when nothing is aimed at or no beast qualifies. Returns true
    /// once at least one command was sent.
    /// </summary>
    internal override bool Activate(Player player)
    {
      Character target = SicEm.Aimed(player, Range);
      if ((Object) target == (Object) null)
      {
        ((Character)player).Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_sicem_none"), 0, (Sprite) null, false);
        return false;
      }
      ZDOID targetId = target.GetZDOID();
      long playerId = player.GetPlayerID();
      int sent = 0;
      foreach (BeastTag beast in BeastTag.Live)
      {
        // A beast is skipped unless it is alive and tamed, owned by this player, has a monster AI
        // and a valid view, and stands within Radius of the player.
        if ((Object) beast == (Object) null || (Object) beast.Character == (Object) null || beast.Character.IsDead() || !beast.Character.IsTamed() || (Object) beast.Monster == (Object) null || (Object) beast.View == (Object) null || !beast.View.IsValid() || BeastTaming.OwnerOf(beast.Character) != playerId || (double) Vector3.Distance(((Component) beast).transform.position, ((Component) player).transform.position) > (double) Radius)
          continue;
        // Target 0L sends to every peer. The beast id, target id and Seconds travel together, and
        // only the beast's owner applies them.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "QUAVETO_SicEm", (object) beast.Character.GetZDOID(), (object) targetId, (object) Seconds);
        // This counts commands sent, not commands applied. A receiving owner can still drop one in
        // OnCommand.
        ++sent;
      }
      if (sent == 0)
      {
        ((Character)player).Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bm_none"), 0, (Sprite) null, false);
        return false;
      }
      // Sound and visual effects play only after at least one command went out.
      AbilityFx.Play(((Character)player).GetCenterPoint(), ((Component) player).transform.rotation, "sfx_wolf_haul");
      AbilityFx.Play(target.GetCenterPoint(), Quaternion.identity, "vfx_HealthUpgrade");
      ((Character)player).Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_sicem", (object) sent, (object) target.GetHoverName()), 0, (Sprite) null, false);
      return true;
    }

    // What the player is looking at: the first creature along the view that is not the player and
    // not tamed, stopping at the first thing that isn't a creature; failing that, the nearest such
    // creature within 3 m of the aim point.
    private static Character Aimed(Player player, float range)
    {
      // Ray hits are limited to these layers.
      if (SicEm._mask == 0)
        SicEm._mask = LayerMask.GetMask(new string[9]{ "character", "character_net", "character_ghost", "hitbox", "character_noenv", "Default", "static_solid", "terrain", "piece" });
      Transform camera = (Object) GameCamera.instance != (Object) null ? ((Component) GameCamera.instance).transform : (Transform) null;
      Vector3 eye = (Object) camera != (Object) null ? camera.position : ((Character)player).GetEyePoint();
      Vector3 forward = (Object) camera != (Object) null ? camera.forward : ((Character)player).GetLookDir();
      // The ray starts at the camera, so its length adds the camera-to-player distance. With range
      // 40 and a camera 4 m back, the ray runs 44 m.
      float distance = range + Vector3.Distance(eye, ((Component) player).transform.position);
      RaycastHit[] hits = Physics.RaycastAll(eye, forward, distance, SicEm._mask);
      // RaycastAll gives hits in no set order, so they are sorted nearest first before the walk.
      System.Array.Sort<RaycastHit>(hits, (System.Comparison<RaycastHit>) ((a, b) => a.distance.CompareTo(b.distance)));
      foreach (RaycastHit hit in hits)
      {
        Character character = (Object) hit.collider != (Object) null ? ((Component) hit.collider).GetComponentInParent<Character>() : (Character) null;
        // The player's own colliders are passed over rather than ending the search.
        if ((Object) character == (Object) player)
          continue;
        // The first hit without a Character, such as terrain or a wall, ends the ray search, so
        // creatures behind it are not picked by the ray.
        if ((Object) character == (Object) null)
          break;
        // A creature that fails Fits, for example a tamed one, does not block the ray; the search
        // moves on to the next hit.
        if (SicEm.Fits(character))
          return character;
      }
      // Fallback: look around the aim point when the ray found nothing.
      Vector3 point = AbilityAim.Point(player, range);
      Character nearest = (Character) null;
      // best starts at the 3 m search radius, so only a candidate strictly closer than 3 m can be
      // chosen.
      float best = 3f;
      List<Character> around = new List<Character>();
      Character.GetCharactersInRange(point, 3f, around);
      foreach (Character candidate in around)
      {
        float d = Vector3.Distance(((Component) candidate).transform.position, point);
        if ((Object) candidate != (Object) player && SicEm.Fits(candidate) && (double) d < (double) best)
        {
          nearest = candidate;
          best = d;
        }
      }
      return nearest;
    }

    private static bool Fits(Character character)
    {
      // Excludes the dead, players, and any tamed creature, whoever owns it.
      return (Object) character != (Object) null && !character.IsDead() && !character.IsPlayer() && !character.IsTamed();
    }

    // On every peer: the peer that owns the beast sets its target and alerts it.
    private static void OnCommand(long sender, ZDOID beastId, ZDOID targetId, float seconds)
    {
      GameObject beast = (Object) ZNetScene.instance != (Object) null ? ZNetScene.instance.FindInstance(beastId) : (GameObject) null;
      GameObject target = (Object) ZNetScene.instance != (Object) null ? ZNetScene.instance.FindInstance(targetId) : (GameObject) null;
      BeastTag tag = (Object) beast != (Object) null ? beast.GetComponent<BeastTag>() : (BeastTag) null;
      Character character = (Object) target != (Object) null ? target.GetComponent<Character>() : (Character) null;
      // Peers lacking the beast, the target, a valid owned view or the monster AI return here, so
      // only the beast's owner changes anything.
      if ((Object) tag == (Object) null || (Object) character == (Object) null || (Object) tag.View == (Object) null || !tag.View.IsValid() || !tag.View.IsOwner() || (Object) tag.Monster == (Object) null)
        return;
      tag.SicTarget = character;
      // The duration is clamped to 1 to 60 again on receipt, whatever the sender passed. SicUntil
      // is measured in this peer's Time.time.
      tag.SicUntil = Time.time + Mathf.Clamp(seconds, 1f, 60f);
      // The AI's target creature is overwritten only when the field reference exists.
      if (SicEm.TargetRef != null)
        SicEm.TargetRef(tag.Monster) = character;
      SicEm.AlertMethod?.Invoke((BaseAI) tag.Monster, true);
    }

    /// <summary>
    /// Both reflection handles are built once, when the type loads. OnCommand checks each for null
    /// before using it.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef = Shared.FieldRef<MonsterAI, Character>("m_targetCreature");
    private static readonly System.Action<BaseAI, bool> AlertMethod = Shared.BindMethod<System.Action<BaseAI, bool>>(AccessTools.Method(typeof (BaseAI), "SetAlerted", new System.Type[1]{ typeof (bool) }));

    [HarmonyPatch(typeof (Game), "Start")]
    private static class RpcPatch
    {
      private static void Postfix()
      {
        // Uses the same name and argument types that Activate sends: two ZDOIDs and a float.
        ZRoutedRpc.instance?.Register<ZDOID, ZDOID, float>("QUAVETO_SicEm", new System.Action<long, ZDOID, ZDOID, float>(SicEm.OnCommand));
      }
    }
  }
}
