// The start's stand-in for screen, mouse and keyboard: one command a line on standard input.
//   show                  the active objects' paths with their texts, input values, dropdown
//                         choices, toggles and interactable state
//   click PATH            presses and releases the pointer on the object (a button's onClick), selecting it
//   type PATH TEXT        types into an input field and ends the edit (\n in TEXT: a line break)
//   pick PATH INDEX       picks a dropdown choice
//   toggle PATH on|off    sets a toggle
//   key KEY               presses a key (a KeyCode name) for one frame
//   wait SECONDS          lets the frames run before the next command
//   quit                  quits the app (so does the end of the input)
// PATH is the object's path from its scene root; a repeated sibling name takes [n], as show prints it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalriTor.App
{
    public sealed class TypedInput
    {
        private readonly TextReader _in;
        private readonly TextWriter _out;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private double _waitUntil;

        public TypedInput(TextReader input, TextWriter output)
        {
            _in = input;
            _out = output;
        }

        public void Start()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = _in.ReadLine()) != null) _lines.Add(line);
                _lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
        }

        /// <summary>Runs the next typed command unless a wait is running; called once a frame.</summary>
        public void Step()
        {
            if (Time.realtimeSinceStartupAsDouble < _waitUntil) return;
            if (_lines.IsCompleted)
            {
                if (!EngineHost.QuitRequested) Application.Quit();
                return;
            }
            if (!_lines.TryTake(out string line)) return;
            try
            {
                Run(line.Trim());
            }
            catch (Exception e)
            {
                _out.WriteLine($"! {e.Message}");
            }
            _out.Flush();
        }

        public void Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            string[] parts = line.Split(' ', 2);
            string verb = parts[0].ToLowerInvariant();
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (verb)
            {
                case "show":
                    Show();
                    break;
                case "click":
                    Click(Find(rest));
                    break;
                case "type":
                {
                    (GameObject go, string text) = FindWithArgument(rest);
                    Type(go, text);
                    break;
                }
                case "pick":
                {
                    (GameObject go, string index) = FindWithArgument(rest);
                    Pick(go, int.Parse(index, CultureInfo.InvariantCulture));
                    break;
                }
                case "toggle":
                {
                    (GameObject go, string state) = FindWithArgument(rest);
                    SetToggle(go, state.Equals("on", StringComparison.OrdinalIgnoreCase));
                    break;
                }
                case "key":
                    EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true));
                    break;
                case "wait":
                    _waitUntil = Time.realtimeSinceStartupAsDouble + double.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    _out.WriteLine($"! unknown command: {verb}");
                    break;
            }
        }

        // ---- paths ----

        private static string NameInPath(Transform t)
        {
            if (t.parent == null) return t.name;
            int index = 0;
            bool repeated = false;
            foreach (Transform sibling in t.parent)
            {
                if (sibling == t) break;
                if (sibling.name == t.name) index++;
            }
            foreach (Transform sibling in t.parent)
                if (sibling != t && sibling.name == t.name) repeated = true;
            return repeated ? $"{t.name}[{index}]" : t.name;
        }

        public static string PathOf(Transform t) => t.parent == null ? NameInPath(t) : PathOf(t.parent) + "/" + NameInPath(t);

        /// <summary>Finds the active object whose path is the longest prefix of the text; the rest is the argument.</summary>
        private static (GameObject, string) FindWithArgument(string text)
        {
            foreach (GameObject go in ActiveObjects().OrderByDescending(g => PathOf(g.transform).Length))
            {
                string path = PathOf(go.transform);
                if (text.StartsWith(path + " ", StringComparison.Ordinal)) return (go, text.Substring(path.Length + 1));
                if (text == path) return (go, "");
            }
            throw new ArgumentException($"no active object at the start of: {text}");
        }

        private static GameObject Find(string path)
            => ActiveObjects().FirstOrDefault(g => PathOf(g.transform) == path) ?? throw new ArgumentException($"no active object: {path}");

        /// <summary>The active objects that are not faded out by a CanvasGroup (alpha 0) above them.</summary>
        private static IEnumerable<GameObject> ActiveObjects()
            => EngineHost.Roots().SelectMany(r => r.GetComponentsInChildren<Transform>(false)).Select(t => t.gameObject)
                .Where(g => g.GetComponentsInParent<CanvasGroup>().All(c => c.alpha > 0f));

        // ---- actions ----

        private static void RequireInteractable(GameObject go)
        {
            Selectable s = go.GetComponent<Selectable>();
            if (s != null && !s.IsInteractable()) throw new InvalidOperationException($"{PathOf(go.transform)} is not interactable");
        }

        private static void Click(GameObject go)
        {
            RequireInteractable(go);
            // The press selects the Selectable under the pointer, or clears the selection where there is none, as the engine's input module does.
            Selectable selectable = go.GetComponent<Selectable>();
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(selectable != null ? selectable.gameObject : null);
            var pointer = new PointerEventData(EventSystem.current);
            IPointerDownHandler[] pressed = go.GetComponents<IPointerDownHandler>();
            foreach (IPointerDownHandler h in pressed) h.OnPointerDown(pointer);
            // What listens to the press gets it held for a moment, as a hand holds it.
            if (pressed.Length > 0) EngineHost.RunUntil(null, 0.25f);
            foreach (IPointerUpHandler h in go.GetComponents<IPointerUpHandler>()) h.OnPointerUp(pointer);
            foreach (IPointerClickHandler h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(pointer);
            if (go.GetComponent<Button>() is Button button) button.onClick.Invoke();
            if (go.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = !toggle.isOn;
        }

        private static void Type(GameObject go, string text)
        {
            RequireInteractable(go);
            TMP_InputField input = go.GetComponent<TMP_InputField>() ?? throw new ArgumentException($"{PathOf(go.transform)} is not an input field");
            input.Select();
            input.text = text.Replace("\\n", "\n");
            input.DeactivateInputField();
        }

        private static void Pick(GameObject go, int index)
        {
            RequireInteractable(go);
            TMP_Dropdown dropdown = go.GetComponent<TMP_Dropdown>() ?? throw new ArgumentException($"{PathOf(go.transform)} is not a dropdown");
            if (index < 0 || index >= dropdown.options.Count) throw new ArgumentException($"no choice {index}");
            dropdown.value = index;
        }

        private static void SetToggle(GameObject go, bool on)
        {
            RequireInteractable(go);
            Toggle toggle = go.GetComponent<Toggle>() ?? throw new ArgumentException($"{PathOf(go.transform)} is not a toggle");
            toggle.isOn = on;
        }

        // ---- show ----

        private void Show()
        {
            foreach (GameObject go in ActiveObjects())
            {
                string state = Describe(go);
                if (state.Length > 0) _out.WriteLine(PathOf(go.transform) + state);
            }
            _out.WriteLine(".");
        }

        private static string Quote(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";

        private static string Describe(GameObject go)
        {
            var sb = new StringBuilder();
            if (go.GetComponent<TMP_Text>() is TMP_Text label) sb.Append(" text=").Append(Quote(label.text));
            if (go.GetComponent<Text>() is Text legacy) sb.Append(" text=").Append(Quote(legacy.text));
            if (go.GetComponent<TMP_InputField>() is TMP_InputField input)
                sb.Append(" input=").Append(Quote(input.contentType == TMP_InputField.ContentType.Password ? new string('*', input.text.Length) : input.text));
            if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
            {
                sb.Append(" dropdown=[");
                for (int i = 0; i < dropdown.options.Count; i++)
                    sb.Append(i > 0 ? ", " : "").Append(i == dropdown.value ? "*" : "").Append(i).Append(':').Append(Quote(dropdown.options[i].text));
                sb.Append(']');
            }
            if (go.GetComponent<Toggle>() is Toggle toggle) sb.Append(toggle.isOn ? " toggle=on" : " toggle=off");
            if (go.GetComponent<Slider>() is Slider slider) sb.Append(" slider=").Append(slider.value.ToString("0.##", CultureInfo.InvariantCulture));
            if (go.GetComponent<Button>() != null) sb.Append(" button");
            if (go.GetComponent<Selectable>() is Selectable s && !s.IsInteractable()) sb.Append(" (disabled)");
            return sb.ToString();
        }
    }
}
