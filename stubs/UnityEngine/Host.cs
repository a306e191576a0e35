// Stand-in for Unity's player loop: the host runs frames (time, fixed steps, Start/Update/LateUpdate, coroutines, end-of-frame destroys), registers prefabs and resets the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Host
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        internal static event Action OnReset;

        public static void RunFrames(int frames, float deltaTime = 1f / 60f)
        {
            for (int f = 0; f < frames; f++)
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.now += Time.deltaTime;
                RunStarts();
                // Fixed steps catch up here without any limit; Unity caps the time counted per
                // frame at Time.maximumDeltaTime, so after a long frame it runs fewer fixed steps.
                while (Time.timeScale > 0 && Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
                {
                    Time.fixedNow += Time.fixedDeltaTime;
                    Time.inFixedStep = true;
                    Send(m => m.FixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                    Time.inFixedStep = false;
                }
                RunStarts();
                Send(m => m.Update);
                Resume(false);
                Send(m => m.LateUpdate);
                Resume(true);
                DestroyPending();
            }
        }

        public static void RegisterPrefab(string path, Object asset)
        {
            assets[path] = asset;
            GameObject go = asset is Component c ? c.gameObject : asset as GameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            go.isAsset = true;
            Refresh(go);
        }

        public static void Reset()
        {
            foreach (GameObject go in gameObjects)
            {
                go.destroyed = true;
                go.components.ForEach(c => c.destroyed = true);
            }
            coroutines.ForEach(c => c.done = true);
            gameObjects.Clear();
            behaviours.Clear();
            pendingStart.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            assets.Clear();
            Time.Reset();
            Screen.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Application.Reset();
            SceneManagement.SceneManager.Reset();
            OnReset?.Invoke();
        }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                MonoBehaviour[] list = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (MonoBehaviour b in list)
                {
                    if (b.running && !b.started)
                    {
                        b.started = true;
                        Call(b, b.messages.Start);
                    }
                }
            }
        }

        static void Send(Func<Messages, MethodInfo> message)
        {
            int count = behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = behaviours[i];
                MethodInfo m = message(b.messages);
                if (m != null && b.running && b.started) Call(b, m);
            }
        }

        static void Resume(bool endOfFrame)
        {
            int count = coroutines.Count;
            for (int i = 0; i < count; i++)
            {
                Coroutine c = coroutines[i];
                if (!c.done && c.Ready(endOfFrame)) c.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void DestroyPending()
        {
            if (pendingDestroy.Count == 0) return;
            while (pendingDestroy.Count > 0)
            {
                Object[] list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in list) DestroyNow(o);
            }
            gameObjects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
        }

        static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                List<GameObject> tree = go.Tree();
                tree.ForEach(g => g.dying = true);
                List<MonoBehaviour> scripts = tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
                scripts.ForEach(UpdateState);
                scripts.Where(b => b.awoken).ToList().ForEach(b => Call(b, b.messages.OnDestroy));
                go.transform.Attach(null);
                foreach (GameObject g in tree)
                {
                    g.destroyed = true;
                    g.components.ForEach(c => c.destroyed = true);
                }
            }
            else if (o is Component c)
            {
                // Destroying a Transform is skipped silently here; Unity refuses it too, but also
                // logs an error.
                if (c is Transform) return;
                c.dying = true;
                if (c is MonoBehaviour b)
                {
                    UpdateState(b);
                    if (b.awoken) Call(b, b.messages.OnDestroy);
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else
            {
                o.destroyed = true;
            }
        }

        internal static void Refresh(GameObject go)
        {
            foreach (GameObject g in go.Tree())
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c is MonoBehaviour b) UpdateState(b);
                }
            }
        }

        internal static void UpdateState(MonoBehaviour b)
        {
            if (b.destroyed) return;
            GameObject go = b.gameObject;
            if (!b.awoken && !b.dying && go.activeInHierarchy)
            {
                b.awoken = true;
                Call(b, b.messages.Awake);
            }
            bool run = !b.destroyed && !b.dying && b.isEnabled && go.activeInHierarchy;
            if (run && !b.running)
            {
                b.running = true;
                if (!b.started) pendingStart.Add(b);
                Call(b, b.messages.OnEnable);
            }
            else if (!run && b.running)
            {
                b.running = false;
                Call(b, b.messages.OnDisable);
            }
            if (b.dying || !go.activeInHierarchy) b.StopAllCoroutines();
        }

        internal static void Call(MonoBehaviour b, MethodInfo m, object[] args = null)
        {
            if (m == null) return;
            try
            {
                m.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
            static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;

            internal static Messages For(Type t)
            {
                if (!cache.TryGetValue(t, out Messages m))
                {
                    cache[t] = m = new Messages
                    {
                        Awake = Find(t, "Awake", 0), OnEnable = Find(t, "OnEnable", 0), Start = Find(t, "Start", 0),
                        Update = Find(t, "Update", 0), FixedUpdate = Find(t, "FixedUpdate", 0), LateUpdate = Find(t, "LateUpdate", 0),
                        OnDisable = Find(t, "OnDisable", 0), OnDestroy = Find(t, "OnDestroy", 0)
                    };
                }
                return m;
            }

            internal static MethodInfo Find(Type type, string name, int maxParameters = 1)
            {
                if (maxParameters == 1 && methods.TryGetValue((type, name), out MethodInfo found)) return found;
                found = null;
                for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= maxParameters);
                }
                if (maxParameters == 1) methods[(type, name)] = found;
                return found;
            }
        }
    }
}
