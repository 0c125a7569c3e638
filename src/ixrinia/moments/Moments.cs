/*
 * Moments is a facade for Lua that forwards each call to a helper for HTTP and local loads,
 * photos, file management, uploads or speech. Lua callbacks are passed as integer ids and answered
 * through ProxyLua. NetHttp turns network calls into request objects and hands them to
 * MonoMoments, a lazily created MonoBehaviour that survives scene loads and ticks an HttpNet in
 * LateUpdate. The download path lives twice, in Moments and in NetHttp. Each copy creates its
 * directory on access and dispatches "com.ixrinia.setrootpath" when set, and InitialNetHttp copies
 * the first into the second.
 */
using UnityEngine;
using com.ixrinia.moments.net;
using com.ixrinia.media;
using com.ixrinia.media.cos;
using com.ixrinia.media.qcloud;
using System.IO;
using System.Text;
using MSpeech;

/// <summary>
/// A callable Lua function: BeginCall starts a call, the Push overloads append arguments in order,
/// and EndPCall completes the call.
/// </summary>
public interface VirtualLuaFunction{
	bool BeginCall();
	void Push(double t);
	void Push(int t);
	void Push(object t);
	void Push(string t);
	void EndPCall();

}

namespace com.ixrinia.moments
{
	public class Moments
	{

		/// <summary>
		/// Empty until assigned; both accessors create the directory if it is missing, so even
		/// reading the property touches the filesystem.
		/// </summary>
		private string m_downLoadPath = "";
		public string downLoadPath {
			get {
				if (!Directory.Exists (m_downLoadPath)) {
					Directory.CreateDirectory (m_downLoadPath);
				}
				return m_downLoadPath;	
			} set {
				m_downLoadPath = value;
				if (!Directory.Exists (m_downLoadPath)) {
					Directory.CreateDirectory (m_downLoadPath);
				}
				// Announces the new root to listeners on the static event channel keyed
				// "com.ixrinia.setrootpath".
				com.common.utils.EventDispatcherStatic<string>.Dispatch ("com.ixrinia.setrootpath", value); 
			}
		}


		/// <summary>
		/// Each helper is created together with the Moments instance and lives as long as it does.
		/// </summary>
		INetHttp netHttp = new NetHttp ();

		MomentsTakePhoto momentsTakePhoto = new MomentsTakePhoto ();


		IFileManager imomentsfilemanager = new FileManager ();

		private bool enableLog = false;

		private MomentsUGC imomentsUGC = new MomentsUGC ();

		string ugcDir = string.Empty;
		private MomentsSpeech momentsSpeech = new MomentsSpeech ();


		/// <summary>
		/// Hands the Lua bridge to ProxyLua, which the helpers use to invoke callbacks by integer
		/// id.
		/// </summary>
		protected void Init (VirtualLuaFunction func)
		{
			ProxyLua.SetProxyLua (func);
		}


		public Moments ()
		{

		}

		/// <summary>
		/// Destroys the persistent MonoMoments object; a later request builds a new one with an
		/// empty HttpNet, so requests pending on the old one are no longer ticked.
		/// </summary>
		public void ShutDown ()
		{
			MonoMoments.ShutDown ();
		}

		#region Log

		public void SetEnableLog (bool enable)
		{
			enableLog = enable;
		}

		/// <summary>
		/// Does nothing unless SetEnableLog(true) was called; type 0 logs info, 1 a warning, 2 an
		/// error, and any other value nothing. Each line carries the frame count, e.g.
		/// "Moments:120:text".
		/// </summary>
		public void Log (int type, string str)
		{
			if (!enableLog) {
				return;
			}

			switch (type) {
			
			case 0:
				Debug.LogFormat ("Moments:{0}:{1}", Time.frameCount, str);
				break;
			
			case 1:
				Debug.LogWarningFormat ("Moments:{0}:{1}", Time.frameCount, str);
				break;
			
			case 2:
				Debug.LogErrorFormat ("Moments:{0}:{1}", Time.frameCount, str);
				break;
			default:
				break;
			}

		}

