// Engine stand-in for the scene files' Inspector references, in one place. When a scene (or a
// registered prefab) is built, each unset serialized reference of its scripts is filled as the
// scene's Inspector would: with the scene's object of that type that the start placed, else with a
// new child GameObject named after the field that carries that component, whose own references are
// filled the same way to a bounded depth (a button gets a label child that reads the field's name).
// Fields typed as a bare MonoBehaviour, and those the start keeps empty, stay unset. A field used
// as a prefab (named "...Prefab") gets a template object that lives outside every scene, as a
// prefab asset does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class SceneReferences
    {
        private const int MaxDepth = 4;
        private static readonly List<GameObject> Templates = new List<GameObject>();
        internal static readonly List<Object> SharedAssets = new List<Object>();
        internal static readonly HashSet<(Type, string)> KeptEmpty = new HashSet<(Type, string)>();

        internal static void Clear()
        {
            Templates.Clear();
            SharedAssets.Clear();
            KeptEmpty.Clear();
        }

        internal static IEnumerable<Object> Assets(Type type)
            => Templates.Where(t => !t.m_Destroyed).SelectMany(t => t.Walk(true))
                .SelectMany(g => g.m_Components.Cast<Object>().Prepend(g)).Where(type.IsInstanceOfType);

        /// <summary>Fills the references of every script the start placed in the scene.</summary>
        internal static void FillScene(List<GameObject> roots)
        {
            List<Component> placed = roots.SelectMany(r => r.Walk(true)).SelectMany(g => g.m_Components).ToList();
            foreach (Component c in placed) Fill(c, placed, 0);
        }

        /// <summary>Fills the references of a prefab the start registers (an object outside every scene).</summary>
        internal static GameObject MakeAsset(GameObject root)
        {
            Templates.Add(root);
            root.MoveToScene(default);
            List<Component> placed = root.Walk(true).SelectMany(g => g.m_Components).ToList();
            foreach (Component c in placed) Fill(c, placed, 0);
            return root;
        }

        private static IEnumerable<FieldInfo> ReferenceFields(Type type)
        {
            for (Type t = type; t != null && !Cloner.IsStandInType(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && Cloner.IsSerializedField(f) && !f.IsDefined(typeof(HideInInspector), false))
                        yield return f;
        }

        private static void Fill(Component owner, List<Component> placed, int depth)
        {
            if (owner is Transform) return;
            List<FieldInfo> fields = ReferenceFields(owner.GetType()).ToList();
            foreach (FieldInfo f in fields)
            {
                if (f.GetValue(owner) is Object current && current) continue;
                if (KeptEmpty.Contains((f.DeclaringType, f.Name)) || f.FieldType == typeof(MonoBehaviour) || f.FieldType == typeof(Behaviour)
                    || f.FieldType == typeof(Component) || f.FieldType == typeof(Object)) continue;
                bool shared = fields.Count(o => o.FieldType == f.FieldType) > 1;
                Object value = Resolve(owner, f, placed, depth, shared);
                if (value != null) f.SetValue(owner, value);
            }
        }

        private static Object Resolve(Component owner, FieldInfo f, List<Component> placed, int depth, bool shared)
        {
            Type type = f.FieldType;
            if (f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 && type.Name.IndexOf("Prefab", StringComparison.Ordinal) < 0)
                return MakeTemplate(f.Name, type, depth);
            if (type == typeof(GameObject))
                return NewChild(owner, f.Name).gameObject;
            if (type == typeof(Transform) || type == typeof(RectTransform))
                return NewChild(owner, f.Name);
            Object asset = SharedAssets.FirstOrDefault(type.IsInstanceOfType);
            if (asset != null) return asset;
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
                return ScriptableObject.CreateInstance(type);
            if (!typeof(Component).IsAssignableFrom(type)) return null;

            bool standIn = Cloner.IsStandInType(type);
            if (!shared && !standIn)
            {
                Component found = placed.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c) && c != owner);
                if (found != null) return found;
                if (Engine.FindInScenes(type, true).Any()) return null;
            }
            if (depth >= MaxDepth) return null;
            Type concrete = Concrete(type);
            if (concrete == null) return null;
            GameObject child = NewChild(owner, f.Name).gameObject;
            Component added = child.AddComponent(concrete);
            if (added is UnityEngine.UI.Button) AddLabel(owner, f.Name, added);
            Fill(added, placed, depth + 1);
            return added;
        }

        /// <summary>
        /// Gives a button the label child that reads its field's name, and hands the label to the
        /// owner's field named after the button with "Text" (e.g. saveButton and saveButtonText).
        /// </summary>
        internal static void AddLabel(Component owner, string field, Component button)
        {
            var label = NewChild(button, "Text").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            label.text = field;
            FieldInfo textField = owner.GetType().GetField(field + "Text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (textField != null && textField.FieldType.IsAssignableFrom(label.GetType()) && textField.GetValue(owner) == null)
                textField.SetValue(owner, label);
        }

        private static Transform NewChild(Component owner, string name)
        {
            var go = new GameObject(name, owner.gameObject.scene);
            go.transform.SetParent(owner.transform, false);
            return go.transform;
        }

        private static Object MakeTemplate(string name, Type type, int depth)
        {
            var go = new GameObject(name, default(Scene));
            Templates.Add(go);
            if (type == typeof(GameObject)) return go;
            if (type == typeof(Transform) || type == typeof(RectTransform)) return go.transform;
            Type concrete = Concrete(type);
            if (concrete == null || !typeof(Component).IsAssignableFrom(concrete)) return null;
            Component c = go.AddComponent(concrete);
            var own = new List<Component> { c };
            Fill(c, own, depth + 1);
            return c;
        }

        /// <summary>The type itself, or for an abstract one the first concrete type of its assembly that derives from it.</summary>
        private static Type Concrete(Type type)
        {
            if (!type.IsAbstract) return type;
            return type.Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && type.IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
        }
    }
}
