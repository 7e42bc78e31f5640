/*
 * Lets the user edit a display name and URL for three video sources and choose up to three
 * microphone devices, then saves both. Each time the object is enabled it loads the source config
 * from SourceConfigStore and pads it to three entries. It then fills the text fields, rebuilds the
 * mic dropdowns from Microphone.devices and reselects devices saved in the broadcast settings JSON
 * in PlayerPrefs. Apply ends any active field edit and writes trimmed field values into the loaded
 * data. It then saves that data and the mic choices, notifies the broadcast panel and hides the
 * modal. Close skips saving and only notifies and hides.
 */
using System;
using System.Collections.Generic;
using JalriTor.Video;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JalriTor.Highlights.Remote;

namespace JalriTor.UI.Sources
{
    public class SourceSettingsModalController : MonoBehaviour
    {
        /// <summary>
        /// Always option index 0 in every mic dropdown; AddSelectedMic compares against it
        /// case-insensitively and never saves it.
        /// </summary>
        private const string NoMicOption = "None";

        [Header("Fields")]
        [SerializeField] private TMP_InputField source1NameInput;
        [SerializeField] private TMP_InputField source1UrlInput;

        [SerializeField] private TMP_InputField source2NameInput;
        [SerializeField] private TMP_InputField source2UrlInput;

        [SerializeField] private TMP_InputField source3NameInput;
        [SerializeField] private TMP_InputField source3UrlInput;

        [Header("Mic Inputs (optional)")]
        [SerializeField] private TMP_Dropdown micSourceDropdown1;
        [SerializeField] private TMP_Dropdown micSourceDropdown2;
        [SerializeField] private TMP_Dropdown micSourceDropdown3;

        [Header("Buttons")]
        [SerializeField] private Button applyButton;
        [SerializeField] private Button closeButton;

        [Header("Status")]
        [SerializeField] private TMP_Text statusText;

        [Header("Optional Callback Target")]
        [SerializeField] private Broadcast.BroadcastPanelController broadcastPanelController;

        /// <summary>
        /// Set by LoadIntoFields and written back by ApplyAndClose; only indices 0 to 2 are touched
        /// here, so any further entries pass through unchanged.
        /// </summary>
        private SourceConfigData _data;

        private void Awake()
        {
            // Falls back to a scene search when nothing was assigned; if none is found, both close
            // paths just skip the callback.
            if (broadcastPanelController == null)
                broadcastPanelController = FindFirstObjectByType<Broadcast.BroadcastPanelController>();

            if (applyButton != null)
            {
                // Clearing first leaves exactly one handler per button, which also drops any
                // listeners wired in the inspector.
                applyButton.onClick.RemoveAllListeners();
                applyButton.onClick.AddListener(ApplyAndClose);
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(CloseOnly);
            }
        }

        /// <summary>
        /// Runs every time the modal is shown, so unsaved edits from a previous Close are replaced
        /// by the stored values.
        /// </summary>
        private void OnEnable()
        {
            LoadIntoFields();
        }

        public void LoadIntoFields()
        {
            _data = SourceConfigStore.Load();
            // Must run before the fixed [0], [1], [2] indexing below, which would otherwise throw
            // when fewer than three entries are stored.
            EnsureThreeSources();

            // ?? only replaces null, so a stored empty name is shown as empty rather than as the
            // default.
            if (source1NameInput) source1NameInput.text = _data.sources[0].displayName ?? "Source 1";
            if (source1UrlInput) source1UrlInput.text = _data.sources[0].url ?? "";

            if (source2NameInput) source2NameInput.text = _data.sources[1].displayName ?? "Source 2";
            if (source2UrlInput) source2UrlInput.text = _data.sources[1].url ?? "";

            if (source3NameInput) source3NameInput.text = _data.sources[2].displayName ?? "Source 3";
            if (source3UrlInput) source3UrlInput.text = _data.sources[2].url ?? "";

            PopulateMicDropdowns();
            SetStatus("Source settings loaded.");
        }

        public void ApplyAndClose()
        {
            // Ends editing on a focused field so its text is final before it is read below.
            CommitInputs();

            // Covers ApplyAndClose being called before LoadIntoFields has ever run.
            if (_data == null)
                _data = SourceConfigStore.Load();

            EnsureThreeSources();

            // A missing field writes the default, while a present field writes its trimmed text
            // even when that text is empty.
            _data.sources[0].displayName = source1NameInput ? source1NameInput.text.Trim() : "Source 1";
            _data.sources[0].url = source1UrlInput ? source1UrlInput.text.Trim() : "";

            _data.sources[1].displayName = source2NameInput ? source2NameInput.text.Trim() : "Source 2";
            _data.sources[1].url = source2UrlInput ? source2UrlInput.text.Trim() : "";

            _data.sources[2].displayName = source3NameInput ? source3NameInput.text.Trim() : "Source 3";
            _data.sources[2].url = source3UrlInput ? source3UrlInput.text.Trim() : "";

            SourceConfigStore.Save(_data);
            // Mic choices go to a separate store from the source config.
            SaveSelectedMicDevices();
            SetStatus("Source settings saved.");

            // The panel is notified before the modal deactivates.
            if (broadcastPanelController != null)
                broadcastPanelController.OnSourceSettingsClosed();

            gameObject.SetActive(false);
        }

        private void CommitInputs()
        {
            CommitInput(source1NameInput);
            CommitInput(source1UrlInput);
            CommitInput(source2NameInput);
            CommitInput(source2UrlInput);
            CommitInput(source3NameInput);
            CommitInput(source3UrlInput);
        }