		#endregion

		#region NetFunction

		/// <summary>
		/// Copies this path into NetHttp, which HttpDownLoad saves under; call it after
		/// downLoadPath is set, because later changes here do not reach NetHttp. Setting the
		/// NetHttp property dispatches the root-path event a second time.
		/// </summary>
		public void InitialNetHttp (){
			netHttp.downLoadPath = downLoadPath;
		}

		/// <summary>
		/// 设置Http请求地址
		/// </summary>
		public string wwwurl { set { netHttp.SetHttpRequestUrl (value); } }

		/// <summary>
		/// Posts actionData to the URL set through wwwurl; the response text goes to finshId, and a
		/// transport error string goes to errorId.
		/// </summary>
		public void HttpRequest (string actionData, int finshId, int errorId)
		{
			netHttp.HttpRequest (actionData, finshId, errorId);
		}

		/// <summary>
		/// Saves the file as NetHttp's download path plus the URL's file name and skips the fetch
		/// when that file already exists; progressFunc receives values up to 1.
		/// </summary>
		public void HttpDownLoad (string url, int finshId, int progressFunc)
		{
			netHttp.HttpDownLoad (url, finshId, progressFunc);
		}

		#endregion

		#region  流服务器

		public	void	QueneWWWLoad (string url, int finshId){
			netHttp.QueneWWWLoad ("file:///" + url, finshId);
		}

		/// <summary>
		/// Cancels the first queued load registered with finshId; -1 is ignored.
		/// </summary>
		public	void	QueneWWWLoadCancel (int finshId){
			netHttp.QueneWWWLoadCancel (finshId);
		}

		/// <summary>
		/// Bypasses the queue and starts at once, using the URL as given, with no file prefix.
		/// </summary>
		public	void	FourceWWWLoad (string url, int finshId){
			netHttp.FourceWWWLoad (url, finshId);
		}

		#endregion



		#region 相册

		/// <summary>
		/// 打开相机,进行拍照
		/// </summary>
		/// <param name="isCubeCrop">If set to <c>true</c> is cube crop.</param>
		public void OpenCamera (bool isCubeCrop)
		{
			momentsTakePhoto.OpenCamera (isCubeCrop);
		}

		public void OpenPhotoLibrary (bool isCubeCrop)
		{
			momentsTakePhoto.OpenPhotoLibrary (isCubeCrop);
		}

		/// <summary>
		/// 设置拍照信息
		/// </summary>
		/// <param name="relativePath">文件保存的路径</param>
		/// <param name="compressRatio">压缩比例</param>
		/// <param name="bigPhotoWidth">大图的宽度</param>
		/// <param name="bigPhotoHeight">大图高度</param>
		/// <param name="smallPhotoWidth">缩略图宽度</param>
		/// <param name="smallPhotoHeight">缩略图的高度</param>
		public void SetTakeInfo (bool isCrop, string relativePath,
		                         int compressRatio, int bigPhotoWidth, int bigPhotoHeight, int smallPhotoWidth, int smallPhotoHeight)
		{
			
			// Passes the backing field rather than the property, so this call does not create the
			// directory.
			momentsTakePhoto.SetDownLoadPath (m_downLoadPath);
			momentsTakePhoto.SetTakeInfo (isCrop, relativePath,
				compressRatio, bigPhotoWidth, bigPhotoHeight, smallPhotoWidth, smallPhotoHeight);
		}

		/// <summary>
		/// 设置拍照回掉的方法
		/// </summary>
		/// <param name="funcID">luaID of func</param>
		public void SetTakePhotoCallBackFuncID(int funcID){
			momentsTakePhoto.SetTakePhotoCallBackFuncID(funcID);
		}
		#endregion

