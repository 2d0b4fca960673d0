// Stands in for UnityEngine.Behaviour: a component that can be enabled and disabled.
using System;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_destroyed || _gameObject == null || !_gameObject.activeInHierarchy) return;
                if (value) Engine.SendEnable(this); else Engine.SendDisable(this);
            }
        }

        /// <summary>
        /// Internal here; Unity's isActiveAndEnabled is public.
        /// </summary>
        internal bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;
    }
}
