// Stand-in for the Unity engine, which is not rebuilt here: just enough of it that the plug-in runs.
// Objects, components, coroutines, quaternion maths and an asset bundle read from plain text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        // Every Object made, in creation order, as FindObjectsOfTypeAll sees them.
        public static readonly List<Object> All = new List<Object>();

        public virtual string name { get; set; } = string.Empty;

        public Object()
        {
            All.Add(this);
        }

        // A copy whose [Serializable] class fields and arrays are copies too; Objects it points at are shared.
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject prefab)
            {
                // The clone keeps the prefab's name, gets a new default Transform and has no Awake
                // called in this stub, whereas Unity adds a "(Clone)" suffix to the name, copies
                // the position and rotation, and runs Awake on the copied components of an active
                // object.
                var clone = new GameObject(prefab.name);
                foreach (Component component in prefab.Components)
                {
                    var copy = (Component)Clone(component);
                    copy.gameObject = clone;
                    clone.Components.Add(copy);
                    All.Add(copy);
                }
                return clone as T;
            }
            var result = (T)Clone(original);
            All.Add(result);
            return result;
        }

        private static object Clone(object original)
        {
            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(original, null);
            for (Type type = original.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                          BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(clone, CopyField(field.GetValue(clone)));
                }
            }
            return clone;
        }

        private static object CopyField(object value)
        {
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyField(copy.GetValue(i)), i);
                }
                return copy;
            }
            bool serializableClass = value != null && !(value is Object) && !(value is string) &&
                                     value.GetType().IsClass && value.GetType().IsDefined(typeof(SerializableAttribute), false);
            return serializableClass ? Clone(value) : value;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform = new Transform();

        public GameObject()
        {
        }

        public GameObject(string name)
        {
            this.name = name;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As Unity does, the new component's Awake runs at once.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;

        // A component goes by the name of its GameObject.
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<IEnumerator> running = new List<IEnumerator>();

        // Runs to the first yield at once, then one step further each frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                running.Add(routine);
            }
        }

        // The host's frame step.
        public static void Frame()
        {
            foreach (IEnumerator routine in running.ToArray())
            {
                // Whatever a routine yields is ignored here, so each step waits exactly one Frame,
                // whereas Unity honours yields such as WaitForSeconds or a nested coroutine.
                if (!routine.MoveNext())
                {
                    running.Remove(routine);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    // A blank placeholder: nothing is drawn here.
    public class Sprite : Object
    {
    }

    /// <summary>
    /// Transform is a plain class in this stub, not a Component as in Unity, so it has no
    /// gameObject, name or parent.
    /// </summary>
    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };

        private static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion { x = ax * s, y = ay * s, z = az * s, w = (float)Math.Cos(half) };
        }

        // Unity's order: around z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion
        {
            x = a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            y = a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            z = a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            w = a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z
        };
    }

    // A bundle of plain UTF-8 text, one asset a line: its type, its name, then field=value pairs. A dotted
    // field reaches into a component's or a class field's fields; a value naming another asset is that asset.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            List<string[]> lines = Encoding.UTF8.GetString(binary).Split('\n')
                .Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(l => l.Length >= 2 && !l[0].StartsWith("#")).ToList();
            foreach (string[] line in lines)
            {
                var asset = (Object)Activator.CreateInstance(FindType(line[0]));
                asset.name = line[1];
                bundle.assets[line[1]] = asset;
            }
            foreach (string[] line in lines)
            {
                foreach (string[] pair in line.Skip(2).Select(p => p.Split('=', 2)))
                {
                    bundle.Set(bundle.assets[line[1]], pair[0].Split('.'), pair[1]);
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            assets.TryGetValue(name, out Object asset) ? asset as T : null;

        private static Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);

        private void Set(object target, string[] path, string value)
        {
            if (path.Length > 1 && target is GameObject gameObject)
            {
                Type type = FindType(path[0]);
                Set(gameObject.Components.FirstOrDefault(type.IsInstanceOfType) ?? gameObject.AddComponent(type),
                    path.Skip(1).ToArray(), value);
                return;
            }
            FieldInfo field = target.GetType().GetField(path[0]);
            if (path.Length > 1)
            {
                object inner = field.GetValue(target) ?? Activator.CreateInstance(field.FieldType);
                Set(inner, path.Skip(1).ToArray(), value);
                field.SetValue(target, inner);
            }
            else if (field.FieldType.IsArray)
            {
                string[] items = value.Split(',');
                Array array = Array.CreateInstance(field.FieldType.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                {
                    array.SetValue(Value(items[i], field.FieldType.GetElementType()), i);
                }
                field.SetValue(target, array);
            }
            else
            {
                field.SetValue(target, Value(value, field.FieldType));
            }
        }

        private object Value(string text, Type type) =>
            assets.TryGetValue(text, out Object asset) ? asset : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