		#region 文件管理
		public void SetRootFilePath (string path)
		{
			imomentsfilemanager.SetRootFilePath (path);
		}

		public void DeleteDirectory (string folderFullName, int proNum, int timeSecond, int limitDeleteSize, int limitDeleteSizeTo, int progressid, int finshId)
		{
			imomentsfilemanager.DeleteDirectory (folderFullName, proNum, timeSecond, limitDeleteSize, limitDeleteSizeTo, progressid, finshId);
		}

		public void SetOutOfDiskSpace (int callbackid)
		{
			imomentsfilemanager.SetOutOfDiskSpace (callbackid);
		}

		public void DeleteFile (string filePath)
		{
			imomentsfilemanager.DeleteFile (filePath);
		}

		#endregion


		#region UGC

		public void InitCos (string appId, string bucketName, string secretId, string secretKey, string region, bool isDebug)
		{
			imomentsUGC.InitCos (appId, bucketName, secretId, secretKey, region, isDebug);
		}

		public void SetCosFakeImageRemotePath (string netUrl)
		{
			imomentsUGC.SetCosFakeImageRemotePath (netUrl);
		}

		/// <summary>
		/// Stored here and passed as the remote directory to every later upload and UGC delete; a
		/// change affects only calls made afterwards.
		/// </summary>
		public void SetUGCDir(string dir){
			ugcDir = dir;
		}

		/// <summary>
		/// finshid and progressid are Lua callback ids; the upload itself is serialised by
		/// FileUpload.
		/// </summary>
		public void FileUpload (string url, long timeSec, int finshid, int progressid)
		{
			imomentsUGC.UploadFile (url, ugcDir, timeSec, finshid, progressid);
		}


		public void DeleteUgcFile (string url, int timeSec, int callbackid)
		{
			imomentsUGC.DeleteFile (url, ugcDir, timeSec, callbackid);
		}

		#endregion


		#region 语音

		public void InitSpeechEngine (string appId, string appKey)
		{
			momentsSpeech.InitSpeechEngine (appId, appKey);
		}

		public void StartSpeaking ()
		{
			momentsSpeech.StartSpeaking ();
		}

		public void StopSpeaking ()
		{
			momentsSpeech.StopSpeaking ();
		}

		public void Cancel ()
		{
			momentsSpeech.Cancel ();
		}

		/// <summary>
		/// The default of -1 is passed through to MomentsSpeech unchanged.
		/// </summary>
		public void Play (int audioIndex = -1)
		{
			momentsSpeech.Play (audioIndex);
		}

		public void StopPlay ()
		{
			momentsSpeech.StopPlay ();
		}

		public void PlayAudio (byte[] data)
		{
			momentsSpeech.PlayAudio (data);
		}

		public void RemoveAllRecord ()
		{
			momentsSpeech.RemoveAllRecord ();
		}

		public void SetMaxRecordInterval (float maxRecordInterval)
		{
			momentsSpeech.SetMaxRecordInterval (maxRecordInterval);
		}

		/// <summary>
		/// 设置是否进行语音识别
		/// </summary>
		/// <param name="enableRecognize">是否进行语音识别.</param>
		public void SetRecognizeEnable (bool enableRecognize)
		{
			momentsSpeech.SetRecognizeEnable (enableRecognize);
		}


		/// <summary>
		/// 设置debug.
		/// </summary>
		/// <param name="debug">if set to <c>true</c> [debug].</param>
		public void SetDebug (bool debug)
		{
			momentsSpeech.SetDebug (debug);
		}


		/// <summary>
		/// 录音时音量倍数。
		/// </summary>
		/// <param name="gain">Gain.</param>
		public void SetVolumeGain (float gain)
		{
			momentsSpeech.SetVolumeGain (gain);
		}

