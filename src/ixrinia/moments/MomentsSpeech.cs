/*
 * Wraps the singleton speech engine: settings and record, stop, cancel and play calls go straight
 * to it, and InitSpeechEngine installs handlers for its events. Each handler sends an event name
 * and one value to the function set by SetSpeechRelatedCallBackFuncID. StartSpeaking clears the
 * text and error flag and picks a timestamped file name; the error, validity and permission
 * handlers set that flag. When the flag is clear, DoTaskOver saves the engine's recording and
 * keeps it in a bounded in-memory list under its file name.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using MSpeech;

namespace com.ixrinia.moments
{
    /// <summary>
    /// Records, recognises and plays voice through the speech SDK; its events reach script code through the
    /// relays further down.
    /// </summary>
    class MomentsSpeech
    {
        private string m_Text = "";
        private bool m_IsError = false;
        private DateTime m_beginTime;
        private DateTime m_endTime;
        // playaudio
        private int m_MaxSpeechBufferCount = 10;

        /// <summary>
        /// Pairs a record's id, the file name without folder or extension, with its audio bytes.
        /// </summary>
        private struct SpeechUnit
        {
            public string m_SpeechID;
            public byte[] m_Bytes;

            public SpeechUnit(string id, byte[] buffer)
            {
                m_SpeechID = id;
                m_Bytes = buffer;
            }
        }

        private List<SpeechUnit> m_AudioBuffers = new List<SpeechUnit>();

        // Record
        //文件存放的绝对路径
        private string m_saveFilePath = Application.temporaryCachePath + "//Voices//";
        private string m_curFileName = "";
        private string m_curFilePath = "";
        //路径中的文件后缀
        private static string m_saveFileExt = ".wav";

        private int m_SpeechRelatedCallBackFuncID = -1;

        public void PlayAudio(byte[] data)
        {
            SpeechEngine.Instance.Play(data);
        }

        public void InitSpeechEngine(string appId, string appKey)
        {
            // The handlers are assigned, not added, so a later init replaces those set before.
            SpeechEngine engine = SpeechEngine.Instance;
            engine.Init(appId, appKey);
            engine.OnTaskStart = DoTaskStart;
            engine.OnPermission = HasPermission;
            engine.OnRecordEnd = DoRecordEnd;
            engine.OnValidVoice = ReceiveValidVoice;
            engine.OnSpeechText = ReceiveSpeechText;
            engine.OnErrorCode = ReceiveErrorCode;
            engine.OnTaskOver = DoTaskOver;
            engine.OnTaskCancel = DoTaskCancel;
            engine.OnPlayOver = PlayRecordOver;
            engine.OnAudioDecodeError = AudioDecodeError;
        }

        public void StartSpeaking()
        {
            m_Text = "";
            m_IsError = false;
            // A 17-digit local timestamp down to milliseconds; it names both the .wav file and the
            // buffer entry, so Play(string) takes this value.
            m_curFileName = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // The path is fixed here, so a later SetSaveFilePath does not move this recording.
            m_curFilePath = m_saveFilePath + m_curFileName + m_saveFileExt;
            SpeechEngine.Instance.StartRecord();
        }


        public void StopSpeaking()
        {
            SpeechEngine.Instance.StopRecord();
        }

        public void Cancel()
        {
            SpeechEngine.Instance.CancelRecord();
        }

        
        /// <summary>
        /// Plays the kept record at that index; -1 is the latest.
        /// </summary>
        public void Play(int audioIndex = -1)
        {
            // With an empty list the index becomes -1 and fails the range check, so nothing plays.
            int index = audioIndex == -1 ? m_AudioBuffers.Count - 1 : audioIndex;
            if (index >= 0 && index < m_AudioBuffers.Count)
            {
                PlayAudio(m_AudioBuffers[index].m_Bytes);
            }
        }


        public void Play(string audioId)
        {
            // If one id was added twice, the older entry is played.
            int index = m_AudioBuffers.FindIndex(unit => unit.m_SpeechID == audioId);
            if (index >= 0)
            {
                PlayAudio(m_AudioBuffers[index].m_Bytes);
            }
        }


        public void StopPlay()
        {
            SpeechEngine.Instance.StopPlay();
        }

        /// <summary>
        /// Keeps at most m_MaxSpeechBufferCount records; the oldest is dropped first.
        /// </summary>
        public void AddBuffer(string audioId, byte[] audioBuff)
        {
            m_AudioBuffers.Add(new SpeechUnit(audioId, audioBuff));
            while (m_AudioBuffers.Count > m_MaxSpeechBufferCount)
            {
                m_AudioBuffers.RemoveAt(0);
            }
        }

        public void RemoveAllBuffer()
        {
            m_AudioBuffers.Clear();
        }

        public void SetSaveFilePath(string filePath)
        {
            m_saveFilePath = filePath;
        }

        public bool SaveRecord(string fileName, byte[] audioBuff)
        {
            try
            {
                // Creates the target's folder first, so a new save folder needs no setup; any
                // failure is logged and reported as false.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.WriteAllBytes(fileName, audioBuff);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("SaveRecord:" + e);
                return false;
            }
        }

        public void RemoveAllRecord()
        {
            if (Directory.Exists(m_saveFilePath))
            {
                // Only .wav files directly in the save folder are deleted; subfolders and other
                // files stay.
                foreach (string file in Directory.GetFiles(m_saveFilePath, "*" + m_saveFileExt))
                {
                    File.Delete(file);
                }
            }
            RemoveAllBuffer();
        }

        public void SetMaxRecordInterval(float maxRecordInterval)
        {
            SpeechEngine.Instance.MaxRecordInterval = maxRecordInterval;
        }


        public void SetRecognizeEnable(bool enableRecognize)
        {
            SpeechEngine.Instance.RecognizeEnable = enableRecognize;
        }

        public void SetDebug(bool debug)
        {
            SpeechEngine.Instance.DebugLog = debug;
        }


        public void SetVolumeGain(float gain)
        {
            SpeechEngine.Instance.VolumeGain = gain;
        }

        public void SetSpeechRelatedCallBackFuncID(int funcID)
        {
            m_SpeechRelatedCallBackFuncID = funcID;
        }

        #region 录音和说话状态回调

        private void ReceiveSpeechText(string text)
        {
            // Text arrives in pieces and is appended, so each call sends everything recognised
            // since StartSpeaking.
            m_Text += text;
            Debug.Log("ReceiveSpeechText:" + m_Text);
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnReceiveSpeechText");
                ProxyLua.Push(m_Text);
                ProxyLua.EndPCall();
            }
        }

        private void ReceiveErrorCode(string errorCode)
        {
            // The flag makes DoTaskOver skip saving, keeping and reporting this task's recording.
            m_IsError = true;
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnReceiveErrorCode");
                ProxyLua.Push(errorCode);
                ProxyLua.EndPCall();
            }
        }

        private void DoTaskStart()
        {
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("DoTaskStart");
                ProxyLua.Push("开始语音任务...");
                ProxyLua.EndPCall();
            }
        }
        /// <summary>
        /// Unless recording or recognition failed, saves the record to m_curFilePath, keeps it and sends that path.
        /// </summary>
        private void DoTaskOver()
        {
            m_endTime = DateTime.Now;
            if (m_IsError)
            {
                return;
            }
            byte[] record = SpeechEngine.Instance.RecordData;
            SaveRecord(m_curFilePath, record);
            AddBuffer(m_curFileName, record);
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("DoTaskOver");
                ProxyLua.Push(m_curFilePath);
                ProxyLua.EndPCall();
            }
        }

        private void DoTaskCancel()
        {
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("DoTaskCancel");
                ProxyLua.Push("取消语音任务...");
                ProxyLua.EndPCall();
            }
        }

        private void DoRecordEnd()
        {
            // Stamped when recording stops and recognition begins; DoTaskOver stamps m_endTime.
            m_beginTime = DateTime.Now;
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("DoRecordEnd");
                ProxyLua.Push("正在识别...");
                ProxyLua.EndPCall();
            }
        }

        private void PlayRecordOver()
        {
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnPlayRecordOver");
                ProxyLua.Push("播放录音结束...");
                ProxyLua.EndPCall();
            }
        }

        private void AudioDecodeError()
        {
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnAudioDecodeError");
                ProxyLua.Push("AudioDecodeError");
                ProxyLua.EndPCall();
            }
        }

        private void ReceiveValidVoice(bool isValid)
        {
            // The flag is overwritten, not combined, so a later true clears an error set earlier
            // in the same task.
            m_IsError = !isValid;
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnReceiveValidVoice");
                ProxyLua.Push(isValid);
                ProxyLua.EndPCall();
            }
        }

        private void HasPermission(bool hasPermission)
        {
            // Follows the same overwrite rule as ReceiveValidVoice; a missing permission marks the
            // task as failed.
            m_IsError = !hasPermission;
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnPermissionDetected");
                ProxyLua.Push(hasPermission);
                ProxyLua.EndPCall();
            }
        }

        #endregion
    }
}
