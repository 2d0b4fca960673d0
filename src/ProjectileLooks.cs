using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using static QUAVETO.Shared;

namespace QUAVETO;

/// <summary>
/// Dresses a projectile in another projectile's look without changing anything about how it flies or hits. A stripped copy of the donor is attached as a child and the projectile's own renderers and lights are hidden. Only behaviours, colliders and rigidbodies are stripped from the copy, so renderers and particles survive. The choice rides the instance's ZDO ("prefab|scale"), so every client dresses its own instance the same way.
/// </summary>
internal static class ProjectileLooks
{
  private const string LookChild = "QUAVETO_Look";
  private static readonly int LookHash = "quaveto_look".GetStableHashCode();
  private static readonly AccessTools.FieldRef<Projectile, Vector3> VelRef = FieldRef<Projectile, Vector3>("m_vel");

  private static readonly Dictionary<GameObject, GameObject> Templates = new();
  private static readonly HashSet<GameObject> Pending = new();

  // The holder sits under DontDestroyOnLoad, so its name is namespaced.
  private static GameObject _holder;
  internal static GameObject ProjectileOf(string itemPrefab) =>
      ObjectDB.instance?.GetItemPrefab(itemPrefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;

  internal static GameObject BallistaBolt()
  {
    var turret = ZNetScene.instance?.GetPrefab("piece_turret")?.GetComponent<Turret>();
    if (turret?.m_allowedAmmo != null)
    {
      foreach (var ammo in turret.m_allowedAmmo)
      {
        var bolt = ammo.m_ammo?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
        if (bolt != null)
        {
          return bolt;
        }
      }
    }
    return ProjectileOf("TurretBolt") ?? ProjectileOf("TurretBoltWood");
  }

  internal static void Speed(Projectile projectile, float factor)
  {
    if (projectile != null && VelRef != null && factor > 0f)
    {
      VelRef(projectile) *= factor;
    }
  }

  /// <summary>Records which look an instance shows in its ZDO ("prefab|scale") and dresses it now.</summary>
  internal static void Set(Projectile projectile, GameObject donor, float scale)
  {
    var view = projectile != null && donor != null ? projectile.GetComponent<ZNetView>() : null;
    if (view == null || !view.IsValid()) { return; }
    // The scale is written with the invariant culture so every client parses it back the same way
    // whatever its locale.
    view.GetZDO().Set(LookHash, donor.name + "|" + scale.ToString(CultureInfo.InvariantCulture));
    Dress(projectile, donor, scale);
  }

  private static void Dress(Projectile projectile, GameObject donor, float scale)
  {
    var look = Template(donor);
    // A null template means the donor is only queued now; this call leaves the projectile as it
    // is. A template still holding a ZNetView is refused, since a copy would become a networked
    // object.
    if (look == null || look.GetComponentInChildren<ZNetView>(true) != null) { return; }

    // A repeat call swaps the copy, so the previous look ends with it.
    var existing = projectile.transform.Find(LookChild);
    if (existing != null)
    {
      Object.Destroy(existing.gameObject);
    }
    else
    {
      // On the first dressing the projectile's own renderers and lights are hidden.
      foreach (var own in projectile.GetComponentsInChildren<Renderer>(true))
      {
        own.enabled = false;
      }
      foreach (var own in projectile.GetComponentsInChildren<Light>(true))
      {
        own.enabled = false;
      }
    }
    // The copy is made from the inactive template, so it stays inactive until its transform is
    // placed.
    var copy = Object.Instantiate(look, projectile.transform, false);
    copy.name = LookChild;
    copy.transform.localPosition = Vector3.zero;
    copy.transform.localRotation = Quaternion.identity;
    // The look keeps the donor's scale, times the requested factor.
    copy.transform.localScale = donor.transform.localScale * Mathf.Clamp(scale, 0.1f, 10f);
    copy.SetActive(true);
  }

  /// <summary>The donor's stripped copy (no behaviours, colliders or rigidbodies) once it is built; until then the donor is queued and null is returned, as for a null donor.</summary>
  internal static GameObject Stripped(GameObject donor) => donor != null ? Template(donor) : null;

  /// <summary>Queues a donor's template now instead of on its first shot.</summary>
  internal static void Prepare(GameObject donor)
  {
    if (donor != null)
    {
      Template(donor);
    }
  }

  /// <summary>The stripped copy of a donor's look once it is built; otherwise the donor is queued for the next ZNetScene update and null is returned.</summary>
  private static GameObject Template(GameObject donor)
  {
    if (Templates.TryGetValue(donor, out var ready))
    {
      return ready;
    }
    // Building happens later in the ZNetScene update, not here.
    Pending.Add(donor);
    return null;
  }

  /// <summary>Copies the donor under an inactive holder kept under DontDestroyOnLoad and strips every behaviour, collider and rigidbody from it; renderers, particles and plain transforms stay. Null if anything could not be stripped.</summary>
  private static GameObject Build(GameObject donor)
  {
    if (_holder == null)
    {
      // The holder is inactive, so copies parked under it never run or render.
      _holder = new GameObject("QUAVETO_LookHolder");
      _holder.SetActive(false);
      Object.DontDestroyOnLoad(_holder);
    }
    var copy = Object.Instantiate(donor, _holder.transform, false);
    copy.name = LookChild;
    // Every behaviour, through the whole tree.
    for (int pass = 0; pass < 3; pass++) // a removal can be blocked by a component that depends on it
    {
      var behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
      for (int i = behaviours.Length - 1; i >= 0; i--)
      {
        if (behaviours[i] != null)
        {
          Object.DestroyImmediate(behaviours[i]);
        }
      }
    }
    // Every collider, whatever holds it.
    foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
    {
      Object.DestroyImmediate(collider);
    }
    // Every rigidbody, so the copy never turns into a physics body.
    foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
    {
      Object.DestroyImmediate(body);
    }
    // Anything left after the sweeps rejects the template; null is then stored for the donor so it
    // is never rebuilt.
    var leftBehaviour = copy.GetComponentInChildren<MonoBehaviour>(true);
    var leftCollider = copy.GetComponentInChildren<Collider>(true);
    var leftBody = copy.GetComponentInChildren<Rigidbody>(true);
    if (leftBehaviour != null || leftCollider != null || leftBody != null)
    {
      Log.LogWarning($"QUAVETO: the look of {donor.name} could not be stripped; its projectiles keep their own.");
      Object.DestroyImmediate(copy);
      return null;
    }
    return copy;
  }

  [HarmonyPatch(typeof(Game), nameof(Game.Start))]
  private static class QueuePatch
  {
    private static void Postfix()
    {
      // The looks expected to be used are queued at game start, so their templates exist before
      // the first shot.
      foreach (var donor in new[] { ProjectileOf("ArrowFire"), ProjectileOf("ArrowFrost"), BallistaBolt(), ZNetScene.instance?.GetPrefab("bow_projectile_needle") })
      {
        if (donor != null && !Templates.ContainsKey(donor))
        {
          Pending.Add(donor);
        }
      }
    }
  }

  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Update))]
  private static class BuildPatch
  {
    private static void Postfix()
    {
      if (Pending.Count == 0) { return; }
      foreach (var donor in Pending)
      {
        if (donor != null && !Templates.ContainsKey(donor))
        {
          Templates[donor] = Build(donor);
        }
      }
      // Clearing after the loop keeps the set unchanged during its own iteration.
      Pending.Clear();
    }
  }

  [HarmonyPatch(typeof(Projectile), nameof(Projectile.Awake))]
  private static class AwakePatch
  {
    private static void Postfix(Projectile __instance)
    {
      var view = __instance.GetComponent<ZNetView>();
      string stored = view != null && view.IsValid() ? view.GetZDO().GetString(LookHash, string.Empty) : string.Empty;
      if (string.IsNullOrEmpty(stored)) { return; }
      // The last separator is taken, so a prefab name containing '|' still splits correctly; a
      // value without one is read as a bare prefab name at scale 1.
      int marker = stored.LastIndexOf('|');
      var donor = ZNetScene.instance?.GetPrefab(marker > 0 ? stored.Substring(0, marker) : stored);
      float scale = 1f;
      if (marker > 0 && float.TryParse(stored.Substring(marker + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
      {
        scale = parsed;
      }
      if (donor != null)
      {
        Dress(__instance, donor, scale);
      }
    }
  }
}
