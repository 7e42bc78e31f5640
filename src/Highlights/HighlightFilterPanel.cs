/*
 * Drives the highlight filter controls and reports the chosen filters to a callback as a copy of
 * HighlightFilterState. Initialize must be called first. It stores the library and callback, adds
 * the control listeners once, and fills the dropdowns from the library. It then writes the current
 * state into the controls. Programmatic changes run with _suppressNotify set, so only user edits
 * reach NotifyChanged. NotifyChanged reads the controls back into _state and passes the callback a
 * clone. Picking a sport reloads that sport's event types and clears the event choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.Highlights
{
    public class HighlightFilterPanel : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown sportDropdown;
        [SerializeField] private TMP_Dropdown eventTypeDropdown;
        [SerializeField] private TMP_Dropdown competitionDropdown;
        [SerializeField] private TMP_InputField teamInput;
        [SerializeField] private TMP_InputField playerInput;
        [SerializeField] private Toggle favoritesToggle;
        [SerializeField] private Button clearFiltersButton;

        /// <summary>
        /// The panel's working copy of the filters. Callers only ever receive clones of it, so they
        /// cannot change it.
        /// </summary>
        private HighlightFilterState _state = new HighlightFilterState();
        private Action<HighlightFilterState> _onChanged;
        private HighlightsLibraryService _library;
        /// <summary>
        /// Lets Initialize be called again without adding a second set of listeners to every
        /// control.
        /// </summary>
        private bool _eventsWired;
        /// <summary>
        /// Set while the panel changes its own controls, so handlers triggered by those changes
        /// return without notifying.
        /// </summary>
        private bool _suppressNotify;

        public void Initialize(HighlightsLibraryService library, Action<HighlightFilterState> onChanged)
        {
            _library = library;
            _onChanged = onChanged;

            if (!_eventsWired)
            {
                WireEvents();
                _eventsWired = true;
            }

            // Filling and syncing the controls must not fire the callback; only later user edits
            // should.
            _suppressNotify = true;
            RefreshOptions(_library);
            ApplyStateToUI();
            _suppressNotify = false;
        }

        public void RefreshOptions(HighlightsLibraryService library)
        {
            _library = library;
            if (_library == null)
            {
                return;
            }

            // Saves and restores the flag so a call from Initialize or ClearFilters, which already
            // set it, does not turn notifications back on too early.
            bool wasSuppressed = _suppressNotify;
            _suppressNotify = true;

            // The sport list is filled first. The event types are then loaded for the state's
            // current sport.
            PopulateSportDropdown();
            PopulateEventTypeDropdown(_library, _state.sportType);
            PopulateCompetitionDropdown(_library);

            _suppressNotify = wasSuppressed;
        }

        private void WireEvents()
        {
            if (sportDropdown != null)
            {
                sportDropdown.onValueChanged.AddListener(OnSportChanged);
            }

            if (eventTypeDropdown != null)
            {
                eventTypeDropdown.onValueChanged.AddListener(_ => OnAnyFilterChanged());
            }

            if (competitionDropdown != null)
            {
                competitionDropdown.onValueChanged.AddListener(_ => OnAnyFilterChanged());
            }

            if (teamInput != null)
            {
                teamInput.onValueChanged.AddListener(_ => OnAnyFilterChanged());
            }

            if (playerInput != null)
            {
                playerInput.onValueChanged.AddListener(_ => OnAnyFilterChanged());
            }

            if (favoritesToggle != null)
            {
                favoritesToggle.onValueChanged.AddListener(_ => OnAnyFilterChanged());
            }

            if (clearFiltersButton != null)
            {
                clearFiltersButton.onClick.AddListener(ClearFilters);
            }
        }

        private void PopulateSportDropdown()
        {
            if (sportDropdown == null)
            {
                return;
            }

            sportDropdown.ClearOptions();

            // Index 0 means all sports; the remaining options are the enum values in ascending
            // numeric order, without Unknown.
            List<string> options = new List<string> { "All Sports" };
            foreach (SportType sport in Enum.GetValues(typeof(SportType)))
            {
                if (sport == SportType.Unknown)
                {
                    continue;
                }

                options.Add(sport.ToString());
            }

            sportDropdown.AddOptions(options);

            int selectedIndex = 0;
            if (_state.sportType != SportType.Unknown)
            {
                // The dropdown index is taken straight from the enum's integer value. This only
                // matches the options when Unknown is 0 and the other sports are numbered 1, 2, 3
                // and so on in order. OnSportChanged and ApplyStateToUI use the same mapping.
                selectedIndex = (int)_state.sportType;
            }

            // The clamp keeps the index inside the list; with only "All Sports" present, Count - 1
            // is 0.
            sportDropdown.SetValueWithoutNotify(Mathf.Clamp(selectedIndex, 0, sportDropdown.options.Count - 1));
            sportDropdown.RefreshShownValue();
        }

        private void PopulateEventTypeDropdown(HighlightsLibraryService library, SportType sport)
        {
            if (eventTypeDropdown == null)
            {
                return;
            }

            // The current choice is read before the options are cleared so it can be found again
            // in the new list.
            string selectedValue = _state.eventType;

            eventTypeDropdown.ClearOptions();

            List<string> options = new List<string> { "All Event Types" };
            options.AddRange(library.GetDistinctEventTypes(sport, reload: true));

            eventTypeDropdown.AddOptions(options);

            // If the previous event type is no longer offered, the index falls back to 0, "All
            // Event Types".
            int selectedIndex = FindOptionIndex(eventTypeDropdown, selectedValue);
            eventTypeDropdown.SetValueWithoutNotify(selectedIndex);
            eventTypeDropdown.RefreshShownValue();

            // Writes back the option's own text, so the state matches the list's casing. For
            // example, a stored "six" that matches option "Six" at index 3 becomes "Six"; index 0
            // stores an empty string.
            _state.eventType = selectedIndex > 0 ? eventTypeDropdown.options[selectedIndex].text : string.Empty;
        }

        private void PopulateCompetitionDropdown(HighlightsLibraryService library)
        {
            if (competitionDropdown == null)
            {
                return;
            }

            string selectedValue = _state.competitionName;

            competitionDropdown.ClearOptions();

            List<string> options = new List<string> { "All Competitions" };
            options.AddRange(library.GetDistinctCompetitions(reload: true));

            competitionDropdown.AddOptions(options);

            int selectedIndex = FindOptionIndex(competitionDropdown, selectedValue);
            competitionDropdown.SetValueWithoutNotify(selectedIndex);
            competitionDropdown.RefreshShownValue();

            // Like event types: a competition missing from the refreshed list resets the state to
            // empty, meaning all competitions.
            _state.competitionName = selectedIndex > 0 ? competitionDropdown.options[selectedIndex].text : string.Empty;
        }

        private void ApplyStateToUI()
        {
            bool wasSuppressed = _suppressNotify;
            _suppressNotify = true;

            if (sportDropdown != null)
            {
                // Unknown shows as index 0; other sports use their integer value as the index, as
                // when filling the dropdown.
                int sportIndex = _state.sportType == SportType.Unknown ? 0 : (int)_state.sportType;
                sportDropdown.SetValueWithoutNotify(Mathf.Clamp(sportIndex, 0, sportDropdown.options.Count - 1));
                sportDropdown.RefreshShownValue();
            }

            if (eventTypeDropdown != null)
            {
                int eventIndex = FindOptionIndex(eventTypeDropdown, _state.eventType);
                eventTypeDropdown.SetValueWithoutNotify(eventIndex);
                eventTypeDropdown.RefreshShownValue();
            }

            if (competitionDropdown != null)
            {
                int competitionIndex = FindOptionIndex(competitionDropdown, _state.competitionName);
                competitionDropdown.SetValueWithoutNotify(competitionIndex);
                competitionDropdown.RefreshShownValue();
            }

            if (teamInput != null)
            {
                // Null queries show as an empty field rather than failing.
                teamInput.SetTextWithoutNotify(_state.teamQuery ?? string.Empty);
            }

            if (playerInput != null)
            {
                playerInput.SetTextWithoutNotify(_state.playerQuery ?? string.Empty);
            }

            if (favoritesToggle != null)
            {
                favoritesToggle.SetIsOnWithoutNotify(_state.favoritesOnly);
            }

            _suppressNotify = wasSuppressed;
        }

        private void OnSportChanged(int index)
        {
            if (_suppressNotify)
            {
                return;
            }

            // Index 0 means no sport filter; any other index becomes the SportType with that
            // integer value.
            _state.sportType = index <= 0 ? SportType.Unknown : (SportType)index;
            // Event types depend on the sport, so the old event choice is dropped before the list
            // is rebuilt for the new sport.
            _state.eventType = string.Empty;

            bool wasSuppressed = _suppressNotify;
            _suppressNotify = true;
            PopulateEventTypeDropdown(_library, _state.sportType);
            _suppressNotify = wasSuppressed;

            // NotifyChanged does not read the sport dropdown; the sport reaches the state only
            // here and in ClearFilters.
            NotifyChanged();
        }

        private void OnAnyFilterChanged()
        {
            if (_suppressNotify)
            {
                return;
            }

            NotifyChanged();
        }

        private void NotifyChanged()
        {
            if (_suppressNotify)
            {
                return;
            }

            // Every other filter is read back from the controls on each change. Index 0 of a
            // dropdown becomes an empty string, meaning no filter.
            _state.eventType = eventTypeDropdown != null && eventTypeDropdown.value > 0
                ? eventTypeDropdown.options[eventTypeDropdown.value].text
                : string.Empty;

            _state.competitionName = competitionDropdown != null && competitionDropdown.value > 0
                ? competitionDropdown.options[competitionDropdown.value].text
                : string.Empty;

            _state.teamQuery = teamInput != null ? teamInput.text : string.Empty;
            _state.playerQuery = playerInput != null ? playerInput.text : string.Empty;
            _state.favoritesOnly = favoritesToggle != null && favoritesToggle.isOn;

            // textQuery and sortMode are never set by this panel; they pass through with whatever
            // _state holds.
            _onChanged?.Invoke(CloneState(_state));
        }

        private void ClearFilters()
        {
            // Starts from the defaults: no sport, empty strings and favorites off.
            _state = new HighlightFilterState();

            _suppressNotify = true;
            RefreshOptions(_library);
            ApplyStateToUI();
            _suppressNotify = false;

            // Runs after suppression is lifted, so the cleared filters are reported once.
            NotifyChanged();
        }

        /// <summary>
        /// Case-insensitive and the first match wins. A blank value, a missing dropdown or no match
        /// all give 0, the "All ..." entry.
        /// </summary>
        private static int FindOptionIndex(TMP_Dropdown dropdown, string value)
        {
            if (dropdown == null || string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            for (int i = 0; i < dropdown.options.Count; i++)
            {
                if (string.Equals(dropdown.options[i].text, value, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Copies every field, so the callback gets its own object; the copied strings cannot
        /// change because C# strings are immutable.
        /// </summary>
        private static HighlightFilterState CloneState(HighlightFilterState source)
        {
            return new HighlightFilterState
            {
                sportType = source.sportType,
                eventType = source.eventType,
                competitionName = source.competitionName,
                teamQuery = source.teamQuery,
                playerQuery = source.playerQuery,
                textQuery = source.textQuery,
                favoritesOnly = source.favoritesOnly,
                sortMode = source.sortMode
            };
        }
    }
}
