/*
 * Represents a named player with a generated id, serializable by JsonUtility through private
 * backing fields.
 */
using System;
using UnityEngine;

namespace JalriTor.Core.Model
{
    [Serializable]
    public class Player
    {
        // -----------------------
        // Backing fields (IMPORTANT for Unity)
        // -----------------------
        [SerializeField] private string id;
        [SerializeField] private string name;

        // -----------------------
        // Public read-only access
        // -----------------------
        public string Id => id;
        public string Name => name;

        // -----------------------
        // Constructor
        // -----------------------
        public Player(string name)
        {
            this.id = Guid.NewGuid().ToString("N");
            // Surrounding whitespace is trimmed and a null name becomes an empty string; the id is
            // a new 32-character hex Guid.
            this.name = name?.Trim() ?? "";
        }

        // REQUIRED by JsonUtility
        public Player() { }
    }
}
