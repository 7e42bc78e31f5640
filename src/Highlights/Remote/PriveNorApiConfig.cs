/*
 * Asset holding only an API base URL, key and logging flag, without the identity fields of
 * JalriTorApiConfig.
 */
using UnityEngine;

namespace JalriTor.Highlights.Remote
{
    [CreateAssetMenu(menuName = "JalriTor/API Config", fileName = "JalriTorApiConfig")]
    public class PriveNorApiConfig : ScriptableObject
    {
        [Header("API")]
        public string baseUrl = "https://api.highlights-service.example";
        public string apiKey = "replace-me";
        public bool logRequests = false;
    }
}
