// Stand-in for Unity's web requests: file:// addresses are read from disk (audio clips get their length from the file); anything else fails to connect.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public bool isDone { get; internal set; }
        internal virtual void Received(string uri) { }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;
        public DownloadHandlerAudioClip(string url, AudioType audioType) => _type = audioType;
        public AudioClip audioClip { get; private set; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        internal override void Received(string uri)
        {
            var (samples, channels, rate) = Measure(data);
            // Builds the clip only from the header's figures and never uses the audioType given to
            // the constructor, unlike Unity, which decodes the downloaded audio into the clip.
            audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(uri), samples, channels, rate, false);
        }
        // Samples, channels and rate from an Ogg Vorbis or WAV header; zeros when they can't be told.
        private static (int, int, int) Measure(byte[] d)
        {
            int Find(string s, int from, int step)
            {
                var b = Encoding.ASCII.GetBytes(s);
                for (int i = from; i >= 0 && i + b.Length <= d.Length; i += step)
                {
                    int k = 0;
                    while (k < b.Length && d[i + k] == b[k]) k++;
                    if (k == b.Length) return i;
                }
                return -1;
            }
            try
            {
                int id = Find("\u0001vorbis", 0, 1);
                if (id >= 0)
                {
                    int channels = d[id + 11], rate = BitConverter.ToInt32(d, id + 12), last = Find("OggS", d.Length - 4, -1);
                    long granule = last >= 0 ? BitConverter.ToInt64(d, last + 6) : 0;
                    return ((int)Math.Max(0, granule), channels, rate);
                }
                if (Find("RIFF", 0, 1) == 0 && Find("WAVE", 8, 1) == 8)
                {
                    int fmt = Find("fmt ", 12, 1), data = Find("data", 12, 1);
                    int channels = BitConverter.ToInt16(d, fmt + 10), rate = BitConverter.ToInt32(d, fmt + 12), block = BitConverter.ToInt16(d, fmt + 20);
                    return (BitConverter.ToInt32(d, data + 4) / Math.Max(1, block), channels, rate);
                }
            }
            catch (Exception) { }
            return (0, 1, 0);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success = 1, ConnectionError }
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler) : this(url, method) => this.downloadHandler = downloadHandler;
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                if (url == null || !url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) throw new IOException();
                var path = Uri.UnescapeDataString(url.Substring(7));
                if (path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1);
                var bytes = File.ReadAllBytes(path);
                if (downloadHandler != null) { downloadHandler.data = bytes; downloadHandler.isDone = true; downloadHandler.Received(path); }
                result = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            isDone = true;
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Finish();
            return op;
        }
        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
