using System;
using UnityEngine;

namespace QUAVETO
{
    // The archer's numbers ride its ZDO, so they are the same everywhere: the time it stands,
    // its shot damage, and its burst's damage and radius. Burst is what dies.
    internal sealed class RaisedArcher : MonoBehaviour
    {
        internal const string ZdoUntil = "quaveto_raisedUntil";
        internal const string ZdoShot = "quaveto_raisedShot";
        internal const string ZdoBlast = "quaveto_raisedBlast";
        internal const string ZdoBlastRadius = "quaveto_raisedBlastRadius";

        private ZNetView _nview;
        private Character _character;
        private bool _burst;

        internal float ShotDamage
        {
            get
            {
                if (_nview == null || !_nview.IsValid())
                {
                    // Without a valid view, an arrow deals 50.
                    return 50f;
                }
                return _nview.GetZDO().GetFloat(ZdoShot, 50f);
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            if (_character != null)
            {
                _character.m_onDeath += OnDeath;
            }
            // What the skeleton sees, set once on its own brain.
            var ai = GetComponent<BaseAI>();
            if (ai != null)
            {
                // Read once at wake, so a later config change only reaches newly raised archers.
                ai.m_viewRange = RaiseDead.SenseRadius;
                ai.m_hearRange = RaiseDead.SenseRadius;
            }
            // Checked twice a second, so expiry can come up to 0.5 s late.
            InvokeRepeating(nameof(Tick), 0.5f, 0.5f);
        }

        // The end of its numbers, read from the network clock.
        private void Tick()
        {
            // Only the owner acts, so a single peer ends the archer.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _character == null
                || _character.IsDead() || ZNet.instance == null)
            {
                return;
            }
            long until = _nview.GetZDO().GetLong(ZdoUntil, 0L);
            // A missing end time (0) never expires by time.
            if (until > 0L && ZNet.instance.GetTime().Ticks >= until)
            {
                _character.SetHealth(0f); // the death, the body and its burst: all theirs.
            }
        }

        // Unsummoned: the skeleton bursts on its owner's side.
        internal void Fall()
        {
            // On a peer that is not the owner, an unsummon causes no burst.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                OnDeath();
            }
        }

        private void OnDeath()
        {
            // A death that follows an unsummon does not burst a second time.
            if (_burst || _nview == null || !_nview.IsValid())
            {
                return;
            }
            // The flag is set before the call, so a burst that throws still counts as done.
            _burst = true;
            try
            {
                RaiseDead.Burst(_character, _nview.GetZDO());
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the death itself still proceeds.
                Shared.Log.LogWarning("QUAVETO: the raised archer's burst failed: " + ex.Message);
            }
        }
    }
}
