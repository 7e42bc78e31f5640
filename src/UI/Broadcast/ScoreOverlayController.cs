/*
 * Drives a broadcast score overlay for a cricket match. It picks a match id from the active-match
 * service, or from the match context if none is active. It loads that match from the repository
 * and writes score, overs, batter and bowler lines, chase figures and a ticker of the current over
 * into the text and image fields of a ScoreOverlayView. Static events re-run the render: a saved
 * match reloads from the repository, and a recorded ball renders the match object passed in.
 * Between renders, Update pulses the name of the batter on strike, and profile photos are loaded
 * from disk and cached by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalriTor.Core.ClubTeam;
using JalriTor.Core.Model;
using MatchType = JalriTor.Core.Model.MatchType;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.UI.Scoring;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Broadcast
{
    public class ScoreOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in the inspector or, failing that, taken from the same GameObject in Awake;
        /// every render step checks it for null.
        /// </summary>
        [SerializeField]
        private ScoreOverlayView view;

        /// <summary>
        /// Lowest alpha the on-strike batter's name fades to during its pulse; the pulse swings
        /// between this value and 1.
        /// </summary>
        [SerializeField]
        [Range(0.1f, 1f)]
        private float facingTextMinAlpha = 0.35f;

        /// <summary>
        /// Angular speed fed to Mathf.Sin in UpdateFacingTextPulse; at 3.5 one full fade cycle
        /// takes about 2π/3.5 ≈ 1.8 seconds of unscaled time.
        /// </summary>
        [SerializeField]
        private float facingTextPulseSpeed = 3.5f;

        /// <summary>
        /// Gates every Debug.Log and Debug.LogWarning call in this class.
        /// </summary>
        [Header("Debug")]
        [SerializeField]
        private bool debugLogs = true;

        /// <summary>
        /// Loaded sprites keyed by file path, compared without case. Only successful loads are
        /// stored, and nothing in this class removes entries.
        /// </summary>
        private readonly Dictionary<string, Sprite> _profileSpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path last applied to each photo slot, so ApplyProfileImage can skip reloading when the
        /// resolved path has not changed; ClearView resets both to empty.
        /// </summary>
        private string _currentStrikerProfilePath = string.Empty;
        private string _currentBowlerProfilePath = string.Empty;

        /// <summary>
        /// Id of the match the overlay follows; events for other ids are ignored while this is set.
        /// </summary>
        private string _matchId;
        private Match _match;
        /// <summary>
        /// Set once EnsureRuntimeProfileSlots has run with a non-null view, so placeholder images
        /// are created at most once.
        /// </summary>
        private bool _runtimeProfileSlotsReady;
        /// <summary>
        /// Batter ids pinned to the top and bottom rows. They let a batter stay in the same row
        /// while strike rotates, instead of the rows swapping every ball.
        /// </summary>
        private string _topBatterSlotId = string.Empty;
        private string _bottomBatterSlotId = string.Empty;
        /// <summary>
        /// Striker id from the last render; UpdateFacingTextPulse compares it with the row ids to
        /// choose which name pulses.
        /// </summary>
        private string _currentFacingBatterId = string.Empty;

        /// <summary>
        /// Runs before OnEnable, so a view found here, and any placeholder images created for it,
        /// exist before the first render.
        /// </summary>
        private void Awake()
        {
            if (view == null)
            {
                view = GetComponent<ScoreOverlayView>();
            }

            EnsureRuntimeProfileSlots();
        }

        /// <summary>
        /// Resolves and renders first, then subscribes to the static events. OnDisable must
        /// unsubscribe, or the static delegates would keep calling into a disabled or destroyed
        /// component.
        /// </summary>
        private void OnEnable()
        {
            ResolveMatchId();
            LoadMatch();
            Render();

            MatchRepository.OnMatchSaved += HandleMatchSaved;
            ScoringController.OnBallRecorded += HandleBallRecorded;
            ActiveMatchService.OnActiveMatchChanged += HandleActiveMatchChanged;
        }

        private void OnDisable()
        {
            MatchRepository.OnMatchSaved -= HandleMatchSaved;
            ScoringController.OnBallRecorded -= HandleBallRecorded;
            ActiveMatchService.OnActiveMatchChanged -= HandleActiveMatchChanged;
        }

        /// <summary>
        /// Prefers the active match id and falls back to MatchContext.GetLastOrCurrent when that is
        /// null or blank; the result may still be blank, which LoadMatch handles by clearing.
        /// </summary>
        private void ResolveMatchId()
        {
            _matchId = ActiveMatchService.GetActiveMatchId();

            if (string.IsNullOrWhiteSpace(_matchId))
            {
                _matchId = MatchContext.GetLastOrCurrent();
            }

            if (debugLogs)
            {
                Debug.Log($"[Overlay] ResolveMatchId -> '{_matchId}'");
            }
        }

        /// <summary>
        /// A blank id from the event means no active match, so the overlay falls back to the last
        /// or current context match rather than going empty.
        /// </summary>
        private void HandleActiveMatchChanged(string matchId)
        {
            _matchId = string.IsNullOrWhiteSpace(matchId)
                ? MatchContext.GetLastOrCurrent()
                : matchId;

            LoadMatch();
            Render();
        }

        /// <summary>
        /// Runs every frame only to animate the striker name's alpha; the score text itself is
        /// refreshed by the event handlers.
        /// </summary>
        private void Update()
        {
            UpdateFacingTextPulse();
        }

        /// <summary>
        /// Reloads from the repository unless both ids are present and differ. A save with a blank
        /// id, or an overlay with no id yet, therefore always triggers a reload.
        /// </summary>
        private void HandleMatchSaved(string matchId)
        {
            if (string.IsNullOrWhiteSpace(_matchId))
            {
                ResolveMatchId();
            }

            if (debugLogs)
            {
                Debug.Log($"[Overlay] OnMatchSaved savedId='{matchId}' overlayId='{_matchId}'");
            }

            if (!string.IsNullOrWhiteSpace(matchId) &&
                !string.IsNullOrWhiteSpace(_matchId) &&
                matchId != _matchId)
            {
                return;
            }

            LoadMatch();
            Render();
        }

        /// <summary>
        /// Uses the match object passed by the scoring controller directly, with no repository
        /// round trip. It is skipped only when the overlay already has an id that differs from this
        /// match's id.
        /// </summary>
        private void HandleBallRecorded(Match match, Innings innings, Delivery delivery)
        {
            if (match == null) return;

            if (string.IsNullOrWhiteSpace(_matchId))
            {
                ResolveMatchId();
            }

            if (debugLogs)
            {
                Debug.Log($"[Overlay] OnBallRecorded liveMatchId='{match.MatchId}' overlayId='{_matchId}'");
            }

            if (!string.IsNullOrWhiteSpace(_matchId) &&
                match.MatchId != _matchId)
            {
                return;
            }

            _match = match;
            Render();
        }

        /// <summary>
        /// On a blank id the match is nulled, so the next Render clears the view. TryResumeMatch
        /// writes _match through its out parameter whether or not it reports success.
        /// </summary>
        private void LoadMatch()
        {
            if (string.IsNullOrWhiteSpace(_matchId))
            {
                ResolveMatchId();
            }

            if (string.IsNullOrWhiteSpace(_matchId))
            {
                if (debugLogs)
                {
                    Debug.LogWarning("[Overlay] No match id resolved.");
                }

                _match = null;
                return;
            }

            bool ok = MatchRepository.TryResumeMatch(_matchId, out _match);

            if (debugLogs)
            {
                Debug.Log($"[Overlay] LoadMatch id='{_matchId}' ok={ok} matchNull={_match == null}");
            }
        }

        /// <summary>
        /// Derives every figure from the current innings' delivery list on each call rather than
        /// from stored totals, then pushes the strings into the view. A missing match or innings
        /// clears everything instead.
        /// </summary>
        private void Render()
        {
            if (view == null)
            {
                if (debugLogs)
                {
                    Debug.LogWarning("[Overlay] View is null.");
                }
                return;
            }

            if (_match == null || _match.CurrentInnings == null)
            {
                if (debugLogs)
                {
                    Debug.LogWarning("[Overlay] Match or CurrentInnings is null. Clearing view.");
                }

                ClearView();
                return;
            }

            Innings inn = _match.CurrentInnings;

            Team battingTeam = _match.GetTeamById(inn.BattingTeamId);

            Team bowlingTeam = _match.GetTeamById(inn.BowlingTeamId);

            // Legal balls drive the overs display: 14 legal balls give 14 / 6 = 2 overs and 14 % 6
            // = 2 balls, shown as "2.2 OVER".
            int legalBalls =
                inn.Deliveries?.Count(d => d != null && d.IsLegalDelivery) ?? 0;

            int overs = legalBalls / 6;
            int balls = legalBalls % 6;

            int totalRuns =
                inn.Deliveries?
                    .Where(d => d != null)
                    .Sum(d => d.TotalRunsThisBall) ?? 0;

            // Retired hurt is recorded as a wicket on the delivery but does not add to the wickets
            // in the score.
            int wickets =
                inn.Deliveries?.Count(d =>
                    d != null &&
                    d.IsWicket &&
                    d.WicketType != WicketType.RetiredHurt) ?? 0;

            int extras =
                inn.Deliveries?
                    .Where(d => d != null)
                    .Sum(d => d.ExtrasRuns) ?? 0;

            string battingName = battingTeam != null ? battingTeam.DisplayName : "Batting";
            string bowlingName = bowlingTeam != null ? bowlingTeam.DisplayName : "Bowling";

            string battingAbbr = GetTeamAbbreviation(battingName);
            string bowlingAbbr = GetTeamAbbreviation(bowlingName);
            // Must run before the row names and figures are read, since it may reassign the top
            // and bottom slot ids for this innings.
            MaintainBatterSlots(inn);

            string topBatterName = ResolveName(battingTeam, _topBatterSlotId);
            string bottomBatterName = ResolveName(battingTeam, _bottomBatterSlotId);
            var topBatterFigures = GetBatterLine(inn, _topBatterSlotId);
            var bottomBatterFigures = GetBatterLine(inn, _bottomBatterSlotId);

            // The bowler's name is looked up in the bowling team's roster; an unknown or blank
            // CurrentBowlerId shows "-".
            string bowlerName = ResolveName(
                bowlingTeam,
                inn.CurrentBowlerId);

            var bowlerLine = GetBowlerLine(inn, inn.CurrentBowlerId);

            // Each SafeSet skips view fields that are not assigned, so an overlay prefab may leave
            // any of these texts out.
            SafeSet(view.matchupText, $"{battingAbbr} Vs {bowlingAbbr}");
            SafeSet(view.scoreText, $"{totalRuns}-{wickets}");
            SafeSet(view.phaseText, GetPhaseText(_match, overs, balls));
            SafeSet(view.oversText, $"{overs}.{balls} OVER");
            SafeSet(view.statusText, "");
            SafeSet(view.extrasText, $"EXTRAS {extras}");
            SafeSet(view.strikerNameText, FormatPlayerName(topBatterName));
            SafeSet(view.strikerScoreText, $"{topBatterFigures.Item1} ({topBatterFigures.Item2})");
            SafeSet(view.nonStrikerNameText, FormatPlayerName(bottomBatterName));
            SafeSet(view.nonStrikerScoreText, $"{bottomBatterFigures.Item1} ({bottomBatterFigures.Item2})");
            // Only the name texts pulse; the score texts are forced back to full alpha so a
            // previous pulse value cannot linger on them.
            _currentFacingBatterId = inn.StrikerId ?? string.Empty;
            UpdateFacingTextPulse();
            SetTextAlpha(view.strikerScoreText, 1f);
            SetTextAlpha(view.nonStrikerScoreText, 1f);
            SafeSet(view.bowlerNameText, FormatPlayerName(bowlerName));
            // Shows the bowler figures as runs-wickets, then overs.balls; for example 5 legal
            // balls, 12 runs and 1 wicket give "12-1   0.5".
            SafeSet(view.bowlerFiguresText,
                $"{bowlerLine.Item3}-{bowlerLine.Item4}   {bowlerLine.Item1}.{bowlerLine.Item2}");
            // Photo lookup uses the roster Name when a team exists, falling back to the display
            // label. The batter photo is the top-row batter's, matching the name beside it.
            UpdateProfileImages(
                battingTeam?.Name ?? battingName,
                topBatterName,
                bowlingTeam?.Name ?? bowlingName,
                bowlerName);

            // Chase figures appear only in a limited-overs match whose second innings (index 1) is
            // in play. Example: target 150 in 20 overs after 45 legal balls and 90 runs gives
            // ballsLeft 75, need 60, RRR 60 × 6 / 75 = 4.80.
            if (_match.MatchType == MatchType.Limited &&
                _match.Innings != null &&
                _match.Innings.Count >= 2 &&
                _match.CurrentInningsIndex == 1)
            {
                int target = _match.TargetRuns;
                int ballsLimit = _match.LimitedOvers * 6;
                int ballsLeft = Mathf.Max(0, ballsLimit - legalBalls);
                int need = Mathf.Max(0, target - totalRuns);
                // With no balls left the rate is shown as 0 instead of dividing by zero.
                float rrr = ballsLeft > 0 ? (need * 6f) / ballsLeft : 0f;

                SafeSet(view.chaseText, $"TARGET {target}   NEED {need} FROM {ballsLeft}   RRR {rrr:0.00}");
            }
            else
            {
                SafeSet(view.chaseText, "");
            }

            RenderBallTicker(inn);

            if (debugLogs)
            {
                Debug.Log(
                    $"[Overlay] Render ok -> score {totalRuns}-{wickets}, overs {overs}.{balls}, deliveries {inn.Deliveries?.Count ?? 0}");
            }
        }

        /// <summary>
        /// Resets the batter row ids too, so the next valid render re-pins rows from the innings'
        /// starting batters.
        /// </summary>
        private void ClearView()
        {
            SafeSet(view.matchupText, "");
            SafeSet(view.scoreText, "");
            SafeSet(view.phaseText, "");
            SafeSet(view.oversText, "");
            SafeSet(view.statusText, "");
            SafeSet(view.extrasText, "");
            SafeSet(view.strikerNameText, "");
            SafeSet(view.strikerScoreText, "");
            SafeSet(view.nonStrikerNameText, "");
            SafeSet(view.nonStrikerScoreText, "");
            _topBatterSlotId = string.Empty;
            _bottomBatterSlotId = string.Empty;
            _currentFacingBatterId = string.Empty;
            SetTextAlpha(view.strikerNameText, 1f);
            SetTextAlpha(view.strikerScoreText, 1f);
            SetTextAlpha(view.nonStrikerNameText, 1f);
            SetTextAlpha(view.nonStrikerScoreText, 1f);
            SafeSet(view.bowlerNameText, "");
            SafeSet(view.bowlerFiguresText, "");
            SafeSet(view.chaseText, "");
            ClearProfileImage(view.strikerProfileImage, ref _currentStrikerProfilePath);
            ClearProfileImage(view.bowlerProfileImage, ref _currentBowlerProfilePath);
            ClearBallTicker();
        }

        /// <summary>
        /// Makes sure image slots exist, sets the batter and bowler photos, then re-places the
        /// slots beside their name texts, which may have moved since the texts changed.
        /// </summary>
        private void UpdateProfileImages(string battingTeamName, string strikerName, string bowlingTeamName, string bowlerName)
        {
            EnsureRuntimeProfileSlots();

            string strikerProfilePath = ResolveProfileImagePath(battingTeamName, strikerName);
            ApplyProfileImage(view != null ? view.strikerProfileImage : null, strikerProfilePath, ref _currentStrikerProfilePath);

            string bowlerProfilePath = ResolveProfileImagePath(bowlingTeamName, bowlerName);
            ApplyProfileImage(view != null ? view.bowlerProfileImage : null, bowlerProfilePath, ref _currentBowlerProfilePath);
            PositionRuntimeProfileSlots();
        }

        /// <summary>
        /// Creates an Image under the view for any photo slot left unassigned in the inspector;
        /// without one, ApplyProfileImage would have nowhere to show the photo.
        /// </summary>
        private void EnsureRuntimeProfileSlots()
        {
            if (_runtimeProfileSlotsReady || view == null)
            {
                return;
            }

            if (view.strikerProfileImage == null)
            {
                view.strikerProfileImage = CreateRuntimeProfileImage("RuntimeStrikerProfile");
            }

            if (view.bowlerProfileImage == null)
            {
                view.bowlerProfileImage = CreateRuntimeProfileImage("RuntimeBowlerProfile");
            }

            _runtimeProfileSlotsReady = true;
            PositionRuntimeProfileSlots();
        }

        /// <summary>
        /// The new object copies this GameObject's layer and is parented to the view without
        /// keeping world position, so it lays out in the view's own space. It starts disabled until
        /// a sprite is loaded.
        /// </summary>
        private Image CreateRuntimeProfileImage(string objectName)
        {
            GameObject go = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            go.layer = gameObject.layer;
            go.transform.SetParent(view.transform, false);

            RectTransform rt = go.GetComponent<RectTransform>();
            // Centre anchors and pivot make anchoredPosition an offset from the view's centre,
            // which is the space PositionRuntimeProfileImage computes in.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(30f, 30f);

            Image image = go.GetComponent<Image>();
            image.preserveAspect = true;
            image.enabled = false;
            image.color = Color.white;
            return image;
        }

        private void PositionRuntimeProfileSlots()
        {
            if (view == null)
            {
                return;
            }

            // The batter photo is 30 units square and the bowler photo 24, each with a 6-unit gap
            // before its name text.
            PositionRuntimeProfileImage(view.strikerProfileImage, view.strikerNameText, 30f, 6f);
            PositionRuntimeProfileImage(view.bowlerProfileImage, view.bowlerNameText, 24f, 6f);
        }

        /// <summary>
        /// Places the image just left of the text's left edge, vertically centred on it. Only
        /// images parented directly to the view are moved, so an image placed elsewhere in the
        /// inspector keeps its own layout.
        /// </summary>
        private void PositionRuntimeProfileImage(Image image, TMP_Text targetText, float size, float gap)
        {
            if (image == null || targetText == null)
            {
                return;
            }

            RectTransform parentRect = view.transform as RectTransform;
            RectTransform textRect = targetText.transform as RectTransform;
            if (parentRect == null || textRect == null)
            {
                return;
            }

            if (image.transform.parent != view.transform)
            {
                return;
            }

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so averaging
            // the first two gives the midpoint of the left edge.
            Vector3[] corners = new Vector3[4];
            textRect.GetWorldCorners(corners);
            Vector3 leftCenterWorld = (corners[0] + corners[1]) * 0.5f;

            Vector2 localPoint;
            // A null camera maps world to screen and back as for a screen-space overlay canvas.
            // The result is a point in the view's local space.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect,
                RectTransformUtility.WorldToScreenPoint(null, leftCenterWorld),
                null,
                out localPoint);

            RectTransform imageRect = image.rectTransform;
            imageRect.sizeDelta = new Vector2(size, size);
            // Shifts left by half the image size plus the gap so the image's right edge sits the
            // gap away from the text; a left edge at local x = -100 with size 30 and gap 6 puts
            // the centre at -121.
            imageRect.anchoredPosition = new Vector2(localPoint.x - (size * 0.5f) - gap, localPoint.y);
        }

        /// <summary>
        /// A null path is treated as empty. The target is hidden before any load, so a missing or
        /// unreadable file leaves the slot hidden rather than showing the previous player's photo.
        /// </summary>
        private void ApplyProfileImage(Image target, string imagePath, ref string currentPath)
        {
            if (target == null)
            {
                return;
            }

            // Same path as last time, ignoring case, means the sprite already shown is still
            // right.
            if (string.Equals(currentPath, imagePath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            currentPath = imagePath ?? string.Empty;
            target.sprite = null;
            target.enabled = false;

            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return;
            }

            Sprite cachedSprite;
            // Failed loads are not cached, so they are tried again the next time this path becomes
            // the resolved one.
            if (!_profileSpriteCache.TryGetValue(imagePath, out cachedSprite))
            {
                cachedSprite = LoadSpriteFromPath(imagePath);
                if (cachedSprite != null)
                {
                    _profileSpriteCache[imagePath] = cachedSprite;
                }
            }

            if (cachedSprite == null)
            {
                return;
            }

            target.sprite = cachedSprite;
            target.enabled = true;
        }

        /// <summary>
        /// Clears the remembered path even when the image is missing, so a later ApplyProfileImage
        /// will not skip the load.
        /// </summary>
        private void ClearProfileImage(Image target, ref string currentPath)
        {
            currentPath = string.Empty;
            if (target == null)
            {
                return;
            }

            target.sprite = null;
            target.enabled = false;
        }

        /// <summary>
        /// Reads an image file from the local file system into a new texture and wraps it in a
        /// sprite with a centre pivot. It returns null for a blank path, a missing or empty file,
        /// bytes LoadImage cannot decode, or any exception.
        /// </summary>
        private static Sprite LoadSpriteFromPath(string imagePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                {
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(imagePath);
                if (bytes == null || bytes.Length == 0)
                {
                    return null;
                }

                // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                return Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks the player up by name in the club team database and returns the trimmed profile
        /// image path or URL string, or empty when none is found. The database is loaded on every
        /// call.
        /// </summary>
        private static string ResolveProfileImagePath(string teamName, string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
            {
                return string.Empty;
            }

            ClubTeamDatabase db = ClubTeamRepository.LoadDatabase();
            if (db == null)
            {
                return string.Empty;
            }

            string normalizedTeamName = Safe(teamName);
            string normalizedPlayerName = Safe(playerName);

            // A blank team name puts every active team into the candidate list.
            List<TeamRecord> candidateTeams = db.teams
                .Where(t => t != null && t.isActive)
                .Where(t => string.IsNullOrWhiteSpace(normalizedTeamName) ||
                            string.Equals(Safe(t.name), normalizedTeamName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A matched player with a blank image path does not end the search; later candidate
            // teams, and then the name-only fallback, are still tried.
            foreach (TeamRecord team in candidateTeams)
            {
                PlayerRecord player = db.players.FirstOrDefault(p =>
                    p != null &&
                    p.isActive &&
                    string.Equals(p.teamId, team.id, StringComparison.OrdinalIgnoreCase) &&
                    PlayerNameMatches(p, normalizedPlayerName));

                if (player != null && !string.IsNullOrWhiteSpace(player.profileImageUrl))
                {
                    return player.profileImageUrl.Trim();
                }
            }

            // The fallback ignores team membership, so a same-named active player on another team
            // can supply the photo.
            PlayerRecord fallback = db.players.FirstOrDefault(p =>
                p != null &&
                p.isActive &&
                PlayerNameMatches(p, normalizedPlayerName));

            return fallback == null ? string.Empty : Safe(fallback.profileImageUrl);
        }

        /// <summary>
        /// Matches on the resolved display name first, then on "first last", both trimmed and
        /// compared without case.
        /// </summary>
        private static bool PlayerNameMatches(PlayerRecord player, string playerName)
        {
            if (player == null || string.IsNullOrWhiteSpace(playerName))
            {
                return false;
            }

            if (string.Equals(Safe(player.GetResolvedDisplayName()), playerName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string fullName = Safe(player.firstName + " " + player.lastName);
            return string.Equals(fullName, playerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears every slot, then fills up to six from the current over. Slots past the balls
        /// bowled keep the faint empty look and stay active, so the ticker keeps its full width.
        /// </summary>
        private void RenderBallTicker(Innings inn)
        {
            if (view == null || view.ballTickerRoot == null)
            {
                return;
            }

            ClearBallTicker();

            if (inn == null || inn.Deliveries == null || inn.Deliveries.Count == 0)
            {
                return;
            }

            // Only balls by the current bowler in the latest over are shown, so the ticker is
            // empty when no current bowler is set.
            List<Delivery> currentOverLive = GetCurrentOverDeliveries(inn, inn.CurrentBowlerId);

            // Uses at most six child slots even if the root has more; any extra children keep the
            // cleared state from ClearBallTicker.
            int maxSlots = Mathf.Min(view.ballTickerRoot.childCount, 6);

            for (int i = 0; i < maxSlots; i++)
            {
                Transform slot = view.ballTickerRoot.GetChild(i);
                TMP_Text txt = slot.GetComponentInChildren<TMP_Text>(true);
                Image fill = FindTickerFill(slot);

                if (i < currentOverLive.Count)
                {
                    Color fillColor;
                    Color textColor;
                    string display = GetBallDisplay(currentOverLive[i], out fillColor, out textColor);

                    if (txt != null)
                    {
                        txt.text = display;
                        txt.color = textColor;
                    }

                    if (fill != null)
                    {
                        fill.color = fillColor;
                    }

                    slot.gameObject.SetActive(true);
                }
                else
                {
                    if (txt != null)
                    {
                        txt.text = "";
                        txt.color = Color.white;
                    }

                    if (fill != null)
                    {
                        fill.color = new Color(1f, 1f, 1f, 0.15f);
                    }

                    slot.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Resets text and fill on every child without changing whether each is active.
        /// </summary>
        private void ClearBallTicker()
        {
            if (view == null || view.ballTickerRoot == null)
            {
                return;
            }

            for (int i = 0; i < view.ballTickerRoot.childCount; i++)
            {
                Transform slot = view.ballTickerRoot.GetChild(i);
                TMP_Text txt = slot.GetComponentInChildren<TMP_Text>(true);
                Image fill = FindTickerFill(slot);

                if (txt != null)
                {
                    txt.text = "";
                    txt.color = Color.white;
                }

                if (fill != null)
                {
                    fill.color = new Color(1f, 1f, 1f, 0.15f);
                }
            }
        }

        /// <summary>
        /// Prefers the first Image below the slot over one on the slot itself, because
        /// GetComponentsInChildren also returns the slot's own components. The slot's own Image is
        /// the fallback.
        /// </summary>
        private static Image FindTickerFill(Transform ballItem)
        {
            if (ballItem == null)
            {
                return null;
            }

            Image[] images = ballItem.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null)
                {
                    continue;
                }

                if (image.transform == ballItem)
                {
                    continue;
                }

                return image;
            }

            return ballItem.GetComponent<Image>();
        }

        /// <summary>
        /// Takes the over number from the last non-null delivery, then collects that over's
        /// deliveries by the given bowler in list order, ignoring case in the bowler id. Only the
        /// first six are kept, so in an over with a wide and six legal balls the seventh ball is
        /// not shown.
        /// </summary>
        private static List<Delivery> GetCurrentOverDeliveries(Innings inn, string currentBowlerId)
        {
            List<Delivery> balls = new List<Delivery>();

            if (inn == null || inn.Deliveries == null || inn.Deliveries.Count == 0)
            {
                return balls;
            }

            if (string.IsNullOrWhiteSpace(currentBowlerId))
            {
                return balls;
            }

            int currentOver = -1;

            for (int i = inn.Deliveries.Count - 1; i >= 0; i--)
            {
                Delivery delivery = inn.Deliveries[i];
                if (delivery == null)
                {
                    continue;
                }

                currentOver = delivery.OverNumber;
                break;
            }

            if (currentOver < 0)
            {
                return balls;
            }

            for (int i = 0; i < inn.Deliveries.Count; i++)
            {
                Delivery delivery = inn.Deliveries[i];
                if (delivery == null)
                {
                    continue;
                }

                if (delivery.OverNumber != currentOver)
                {
                    continue;
                }

                if (!string.Equals(delivery.BowlerId, currentBowlerId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                balls.Add(delivery);
            }

            return balls.Take(6).ToList();
        }
        /// <summary>
        /// Checks run in a fixed order: wicket, no-ball, wide, byes, leg byes, then runs off the
        /// bat. A wicket on a no-ball therefore shows "W", and a no-ball with 4 off the bat shows
        /// "NB+4".
        /// </summary>
        private static string GetBallDisplay(Delivery d, out Color fillColor, out Color textColor)
        {
            fillColor = Color.white;
            textColor = Color.black;

            if (d == null)
            {
                fillColor = new Color(1f, 1f, 1f, 0.15f);
                textColor = Color.white;
                return "";
            }

            if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
            {
                fillColor = new Color(0.75f, 0.10f, 0.10f, 1f);
                textColor = Color.white;
                return "W";
            }

            if (d.ExtrasType == ExtrasType.NoBall)
            {
                fillColor = new Color(0.95f, 0.75f, 0.15f, 1f);
                textColor = Color.black;

                if (d.RunsOffBat <= 0)
                {
                    return "NB";
                }

                return $"NB+{d.RunsOffBat}";
            }

            if (d.ExtrasType == ExtrasType.Wide)
            {
                fillColor = new Color(0.95f, 0.75f, 0.15f, 1f);
                textColor = Color.black;

                // A wide worth one extra shows "WD"; three extras show "WD3".
                if (d.ExtrasRuns <= 1)
                {
                    return "WD";
                }

                return $"WD{d.ExtrasRuns}";
            }

            if (d.ExtrasType == ExtrasType.Byes)
            {
                fillColor = new Color(0.82f, 0.82f, 0.82f, 1f); // light grey
                textColor = Color.black;

                if (d.ExtrasRuns <= 0)
                {
                    return "B";
                }

                return $"B{d.ExtrasRuns}";
            }
            if (d.ExtrasType == ExtrasType.LegByes)
            {
                fillColor = new Color(0.82f, 0.82f, 0.82f, 1f); // light grey
                textColor = Color.black;

                if (d.ExtrasRuns <= 0)
                {
                    return "LB";
                }

                return $"LB{d.ExtrasRuns}";
            }

            // Negative runs off the bat are shown as 0; a dot ball shows "0" with the default
            // fill.
            int runs = Mathf.Max(0, d.RunsOffBat);

            if (runs == 4)
            {
                fillColor = new Color(0.20f, 0.60f, 1.00f, 1f);
                textColor = Color.white;
                return "4";
            }

            if (runs == 6)
            {
                fillColor = new Color(0.50f, 0.20f, 0.80f, 1f);
                textColor = Color.white;
                return "6";
            }

            return runs.ToString();
        }

        /// <summary>
        /// Returns (runs, balls faced) for one batter, counting every delivery where that id was on
        /// strike; the id is compared with ordinal equality.
        /// </summary>
        private static (int, int) GetBatterLine(Innings inn, string batterId)
        {
            if (inn == null || string.IsNullOrWhiteSpace(batterId) || inn.Deliveries == null)
            {
                return (0, 0);
            }

            int runs = 0;
            int balls = 0;

            foreach (Delivery d in inn.Deliveries)
            {
                if (d == null) continue;
                if (d.StrikerId != batterId) continue;

                // Batter runs count only runs off the bat. Balls faced exclude wides but include
                // no-balls, although both fail IsLegalDelivery.
                runs += Mathf.Max(0, d.RunsOffBat);

                if (d.CountsAsBallFaced)
                {
                    balls++;
                }
            }

            return (runs, balls);
        }

        /// <summary>
        /// Returns (overs, balls, runs, wickets) for one bowler over the whole innings, from the
        /// bowler's own deliveries only. Overs come from legal balls, so 13 legal balls give 2
        /// overs and 1 ball.
        /// </summary>
        private static (int, int, int, int) GetBowlerLine(Innings inn, string bowlerId)
        {
            if (inn == null || string.IsNullOrWhiteSpace(bowlerId) || inn.Deliveries == null)
            {
                return (0, 0, 0, 0);
            }

            int legalBalls = 0;
            int runs = 0;
            int wickets = 0;

            foreach (Delivery d in inn.Deliveries)
            {
                if (d == null) continue;
                if (d.BowlerId != bowlerId) continue;

                runs += d.RunsChargedToBowler;

                if (d.IsLegalDelivery)
                {
                    legalBalls++;
                }

                // Run outs and retired hurt are not credited to the bowler. Runs conceded use
                // RunsChargedToBowler, which leaves out byes, leg byes and penalty runs.
                if (d.IsWicket && d.WicketType != WicketType.RunOut && d.WicketType != WicketType.RetiredHurt)
                {
                    wickets++;
                }
            }

            int overs = legalBalls / 6;
            int balls = legalBalls % 6;

            return (overs, balls, runs, wickets);
        }

        /// <summary>
        /// Returns "-" when the team, id or player is missing, so callers always get printable
        /// text.
        /// </summary>
        private static string ResolveName(Team team, string playerId)
        {
            if (team == null || string.IsNullOrWhiteSpace(playerId))
                return "-";

            Player p = team.Players?.FirstOrDefault(x => x.Id == playerId);
            return p == null ? "-" : p.Name;
        }

        /// <summary>
        /// Builds a short team code. Letters and spaces are kept; names of two to four words give
        /// their initials ("Royal Strikers" → "RS"); otherwise the first three kept characters are
        /// uppercased ("Kings" → "KIN").
        /// </summary>
        private static string GetTeamAbbreviation(string teamName)
        {
            if (string.IsNullOrWhiteSpace(teamName))
            {
                return "---";
            }

            string cleaned = new string(teamName
                .Where(c => char.IsLetter(c) || char.IsWhiteSpace(c))
                .ToArray())
                .Trim();

            // A name with no letters, such as "123", falls back to its first three raw characters,
            // or to the whole name when it is shorter than three characters.
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                if (teamName.Length < 3)
                {
                    return teamName.ToUpperInvariant();
                }

                return teamName.Substring(0, 3).ToUpperInvariant();
            }

            string[] words = cleaned.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length >= 2)
            {
                string initials = string.Concat(words.Select(w => char.ToUpperInvariant(w[0])));
                if (initials.Length >= 2 && initials.Length <= 4)
                {
                    return initials;
                }
            }

            // A name of five or more words fails the initials length check and lands here: "A B C
            // D E" gives "A B".
            if (cleaned.Length < 3)
            {
                return cleaned.ToUpperInvariant();
            }

            return cleaned.Substring(0, 3).ToUpperInvariant();
        }

        private static string FormatPlayerName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return "-";
            }

            return fullName.ToUpperInvariant();
        }

        /// <summary>
        /// Keeps each batter in a fixed row while strike changes. A row is re-pinned only when its
        /// batter is no longer at the crease. With A on top and B below, A out and C on strike
        /// gives top C, bottom B.
        /// </summary>
        private void MaintainBatterSlots(Innings inn)
        {
            if (inn == null)
            {
                return;
            }

            // Blank slots are seeded from the innings' starting pair, falling back to the current
            // pair.
            if (string.IsNullOrWhiteSpace(_topBatterSlotId))
            {
                _topBatterSlotId = FirstNonEmpty(inn.InitialStrikerId, inn.StrikerId);
            }

            if (string.IsNullOrWhiteSpace(_bottomBatterSlotId))
            {
                _bottomBatterSlotId = FirstNonEmpty(inn.InitialNonStrikerId, inn.NonStrikerId);
            }

            bool topOccupied = SameId(_topBatterSlotId, inn.StrikerId) || SameId(_topBatterSlotId, inn.NonStrikerId);
            bool bottomOccupied = SameId(_bottomBatterSlotId, inn.StrikerId) || SameId(_bottomBatterSlotId, inn.NonStrikerId);

            // Only the top batter is still in, so the bottom row takes whichever of striker and
            // non-striker is not the top batter.
            if (topOccupied && !bottomOccupied)
            {
                _bottomBatterSlotId = SameId(_topBatterSlotId, inn.StrikerId) ? inn.NonStrikerId : inn.StrikerId;
                return;
            }

            if (!topOccupied && bottomOccupied)
            {
                _topBatterSlotId = SameId(_bottomBatterSlotId, inn.StrikerId) ? inn.NonStrikerId : inn.StrikerId;
                return;
            }

            // Neither pinned batter is in, as when a new innings starts, so both rows reset to
            // striker on top and non-striker below.
            if (!topOccupied && !bottomOccupied)
            {
                _topBatterSlotId = inn.StrikerId;
                _bottomBatterSlotId = inn.NonStrikerId;
            }
        }

        /// <summary>
        /// Pulses only the row whose pinned batter is on strike; the other name stays at full
        /// alpha. Unscaled time keeps the pulse moving while Time.timeScale is 0.
        /// </summary>
        private void UpdateFacingTextPulse()
        {
            if (view == null)
            {
                return;
            }

            // Sine output of -1..1 is mapped to 0..1, so the alpha swings between
            // facingTextMinAlpha and 1.
            float pulse = (Mathf.Sin(Time.unscaledTime * facingTextPulseSpeed) + 1f) * 0.5f;
            float facingAlpha = Mathf.Lerp(facingTextMinAlpha, 1f, pulse);

            SetTextAlpha(view.strikerNameText, SameId(_topBatterSlotId, _currentFacingBatterId) ? facingAlpha : 1f);
            SetTextAlpha(view.nonStrikerNameText, SameId(_bottomBatterSlotId, _currentFacingBatterId) ? facingAlpha : 1f);
        }

        /// <summary>
        /// Case-sensitive, and blank ids never match, so an empty slot is never treated as the
        /// striker.
        /// </summary>
        private static bool SameId(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) &&
                   !string.IsNullOrWhiteSpace(b) &&
                   string.Equals(a, b, StringComparison.Ordinal);
        }

        private static string FirstNonEmpty(params string[] values)
        {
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
        /// Returns "P1" only in a limited-overs match before 10 overs; 9 overs 5 balls gives 9.5
        /// and shows "P1", 10 overs exactly shows nothing.
        /// </summary>
        private static string GetPhaseText(Match match, int overs, int balls)
        {
            if (match == null || match.MatchType != MatchType.Limited)
            {
                return "";
            }

            float oversDecimal = overs + (balls / 10f);

            if (oversDecimal < 10f)
            {
                return "P1";
            }

            return "";
        }

        private static void SafeSet(TMP_Text t, string s)
        {
            if (t != null)
                t.text = s ?? "";
        }

        /// <summary>
        /// Changes only the alpha, clamped to 0..1, and keeps the text's RGB colour as set
        /// elsewhere.
        /// </summary>
        private static void SetTextAlpha(TMP_Text text, float alpha)
        {
            if (text == null)
            {
                return;
            }

            Color color = text.color;
            color.a = Mathf.Clamp01(alpha);
            text.color = color;
        }

        /// <summary>
        /// Treats null and whitespace-only strings as empty and trims the rest, so name and team
        /// comparisons ignore surrounding spaces.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
