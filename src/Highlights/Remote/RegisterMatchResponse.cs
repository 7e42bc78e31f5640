/*
 * Registration reply. When the body is empty or unparsable it arrives with success false.
 */
using System;

namespace JalriTor.Highlights.Remote
{
    [Serializable]
    public class RegisterMatchResponse
    {
        public bool success;
        public string matchId;
    }
}
