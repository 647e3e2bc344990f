// Stand-in for the Unity engine (UnityEngine.Networking): web requests over file:// URIs (no network); audio decoded by NLayer (mp3), NVorbis (ogg) and by hand (wav).
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string error { get; protected set; }

        internal virtual bool Receive(byte[] bytes, string path)
        {
            data = bytes;
            return true;
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) => _type = audioType;

        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (!(www?.downloadHandler is DownloadHandlerAudioClip handler)) throw new System.InvalidOperationException("The UnityWebRequest has no DownloadHandlerAudioClip.");
            return handler.audioClip;
        }

        internal override bool Receive(byte[] bytes, string path)
        {
            base.Receive(bytes, path);
            AudioType type = _type;
            if (type == AudioType.UNKNOWN)
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                type = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".wav" ? AudioType.WAV : ext == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
            }
            try
            {
                int channels, rate;
                // Only MPEG, Ogg Vorbis and WAV decode here, and any other type fails with
                // DataProcessingError, unlike Unity, which also reads formats such as AIFF; the
                // whole file is decoded up front even when streamAudio is set.
                float[] pcm = type == AudioType.MPEG ? Mp3(bytes, out channels, out rate)
                    : type == AudioType.OGGVORBIS ? Ogg(bytes, out channels, out rate)
                    : type == AudioType.WAV ? Wav(bytes, out channels, out rate)
                    : throw new InvalidDataException("unsupported audio type " + type);
                if (channels <= 0 || rate <= 0 || pcm.Length < channels) throw new InvalidDataException("no audio samples");
                audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), pcm.Length / channels, channels, rate, streamAudio);
                audioClip.SetData(pcm, 0);
                return true;
            }
            catch (System.Exception e)
            {
                error = "Unable to decode audio: " + e.Message;
                return false;
            }
        }

        private static float[] ReadAll(System.Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buffer = new float[16384];
            for (int n; (n = read(buffer, 0, buffer.Length)) > 0;)
                for (int i = 0; i < n; i++) all.Add(buffer[i]);
            return all.ToArray();
        }

        private static float[] Mp3(byte[] bytes, out int channels, out int rate)
        {
            using (var mpeg = new NLayer.MpegFile(new MemoryStream(bytes)))
            {
                channels = mpeg.Channels;
                rate = mpeg.SampleRate;
                return ReadAll(mpeg.ReadSamples);
            }
        }

        private static float[] Ogg(byte[] bytes, out int channels, out int rate)
        {
            using (var vorbis = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
            {
                channels = vorbis.Channels;
                rate = vorbis.SampleRate;
                return ReadAll(vorbis.ReadSamples);
            }
        }

        private static float[] Wav(byte[] b, out int channels, out int rate)
        {
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            channels = rate = 0;
            int format = 0, bits = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = System.BitConverter.ToInt32(b, p + 4), body = p + 8;
                if (id == "fmt ")
                {
                    format = System.BitConverter.ToUInt16(b, body);
                    channels = System.BitConverter.ToUInt16(b, body + 2);
                    rate = System.BitConverter.ToInt32(b, body + 4);
                    bits = System.BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = System.BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    int bytesPer = bits / 8, count = Mathf.Min(size, b.Length - body) / Mathf.Max(1, bytesPer);
                    // WAV data is taken only as integer PCM of one to four bytes per sample or as
                    // 32-bit float, so compressed WAV encodings fail to decode in this stub.
                    if (!(format == 1 && bytesPer >= 1 && bytesPer <= 4) && !(format == 3 && bits == 32)) throw new InvalidDataException($"unsupported WAV format {format}/{bits} bits");
                    var pcm = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = body + i * bytesPer;
                        if (format == 3) pcm[i] = System.BitConverter.ToSingle(b, at);
                        else if (bytesPer == 1) pcm[i] = (b[at] - 128) / 128f;
                        else
                        {
                            int v = 0;
                            for (int k = 0; k < bytesPer; k++) v |= b[at + k] << (8 * k + 32 - 8 * bytesPer);
                            pcm[i] = v / 2147483648f;
                        }
                    }
                    return pcm;
                }
                p = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }
    }

    public class UnityWebRequest : System.IDisposable
    {
        /// <summary>
        /// Unity's Result also has ProtocolError (3); this stub never reports it, since it only
        /// gives ConnectionError or DataProcessingError.
        /// </summary>
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, DataProcessingError = 4 }

        private bool _sent;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Unlike Unity, which also fetches over http and https, this accepts only absolute file
        /// URIs and answers anything else with ConnectionError; the file is read and decoded
        /// synchronously inside this call, and only result, error and completion are applied later,
        /// in the callback given to Engine.Post.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_sent) throw new System.InvalidOperationException("UnityWebRequest has already been sent; its properties cannot be modified or the request sent again.");
            _sent = true;
            Result outcome = Result.Success;
            string failure = null;
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out System.Uri uri) || !uri.IsFile)
            {
                outcome = Result.ConnectionError;
                failure = "Cannot resolve destination host";
            }
            else if (!File.Exists(uri.LocalPath))
            {
                outcome = Result.ConnectionError;
                failure = "Cannot connect to destination host";
            }
            else
            {
                if (downloadHandler != null && !downloadHandler.Receive(File.ReadAllBytes(uri.LocalPath), uri.LocalPath))
                {
                    outcome = Result.DataProcessingError;
                    failure = downloadHandler.error;
                }
            }
            var op = new UnityWebRequestAsyncOperation();
            Engine.Post(() =>
            {
                result = outcome;
                error = failure;
                op.Complete();
            });
            return op;
        }

        /// <summary>
        /// Empty in this stub, whereas Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType));
    }
}
