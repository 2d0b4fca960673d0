// Stands in for Unity's player loop: Engine.Step runs one frame (Time, Start/FixedUpdate/Update/LateUpdate, coroutines, invokes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<Object> _live = new List<Object>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour owner, string method, float at, float rate)> _invokes = new List<(MonoBehaviour, string, float, float)>();
        static readonly List<(Object target, float at)> _pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static int _dead;

        public static void Step(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Each Step runs FixedUpdate exactly once, with fixedDeltaTime set to the frame's
            // delta; Unity runs FixedUpdate zero or more times per frame at its own fixed
            // timestep.
            Time.fixedDeltaTime = deltaTime;
            Time.frameCount++;

            _behaviours.RemoveAll(b => b._destroyed);
            var now = _behaviours.ToArray();
            foreach (var b in now)
                if (!b._started && b.isActiveAndEnabled) { b._started = true; Send(b, "Start"); }
            foreach (var b in now) if (b.isActiveAndEnabled && b._started) Send(b, "FixedUpdate");
            foreach (var b in now) if (b.isActiveAndEnabled && b._started) Send(b, "Update");
            RunInvokes();
            RunCoroutines();
            foreach (var (target, at) in _pendingDestroys.Where(p => p.at <= Time.time).ToArray())
            {
                _pendingDestroys.Remove((target, at));
                DestroyNow(target);
            }
            foreach (var b in now) if (b.isActiveAndEnabled && b._started) Send(b, "LateUpdate");
        }

        // A prefab as the game's assets hold one: a root object in no scene, so what is added to it never wakes; Instantiate
        // makes a live copy in the scene.
        public static GameObject Prefab(string name) => new GameObject(name) { _prefab = true };

        internal static void Register(Object o)
        {
            _live.Add(o);
            if (o is MonoBehaviour b) _behaviours.Add(b);
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var o in _live.ToArray())
            {
                if (o._destroyed || !(o is T t)) continue;
                if (!includeInactive)
                {
                    if (o is Component c && (c._gameObject == null || !c._gameObject.activeInHierarchy)) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                yield return t;
            }
        }

        static MethodInfo Message(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            _messages[(type, name)] = m;
            return m;
        }

        internal static void Awake(ScriptableObject o)
        {
            var m = Message(o.GetType(), "Awake");
            if (m != null) Call(o, m);
        }

        static void Send(Component c, string name)
        {
            if (!(c is MonoBehaviour b)) return;
            var m = Message(c.GetType(), name);
            if (m == null) return;
            object result = Call(b, m);
            if (result is IEnumerator routine && !b._destroyed) StartCoroutine(b, routine);
        }

        static object Call(object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); return null; }
        }

        internal static void Wake(Component c)
        {
            if (c._destroyed) return;
            if (!c._awoken)
            {
                c._awoken = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b._enabled && !b._destroyed && b._gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        internal static void SendEnable(Behaviour b)
        {
            if (!b._awoken) Wake(b); else Send(b, "OnEnable");
        }

        internal static void SendDisable(Behaviour b)
        {
            if (b._awoken) Send(b, "OnDisable");
        }

        static IEnumerable<GameObject> ActiveSubtree(GameObject go, bool root = false)
        {
            if ((!root && !go.activeSelf) || go._destroyed) yield break;
            yield return go;
            foreach (var child in go.transform._children.ToArray())
                foreach (var g in ActiveSubtree(child.gameObject)) yield return g;
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var g in ActiveSubtree(go, true).ToArray())
                foreach (var c in g._components.ToArray())
                {
                    if (active) Wake(c);
                    else if (c is Behaviour b && b._enabled)
                    {
                        SendDisable(b);
                        if (b is MonoBehaviour mb) StopCoroutines(mb);
                    }
                }
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (obj == null) return;
            _pendingDestroys.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                    foreach (var g in ActiveSubtree(go).ToArray())
                        foreach (var c in g._components.ToArray())
                            if (c is Behaviour b && b._enabled && !b._destroyed) SendDisable(b);
                var all = go.transform == null ? new[] { go } : go.transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToArray();
                // Every component hears OnDestroy while its siblings still stand, then all go.
                foreach (var g in all)
                    foreach (var c in g._components.ToArray())
                        if (!c._destroyed && c._awoken) Send(c, "OnDestroy");
                foreach (var g in all)
                    foreach (var c in g._components.ToArray()) Kill(c, false, false);
                foreach (var g in all) Dead(g);
                go.transform?._parent?._children.Remove(go.transform);
                return;
            }
            if (obj is Component comp)
            {
                if (comp is Transform) { Console.Error.WriteLine("Destroying the transform component is not allowed; destroy the GameObject."); return; }
                if (comp is Behaviour b && b._enabled && comp._gameObject.activeInHierarchy) SendDisable(b);
                Kill(comp, true);
                return;
            }
            Dead(obj);
        }

        static void Kill(Component c, bool detach, bool notify = true)
        {
            if (c._destroyed) return;
            if (notify && c._awoken) Send(c, "OnDestroy");
            if (c is MonoBehaviour mb) { StopCoroutines(mb); CancelInvoke(mb, null); }
            Dead(c);
            if (detach) c._gameObject._components.Remove(c);
        }

        static void Dead(Object o)
        {
            if (o._destroyed) return;
            o._destroyed = true;
            if (++_dead > 4096)
            {
                _live.RemoveAll(x => x._destroyed);
                _dead = 0;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { Owner = owner };
            co.Stack.Add(routine);
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.Done = true;
            _coroutines.Remove(co);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in _coroutines.Where(c => c.Owner == (object)owner).ToArray()) StopCoroutine(co);
        }

        static void Advance(Coroutine co)
        {
            while (!co.Done && co.Stack.Count > 0)
            {
                var top = co.Stack[co.Stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine(e); more = false; co.Stack.Clear(); }
                if (!more)
                {
                    if (co.Stack.Count > 0) co.Stack.RemoveAt(co.Stack.Count - 1);
                    continue;
                }
                if (top.Current is IEnumerator nested) { co.Stack.Add(nested); continue; }
                return;
            }
            co.Done = true;
            _coroutines.Remove(co);
        }

        static void RunCoroutines()
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                var top = co.Stack[co.Stack.Count - 1];
                // Only an unfinished Coroutine holds a coroutine back; any other yielded value
                // that is not an IEnumerator resumes on the next Step, while Unity waits as
                // WaitForSeconds, WaitForFixedUpdate or WaitForEndOfFrame ask.
                if (top.Current is Coroutine waitFor && !waitFor.Done) continue;
                Advance(co);
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
            => _invokes.Add((owner, method, Time.time + time, rate));

        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => _invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => _invokes.Any(i => i.owner == (object)owner && i.method == method);

        static void RunInvokes()
        {
            foreach (var inv in _invokes.ToArray())
            {
                if (inv.at > Time.time) continue;
                int index = _invokes.IndexOf(inv);
                if (index < 0) continue;
                if (inv.owner._destroyed) { _invokes.RemoveAt(index); continue; }
                if (inv.rate > 0f) _invokes[index] = (inv.owner, inv.method, inv.at + inv.rate, inv.rate);
                else _invokes.RemoveAt(index);
                var m = Message(inv.owner.GetType(), inv.method);
                if (m != null) Call(inv.owner, m);
                else Console.Error.WriteLine($"Trying to Invoke method: {inv.owner.GetType().Name}.{inv.method} couldn't be called.");
            }
        }
    }
}
