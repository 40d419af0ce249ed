// Part of the start (the Unity player's part): the phone's screen and touch on the terminal. After each change it
// prints what the active UI shows and touch reaches (nothing under an element that covers the screen), one numbered
// line an element with a short path; typed lines tap a button or toggle, type into a field, press the phone's back
// button, or quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Host
{
    public sealed class TerminalScreen
    {
        private readonly TextWriter output;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private List<KeyValuePair<string, Component>> elements = new List<KeyValuePair<string, Component>>();
        private string shown;

        public TerminalScreen(TextWriter output)
        {
            this.output = output;
        }

        public bool QuitRequested { get; private set; }

        /// <summary>Reads typed lines on a thread of its own; they are carried out between frames.</summary>
        public void StartReading(TextReader input)
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Enqueue(line);
                lines.Enqueue("quit");
            }) { IsBackground = true };
            reader.Start();
        }

        public void Enqueue(string line)
        {
            lines.Enqueue(line);
        }

        /// <summary>Carries out the typed lines, then prints the screen if it changed.</summary>
        public void Update()
        {
            string line;
            while (lines.TryDequeue(out line)) Perform(line.Trim());
            Render();
        }

        /// <summary>The numbered elements that the active UI shows, as printed.</summary>
        public IList<KeyValuePair<string, Component>> Elements
        {
            get { return elements; }
        }

        private void Render()
        {
            elements = new List<KeyValuePair<string, Component>>();
            foreach (var root in UnityEngine.Object.FindObjectsOfType<Canvas>().Select(c => c.transform).Where(t => t.parent == null || t.parent.GetComponentInParent<Canvas>() == null))
                Collect(root, root.name, elements);
            var text = new StringBuilder();
            for (int i = 0; i < elements.Count; i++) text.AppendLine(string.Format("{0,3} {1}", i + 1, Describe(elements[i].Key, elements[i].Value)));
            var screen = text.ToString();
            if (screen == shown) return;
            shown = screen;
            output.WriteLine("---- screen ----");
            output.Write(screen);
            output.WriteLine("---- tap N | type N TEXT | reach TAG | back | quit ----");
        }

        /// <summary>Off the screen: a faded-out group, or anchored beyond an edge (as the toast template waits above the top).</summary>
        private static bool IsHidden(Transform t)
        {
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0) return true;
            var rect = t as RectTransform;
            if (rect == null) return false;
            return (rect.anchorMin.y >= 1 && rect.anchoredPosition.y > 0) || (rect.anchorMax.y <= 0 && rect.anchoredPosition.y < 0)
                || (rect.anchorMin.x >= 1 && rect.anchoredPosition.x > 0) || (rect.anchorMax.x <= 0 && rect.anchoredPosition.x < 0);
        }

        /// <summary>
        /// A full-screen element that catches touches, as a dialog's dimmed background does: an enabled graphic on a rect
        /// stretched over its parent, each parent up to the canvas stretched so too.
        /// </summary>
        private static bool Covers(Transform t)
        {
            var graphic = t.GetComponent<Graphic>();
            if (graphic == null || !graphic.enabled) return false;
            for (; t.GetComponent<Canvas>() == null; t = t.parent)
            {
                var rect = t as RectTransform;
                if (rect == null || rect.anchorMin != Vector2.zero || rect.anchorMax != Vector2.one || rect.sizeDelta.x < 0 || rect.sizeDelta.y < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// In the order the UI is drawn (later siblings on top). An element that covers the screen hides from touch all
        /// drawn before it, so only it and what lies above it are listed.
        /// </summary>
        private static void Collect(Transform t, string path, List<KeyValuePair<string, Component>> found)
        {
            if (!t.gameObject.activeInHierarchy || IsHidden(t)) return;
            if (Covers(t)) found.Clear();
            var control = (Component)t.GetComponent<Button>() ?? (Component)t.GetComponent<Toggle>() ?? t.GetComponent<InputField>();
            if (control != null)
            {
                found.Add(new KeyValuePair<string, Component>(path, control));
                return;
            }
            var label = Label(t);
            if (label != null) found.Add(new KeyValuePair<string, Component>(path, label));
            foreach (Transform child in t) Collect(child, path + "/" + child.name, found);
        }

        /// <summary>The label on the object, if it shows a text.</summary>
        private static Graphic Label(Transform t)
        {
            var label = (Graphic)t.GetComponent<Text>() ?? t.GetComponent<TextMeshProUGUI>();
            return label != null && label.color.a > 0 && !string.IsNullOrEmpty(LabelText(label)) ? label : null;
        }

        private static string LabelText(Component label)
        {
            var text = label as Text;
            return text != null ? text.text : ((TextMeshProUGUI)label).text;
        }

        /// <summary>The texts that the control's shown labels show, in the order they are drawn.</summary>
        private static IEnumerable<string> Labels(Transform t)
        {
            if (!t.gameObject.activeInHierarchy || IsHidden(t)) return Enumerable.Empty<string>();
            var label = Label(t);
            return (label != null ? new[] { LabelText(label) } : new string[0]).Concat(t.Cast<Transform>().SelectMany(Labels));
        }

        private static string Caption(Component control)
        {
            var labels = string.Join(" | ", Labels(control.transform));
            return labels.Length > 0 ? labels.Replace("\n", " / ") : control.name;
        }

        private static string Describe(string path, Component element)
        {
            var button = element as Button;
            if (button != null) return string.Format("[{0}]{1}  {2}", Caption(button), button.IsInteractable() ? "" : " (disabled)", path);
            var toggle = element as Toggle;
            if (toggle != null) return string.Format("[{0}] {1}{2}  {3}", toggle.isOn ? "x" : " ", Caption(toggle), toggle.IsInteractable() ? "" : " (disabled)", path);
            var input = element as InputField;
            if (input != null)
            {
                var placeholder = input.placeholder as Text;
                return string.Format("<{0}>  {1}", input.text.Length > 0 ? input.text : placeholder != null ? "(" + placeholder.text + ")" : "", path);
            }
            return string.Format("\"{0}\"  {1}", LabelText(element).Replace("\n", " / "), path);
        }

        /// <summary>By number, by path or its last part, or by a label that a button, toggle or field shows.</summary>
        private Component Find(string reference)
        {
            int number;
            if (int.TryParse(reference, out number)) return number >= 1 && number <= elements.Count ? elements[number - 1].Value : null;
            return elements.Where(e => e.Key == reference || e.Key.EndsWith("/" + reference)
                                       || (e.Value is Selectable && Labels(e.Value.transform).Contains(reference, StringComparer.OrdinalIgnoreCase)))
                .Select(e => e.Value).FirstOrDefault();
        }

        private void Perform(string line)
        {
            if (line.Length == 0) return;
            var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts[0].ToLowerInvariant();
            if (verb == "quit")
            {
                QuitRequested = true;
                return;
            }
            if (verb == "back")
            {
                Input.PressButton(UI.AndroidBackButtonTrigger.BackButtonNameInInputSystem);
                return;
            }
            if (verb == "reach")
            {
                Physics.Reach(parts.Length > 1 ? parts[1].Trim() : "", output);
                return;
            }
            // A tap's reference is the rest of the line (a label may hold spaces); a field's is the word before the text.
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            var words = verb == "type" ? rest.Split(new[] { ' ' }, 2) : new[] { rest };
            var target = Find(words[0]);
            if (target == null || (verb != "tap" && verb != "type"))
            {
                output.WriteLine("Nothing on screen is '" + line + "'. Nothing was changed.");
                return;
            }
            try
            {
                if (verb == "tap") Tap(target);
                else Type(target, words.Length > 1 ? words[1] : "");
            }
            catch (Exception e)
            {
                // As the event system does, a handler's exception is logged and the game goes on.
                Debug.LogException(e);
            }
        }

        private void Tap(Component target)
        {
            var button = target as Button;
            var toggle = target as Toggle;
            if ((button == null && toggle == null) || !((Selectable)target).IsInteractable())
            {
                output.WriteLine("'" + target.name + "' cannot be tapped. Nothing was changed.");
                return;
            }
            if (button != null) button.onClick.Invoke();
            else toggle.isOn = !toggle.isOn;
        }

        /// <summary>Types the text character by character through the field's validation, then ends the edit.</summary>
        private void Type(Component target, string text)
        {
            var input = target as InputField;
            if (input == null || !input.IsInteractable())
            {
                output.WriteLine("'" + target.name + "' is not a field that takes text. Nothing was changed.");
                return;
            }
            input.text = "";
            foreach (var typed in text)
            {
                var c = input.onValidateInput != null ? input.onValidateInput(input.text, input.text.Length, typed) : typed;
                if (c != '\0') input.text += c;
            }
            input.onEndEdit.Invoke(input.text);
        }
    }
}
