// Stand-in for the Unity engine's web requests, for file URIs only: the file is read and
// decoded (PNG or JPG, with StbImageSharp) when the request is sent.
using System;
using System.IO;
using StbImageSharp;

namespace UnityEngine.Networking
{
    /// <summary>
    /// SendWebRequest finishes the whole request before it returns an operation that is already
    /// done, unlike Unity, where the request completes on a later frame; isHttpError stays false,
    /// and the nonReadable argument of GetTexture is ignored.
    /// </summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        readonly string url;

        internal UnityWebRequest(string url)
        {
            this.url = url;
        }

        internal Texture2D texture;
        public bool isNetworkError { get; private set; }
        public bool isHttpError => false;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] bytes = null;
            try
            {
                bytes = File.ReadAllBytes(new Uri(url).LocalPath);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                isNetworkError = true;
                error = "Cannot connect to destination host: " + exception.Message;
            }
            if (bytes != null)
            {
                try
                {
                    ImageResult image = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
                    texture = Texture2D.FromPixels(image.Width, image.Height, image.Data);
                }
                catch (Exception)
                {
                    // Undecodable data leaves the content empty, as the engine does
                }
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerTexture
    {
        public static Texture2D GetContent(UnityWebRequest www) => www.texture;
    }
}
