/*
 * Keeps one GameObject per persistence key alive across scene loads. The first instance to wake
 * claims the key in a static set and survives loads, and any later instance with a taken key
 * destroys itself. The owner gives the key back when it is destroyed while it has no parent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace JalriTor.Core
{
    public class PersistentSceneObject : MonoBehaviour
    {
        private static readonly HashSet<string> AliveKeys = new HashSet<string>();

        [SerializeField] 
        private string persistenceKey = "JalriTor_Global_SourceStack";

        private bool _ownsKey;

        private void Awake()
        {
            // A blank or whitespace key falls back to the object's name, so objects with the same
            // name count as duplicates.
            if (string.IsNullOrWhiteSpace(persistenceKey))
            {
                persistenceKey = gameObject.name;
            }

            if (AliveKeys.Contains(persistenceKey))
            {
                // A persistent instance already exists — discard this duplicate
                Destroy(gameObject);
                return;
            }

            AliveKeys.Add(persistenceKey);
            _ownsKey = true;
            DontDestroyOnLoad(gameObject);
        }
        private void OnDestroy()
        {
            if (_ownsKey && AliveKeys.Contains(persistenceKey) && transform.parent == null)
            {
                AliveKeys.Remove(persistenceKey);
            }
        }
    }
}
