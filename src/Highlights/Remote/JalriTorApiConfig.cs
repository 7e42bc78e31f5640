/*
 * Asset created from the editor that holds the API base URL, the key sent as the x-api-key header,
 * and the user and channel IDs copied into save and registration requests.
 */
using UnityEngine;

namespace JalriTor.Highlights.Remote
{
    [CreateAssetMenu(menuName = "JalriTor/API Config", fileName = "JalriTorApiConfig")]
    public class JalriTorApiConfig : ScriptableObject
    {
        [Header("API")]
        public string baseUrl = "https://api.highlights-service.example";
        public string apiKey = "replace-me";

        [Header("Identity")]
        public string userId = "user_123";
        public string youtubeChannelId = "";

        public bool logRequests = false;
    }
}
