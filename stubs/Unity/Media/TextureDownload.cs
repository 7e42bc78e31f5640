// Engine stand-in for UnityWebRequestTexture and DownloadHandlerTexture: the downloaded bytes are decoded with ImageSharp.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D m_Texture;

        // Decoded once from the downloaded bytes; null when they are not an image.
        public Texture2D texture
        {
            get
            {
                byte[] bytes = data;
                if (ReferenceEquals(m_Texture, null) && bytes != null && bytes.Length > 0)
                {
                    var tex = new Texture2D(2, 2);
                    if (tex.LoadImage(bytes)) m_Texture = tex;
                }
                return m_Texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }
}
