/*
 * Downloads a URL into a folder and reports to Lua: progress while loading, then the saved path or
 * an error together with a result code. A file of the same name that already exists is reported at
 * once without fetching. A newly saved file is registered with FileManager.
 */
using System;
using UnityEngine;
using System.IO;

namespace com.ixrinia.moments.net
{
	public class FileDownLoad : LuaRequest
	{
		/// <summary>
		/// 下载路径
		/// </summary>
		public string downLoadPath;

		string savepathfile;

		public override void Execute ()
		{
			//方便更换手机存储文件夹时，没必要重新下载
			savepathfile =  downLoadPath + System.IO.Path.GetFileName(wwwUrl);
			// Setting Dispose works because HttpNet.Tick calls NextStatus after Execute: Dispose
			// (3) becomes Other (4), which Tick removes and disposes, skipping IsDone and OnFinsh.
			if(System.IO.File.Exists(savepathfile))
			{
				UpdateProgress (1);
				OnFinsh (savepathfile, ErrorCode.fileExists);
				status = NetStatus.Dispose;
				return;
			}
			base.Execute ();
		}

		public override bool IsDone ()
		{
			if (www == null)
				return true;

			// Called each tick while loading, so Lua receives progress every frame.
			UpdateProgress (www.progress);

			return base.IsDone ();
		}

		void UpdateProgress (float progress)
		{
			if (ProxyLua.BeginPush (luaidProgress)) {
				ProxyLua.Push (progress);
				ProxyLua.EndPCall ();
			}
		}
		public float lastProgress = -1;

		/// <summary>
		/// Result codes pushed as the second argument: 0 saved, 1 already existed, 2 write failed,
		/// 3 download failed.
		/// </summary>
		private class ErrorCode{
			//下载 保存正常
			public const int fileDonwFinsh = 0;
			//文件已存在
			public const int fileExists = 1; 
			public const int fileWriteError = 2; 
			public const int wwwDownLoadError = 3; 

		}
		/// <summary>
		/// 保存下载的文件
		/// </summary>
		public override void OnFinsh ()
		{
			if (www != null) {
				if (!string.IsNullOrEmpty (www.error)) {
					Debug.LogFormat ("连接服务器失败 url:{0}", savepathfile);
					Debug.Log (www.error);
					OnFinsh (www.error, ErrorCode.wwwDownLoadError);
					return;
				}


				if (!Directory.Exists (downLoadPath)) {
					Directory.CreateDirectory (downLoadPath);
				}

				// On a write failure the partial file is deleted and an empty path is reported
				// with code 2.
				try {
					using (FileStream fs = System.IO.File.Create (savepathfile)) {
						fs.Write (www.bytes, 0, www.bytes.Length);
					}

				} catch (Exception) {

					Debug.Log ("文件写入失败 ");
					if (System.IO.File.Exists (savepathfile)) {
						System.IO.File.Delete (savepathfile);
					}
					OnFinsh ("", ErrorCode.fileWriteError);
					return;
				}

			}
			UpdateProgress (1);
			OnFinsh (savepathfile, ErrorCode.fileDonwFinsh);
			ixrinia.FileManager.instance.AddFile (savepathfile);
		}

		void OnFinsh (string content, int retCode)
		{
			if (ProxyLua.BeginPush (luaIdFinsh)) {
				ProxyLua.Push (content);
				ProxyLua.Push (retCode);
				ProxyLua.EndPCall ();
			}
		}
	}
}
