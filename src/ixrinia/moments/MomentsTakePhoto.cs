/*
 * Takes or picks a photo through TakePhotoManager and hands the result to script. SetTakeInfo must
 * run first: it stores the small-image settings, sets the folder, and registers OnTakePhoto and
 * OnClipPhoto. The full photo's file name then arrives and a smaller copy is requested. When that
 * name arrives, a coroutine loads the small file and sends its texture with both full paths. An
 * empty file name at either step ends the chain without a report.
 */
using System;
using System.Collections;
using UnityEngine;
using com.ixrinia.media.image;

namespace com.ixrinia.moments
{
    class MomentsTakePhoto
    {
        private int TakePhotoFinshID = -1;
        private string bigTextureName = "";
        private string smallTextureName = "";
        private int m_SmallTextureWidth = 0;
        private int m_SmallTextureHeight = 0;
        private int m_SmallTextureCompressRatio = 100;
        //文件下载存放地址
        public string m_DownLoadPath = "";
        public void SetDownLoadPath(string path)
        {
            m_DownLoadPath = path;
        }
        public void OpenCamera(bool isCubeCrop)
        {
            TakePhotoManager.Instance.OpenCamera(isCubeCrop);
        }

        public void OpenPhotoLibrary(bool isCubeCrop)
        {
            TakePhotoManager.Instance.OpenPhotoLibrary(isCubeCrop);
        }

        public void SetTakePhotoCallBackFuncID(int callBackFuncID)
        {
            TakePhotoFinshID = callBackFuncID;
        }

        public void SetTakeInfo(bool isCrop, string relativePath, int compressRatio, int bigPhotoWidth, int bigPhotoHeight, int smallPhotoWidth, int smallPhotoHeight)
        {
            m_SmallTextureWidth = smallPhotoWidth;
            m_SmallTextureHeight = smallPhotoHeight;
            m_SmallTextureCompressRatio = compressRatio;
            // File names from the manager are appended to this directly, so relativePath needs its
            // own separators; this also replaces any SetDownLoadPath value.
            m_DownLoadPath = Application.persistentDataPath + relativePath;

            // compressRatio goes both to the full photo here and to the small copy in OnTakePhoto.
            TakePhotoManager.Instance.Init(isCrop, relativePath,compressRatio,bigPhotoWidth,bigPhotoHeight);
            TakePhotoManager.Instance.SetTakePhotoEvent(OnTakePhoto);
            TakePhotoManager.Instance.SetClipPhotoEvent(OnClipPhoto);
        }

        public void OnTakePhoto(string fileName)
        {
            bigTextureName = fileName;
            if (bigTextureName != "")
            {
                TakePhotoManager.Instance.ClipImage(fileName, m_SmallTextureCompressRatio, m_SmallTextureWidth, m_SmallTextureHeight);
            }
        }

        public void OnClipPhoto(string smallFileName)
        {
            smallTextureName = smallFileName;
            if(smallTextureName != "")
            {
                // Started on the manager, since this class derives from nothing that could run a
                // coroutine.
                TakePhotoManager.Instance.StartCoroutine(LoadTexture(bigTextureName, smallTextureName));
            }
        }

        IEnumerator LoadTexture(string bigTextureFileName, string smallTextureFileName)
        {
            string smallfilePath = "file:///" + m_DownLoadPath + smallTextureFileName;
            string newsmallfilename = m_DownLoadPath + smallTextureFileName;
            string newbigfilename = m_DownLoadPath + bigTextureFileName;
            WWW www = new WWW(smallfilePath);
            yield return  www;
            Texture2D smalltexture = www.texture;
            if (!string.IsNullOrEmpty(www.error) || (smalltexture == null))
            {
                Debug.LogError(www.error);
                // On failure the texture is null, the second value empty, and the third holds the
                // error text instead of a path.
                TakePhotoFinsh(null, "", www.error);
                www.Dispose();
                yield break;
            }
            // Errors from the script call are logged, and finally releases the WWW either way.
            try
            {
                TakePhotoFinsh(smalltexture, newbigfilename, newsmallfilename);
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
            finally
            {
                www.Dispose();
            }
        }

        protected virtual void TakePhotoFinsh(Texture2D smalltexture, string newbigfilename, string newsmallfilename)
        {
            if(ProxyLua.BeginPush(TakePhotoFinshID))
            {
                ProxyLua.Push(smalltexture);
                ProxyLua.Push(newbigfilename);
                ProxyLua.Push(newsmallfilename);               
                ProxyLua.EndPCall();
            }
        }
    }
}
