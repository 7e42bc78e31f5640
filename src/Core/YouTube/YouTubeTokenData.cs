using System;

namespace JalriTor.Core.YouTube
{
    /// <summary>
    /// OAuth tokens as the token endpoint names them. expires_at_unix is absolute (Unix seconds);
    /// 0 means unknown.
    /// </summary>
    [Serializable]
    public class YouTubeTokenData
    {
        public string access_token;
        public string refresh_token;
        public string token_type;
        public string scope;
        public long expires_at_unix;
    }
}
