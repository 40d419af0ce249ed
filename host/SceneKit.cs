// Part of the start (the Unity player's part): what a scene file would hold, made in code. Helpers that create UI
// objects, and Fill, which gives a component's empty serialized fields objects of the right kind and wires the
// component's public handlers to buttons and toggles, as the scene's editor would have.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CarGame.Host
{
    public static class SceneKit
    {
        /// <summary>
        /// Method names that the handler filter in Wire would otherwise take because they start
        /// with "On" (OnEnable, OnTriggerEnter2D and the like) but that must not be bound to a
        /// button or toggle.
        /// </summary>
        private static readonly HashSet<string> Messages = new HashSet<string>
        {
            "OnEnable", "OnDisable", "OnDestroy", "OnValidate", "OnApplicationPause", "OnTriggerEnter2D", "OnTriggerExit2D",
            "OnCollisionEnter2D"
        };

        /// <summary>
        /// Created once on first use and then shared by every Sprite field that Make fills.
        /// </summary>
        private static Sprite blankSprite;

        /// <summary>Missing art: a blank placeholder.</summary>
        public static Sprite BlankSprite
        {
            get
            {
                // A 4×4 texture with the pivot at its bottom-left corner (Vector2.zero).
                if (blankSprite == null)
                {
                    var texture = new Texture2D(4, 4) { name = "blank" };
                    blankSprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), Vector2.zero);
                }
                return blankSprite;
            }
        }

        public static GameObject Ui(string name, Transform parent, bool active = true)
        {
            // The object is given a RectTransform when it is created, so it is laid out as UI.
            // SetParent with false keeps its local values instead of preserving its world
            // position.
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            go.SetActive(active);
            return go;
        }

        /// <summary>A full-screen panel, as the scene holds one: its rect stretched over its parent, on a backdrop that catches touches.</summary>
        public static GameObject FullScreen(GameObject panel)
        {
            // This cast needs a panel that already has a RectTransform, such as one made by Ui.
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // With anchors at 0 and 1 and a zero sizeDelta, the rect is exactly its parent's size.
            // TerminalScreen's Covers checks for this same shape to treat the panel as a
            // screen-wide touch blocker.
            rect.sizeDelta = Vector2.zero;
            panel.AddComponent<Image>();
            return panel;
        }

        /// <summary>A child object with the component, its empty fields filled.</summary>
        public static T Add<T>(string name, Transform parent, bool active = true) where T : Component
        {
            var component = Ui(name, parent, active).AddComponent<T>();
            Fill(component);
            return component;
        }

        public static Text Text(string name, Transform parent, string text = "")
        {
            var label = Ui(name, parent).AddComponent<Text>();
            label.text = text;
            return label;
        }

        public static Button Button(string name, Transform parent, string label, UnityAction onClick = null)
        {
            var button = Ui(name, parent).AddComponent<Button>();
            // The button's Image is its target graphic. Its label goes on a child Text, which
            // TerminalScreen reads as the button's caption.
            button.targetGraphic = button.gameObject.AddComponent<Image>();
            Text("Text", button.transform, label);
            // When no handler is passed, the button has no listener here; Wire adds one later.
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        public static Toggle Toggle(string name, Transform parent, string label, UnityAction<bool> onChanged = null)
        {
            var toggle = Ui(name, parent).AddComponent<Toggle>();
            toggle.graphic = Ui("Checkmark", toggle.transform).AddComponent<Image>();
            Text("Label", toggle.transform, label);
            if (onChanged != null) toggle.onValueChanged.AddListener(onChanged);
            return toggle;
        }

        public static InputField Input(string name, Transform parent, string placeholder)
        {
            var input = Ui(name, parent).AddComponent<InputField>();
            // When the field is empty, TerminalScreen's Describe shows this Text's value in
            // parentheses.
            input.placeholder = Text("Placeholder", input.transform, placeholder);
            return input;
        }

        /// <summary>
        /// Gives each empty public field of the component an object of its kind: a field named …Prefab the registered
        /// resource of that name, a GameObject or component a child of that name (filled in turn), a sprite the blank
        /// one. Then wires each public handler (On…, GoTo…, …Tapped) to the button or toggle field of the same name, or
        /// to a new one.
        /// </summary>
        public static void Fill(Component component)
        {
            // Depth starts at 0. Each nested game component is filled one level deeper. Make stops
            // creating components beyond depth 4, so components whose fields lead to further
            // components stop after five levels.
            Fill(component, 0);
        }

        private static bool IsGameType(Type type)
        {
            // Game types are those in the assembly that holds Settings. Engine types such as Image
            // or Button are never walked or filled.
            return type.Assembly == typeof(CarGame.Settings.Settings).Assembly;
        }

        private static void Fill(Component component, int depth)
        {
            var type = component.GetType();
            var fields = new List<FieldInfo>();
            // Walks up the base types until it reaches the first non-game base. DeclaredOnly keeps
            // each inherited field from being listed twice. Readonly fields are skipped because
            // they cannot be set.
            for (var t = type; t != null && IsGameType(t); t = t.BaseType)
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(f => !f.IsInitOnly));
            foreach (var field in fields)
            {
                // Only empty fields are filled. A field that a prefab builder has already assigned
                // keeps its value.
                if (field.GetValue(component) != null) continue;
                // A null result leaves the field empty. This happens for an unregistered prefab, a
                // non-component type or an abstract type.
                var value = Make(field.Name, field.FieldType, component.transform, depth);
                if (value != null) field.SetValue(component, value);
            }
            // Wiring comes after filling, so a handler finds the Button or Toggle field that was
            // just created.
            Wire(component, type, fields);
        }

        private static object Make(string name, Type type, Transform parent, int depth)
        {
            // The name is checked before the type. A field named "RatingDialogPrefab" loads the
            // resource registered under that exact name. If the loaded prefab lacks the field's
            // component, GetComponent gives null and the field stays empty.
            if (name.EndsWith("Prefab"))
            {
                var prefab = Resources.Load<GameObject>(name);
                if (prefab == null) return null;
                return type == typeof(GameObject) ? (object)prefab : prefab.GetComponent(type);
            }
            if (type == typeof(Sprite)) return BlankSprite;
            if (type == typeof(GameObject)) return Ui(name, parent);
            if (type.IsArray && typeof(Component).IsAssignableFrom(type.GetElementType()))
            {
                // A component array gets four elements, named after the field plus the index. For
                // example, a Button[] field "Slots" becomes buttons Slots0 to Slots3. Arrays of
                // non-components fall through and return null.
                var array = Array.CreateInstance(type.GetElementType(), 4);
                for (int i = 0; i < array.Length; i++) array.SetValue(Make(name + i, type.GetElementType(), parent, depth), i);
                return array;
            }
            // The depth limit is checked after the sprite, GameObject and array cases, so those
            // are still made at any depth.
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || depth > 4) return null;
            // The label comes from the field name: "BackButton" is stripped to "Back", then
            // nicified to "Back".
            if (type == typeof(Button)) return Button(name, parent, Nicify(Strip(name)));
            if (type == typeof(Toggle)) return Toggle(name, parent, Nicify(Strip(name)));
            if (type == typeof(InputField)) return Input(name, parent, Nicify(Strip(name)));
            var go = Ui(name, parent);
            // A Transform cannot be added as a component, so the new object's own RectTransform
            // serves both Transform and RectTransform fields.
            var component = type == typeof(Transform) || type == typeof(RectTransform) ? go.transform : go.AddComponent(type);
            if (IsGameType(type)) Fill(component, depth + 1);
            return component;
        }

        /// <summary>"OnBackTapped", "GoToBack" and "BackButton" all come to "Back".</summary>
        private static string Strip(string name)
        {
            // A prefix is dropped only if an uppercase letter follows it, so "Online" keeps its
            // "On".
            foreach (var affix in new[] { "GoTo", "On", "Toggle" })
                if (name.StartsWith(affix) && name.Length > affix.Length && char.IsUpper(name[affix.Length])) name = name.Substring(affix.Length);
            // Suffixes are tried in this order, each at most once. "SoundToggleButton" loses
            // "Button" and then "Toggle", leaving "Sound". A name that is only a suffix, such as
            // "Button", becomes "".
            foreach (var affix in new[] { "Tapped", "Toggled", "Button", "Toggle" }) if (name.EndsWith(affix)) name = name.Substring(0, name.Length - affix.Length);
            return name;
        }

        private static string Key(string name)
        {
            // Lower-casing lets "OnBackTapped" match a field named "backButton": both come to
            // "back".
            return Strip(name).ToLowerInvariant();
        }

        private static void Wire(Component component, Type type, List<FieldInfo> fields)
        {
            // GetMethods also returns inherited methods, so the DeclaringType check drops engine
            // methods. IsSpecialName excludes property accessors, and handlers ending in "Changed"
            // are left unwired.
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => IsGameType(m.DeclaringType) && !m.IsSpecialName && m.ReturnType == typeof(void) && !Messages.Contains(m.Name)
                            && !m.Name.EndsWith("Changed")
                            && (m.Name.StartsWith("On") || m.Name.StartsWith("GoTo") || m.Name.EndsWith("Tapped") || m.Name.EndsWith("Toggled")));
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                // Only the first field whose key matches and whose type is Button or Toggle is
                // used.
                var field = fields.FirstOrDefault(f => Key(f.Name) == Key(method.Name) && (f.FieldType == typeof(Button) || f.FieldType == typeof(Toggle)));
                // The matching field may still be null, for example when its Make call returned
                // nothing.
                var control = field == null ? null : field.GetValue(component) as Component;
                if (parameters.Length == 0)
                {
                    // With no matching button, a new one named after the method is added under the
                    // component. Handlers with any other parameter list are skipped.
                    var button = control as Button ?? Button(method.Name, component.transform, Nicify(Strip(method.Name)));
                    // The delegate is bound to this component instance.
                    button.onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), component, method));
                }
                else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                {
                    var toggle = control as Toggle ?? Toggle(method.Name, component.transform, Nicify(Strip(method.Name)));
                    toggle.onValueChanged.AddListener((UnityAction<bool>)Delegate.CreateDelegate(typeof(UnityAction<bool>), component, method));
                }
            }
        }

        /// <summary>"GoPremiumButton" → "Go Premium Button".</summary>
        public static string Nicify(string name)
        {
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes only before a capital that follows a non-capital, so "goHome"
                // becomes "Go Home" and a run like "UI" stays together. An empty name gives "".
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) text.Append(' ');
                text.Append(i == 0 ? char.ToUpperInvariant(name[i]) : name[i]);
            }
            return text.ToString();
        }
    }
}
