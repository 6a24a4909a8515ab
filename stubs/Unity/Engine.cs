// Stand-in for Unity's player loop (the engine is not available here): fixed steps and frames,
// the MonoBehaviour messages, Instantiate with the clone's references pointing into the clone,
// Destroy, and coroutines run to the end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<KeyValuePair<float, Object>> pending = new List<KeyValuePair<float, Object>>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Component> awoken = new HashSet<Component>(), started = new HashSet<Component>(), enabledOnes = new HashSet<Component>();
        static readonly Assembly stubs = typeof(Engine).Assembly;

        // Exceptions thrown by messages are logged and the loop goes on, as in Unity.
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Register(GameObject go) => objects.Add(go);

        public static IEnumerable<GameObject> SceneObjects => objects.Where(o => o.inScene && o.transform.parent == null).ToArray();

        public static void Advance(float seconds)
        {
            int steps = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps; i++) Step();
        }

        /// <summary>
        /// Each step runs one FixedUpdate pass and one Update pass, with Time.time equal to
        /// fixedTime and deltaTime equal to fixedDeltaTime. So Advance(1f) at the default 0.02
        /// gives 50 of each. In Unity, frames and fixed steps run at separate rates, and Update
        /// reads a frame clock.
        /// </summary>
        static void Step()
        {
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time = Time.fixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
            // Start runs before a component's first FixedUpdate or Update, also when it woke this step.
            foreach (var phase in new[] { "FixedUpdate", "Update" })
                foreach (var c in Live())
                {
                    if (Alive(c) && started.Add(c)) Send(c, "Start");
                    if (Alive(c)) Send(c, phase);
                }
            foreach (var c in Live()) if (Alive(c) && started.Contains(c)) Send(c, "LateUpdate");
            foreach (var due in pending.Where(p => p.Key <= Time.time).ToArray())
            {
                pending.Remove(due);
                DestroyNow(due.Value);
            }
        }

        static bool Alive(Component c) => !c.destroyed && enabledOnes.Contains(c);
        // The live components in scene order, kept until another one wakes; those gone since are
        // skipped through Alive.
        static Component[] live;
        static Component[] Live() => live ?? (live = objects.Where(o => o.inScene && o.activeInHierarchy).SelectMany(o => o.components).Where(enabledOnes.Contains).ToArray());

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && t != typeof(Component) && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = method;
        }

        static void Send(Component c, string name)
        {
            var method = Message(c.GetType(), name);
            if (method == null) return;
            // A message declared to return IEnumerator, such as a Start written as a coroutine,
            // only hands back its iterator here, which is dropped, so none of its body runs; Unity
            // runs such a Start as a coroutine.
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.Error.WriteLine("[Exception] " + c.GetType().Name + "." + name + ": " + e.InnerException);
            }
        }

        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.enabled;

        // Awake (once) and OnEnable for a component that has become live in the scene.
        static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (awoken.Add(c)) Send(c, "Awake");
            if (!c.destroyed && IsEnabled(c) && c.gameObject.activeInHierarchy && enabledOnes.Add(c))
            {
                live = null;
                Send(c, "OnEnable");
            }
        }

        static void Sleep(Component c)
        {
            if (enabledOnes.Remove(c)) Send(c, "OnDisable");
        }

        internal static void Added(Component c)
        {
            if (c.gameObject.inScene && c.gameObject.activeInHierarchy) Wake(c);
        }

        internal static void EnabledChanged(Behaviour b, bool value)
        {
            if (value) Wake(b); else Sleep(b);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var t in go.transform.Walk(true).ToArray())
                foreach (var c in t.gameObject.components.ToArray())
                    if (active && t.gameObject.activeInHierarchy) Wake(c); else if (!active) Sleep(c);
        }

        internal static void Reparented(GameObject go, bool wasLive)
        {
            bool live = go.inScene && go.activeInHierarchy;
            if (live != wasLive) ActiveChanged(go, live);
        }

        internal static void Destroy(Object obj, float delay)
        {
            if (obj) pending.Add(new KeyValuePair<float, Object>(Time.time + delay, obj));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var t in go.transform.Walk(true).Reverse().ToArray())
                {
                    foreach (var c in t.gameObject.components.ToArray()) Remove(c);
                    t.gameObject.destroyed = true;
                    objects.Remove(t.gameObject);
                }
                go.transform.parentTransform?.children.Remove(go.transform);
            }
            else if (obj is Component c && !(c is Transform)) { Remove(c); c.gameObject.components.Remove(c); }
            else obj.destroyed = true;
        }

        static void Remove(Component c)
        {
            Sleep(c);
            if (awoken.Remove(c)) Send(c, "OnDestroy");
            started.Remove(c);
            c.destroyed = true;
        }

        // Runs a coroutine to its end; nested IEnumerators (asset loads included) run in place.
        public static void Run(IEnumerator routine)
        {
            // The whole routine runs inside this call: a yielded null or any other non-IEnumerator
            // value goes on at once, with no time or step passing, unlike a Unity coroutine, which
            // resumes on later frames.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }

        internal static GameObject ClonePrefab(GameObject original, string name)
        {
            var copy = (GameObject)Clone(original, true);
            copy.name = name;
            return copy;
        }

        internal static Object Instantiate(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var copy = Clone(original, false);
            var go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go == null) return copy;
            go.name = original.name + "(Clone)";
            if (position.HasValue) go.transform.SetPositionAndRotation(position.Value, rotation.Value);
            if (parent != null) go.transform.SetParent(parent, position.HasValue);
            if (go.inScene && go.activeInHierarchy) ActiveChanged(go, true);
            return copy;
        }

        static Object Clone(Object original, bool prefab)
        {
            var map = new Dictionary<object, object>();
            if (!(original is GameObject) && !(original is Component))
            {
                var plain = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, plain, map);
                plain.name = original.name;
                return plain;
            }
            var sourceRoot = original as GameObject ?? ((Component)original).gameObject;
            var root = CloneTree(sourceRoot.transform, map);
            root.gameObject.isPrefab = true;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            root.gameObject.isPrefab = prefab;
            return (Object)map[original];
        }

        static Transform CloneTree(Transform source, Dictionary<object, object> map)
        {
            var go = source is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            go.isPrefab = true;
            go.layer = source.gameObject.layer;
            go.tag = source.gameObject.tag;
            if (!source.gameObject.activeSelf) go.SetActive(false);
            var t = go.transform;
            t.localPosition = source.localPosition;
            t.localRotation = source.localRotation;
            t.localScale = source.localScale;
            map[source.gameObject] = go;
            map[source] = t;
            foreach (var c in source.gameObject.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.children)
            {
                var childCopy = CloneTree(child, map);
                childCopy.parentTransform = t;
                t.children.Add(childCopy);
                childCopy.gameObject.isPrefab = false;
            }
            return t;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // Unity's rule for the plug-in's types; the stand-ins' own state is copied whole.
                    if (t.Assembly != stubs && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    list.Add(f);
                }
            return fields[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            // A null field of a Serializable class type stays null in the clone here; Unity's
            // serializer gives such a field a new default instance instead.
            if (value == null || value is string || value is Type) return value;
            if (value is Delegate) return null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (Plain(type)) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.IsValueType || type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                var copy = type.IsValueType ? Activator.CreateInstance(type) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(copy, CopyValue(f.GetValue(value), map));
                return copy;
            }
            // Any other reference, such as a Dictionary or a class not marked Serializable, is
            // shared between original and clone here; Unity does not serialize such fields, so its
            // clone keeps what its constructor and field initializers set.
            return value;
        }

        // Value types holding no references are copied as they are.
        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        static bool Plain(Type type)
        {
            if (type.IsPrimitive || type.IsEnum) return true;
            if (!type.IsValueType) return false;
            if (plain.TryGetValue(type, out bool known)) return known;
            plain[type] = false;
            return plain[type] = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
        }
    }
}
