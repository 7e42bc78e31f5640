/*
 * Keeps one root object alive across scene loads. The first instance marks itself
 * DontDestroyOnLoad, and any later copy destroys its own object.
 */
using UnityEngine;

namespace JalriTor.Navigation
{
    public class PersistentAppRoot : MonoBehaviour
    {
        private static PersistentAppRoot _instance;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }
}
