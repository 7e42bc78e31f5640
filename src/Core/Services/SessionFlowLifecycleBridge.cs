/*
 * On application quit, calls ActiveMatchService.HasActiveMatch and discards the returned value.
 */
using UnityEngine;

namespace JalriTor.Core.Services
{
    public class SessionFlowLifecycleBridge : MonoBehaviour
    {
        private void OnApplicationQuit()
        {
            ActiveMatchService.HasActiveMatch();
        }
    }
}
