/*
 * Records one ball of a cricket innings as a serializable value: the batters and bowler involved,
 * runs off the bat, extras, any dismissal, and a capture time. Private fields marked for Unity
 * serialization hold the state, and the getters expose it read-only to callers. The computed
 * properties derive wicket status, legality, totals and the bowler's charge from the stored extras
 * type and wicket type, treating negative run values as zero.
 */
using System;
using UnityEngine;

namespace JalriTor.Core.Model
{
    [Serializable]
    public class Delivery
    {
        // ── Backing fields ────────────────────────────────────────────────────────
        [SerializeField] private int        overNumber;
        [SerializeField] private int        ballInOver;
        [SerializeField] private string     strikerId;
        [SerializeField] private string     nonStrikerId;
        [SerializeField] private string     bowlerId;
        [SerializeField] private int        runsOffBat;
        [SerializeField] private ExtrasType extrasType;
        [SerializeField] private int        extrasRuns;
        [SerializeField] private WicketType wicketType;
        [SerializeField] private string     playerOutId;
        [SerializeField] private string     fielderId;
        /// <summary>
        /// Not a constructor parameter; the full constructor stamps it, while the no-arg
        /// constructor leaves it at zero unless deserialization fills it.
        /// </summary>
        [SerializeField] private long       unixMillis;
        /// <summary>
        /// Optional and null by default, as are playerOutId and fielderId.
        /// </summary>
        [SerializeField] private string     replacementBatterId;

        // ── New public properties ─────────────────────────────────────────────
        public string ReplacementBatterId { get { return replacementBatterId; } }

        // ── Public read-only properties ───────────────────────────────────────
        public int        OverNumber   { get { return overNumber; } }
        public int        BallInOver   { get { return ballInOver; } }
        public string     StrikerId    { get { return strikerId; } }
        public string     NonStrikerId { get { return nonStrikerId; } }
        public string     BowlerId     { get { return bowlerId; } }
        public int        RunsOffBat   { get { return runsOffBat; } }
        public ExtrasType ExtrasType   { get { return extrasType; } }
        public int        ExtrasRuns   { get { return extrasRuns; } }
        public WicketType WicketType   { get { return wicketType; } }
        public string     PlayerOutId  { get { return playerOutId; } }
        public string     FielderId    { get { return fielderId; } }
        public long       UnixMillis   { get { return unixMillis; } }

        // ── Computed properties ───────────────────────────────────────────────
        public bool IsWicket
        {
            // Any wicket type other than None counts, whoever is out.
            get { return wicketType != WicketType.None; }
        }

        public bool IsLegalDelivery
        {
            // Only wides and no-balls are excluded, so byes, leg byes and penalty balls still
            // count toward the over.
            get { return extrasType != ExtrasType.Wide && extrasType != ExtrasType.NoBall; }
        }

        public int TotalRunsThisBall
        {
            // Negative runs are clamped here, not in the constructor, so stored values may be
            // negative; runsOffBat 4 and extrasRuns -1 give 4 + 0 = 4.
            get { return Mathf.Max(0, runsOffBat) + Mathf.Max(0, extrasRuns); }
        }

        /// <summary>
        /// Every delivery but a wide is a ball faced by the striker, no-balls included.
        /// </summary>
        public bool CountsAsBallFaced
        {
            get { return extrasType != ExtrasType.Wide; }
        }

        /// <summary>
        /// Byes, leg byes and penalty runs are not charged to the bowler, so those balls give only
        /// the runs off the bat.
        /// </summary>
        public int RunsChargedToBowler
        {
            get
            {
                bool notCharged = extrasType == ExtrasType.Byes || extrasType == ExtrasType.LegByes || extrasType == ExtrasType.Penalty;
                // Byes with runsOffBat 0 and extrasRuns 2 charge 0 of a 2-run total, while a
                // no-ball with runsOffBat 4 and extrasRuns 1 charges all 5.
                return notCharged ? Mathf.Max(0, runsOffBat) : TotalRunsThisBall;
            }
        }

        // ── Constructor ───────────────────────────────────────────────────────
        public Delivery(
            int        overNumber,
            int        ballInOver,
            string     strikerId,
            string     nonStrikerId,
            string     bowlerId,
            int        runsOffBat,
            ExtrasType extrasType,
            int        extrasRuns,
            WicketType wicketType    = WicketType.None,
            string     playerOutId   = null,
            string     fielderId     = null,
            string     replacementBatterId = null)
        {
            this.overNumber   = overNumber;
            this.ballInOver   = ballInOver;
            this.strikerId    = strikerId;
            this.nonStrikerId = nonStrikerId;
            this.bowlerId     = bowlerId;
            this.runsOffBat   = runsOffBat;
            this.extrasType   = extrasType;
            this.extrasRuns   = extrasRuns;
            this.wicketType   = wicketType;
            this.playerOutId  = playerOutId;
            this.fielderId    = fielderId;
            this.replacementBatterId = replacementBatterId;

            // Taken in UTC milliseconds at construction, so it reflects when the object was built;
            // a deserialized instance keeps its stored value because the no-arg constructor does
            // not set it.
            this.unixMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // ── No-arg constructor required by JsonUtility ────────────────────────
        public Delivery() { }
    }
}