		/// <summary>
		/// 设置语音相关回掉.
		/// </summary>
		/// <param name="funcID">luaID of func</param>
		public void SetSpeechRelatedCallBackFuncID (int funcID)
		{
			momentsSpeech.SetSpeechRelatedCallBackFuncID (funcID);
		}

		#endregion

    }

	/// <summary>
	/// Implements INetHttp by building LuaRequest subclasses and handing them to MonoMoments,
	/// except queued loads, which go through one shared RequestQuene.
	/// </summary>
	class NetHttp : INetHttp{

		public void SetHttpRequestUrl (string url){
			wwwurl = url;
		}

		string wwwurl{ get; set; }

		/// <summary>
		/// A non-null postData makes WWW send a POST whose body is the UTF-8 encoding of
		/// actionData.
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
		/// Runs only on success; LuaRequest routes errors to luaIdError instead.
		/// </summary>
		void HttpRequestCallback (LuaRequest req){
			if (ProxyLua.BeginPush (req.luaIdFinsh)) {
				ProxyLua.Push (req.www.text);
				ProxyLua.EndPCall ();
			}

		}

		/// <summary>
		/// Holds queued local loads; the queue registers itself with MonoMoments when an item
		/// arrives while the queue is detached.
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
		/// Returning right after Pop matters: Pop removes from requestList, and continuing a
		/// foreach over a changed List would throw.
		/// </summary>
		public	void	QueneWWWLoadCancel (int luaIdFinsh){
			if (luaIdFinsh != -1) {
				foreach (var item in wwwloadRequestQuene.requestList){
					if (item.luaIdFinsh == luaIdFinsh) {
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

		/// <summary>
		/// Passes the WWW object itself; the request disposes it right after this callback, so Lua
		/// must read it during the call.
		/// </summary>
		void WWWLoadCallback (LuaRequest req){
			if (ProxyLua.BeginPush (req.luaIdFinsh)) {
				ProxyLua.Push (req.www);
				ProxyLua.EndPCall ();
			}
		}


		/// <summary>
		/// Same create-on-access behaviour and event dispatch as Moments.downLoadPath; HttpDownLoad
		/// reads it and so creates the directory if needed.
		/// </summary>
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

		/// <summary>
		/// The path is concatenated with the file name, so it must end with a separator: "cache/"
		/// plus "a.jpg" gives "cache/a.jpg", while "cache" gives "cachea.jpg".
		/// </summary>
		public void HttpDownLoad (string url, int luaIdFinsh, int progressFunc)
		{
			FileDownLoad httpLoad = new FileDownLoad ();
			httpLoad.wwwUrl= url;
			httpLoad.downLoadPath = downLoadPath;
			httpLoad.luaIdFinsh = luaIdFinsh;
			httpLoad.luaidProgress = progressFunc;

			MonoMoments.Request (httpLoad);
		}

	}

	//用以MonoBehavior 访问
	public class MonoMoments:MonoBehaviour{

		/// <summary>
		/// The single live component; null until the first Request and again after its object is
		/// destroyed.
		/// </summary>
		static MonoMoments current;

		/// <summary>
		/// Lazily creates a GameObject kept across scene loads, then queues the request on its
		/// HttpNet.
		/// </summary>
		static public void Request (INetRequest requset){
			if (current == null) {
				GameObject obj = new GameObject ("Moments");
				DontDestroyOnLoad (obj);
				current = obj.AddComponent<MonoMoments> ();
			}
			current.httpNet.Request (requset);
		}

		HttpNet	httpNet = new HttpNet();

		/// <summary>
		/// Clearing current lets the next Request build a fresh object after ShutDown or any other
		/// destruction.
		/// </summary>
		public void OnDestroy (){
			current = null;
		}

		static public void ShutDown(){
			if (current != null) {
				Destroy (current.gameObject);
			}
		}

		/// <summary>
		/// Advances every pending request once per frame, after all Update calls.
		/// </summary>
		public void LateUpdate (){
			httpNet.Tick ();
		}

	}

}
