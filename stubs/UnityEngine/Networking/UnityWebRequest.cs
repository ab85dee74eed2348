// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest for local file:// audio, decoded with NVorbis.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        // Everything is done synchronously here: the request is complete when this returns.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!isDone)
            {
                try
                {
                    Uri uri = new Uri(url);
                    // Only file URLs resolve here; any other scheme fails with ConnectionError,
                    // where Unity would make the network request.
                    if (!uri.IsFile) Fail(Result.ConnectionError, "Cannot resolve destination host");
                    else if (!File.Exists(uri.LocalPath)) Fail(Result.ConnectionError, "Cannot connect to destination host");
                    else { downloadHandler?.Receive(uri.LocalPath); result = Result.Success; }
                }
                catch (Exception e) { Fail(Result.DataProcessingError, e.Message); }
                isDone = true;
            }
            return new UnityWebRequestAsyncOperation();
        }

        void Fail(Result r, string text) { result = r; error = text; }

        public void Abort() { if (!isDone) { Fail(Result.ConnectionError, "Request aborted"); isDone = true; } }
        public void Dispose() { downloadHandler?.Dispose(); downloadHandler = null; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public abstract class DownloadHandler : IDisposable
    {
        internal abstract void Receive(string file);
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        /// <summary>
        /// This has no effect here; Unity keeps the clip compressed in memory when it is set.
        /// </summary>
        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string url, AudioType audioType) => type = audioType;

        internal override void Receive(string file)
        {
            // Unity also decodes other types such as WAV and MP3; here they throw and the request
            // ends as DataProcessingError.
            if (type != AudioType.OGGVORBIS) throw new InvalidDataException("Unsupported audio type " + type);
            using var vorbis = new NVorbis.VorbisReader(file);
            int channels = vorbis.Channels;
            var data = new float[Math.Max(0, vorbis.TotalSamples) * channels];
            int read = 0, n;
            while (read < data.Length && (n = vorbis.ReadSamples(data, read, data.Length - read)) > 0) read += n;
            if (read < channels) throw new InvalidDataException("No audio data in " + Path.GetFileName(file));
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), read / channels, channels, vorbis.SampleRate, false);
            clip.SetData(data, 0);
            audioClip = clip;
        }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
