/*
 * Uploads a local file through TXCosManager as a request ticked by HttpNet. It sends Lua throttled
 * progress, then the result code with the local and remote paths. A static current field lets only
 * one upload run; the others wait in IsDone.
 */
using System;
using UnityEngine;
using com.ixrinia.media;
using com.ixrinia.media.cos;
using com.ixrinia.media.qcloud;

namespace com.ixrinia.moments.net
{
	public class FileUpload : LuaRequest
	{
		static 	FileUpload	current;

		public long uploadFileTime = -1;

		static float lastTime = -1;

		public int luaid;

		public float lastProgress = -1;

		public string	url = null;

		public string dir = null;

		#region implemented abstract members of INetRequest

		/// <summary>
		/// Only one upload runs at a time. While another is current, this request waits in IsDone
		/// and starts there once that one is done.
		/// </summary>
		public override void Execute ()
		{
			if (current == null) {
				current = this;

				// The completion callback sets status to Dispose and frees the slot. Because
				// IsDone never returns true, only this callback ends the request, which Tick then
				// removes and disposes.
				TXCosManager.Instance.OnUploadFileAction = (string code, string localpath, string remotepath) => {
					try{
					status = NetStatus.Dispose;
					current = null;
					if (ProxyLua.BeginPush (luaIdFinsh)) {
						ProxyLua.Push (code);
						ProxyLua.Push (localpath);
						ProxyLua.Push (remotepath);
						ProxyLua.EndPCall ();

					}

					}catch(Exception e){
						Debug.Log("Error at FileUpload"+e);
					}
				};
				TXCosManager.Instance.UploadFile (url, dir, uploadFileTime);

			}
		}

		public override bool IsDone ()
		{ 
			if (current != this) {
				Execute ();
				return false;
			}
			// lastTime is static, so the 0.1 s throttle is shared by all uploads; progress is
			// pushed only when it grows.
			if(Time.time - lastTime > 0.1){
				lastTime = Time.time;
				float p = TXCosManager.Instance.GetUpLoadProgress();
				
				if (lastProgress < p) {
					if (ProxyLua.BeginPush (luaidProgress)) {
						lastProgress = p;		
						ProxyLua.Push (lastProgress);
						ProxyLua.EndPCall ();
					}
				}
			}
	
			return false;
		}

		/// <summary>
		/// Empty because results arrive through OnUploadFileAction.
		/// </summary>
		public override void OnFinsh ()
		{			
		}



		public override void Dispose ()
		{
			if (current == this) {
				current = null;
			}
			base.Dispose ();
		}

		#endregion
	
	}

}
