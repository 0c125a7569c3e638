/*
 * Forwards cloud storage calls to TXCosManager. It handles setup, queues uploads as requests
 * carrying script ids for progress and completion, and sends delete results to one script
 * function. Deletes are counted, and that function's id is released once every pending delete has
 * answered.
 */
using com.ixrinia.media;
using System;

namespace com.ixrinia.moments
{
    class MomentsUGC
    {
        private int _deleteUgcFileCallBackId = -1;
        private int _deleteUgcFilePending = 0;
        public void InitCos(string appId, string bucketName ,string secretId, string secretKey, string region, bool isDebug)
        {
            try
            {
                media.cos.TXCosManager.Instance.InitCos(appId, bucketName, secretId, secretKey, region, isDebug);
            }
            catch(Exception e)
            {
                UnityEngine.Debug.LogError(e);
                // Logged and rethrown, so the caller still sees the failure.
                throw;
            }
        }

        public void SetCosFakeImageRemotePath(string netUrl)
        {
            media.cos.TXCosManager.Instance.SetFakeImageRemotePath(netUrl);
        }

        public void UploadFile(string localPath, string cosDir, long timeSec, int luaIdFinsh, int luaidProgress)
        {
            net.FileUpload fileuoload = new net.FileUpload();
            fileuoload.url = localPath;
            fileuoload.dir = cosDir;
            fileuoload.luaIdFinsh = luaIdFinsh;
            fileuoload.luaidProgress = luaidProgress;
            fileuoload.uploadFileTime = timeSec;
            // Only queues the upload; the request carries the script ids for progress and
            // completion.
            MonoMoments.Request(fileuoload);
        }

        public void DeleteFile(string url, string dir, int timeSec, int finshId)
        {
            SetDeleteUGCFileCallBack(finshId);
            // The count goes up before the delete is issued, so an answer that arrives during that
            // call is already counted.
            _deleteUgcFilePending++;
            //为空的时候，指的是绝对路径
            if (!string.IsNullOrEmpty(dir))
            {
                // With a folder the key is folder + "/" + url; without one, url is used as given.
                media.cos.TXCosManager.Instance.DeleteFile(dir + "/" + url, timeSec);
            }
            else
            {
                media.cos.TXCosManager.Instance.DeleteFile(url, timeSec);
            }
        }

        /// <summary>
        /// 删除ugc文件的回调，用来从成功上传到删除都使用同一个委托，如果回到不同有新文件，创建一个新委托
        /// </summary>
        private void SetDeleteUGCFileCallBack(int callbackid)
        {
            // Example: two deletes with id 7 share one handler, and pending goes 2, 1, 0. The id
            // is then released and set to -1, so the next delete with 7 installs a fresh handler.
            if (_deleteUgcFileCallBackId == callbackid)
                return;
            ProxyLua.DestoryId(ref _deleteUgcFileCallBackId);
            _deleteUgcFileCallBackId = callbackid;
            media.cos.TXCosManager.Instance.OnDeleteFileAction = (codeString, msg, cospath) =>
            {
                if (ProxyLua.BeginPush(_deleteUgcFileCallBackId))
                {
                    ProxyLua.Push(codeString);
                    ProxyLua.Push(msg);
                    ProxyLua.Push(cospath);
                    ProxyLua.EndPCall();
                }
                //清理回调
                // Only once every delete still waiting on this id has answered.
                if (--_deleteUgcFilePending == 0)
                {
                    ProxyLua.DestoryId(ref _deleteUgcFileCallBackId);
                }
            };
        }
    }
}
