// Stand-in for the SimpleFileBrowser plug-in's dialog: while a load dialog is open it shows as the
// object "SimpleFileBrowserCanvas" with its title, a path input and Select and Cancel buttons, which
// the start's typed input drives as any other UI; it lists no folders.
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public enum PickMode { Files }

        public delegate void OnSuccess(string[] paths);

        public delegate void OnCancel();

        public class Filter
        {
            public readonly string name;
            public readonly string[] extensions;

            public Filter(string name, params string[] extensions)
            {
                this.name = name;
                this.extensions = extensions;
            }
        }

        private static GameObject s_Dialog;

        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters) { }

        public static void SetDefaultFilter(string defaultFilter) { }

        /// <summary>Opens the dialog; false while another one is open.</summary>
        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode, bool allowMultiSelection = false,
            string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            if (s_Dialog) return false;
            GameObject dialog = s_Dialog = new GameObject("SimpleFileBrowserCanvas");
            dialog.AddComponent<Canvas>();
            Object.DontDestroyOnLoad(dialog);
            Child(dialog, "Title").AddComponent<TextMeshProUGUI>().text = title;
            var input = Child(dialog, "PathInput").AddComponent<TMP_InputField>();
            input.text = Path.Combine(initialPath ?? "", initialFilename ?? "");
            void Answer(string name, string label, System.Action action)
            {
                GameObject button = Child(dialog, name + "Button");
                Child(button, "Text").AddComponent<TextMeshProUGUI>().text = label;
                button.AddComponent<Button>().onClick.AddListener(() =>
                {
                    Object.Destroy(dialog);
                    s_Dialog = null;
                    action();
                });
            }
            Answer("Select", loadButtonText, () => onSuccess?.Invoke(new[] { input.text }));
            Answer("Cancel", "Cancel", () => onCancel?.Invoke());
            return true;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
