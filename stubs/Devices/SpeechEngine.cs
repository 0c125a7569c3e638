// Stand-in for the speech SDK, a device and a recognition service: its microphone gives the samples of the
// WAV file that the MSPEECH_MICROPHONE environment variable names (no setting or no file: no permission), for as
// long as it records; its recogniser gives the text of the .txt file beside that WAV (none: an error code); its
// player reads WAV bytes and ends after the audio's length. It sends its events in frames, on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MSpeech
{
    public class SpeechEngine : MonoBehaviour
    {
        public const string MicrophoneSetting = "MSPEECH_MICROPHONE";
        public const string NoResultError = "20001";
        /// <summary>A record holds voice when some sample is louder than this.</summary>
        const int VoiceThreshold = 1000;

        static SpeechEngine instance;

        public static SpeechEngine Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject obj = new GameObject("MSpeech");
                    DontDestroyOnLoad(obj);
                    instance = obj.AddComponent<SpeechEngine>();
                }
                return instance;
            }
        }

        public Action OnTaskStart, OnRecordEnd, OnTaskOver, OnTaskCancel, OnPlayOver, OnAudioDecodeError;
        public Action<bool> OnPermission, OnValidVoice;
        public Action<string> OnSpeechText, OnErrorCode;

        public float MaxRecordInterval = 60;
        public bool RecognizeEnable = true;
        public float VolumeGain = 1;
        public bool DebugLog;

        /// <summary>The last record, as WAV bytes.</summary>
        public byte[] RecordData { get; private set; }

        Wave microphone;
        string microphonePath;
        float recordStart = -1;
        float playEnd = -1;
        readonly Queue<Action> events = new Queue<Action>();

        public void Init(string appId, string appKey)
        {
            Send("init " + appId, null);
        }

        public void StartRecord()
        {
            Send("task start", () => OnTaskStart());
            microphonePath = Environment.GetEnvironmentVariable(MicrophoneSetting);
            microphone = File.Exists(microphonePath) ? Wave.Read(File.ReadAllBytes(microphonePath)) : null;
            bool permission = microphone != null;
            Send("permission " + permission, () => OnPermission(permission));
            recordStart = permission ? Time.time : -1;
        }

        public void StopRecord()
        {
            if (recordStart < 0)
            {
                return;
            }
            int count = Math.Min(microphone.samples.Length, (int)((Time.time - recordStart) * microphone.sampleRate) * microphone.channels);
            recordStart = -1;
            short[] samples = new short[count];
            bool voice = false;
            for (int i = 0; i < count; i++)
            {
                samples[i] = (short)Math.Clamp(microphone.samples[i] * VolumeGain, short.MinValue, short.MaxValue);
                voice |= Math.Abs((int)samples[i]) > VoiceThreshold;
            }
            RecordData = new Wave { channels = microphone.channels, sampleRate = microphone.sampleRate, samples = samples }.Write();
            Send("record end", () => OnRecordEnd());
            Send("valid voice " + voice, () => OnValidVoice(voice));
            if (RecognizeEnable)
            {
                string textPath = Path.ChangeExtension(microphonePath, ".txt");
                if (File.Exists(textPath))
                {
                    string text = File.ReadAllText(textPath).Trim();
                    Send("text " + text, () => OnSpeechText(text));
                }
                else
                {
                    Send("error " + NoResultError, () => OnErrorCode(NoResultError));
                }
            }
            Send("task over", () => OnTaskOver());
        }

        public void CancelRecord()
        {
            recordStart = -1;
            Send("task cancel", () => OnTaskCancel());
        }

        public void Play(byte[] data)
        {
            Wave wave = Wave.Read(data);
            if (wave == null)
            {
                Send("audio decode error", () => OnAudioDecodeError());
                return;
            }
            playEnd = Time.time + (float)wave.samples.Length / wave.channels / wave.sampleRate;
            Send("play", null);
        }

        public void StopPlay()
        {
            playEnd = -1;
        }

        void Send(string what, Action action)
        {
            if (DebugLog)
            {
                UnityEngine.Debug.Log("MSpeech: " + what);
            }
            if (action != null)
            {
                events.Enqueue(action);
            }
        }

        void Update()
        {
            if (recordStart >= 0 && Time.time - recordStart >= MaxRecordInterval)
            {
                StopRecord();
            }
            if (playEnd >= 0 && Time.time >= playEnd)
            {
                playEnd = -1;
                Send("play over", () => OnPlayOver());
            }
            while (events.Count > 0)
            {
                events.Dequeue()();
            }
        }

        void OnDestroy()
        {
            instance = null;
        }

        /// <summary>16-bit PCM audio in a RIFF WAVE container.</summary>
        class Wave
        {
            public int channels;
            public int sampleRate;
            public short[] samples;

            /// <summary>The audio, or null when the bytes are no 16-bit PCM WAV.</summary>
            public static Wave Read(byte[] data)
            {
                if (data == null || data.Length < 12 || BitConverter.ToUInt32(data, 0) != 0x46464952 || BitConverter.ToUInt32(data, 8) != 0x45564157)
                {
                    return null;
                }
                Wave wave = null;
                for (int at = 12; at + 8 <= data.Length;)
                {
                    string id = System.Text.Encoding.ASCII.GetString(data, at, 4);
                    int size = Math.Min(BitConverter.ToInt32(data, at + 4), data.Length - at - 8);
                    if (id == "fmt " && size >= 16 && BitConverter.ToInt16(data, at + 8) == 1 && BitConverter.ToInt16(data, at + 22) == 16)
                    {
                        wave = new Wave { channels = BitConverter.ToInt16(data, at + 10), sampleRate = BitConverter.ToInt32(data, at + 12) };
                    }
                    else if (id == "data" && wave != null)
                    {
                        wave.samples = new short[size / 2];
                        Buffer.BlockCopy(data, at + 8, wave.samples, 0, size / 2 * 2);
                        return wave;
                    }
                    at += 8 + size + (size & 1);
                }
                return null;
            }

            public byte[] Write()
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(0x46464952);
                writer.Write(36 + samples.Length * 2);
                writer.Write(0x45564157);
                writer.Write(0x20746d66);
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(0x61746164);
                writer.Write(samples.Length * 2);
                foreach (short sample in samples)
                {
                    writer.Write(sample);
                }
                return stream.ToArray();
            }
        }
    }
}
