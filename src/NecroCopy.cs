using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Tag on a spawned raider-copy: who summoned it and when it must vanish.
/// The summoner's object disappearing or the timer lapsing ends it.
/// </summary>
internal sealed class NecroCopy : MonoBehaviour
{
    /// <summary>
    /// Entries are added in Awake and removed in OnDestroy.
    /// </summary>
    internal static readonly List<NecroCopy> Live = new();

    internal Character Character;
    private ZNetView _view;
    internal ZDOID Summoner = ZDOID.None;
    private long _end; // wall-clock ms the tether expires (0 = never on its own)
    private float _nextCheck, _born;

    private void Awake()
    {
        Character = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        Live.Add(this);
    }

    private void Start()
    {
        var z = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        if (z != null)
        {
            Summoner = z.GetZDOID("quaveto_necroOf");
            _end = z.GetLong("quaveto_necroEnd", 0L);
        }
        _born = Time.time;                // grace: the spawner may not be synced yet
        if (Character != null) AffixSuffixes.StripBody(Character);
    }

    private void OnDestroy() { Live.Remove(this); }

    /// <summary>Dismisses the copy if it is still alive.</summary>
    internal void Vanish()
    {
        if (Character != null && !Character.IsDead()) AffixSuffixes.Dismiss(Character);
    }

    private void Update()
    {
        if (Time.time < _nextCheck) return;
        // Checks are throttled to once a second, and the throttle starts before the owner check,
        // so non-owners also poll only once a second.
        _nextCheck = Time.time + 1f;
        if (_view == null || !_view.IsValid() || !_view.IsOwner()) return; // the owner decides death
        if (Character == null || Character.IsDead()) return;
        // Nothing is dismissed in its first 3 seconds, since the summoner's ZDO may not have
        // arrived yet. After that, a missing summoner ID, no ZDOMan, or an unknown summoner ZDO
        // all count as the summoner being gone.
        bool dead = Time.time - _born > 3f && (Summoner.IsNone()
                    || ZDOMan.instance == null || ZDOMan.instance.GetZDO(Summoner) == null);
        // An end of 0 disables expiry, so such a copy lasts until its summoner is gone.
        bool expired = _end > 0 && Chieftains.NowMs >= _end;
        if (dead || expired) Vanish();
    }
}