        private static void CommitInput(TMP_InputField input)
        {
            if (input == null)
                return;

            input.ForceLabelUpdate();

            if (input.isFocused)
                input.DeactivateInputField(false);
        }

        public void CloseOnly()
        {
            if (broadcastPanelController != null)
                broadcastPanelController.OnSourceSettingsClosed();

            gameObject.SetActive(false);
        }

        private void PopulateMicDropdowns()
        {
            PopulateMicDropdown(micSourceDropdown1);
            PopulateMicDropdown(micSourceDropdown2);
            PopulateMicDropdown(micSourceDropdown3);

            var settings = LoadBroadcastSettings();
            // Position in the saved list maps to dropdown 1, 2, 3; a missing position selects
            // None.
            var selected = settings != null ? settings.GetPreferredMicDevicesNormalized() : new List<string>();

            ApplyMicSelection(micSourceDropdown1, selected.Count > 0 ? selected[0] : string.Empty);
            ApplyMicSelection(micSourceDropdown2, selected.Count > 1 ? selected[1] : string.Empty);
            ApplyMicSelection(micSourceDropdown3, selected.Count > 2 ? selected[2] : string.Empty);
        }

        private void PopulateMicDropdown(TMP_Dropdown dropdown)
        {
            if (dropdown == null)
                return;

            dropdown.ClearOptions();

            var options = new List<string>();
            options.Add(NoMicOption);

            // Blank names and duplicates are skipped. The dropdown stays interactable only when at
            // least one real device is listed beyond None.
            var devices = Microphone.devices;
            if (devices != null && devices.Length > 0)
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(devices[i]) && !options.Contains(devices[i]))
                        options.Add(devices[i]);
                }
            }

            dropdown.AddOptions(options);
            dropdown.interactable = options.Count > 1;
            dropdown.value = 0;
            dropdown.RefreshShownValue();
        }

        private void ApplyMicSelection(TMP_Dropdown dropdown, string deviceName)
        {
            if (dropdown == null || dropdown.options == null || dropdown.options.Count == 0)
                return;

            // Defaults to None, which is also the result when a saved device is not currently
            // present, because matching is case-insensitive on the option text.
            int targetIndex = 0;

            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                for (int i = 0; i < dropdown.options.Count; i++)
                {
                    if (string.Equals(dropdown.options[i].text, deviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }

            dropdown.value = targetIndex;
            dropdown.RefreshShownValue();
        }

        private void SaveSelectedMicDevices()
        {
            var settings = LoadBroadcastSettings();
            if (settings == null)
                settings = Broadcast.BroadcastSettings.CreateSafeLiveDefault();

            // Collected in dropdown order, skipping None and duplicates, so the list can be
            // shorter than three. For example, None in dropdown 1 and "Mic A" in dropdown 2 saves
            // ["Mic A"], which the next load shows in dropdown 1.
            var values = new List<string>();

            AddSelectedMic(values, micSourceDropdown1);
            AddSelectedMic(values, micSourceDropdown2);
            AddSelectedMic(values, micSourceDropdown3);

            settings.preferredMicDevices = values;
            // The first chosen device is mirrored into the single-device field, or an empty string
            // when none was chosen.
            settings.preferredMicDevice = values.Count > 0 ? values[0] : string.Empty;

            SaveBroadcastSettings(settings);
        }

        private void AddSelectedMic(List<string> values, TMP_Dropdown dropdown)
        {
            if (dropdown == null || dropdown.options == null || dropdown.options.Count == 0)
                return;

            // Clamping keeps an out-of-range value from indexing past the options list.
            string selected = dropdown.options[Mathf.Clamp(dropdown.value, 0, dropdown.options.Count - 1)].text;

            if (string.IsNullOrWhiteSpace(selected))
                return;

            if (string.Equals(selected, NoMicOption, StringComparison.OrdinalIgnoreCase))
                return;

            if (!values.Contains(selected))
                values.Add(selected);
        }

        private Broadcast.BroadcastSettings LoadBroadcastSettings()
        {
            // Broadcast settings are stored as JSON under a fixed PlayerPrefs key; an empty string
            // or JSON that fails to parse yields CreateSafeLiveDefault.
            string json = PlayerPrefs.GetString("JalriTor.BroadcastSettings", "");

            if (!string.IsNullOrWhiteSpace(json))
            {
                Broadcast.BroadcastSettings parsed = JsonHelper.FromJsonOrNull<Broadcast.BroadcastSettings>(json);
                if (parsed != null)
                    return parsed;
            }

            return Broadcast.BroadcastSettings.CreateSafeLiveDefault();
        }

        private void SaveBroadcastSettings(Broadcast.BroadcastSettings settings)
        {
            if (settings == null)
                settings = Broadcast.BroadcastSettings.CreateSafeLiveDefault();

            // PlayerPrefs.Save writes the change to disk immediately instead of waiting for a
            // normal application quit.
            string json = JsonUtility.ToJson(settings);
            PlayerPrefs.SetString("JalriTor.BroadcastSettings", json);
            PlayerPrefs.Save();
        }

        private void EnsureThreeSources()
        {
            while (_data.sources.Count < 3)
            {
                // The numbering follows the count, so two stored entries get a third named "Source
                // 3" with an empty URL.
                int i = _data.sources.Count + 1;
                _data.sources.Add(new SavedSourceEntry
                {
                    displayName = $"Source {i}",
                    url = ""
                });
            }
        }

        private void SetStatus(string msg)
        {
            if (statusText != null)
                statusText.text = msg;
        }
    }
}
