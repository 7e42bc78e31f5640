/*
 * Builds PKCE values: a random code verifier, its S256 challenge and the URL-safe Base64 both of
 * them use.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JalriTor.Core.YouTube
{
    public static class OAuthPkce
    {
        public static string CreateCodeVerifier(int bytes = 32)
        {
            byte[] b = new byte[bytes];
            RandomNumberGenerator.Fill(b);
            // With the default 32 bytes, Base64 gives 44 chars ending in one '=' pad; dropping the
            // pad leaves a 43-char verifier.
            return Base64UrlEncode(b);
        }
        public static string CreateCodeChallengeS256(string codeVerifier)
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
            return Base64UrlEncode(hash);
        }
        public static string Base64UrlEncode(byte[] input)
        {
            string s = Convert.ToBase64String(input);
            return s.Replace("+", "-").Replace("/", "_").Replace("=", "");
        }
    }
}
