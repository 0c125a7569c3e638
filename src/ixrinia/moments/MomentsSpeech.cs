using System;
using UnityEngine;
using System.Collections.Generic;

namespace com.ixrinia.moments
{
    /// <summary>
    /// The recording and playback methods below have no bodies; only the callback relays further
    /// down send anything to script code.
    /// </summary>
    class MomentsSpeech
    {
        private string m_Text = "";
        private bool m_IsError = false;
        private DateTime m_beginTime;
        private DateTime m_endTime;
        // playaudio
        private int m_MaxSpeechBufferCount = 10;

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
        }

        public void InitSpeechEngine(string appId, string appKey)
        {
        }

        public void StartSpeaking()
        {
        }


        public void StopSpeaking()
        {
        }

        public void Cancel()
        {
        }

        
        public void Play(int audioIndex = -1)
        {
        }


        public void Play(string audioId)
        {
        }


        public void StopPlay()
        {
        }

        public void AddBuffer(string audioId, byte[] audioBuff)
        {
        }

        public void RemoveAllBuffer()
        {
        }

        public void SetSaveFilePath(string filePath)
        {
        }

        public bool SaveRecord(string fileName, byte[] audioBuff)
        {
            return true;
        }

        public void RemoveAllRecord()
        {
        }

        public void SetMaxRecordInterval(float maxRecordInterval)
        {
        }


        public void SetRecognizeEnable(bool enableRecognize)
        {

        }

        public void SetDebug(bool debug)
        {
        }


        public void SetVolumeGain(float gain)
        {
        }

        public void SetSpeechRelatedCallBackFuncID(int funcID)
        {
            m_SpeechRelatedCallBackFuncID = funcID;
        }

        #region 录音和说话状态回调

        /// <summary>
        /// Recognized text keeps adding to m_Text, and the whole text so far is sent each time, not
        /// only the new part.
        /// </summary>
        private void ReceiveSpeechText(string text)
        {
            var sb = new System.Text.StringBuilder("");
            sb.Append(m_Text);
            sb.Append(text);
            m_Text = sb.ToString();
            Debug.Log("ReceiveSpeechText:" + m_Text);
            // Every relay in this region sends the event name first and then one value, to the
            // single function id stored by SetSpeechRelatedCallBackFuncID.
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnReceiveSpeechText");
                ProxyLua.Push(m_Text);
                ProxyLua.EndPCall();
            }
        }

        private void ReceiveErrorCode(string errorCode)
        {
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
        private void DoTaskOver()
        {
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
            // Records the time recording ended, which is when recognition starts.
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

        /// <summary>
        /// Sends the same event name as HasPermission, so the script side cannot tell these two
        /// events apart.
        /// </summary>
        private void ReceiveValidVoice(bool isValid)
        {
            m_IsError = !isValid;
            if (ProxyLua.BeginPush(m_SpeechRelatedCallBackFuncID))
            {
                ProxyLua.Push("OnPermissionDetected");
                ProxyLua.Push(isValid);
                ProxyLua.EndPCall();
            }
        }

        private void HasPermission(bool hasPermission)
        {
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
