/*
 * Brings up a TNet server inside this Unity process, connects to it as a client, joins one channel
 * and then asks TNet to spawn the license-authority object. Start runs as a coroutine, and each
 * step waits for the one before it. If the connect or the channel join is not confirmed within 8
 * real-time seconds, it logs an error and stops, so nothing is spawned.
 */
using System.Collections;
using TNet;
using UnityEngine;

namespace JalriTor.Beta.Networking
{
    public class ServerBootstrap : MonoBehaviour
    {
        [Header("TNet Server")]
        public string serverAddress = "203.0.113.10";
        public int tcpPort = 5127;
        public int udpPort = 5128;
        public string saveFile = "JalriTor_Server.dat";

        [Header("Channel")]
        public int channelId = 1;

        [Header("Prefabs")]
        public GameObject licenseAuthorityPrefab;

        private IEnumerator Start()
        {
            // 1. Start the TNet server locally on this process.
            bool started = TNServerInstance.Start(tcpPort, udpPort, saveFile, true);
            // A false result is only logged, and the coroutine goes on to connect either way.
            Debug.Log(started
                ? $"[ServerBootstrap] TNet server started TCP:{tcpPort} UDP:{udpPort}"
                : "[ServerBootstrap] Failed to start TNet server (port in use?)");

            // 2. Connect to the server.
            TNManager.Connect(serverAddress, tcpPort);

            // realtimeSinceStartup ignores timeScale, so the 8-second limit holds even while the
            // game is paused. The loop yields once per frame until it is connected or the time
            // runs out.
            float t0 = Time.realtimeSinceStartup;
            while (!TNManager.isConnected && Time.realtimeSinceStartup - t0 < 8f)
                yield return null;

            if (!TNManager.isConnected)
            {
                Debug.LogError("[ServerBootstrap] Host failed to connect to local server instance.");
                yield break;
            }

            // 3. Join the game channel.
            TNManager.JoinChannel(channelId, "", true);

            t0 = Time.realtimeSinceStartup;
            while (!TNManager.IsInChannel(channelId) && Time.realtimeSinceStartup - t0 < 8f)
                yield return null;

            if (!TNManager.IsInChannel(channelId))
            {
                Debug.LogError("[ServerBootstrap] Host failed to join channel.");
                yield break;
            }

            Debug.Log("[ServerBootstrap] Host joined channel. Spawning LicenseService...");

            // 4. Spawn LicenseService from resources.
            TNManager.Instantiate(1, "SpawnLicenseAuthority", "Prefabs/LicenseAuthority", false);
        }

        /// <summary>
        /// TNet finds this creation function by the name passed to Instantiate above, hands it the
        /// prefab it loaded from that path, and uses the returned instance.
        /// </summary>
        [RCC]
        static GameObject SpawnLicenseAuthority(GameObject prefab)
        {
            return UnityTools.Instantiate(prefab);
        }
    }
}
