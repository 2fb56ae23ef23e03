// Stand-in for the Unity engine's WWW download and its textures. http:// is a real GET,
// file:// reads the file; there is no renderer, so a Texture2D reads a blank screen.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private Task download;

        public string url { get; private set; }

        /// <summary>Set when the request fails or the status is not 2xx.</summary>
        public string error { get; private set; }

        public byte[] bytes { get; private set; }

        public WWW(string url)
        {
            this.url = url;
            download = Task.Run(() => Download());
        }

        public bool isDone { get { return download.IsCompleted; } }

        public string text { get { return bytes == null ? string.Empty : Encoding.UTF8.GetString(bytes); } }

        public Texture2D texture
        {
            get
            {
                // The downloaded bytes are ignored: the texture is 0 by 0 and named after the
                // URL's file name, whereas Unity decodes the image into it.
                Texture2D tex = new Texture2D(0, 0);
                tex.name = Path.GetFileNameWithoutExtension(url);
                return tex;
            }
        }

        private async Task Download()
        {
            try
            {
                if (url.StartsWith("file://"))
                {
                    bytes = File.ReadAllBytes("/" + url.Substring("file://".Length).TrimStart('/'));
                    return;
                }
                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    bytes = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode)
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public void Dispose()
        {
        }
    }

    public enum TextureFormat
    {
        RGB24
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        private byte[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 3];
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height)
        {
        }

        /// <summary>There is no renderer: the screen reads blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Array.Clear(pixels, 0, pixels.Length);
        }

        /// <summary>
        /// This does nothing, whereas Unity uploads the changed pixels to the GPU here.
        /// </summary>
        public void Apply()
        {
        }

        public byte[] EncodeToJPG(int quality)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new ImageWriter().WriteJpg(pixels, width, height, ColorComponents.RedGreenBlue, ms, quality);
                return ms.ToArray();
            }
        }
    }
}
