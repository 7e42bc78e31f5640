/*
 * Holds one innings: which team bats and which bowls, the ordered list of deliveries, the current
 * striker, non-striker and bowler, and the opening trio recorded before play starts. SetOpeners
 * and SetBowler update the current players and, while no delivery exists, also the initial ones.
 * AddDelivery appends balls without changing who is on strike, so rotation is left to the caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalriTor.Core.Model
{
    [Serializable]
    public class Innings
    {
        // -----------------------
        // Backing fields
        // -----------------------
        [SerializeField] private string id;
        [SerializeField] private string battingTeamId;
        [SerializeField] private string bowlingTeamId;
        /// <summary>
        /// Initialised inline so that an instance built by the no-arg constructor still has an
        /// empty list rather than null.
        /// </summary>
        [SerializeField] private List<Delivery> deliveries = new List<Delivery>();
        [SerializeField] private string strikerId;
        [SerializeField] private string nonStrikerId;
        [SerializeField] private string currentBowlerId;
        /// <summary>
        /// Set by SetOpeners or SetBowler until the first delivery is recorded, then kept.
        /// </summary>
        [SerializeField] private string initialStrikerId;
        [SerializeField] private string initialNonStrikerId;
        [SerializeField] private string initialBowlerId;

        // New public properties
        public string InitialStrikerId    { get { return initialStrikerId; } }
        public string InitialNonStrikerId { get { return initialNonStrikerId; } }
        public string InitialBowlerId     { get { return initialBowlerId; } }

        // -----------------------
        // Public read-only access
        // -----------------------
        public string Id { get { return id; } }
        public string BattingTeamId { get { return battingTeamId; } }
        public string BowlingTeamId { get { return bowlingTeamId; } }
        /// <summary>
        /// Exposes the live list through a read-only interface, so later AddDelivery calls are
        /// visible to anyone holding this reference.
        /// </summary>
        public IReadOnlyList<Delivery> Deliveries { get { return deliveries; } }

        public string StrikerId { get { return strikerId; } }
        public string NonStrikerId { get { return nonStrikerId; } }
        public string CurrentBowlerId { get { return currentBowlerId; } }

        // -----------------------
        // Constructors
        // -----------------------
        public Innings(string battingTeamId, string bowlingTeamId)
        {
            // Each innings gets a fresh 32-character hex id without hyphens.
            this.id = Guid.NewGuid().ToString("N");
            this.battingTeamId = battingTeamId;
            this.bowlingTeamId = bowlingTeamId;
        }

        // REQUIRED by JsonUtility
        public Innings() { }

        // -----------------------
        // Mutation helpers
        // -----------------------
        public void SetOpeners(string strikerId, string nonStrikerId)
        {
            // The current pair is always replaced, even with blanks, while the initial ids follow
            // non-blank values only until the first delivery.
            this.strikerId = strikerId;
            this.nonStrikerId = nonStrikerId;
            // The initial id is also filled when it is still blank, even after deliveries exist,
            // so a blank opener can be set late; a blank argument never overwrites it.
            if ((string.IsNullOrWhiteSpace(initialStrikerId) || deliveries.Count == 0) && !string.IsNullOrWhiteSpace(strikerId))
                initialStrikerId = strikerId;
            if ((string.IsNullOrWhiteSpace(initialNonStrikerId) || deliveries.Count == 0) && !string.IsNullOrWhiteSpace(nonStrikerId))
                initialNonStrikerId = nonStrikerId;
        }

        public void SetBowler(string bowlerId)
        {
            this.currentBowlerId = bowlerId;
            if ((string.IsNullOrWhiteSpace(initialBowlerId) || deliveries.Count == 0) && !string.IsNullOrWhiteSpace(bowlerId))
                initialBowlerId = bowlerId;
        }

        public void SwapStrikers()
        {
            // Only the current pair is swapped; the initial ids are untouched.
            var tmp = strikerId;
            strikerId = nonStrikerId;
            nonStrikerId = tmp;
        }

        public void AddDelivery(Delivery d)
        {
            // The delivery is appended as given, with no null check and no change to striker,
            // non-striker or bowler.
            deliveries.Add(d);
        }
    }
}
