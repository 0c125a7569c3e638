using UnityEngine;
using System.IO;
using System.Text;
using com.ixrinia.media;
using com.ixrinia.media.cos;
using com.ixrinia.media.qcloud;
using com.ixrinia.moments.net;

namespace com.ixrinia.moments
{
	class NetHttp : INetHttp{

		public void SetHttpRequestUrl (string url){
			wwwurl = url;
		}

		string wwwurl{ get; set; }

		/// <summary>
		/// The body is always posted as UTF-8, so a null actionData throws here before anything is
		/// queued.
		/// </summary>
		public void	HttpRequest (string actionData, int luaIdFinsh, int luaIdError){
			LuaRequest http = new LuaRequest ();
			http.wwwUrl = wwwurl;
			http.luaIdFinsh = luaIdFinsh;
			http.luaIdError = luaIdError;
			http.postData = Encoding.UTF8.GetBytes (actionData.ToCharArray ());
			http.finshAction = HttpRequestCallback;
			MonoMoments.Request (http);
		}

		/// <summary>
		/// Only the response text reaches Lua; errors go through luaIdError in ErrorFinsh instead.
		/// </summary>
		void HttpRequestCallback (LuaRequest req){
			if (ProxyLua.BeginPush (req.luaIdFinsh)) {
				ProxyLua.Push (req.www.text);
				ProxyLua.EndPCall ();
			}

		}

		/// <summary>
		/// File loads run one at a time through this single queue; it registers itself with the
		/// ticker when the first item arrives.
		/// </summary>
		RequestQuene<LuaRequest> wwwloadRequestQuene = new RequestQuene<LuaRequest> ();

		public	void	QueneWWWLoad (string url, int luaIdFinsh){
			LuaRequest req = new LuaRequest ();
			req.wwwUrl = url;
			req.luaIdFinsh = luaIdFinsh;
			req.finshAction = WWWLoadCallback;
			wwwloadRequestQuene.Push (req);
		}

		/// <summary>
		/// Removes only the first queued item with this id; -1 is the unset id and is ignored.
		/// </summary>
		public	void	QueneWWWLoadCancel (int luaIdFinsh){
			if (luaIdFinsh != -1) {
				foreach (var item in wwwloadRequestQuene.requestList){
					if (item.luaIdFinsh == luaIdFinsh) {
						// Returning right after the removal keeps the foreach from going on over a
						// list that has changed.
						wwwloadRequestQuene.Pop (item);
						return;
					}
				}
			}
		}

		public	void	FourceWWWLoad (string url, int luaIdFinsh){
			LuaRequest req = new LuaRequest ();
			req.wwwUrl = url;
			req.luaIdFinsh = luaIdFinsh;
			req.finshAction = WWWLoadCallback;
			MonoMoments.Request (req);
		}

		void WWWLoadCallback (LuaRequest req){
			if (ProxyLua.BeginPush (req.luaIdFinsh)) {
				// Passes the WWW object itself, so Lua must read it in the callback; Dispose frees
				// it straight after.
				ProxyLua.Push (req.www);
				ProxyLua.EndPCall ();
			}
		}


		string _downLoadPath = "";
		public string downLoadPath{
			get{ 
				if (!Directory.Exists (_downLoadPath)) {
					Directory.CreateDirectory (_downLoadPath);
				}
				return _downLoadPath;
			}set{ 
				_downLoadPath = value;
				if (!Directory.Exists (_downLoadPath)) {
					Directory.CreateDirectory (_downLoadPath);
				}
				com.common.utils.EventDispatcherStatic<string>.Dispatch("com.ixrinia.setrootpath", value); 
			}
		}

		public void HttpDownLoad (string url, int luaIdFinsh, int progressFunc)
		{
			FileDownLoad httpLoad = new FileDownLoad ();
			httpLoad.wwwUrl= url;
			// The saved file name is appended directly to this path, so it needs a trailing
			// separator.
			httpLoad.downLoadPath = downLoadPath;
			httpLoad.luaIdFinsh = luaIdFinsh;
			httpLoad.luaidProgress = progressFunc;

			MonoMoments.Request (httpLoad);
		}

	}

	//用以MonoBehavior 访问
	public class MonoMoments:MonoBehaviour{

		/// <summary>
		/// Lazily created host object that survives scene loads; OnDestroy clears it so the next
		/// Request builds a new one.
		/// </summary>
		static MonoMoments current;

		static public void Request (INetRequest requset){
			if (current == null) {
				GameObject obj = new GameObject ("Moments");
				DontDestroyOnLoad (obj);
				current = obj.AddComponent<MonoMoments> ();
			}
			current.httpNet.Request (requset);
		}

		HttpNet	httpNet = new HttpNet();

		public void OnDestroy (){
			current = null;
		}

		static public void ShutDown(){
			if (current != null) {
				Destroy (current.gameObject);
			}
		}

		/// <summary>
		/// All requests advance once per frame, after Update.
		/// </summary>
		public void LateUpdate (){
			httpNet.Tick ();
		}

	}

}
