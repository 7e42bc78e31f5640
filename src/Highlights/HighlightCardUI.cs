/*
 * Shows one highlight record as a clickable card. Bind fills the text fields, using fallback text
 * where values are blank, and starts loading the thumbnail. It also resets the card to unselected
 * and sends clicks to the supplied callback. A thumbnail comes from a local file, loaded at once,
 * or from an http/https address, loaded in a coroutine. The card owns the one texture and sprite
 * it last created and destroys them when a newer thumbnail replaces them or the card is destroyed.
 * The coroutine handle is shared by LoadThumbnail, the coroutine itself and OnDestroy, so
 * rebinding cancels an earlier download.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;

namespace JalriTor.Highlights
{
    public class HighlightCardUI : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private Button button;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Image thumbnailImage;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text subtitleText;
        [SerializeField] private TMP_Text durationText;
        [SerializeField] private TMP_Text sportText;

        [Header("Selection Colors")]
        [SerializeField] private Color normalBackgroundColor = new Color(0.16f, 0.18f, 0.22f, 1f);
        [SerializeField] private Color selectedBackgroundColor = new Color(0.24f, 0.34f, 0.52f, 1f);

        [Header("Optional Placeholder")]
        [SerializeField] private Sprite placeholderThumbnail;

        /// <summary>
        /// The record last passed to Bind; the click handler reads it at click time, so it always
        /// reports the current binding.
        /// </summary>
        private HighlightRecord _record;
        private Action<HighlightRecord> _onSelected;
        /// <summary>
        /// Holds only sprites this card created with Sprite.Create, never the placeholder, so
        /// destroying it never touches a shared asset.
        /// </summary>
        private Sprite _loadedSprite;
        /// <summary>
        /// Non-null only while a remote download is running; the coroutine clears it when it ends,
        /// on every exit path.
        /// </summary>
        private Coroutine _thumbnailCoroutine;
        private bool _isSelected;

        public HighlightRecord Record => _record;

        public void Bind(HighlightRecord record, Action<HighlightRecord> onSelected)
        {
            _record = record;
            _onSelected = onSelected;

            if (titleText != null)
            {
                // A null, empty or whitespace-only title shows the fallback text; the match and
                // event lines below follow the same rule.
                titleText.text = string.IsNullOrWhiteSpace(record.title) ? "Untitled Highlight" : record.title;
            }

            if (subtitleText != null)
            {
                string match = string.IsNullOrWhiteSpace(record.matchTitle) ? "Unknown Match" : record.matchTitle;
                string eventType = string.IsNullOrWhiteSpace(record.eventType) ? "Unknown Event" : record.eventType;
                // The subtitle is two lines, for example "Final\nWicket", and becomes "Unknown
                // Match\nUnknown Event" when both values are blank.
                subtitleText.text = $"{match}\n{eventType}";
            }

            if (durationText != null)
            {
                durationText.text = FormatDuration(record.durationSeconds);
            }

            if (sportText != null)
            {
                // Shows the enum member's name as written in code.
                sportText.text = record.sportType.ToString();
            }

            LoadThumbnail(record);
            // A reused card always starts unselected, whatever state it had before.
            SetSelected(false);

            if (button != null)
            {
                // Clearing first means rebinding a reused card adds one handler instead of
                // stacking one per Bind call.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                    _onSelected?.Invoke(_record);
                });
            }
        }

        public void SetSelected(bool selected)
        {
            _isSelected = selected;

            if (backgroundImage != null)
            {
                backgroundImage.color = _isSelected ? selectedBackgroundColor : normalBackgroundColor;
            }
        }

        private void LoadThumbnail(HighlightRecord record)
        {
            if (thumbnailImage == null)
            {
                return;
            }

            // Stopping the previous download keeps a slow request for an older record from
            // replacing this record's thumbnail later.
            if (_thumbnailCoroutine != null)
            {
                StopCoroutine(_thumbnailCoroutine);
                _thumbnailCoroutine = null;
            }

            // Frees the previous texture and sprite before the placeholder goes in, so rebinding
            // does not leak them.
            CleanupLoadedSprite();
            thumbnailImage.sprite = placeholderThumbnail;

            if (record == null)
            {
                return;
            }

            // A local file path wins over the remote address. If the file path is set but the file
            // is missing, the placeholder stays and the remote address is not tried.
            string path = FirstNonEmpty(record.thumbnailFilePath, record.remoteThumbnailUrl);
            if (!string.IsNullOrWhiteSpace(path))
            {
                // A file-path field holding an http/https address is also downloaded, because the
                // check looks at the string, not the field it came from.
                if (IsRemoteUrl(path))
                {
                    _thumbnailCoroutine = StartCoroutine(LoadRemoteImage(path));
                    return;
                }

                // Local files load synchronously on this call; a missing file leaves the
                // placeholder showing.
                if (File.Exists(path))
                {
                    TryLoadLocalImage(path);
                    if (_loadedSprite != null)
                    {
                        return;
                    }
                }
            }
        }

        private IEnumerator LoadRemoteImage(string url)
        {
            // The using block disposes the request on every exit, including the early yield
            // breaks.
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url))
            {
                yield return req.SendWebRequest();

                // On a network or HTTP failure the warning is logged, the placeholder stays, and
                // the handle is cleared so later code does not try to stop a finished coroutine.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[HighlightCardUI] Failed to load thumbnail: {url} -> {req.error}");
                    _thumbnailCoroutine = null;
                    yield break;
                }

                Texture2D tex = DownloadHandlerTexture.GetContent(req);
                if (tex == null)
                {
                    _thumbnailCoroutine = null;
                    yield break;
                }

                // Releases any sprite still held before this card takes ownership of the
                // downloaded texture.
                CleanupLoadedSprite();
                _loadedSprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f)
                );

                if (thumbnailImage != null)
                {
                    thumbnailImage.sprite = _loadedSprite;
                }
            }

            // Clearing the handle after success matches the early exits, so OnDestroy and the next
            // LoadThumbnail only stop downloads that are still running.
            _thumbnailCoroutine = null;
        }

        private void TryLoadLocalImage(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size only creates the texture; LoadImage resizes it to the decoded
                // image's dimensions.
                Texture2D tex = new Texture2D(2, 2);

                if (tex.LoadImage(bytes))
                {
                    CleanupLoadedSprite();
                    _loadedSprite = Sprite.Create(
                        tex,
                        new Rect(0f, 0f, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f)
                    );

                    if (thumbnailImage != null)
                    {
                        thumbnailImage.sprite = _loadedSprite;
                    }
                }
                else
                {
                    // When the bytes are not a decodable PNG or JPG, the unused texture is
                    // destroyed and the placeholder stays.
                    Destroy(tex);
                }
            }
            catch (Exception ex)
            {
                // File read errors are logged rather than thrown, so a bad thumbnail never stops
                // Bind from finishing.
                Debug.LogWarning($"[HighlightCardUI] Failed to load local thumbnail: {path}\n{ex}");
            }
        }

        private static bool IsRemoteUrl(string value)
        {
            return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetVideoId(HighlightRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(record.sourceVideoId))
            {
                return record.sourceVideoId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(record.youtubeVideoId))
            {
                return record.youtubeVideoId.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first value that is not blank, unchanged and untrimmed, or an empty string.
        /// For example, ("  ", "b") returns "b".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The texture is destroyed before the sprite because destroying a sprite does not free the
        /// texture it was made from.
        /// </summary>
        private void CleanupLoadedSprite()
        {
            if (_loadedSprite != null)
            {
                if (_loadedSprite.texture != null)
                {
                    Destroy(_loadedSprite.texture);
                }

                Destroy(_loadedSprite);
                _loadedSprite = null;
            }
        }

        /// <summary>
        /// Output is minutes and seconds under one hour, otherwise hours, minutes and seconds. For
        /// example, 75 gives "01:15" and 3725 gives "01:02:05".
        /// </summary>
        private string FormatDuration(double seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            return span.TotalHours >= 1.0
                ? span.ToString(@"hh\:mm\:ss")
                : span.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Stops any running download and frees the owned texture and sprite so they do not outlive
        /// the card.
        /// </summary>
        private void OnDestroy()
        {
            if (_thumbnailCoroutine != null)
            {
                StopCoroutine(_thumbnailCoroutine);
            }

            CleanupLoadedSprite();
        }
    }
}
