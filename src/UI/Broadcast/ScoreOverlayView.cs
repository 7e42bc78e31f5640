/*
 * Holds Inspector-assigned references to the images, text fields and ball ticker root of the
 * broadcast score overlay, and has no behaviour of its own. Every field is public so other
 * components can write to the referenced UI.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI.Broadcast
{
    /// <summary>
    /// Reference holder for the broadcast score overlay.
    /// </summary>
    public class ScoreOverlayView : MonoBehaviour
    {
        [Header("Team Flags")]
        public Image leftFlagImage;
        public Image rightFlagImage;

        [Header("Batters")]
        public Image strikerProfileImage;
        public TMP_Text strikerNameText;
        public TMP_Text strikerScoreText;

        public TMP_Text nonStrikerNameText;
        public TMP_Text nonStrikerScoreText;

        public TMP_Text extrasText;

        [Header("Center Score")]
        public TMP_Text matchupText;
        public TMP_Text scoreText;
        public TMP_Text phaseText;
        public TMP_Text oversText;
        public TMP_Text statusText;

        [Header("Bowler")]
        public Image bowlerProfileImage;
        public TMP_Text bowlerNameText;
        public TMP_Text bowlerFiguresText;

        [Header("Bottom Strip")]
        public TMP_Text chaseText;

        [Header("Ball Ticker")]
        public Transform ballTickerRoot;
    }
}
