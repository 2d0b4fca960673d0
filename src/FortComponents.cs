/*
 * Hides fort structures from everyone for whom Fortress.LocalFortAdmin() is false, and drives a
 * configurable creature spawner whose settings and state all live in its ZDO. FortHeart registers
 * itself in a static list, toggles its own visuals every half second, and sizes two ground circles
 * from Fortress.RadiusOf and Fortress.BanOf. FortSpawner parses the "quaveto_fortMob" text through
 * Fortress.ParseMob and then, once a second on the owning client, prunes its list of live
 * creatures and counts the missing ones as kills. It spawns another creature when the cap, the
 * per-cycle limit, player range and the stored next-spawn time all allow it. FortAnchor only
 * reports its id to Fortress.AnchorSeen.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// A networked fort marker; hover, edit-box and settings logic are all delegated to Fortress, which
/// receives this instance or its ZDO.
/// </summary>
internal sealed class FortHeart : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    /// <summary>
    /// Holds only instances whose ZDO existed in Awake; OnDestroy removes them, and removing one
    /// that was never added does nothing.
    /// </summary>
    internal static readonly List<FortHeart> All = new List<FortHeart>();
    private ZNetView _nview;
    /// <summary>
    /// The arrays start empty so that Show can loop safely even when Awake returned early.
    /// </summary>
    private Renderer[] _renderers = Array.Empty<Renderer>();
    private Collider[] _colliders = Array.Empty<Collider>();
    private Light[] _lights = Array.Empty<Light>();
    private AudioSource[] _sounds = Array.Empty<AudioSource>();
    /// <summary>
    /// Starts true because the prefab spawns visible, so Show(true) is a no-op and only Show(false)
    /// has work to do.
    /// </summary>
    private bool _shown = true;

    internal ZNetView View => _nview;
    /// <summary>
    /// Null whenever the view is missing or invalid; Update and the Fortress calls both rely on
    /// that.
    /// </summary>
    internal ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    // Two circles: the inner one from the prefab, the outer one a copy of it.
    private CircleProjector _inner;
    private CircleProjector _outer;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // Without a ZDO nothing is registered and no circles are made, so later Show calls only
        // walk the empty arrays.
        if (_nview == null || _nview.GetZDO() == null)
        {
            return;
        }
        All.Add(this);
        _inner = GetComponentInChildren<CircleProjector>(true);
        if (_inner != null)
        {
            // The clone shares the inner circle's parent, so both circles are centred on the same
            // point; both start inactive until Update picks a state.
            GameObject clone = UnityEngine.Object.Instantiate(_inner.gameObject, _inner.transform.parent);
            _outer = clone.GetComponent<CircleProjector>();
            _inner.gameObject.SetActive(false);
            _outer.gameObject.SetActive(false);
        }
        List<Renderer> world = new List<Renderer>();
        foreach (Renderer value in GetComponentsInChildren<Renderer>(true))
        {
            // The renderers are gathered after cloning, so both circles' children must be filtered
            // out; otherwise Show would switch the circles on even when Circle wants them off.
            if ((_inner == null || !value.transform.IsChildOf(_inner.transform)) && (_outer == null || !value.transform.IsChildOf(_outer.transform)))
            {
                world.Add(value);
            }
        }
        _renderers = world.ToArray();
        _colliders = GetComponentsInChildren<Collider>(true);
        _lights = GetComponentsInChildren<Light>(true);
        _sounds = GetComponentsInChildren<AudioSource>(true);
        // Applies visibility at once rather than waiting for the first throttled Update.
        Show(Fortress.LocalFortAdmin());
    }

    private void Show(bool on)
    {
        // Unseen and silent to anyone who is not a fort admin: renderers, colliders, lights, sounds.
        if (_shown == on)
        {
            return;
        }
        _shown = on;
        foreach (Renderer value in _renderers)
        {
            if (value != null)
            {
                value.enabled = on;
            }
        }
        foreach (Collider value in _colliders)
        {
            if (value != null)
            {
                value.enabled = on;
            }
        }
        foreach (Light value in _lights)
        {
            if (value != null)
            {
                value.enabled = on;
            }
        }
        foreach (AudioSource value in _sounds)
        {
            if (value != null)
            {
                value.mute = !on;
            }
        }
    }

    private void OnDestroy()
    {
        All.Remove(this);
    }

    /// <summary>
    /// Earliest Time.time at which Update runs again.
    /// </summary>
    private float _next;

    private void Update()
    {
        if (Time.time < _next || Zdo == null)
        {
            return;
        }
        // Throttles the admin check and circle sizing to twice a second.
        _next = Time.time + 0.5f;
        bool show = Fortress.LocalFortAdmin();
        Show(show);
        Circle(_inner, show, Fortress.RadiusOf(Zdo));
        Circle(_outer, show, Fortress.BanOf(Zdo));
    }

    /// <summary>
    /// A missing projector is skipped, which covers a prefab without one.
    /// </summary>
    private static void Circle(CircleProjector circle, bool show, float radius)
    {
        if (circle == null)
        {
            return;
        }
        // Radii of 0.5 or less hide the circle, so a zero radius or ban distance shows nothing.
        bool on = show && radius > 0.5f;
        if (circle.gameObject.activeSelf != on)
        {
            // Only writes activeSelf on a change, which avoids re-enabling the object every half
            // second.
            circle.gameObject.SetActive(on);
        }
        if (on)
        {
            circle.m_radius = radius;
            // The segment count grows with the radius. Radius 40 gives 60 segments; radius 5 gives
            // 8, clamped up to 16; radius 300 gives 450, clamped down to 360.
            circle.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(radius * 1.5f), 16, 360);
        }
    }

    public string GetHoverText()
    {
        return Fortress.HeartHover(this);
    }

    public string GetHoverName()
    {
        return Fortress.NameOf(Zdo);
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player, on a press rather than a hold, and only when
        // Fortress.LocalFortAdmin() is true. The alternate use goes to Fortress.Adopt; a plain use
        // opens an edit box of up to 160 characters.
        if (hold || user != Player.m_localPlayer || !Fortress.LocalFortAdmin())
        {
            return false;
        }
        if (alt)
        {
            Fortress.Adopt(this);
        }
        else
        {
            TextInput.instance.RequestText(this, "$quaveto_fort_input", 160);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // TextReceiver: the stored line for the edit box, apply the box's text on press.
    public string GetText()
    {
        return Fortress.SettingsLine(Zdo);
    }

    public void SetText(string text)
    {
        Fortress.ApplySettings(this, text);
    }
}

/// <summary>
/// A ZDO-backed creature spawner. Everything that must survive an owner change (the spec text, live
/// ids, kills, spawn count and next spawn time) is kept in ZDO properties rather than fields.
/// </summary>
internal sealed class FortSpawner : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    private ZNetView _nview;
    private Renderer[] _renderers;
    private Collider[] _colliders;
    private Canvas[] _canvases;
    private TMPro.TextMeshProUGUI _label;

    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _renderers = GetComponentsInChildren<Renderer>(true);
        _colliders = GetComponentsInChildren<Collider>(true);
        _canvases = GetComponentsInChildren<Canvas>(true);
        // The label is cleared at once, so prefab text is not shown before Configure writes its
        // own.
        _label = GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
        if (_label != null)
        {
            _label.text = string.Empty;
        }
        Refresh();
    }

    /// <summary>
    /// MaxValue together with a null _text forces the first Refresh to parse.
    /// </summary>
    private uint _revision = uint.MaxValue;
    private string _text;
    /// <summary>
    /// Reparses at least every 30 seconds even when the ZDO revision is unchanged.
    /// </summary>
    private float _reparse;
    private bool _shown = true;
    private Fortress.MobSpec _spec = new Fortress.MobSpec();
    /// <summary>
    /// Scratch list rebuilt from the ZDO on every Tick; it is never the source of truth.
    /// </summary>
    private readonly List<ZDOID> _alive = new List<ZDOID>();
    private float _next;

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + 1f;
        Refresh();
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            Shared.Log.LogWarning("QUAVETO: creature mark failed: " + ex.Message);
            // After a failure, spawning pauses for 30 seconds instead of retrying and logging
            // every second.
            _next = Time.time + 30f;
        }
    }

    private void Refresh()
    {
        ZDO zdo = Zdo;
        if (zdo != null && (zdo.DataRevision != _revision || _text == null || Time.time > _reparse))
        {
            _revision = zdo.DataRevision;
            _reparse = Time.time + 30f;
            _text = zdo.GetString("quaveto_fortMob", string.Empty);
            Configure(_text);
        }
        // With no ZDO the spawner stays visible; otherwise visibility follows the admin check.
        Show(zdo == null || Fortress.LocalFortAdmin());
    }

    private void Configure(string text)
    {
        _spec = Fortress.ParseMob(text);
        if (_label != null)
        {
            // With Interval 60, Stars 2 and Alive 4 the second line begins "60s ★2 x4 /". Negative
            // stars leave out the star part. An unknown creature shows "?" followed by the raw
            // text, or "?" alone when the text is empty.
            _label.text = _spec.Prefab != null
                ? _spec.Shown + "\n" + _spec.Interval.ToString("0") + "s " + (_spec.Stars >= 0 ? "★" + _spec.Stars + " " : string.Empty) + "x" + _spec.Alive + " /" + Fortress.CycleText(_spec.PerCycle) + Fortress.ExtrasText(_spec)
                : text.Length > 0 ? "?" + text : "?";
        }
    }

    // The live creatures are kept as a string zdo property; the ones gone since count as kills.
    private void Tick()
    {
        ZDO zdo = Zdo;
        // Only the ZDO owner runs the spawn logic, so a spawner loaded by several clients is
        // driven by one of them.
        if (zdo == null || !_nview.IsOwner() || _spec.Prefab == null || ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null)
        {
            return;
        }

        _alive.Clear();
        int gone = 0;
        foreach (string piece in zdo.GetString("quaveto_fortAlive", string.Empty).Split(';'))
        {
            // Unparseable pieces are dropped silently and are not counted as kills.
            if (Fortress.TryParseId(piece, out ZDOID id))
            {
                if (ZDOMan.instance.GetZDO(id) != null)
                {
                    _alive.Add(id);
                }
                else
                {
                    gone++;
                }
            }
        }
        if (gone > 0)
        {
            zdo.Set("quaveto_fortKills", zdo.GetInt("quaveto_fortKills", 0) + gone);
            WriteAlive(zdo);
        }
        // A PerCycle of zero or less lifts the per-cycle limit. Nothing in this class lowers
        // "quaveto_fortSpawned", so once the limit is reached spawning stops.
        if (_alive.Count >= _spec.Alive || (_spec.PerCycle > 0 && zdo.GetInt("quaveto_fortSpawned", 0) >= _spec.PerCycle) || SpawnSystem.m_nospawn || !Player.IsPlayerInRange(transform.position, Fortress.TriggerDistance))
        {
            return;
        }
        // Network time is used, so the interval holds across owner changes and across clients.
        long now = ZNet.instance.GetTime().Ticks;
        if (now < zdo.GetLong("quaveto_fortNext", 0L))
        {
            return;
        }
        GameObject go = Spawn();
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        // If the spawn fails, nothing is recorded and the attempt repeats on the next tick.
        if (view == null || !view.IsValid())
        {
            return;
        }
        _alive.Add(view.GetZDO().m_uid);
        WriteAlive(zdo);
        zdo.Set("quaveto_fortSpawned", zdo.GetInt("quaveto_fortSpawned", 0) + 1);
        // Interval is in seconds; 60 becomes 600,000,000 ticks.
        zdo.Set("quaveto_fortNext", now + (long)(_spec.Interval * (float)TimeSpan.TicksPerSecond));
    }

    /// <summary>
    /// Rewrites the whole property from _alive as ids joined by ';', in the form that Tick splits.
    /// </summary>
    private void WriteAlive(ZDO zdo)
    {
        List<string> pieces = new List<string>();
        foreach (ZDOID id in _alive)
        {
            pieces.Add(Fortress.IdText(id));
        }
        zdo.Set("quaveto_fortAlive", string.Join(";", pieces));
    }

    private GameObject Spawn()
    {
        // The spawner's own colliders are switched off while it probes for floor and places the
        // creature. The finally block restores them to match _shown even if something throws.
        SetColliders(false);
        try
        {
            Vector3 at = transform.position;
            Vector3 pos = at;
            float range = Fortress.SpawnRadius;
            // Up to eight random points within SpawnRadius are tried. The first one with a floor
            // less than 3 m above or below the spawner wins; if none qualifies, the creature
            // appears at the spawner itself.
            for (int i = 0; i < 8; i++)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle * range;
                Vector3 cand = at + new Vector3(ring.x, 0.5f, ring.y);
                if (ZoneSystem.instance.FindFloor(cand, out float y) && Mathf.Abs(y - at.y) < 3f)
                {
                    pos = new Vector3(cand.x, y + 0.1f, cand.z);
                    break;
                }
            }
            GameObject go = UnityEngine.Object.Instantiate(_spec.Prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // Sets the creature's patrol point where it spawned, when it has a BaseAI.
            go.GetComponent<BaseAI>()?.SetPatrolPoint();
            if (_spec.Stars >= 0)
            {
                Fortress.FixStars(go.GetComponent<Character>(), _spec.Stars);
            }
            Fortress.ApplyMarkExtras(go.GetComponent<Character>(), _spec);
            return go;
        }
        finally
        {
            SetColliders(null);
        }
    }

    private void Show(bool on)
    {
        if (_shown == on)
        {
            return;
        }
        _shown = on;
        foreach (Renderer value in _renderers)
        {
            if (value != null)
            {
                value.enabled = on;
            }
        }
        foreach (Canvas value in _canvases)
        {
            if (value != null)
            {
                value.enabled = on;
            }
        }
        // Colliders follow the new _shown state through SetColliders.
        SetColliders(null);
    }

    /// <summary>
    /// A null argument means "match _shown"; true or false forces the colliders regardless of
    /// visibility.
    /// </summary>
    internal void SetColliders(bool? on)
    {
        bool onCollider = on ?? _shown;
        foreach (Collider value in _colliders)
        {
            if (value != null)
            {
                value.enabled = onCollider;
            }
        }
    }

    public string GetHoverText()
    {
        ZDO zdo = Zdo;
        // The raw text is read directly from the ZDO, so an unknown creature is reported even when
        // _spec holds nothing.
        string raw = zdo != null ? zdo.GetString("quaveto_fortMob", string.Empty) : string.Empty;
        bool ru = Shared.IsRussian();
        string summary;
        if (_spec.Prefab != null)
        {
            summary = _spec.Shown + (ru ? ": каждые " : ": every ") + _spec.Interval.ToString("0") + (ru ? " с, " : " s, ")
                + Fortress.StarsText(_spec.Stars) + (ru ? ", живых до " : ", up to ") + _spec.Alive.ToString() + (ru ? "" : " alive") + (ru ? ", за цикл " : ", per refresh ")
                + Fortress.CycleText(_spec.PerCycle) + (zdo != null ? (ru ? " (уже " : " (made ") + zdo.GetInt("quaveto_fortSpawned", 0).ToString() + ")" : string.Empty);
        }
        else
        {
            summary = raw.Length > 0 ? (ru ? "неизвестный моб: " : "unknown creature: ") + raw : (ru ? "моб не задан" : "no creature set");
        }
        string text = Localization.instance.Localize("$quaveto_fortspawner") + "\n" + summary;
        // Only players who pass the admin check see the use key and the input format hint.
        if (Fortress.LocalFortAdmin())
        {
            text += "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + (ru
                ? "Моб [сек] [*звёзды] [xживых] [/за цикл]: Draugr_Elite 60 *2 x4 /10"
                : "Creature [sec] [*stars] [xalive] [/per refresh]: Draugr_Elite 60 *2 x4 /10");
        }
        return text;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize("$quaveto_fortspawner");
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !Fortress.LocalFortAdmin())
        {
            return false;
        }
        TextInput.instance.RequestText(this, "$quaveto_fortspawner", 80);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // TextReceiver: the stored text for the edit box, apply the box's text on press.
    public string GetText()
    {
        return Zdo?.GetString("quaveto_fortMob", string.Empty) ?? string.Empty;
    }

    public void SetText(string text)
    {
        // Only an admin with a valid view can write; anything else is ignored without feedback.
        if (_nview == null || !_nview.IsValid() || !Fortress.LocalFortAdmin())
        {
            return;
        }
        // Takes ownership before writing, so from then on this client also runs the spawn ticks.
        _nview.ClaimOwnership();
        _nview.GetZDO().Set("quaveto_fortMob", (text ?? string.Empty).Trim());
        // Clearing _text forces Refresh to reparse even if the revision check would not.
        _text = null;
        Refresh();
    }
}

/// <summary>
/// On load, reports this object's ZDO id to Fortress.AnchorSeen, unless the view is invalid or
/// "quaveto_fortBuilt" already holds text.
/// </summary>
internal sealed class FortAnchor : MonoBehaviour
{
    private void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO().GetString("quaveto_fortBuilt", string.Empty).Length > 0)
        {
            return;
        }
        Fortress.AnchorSeen(view.GetZDO().m_uid);
    }
}
