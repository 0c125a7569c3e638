/*
 * Network operations Moments uses through NetHttp: POST requests, file download into a save path,
 * queued or immediate loads, and queue cancellation.
 */
namespace com.ixrinia.moments.net
{
	interface INetHttp
	{
		void SetHttpRequestUrl (string wwwurl);

		void HttpRequest (string actionData, int luaIdFinsh, int luaIdError);

		void HttpDownLoad (string url, int luaIdFinsh, int progressFunc);

		string downLoadPath { get; set; }

		void QueneWWWLoad (string url, int luaIdFinsh);

		void QueneWWWLoadCancel (int luaIdFinsh);

		void FourceWWWLoad (string url, int luaIdFinsh);
	}
}
