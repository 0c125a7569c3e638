/*
 * A frame-driven request pipeline in which each INetRequest steps through the NetStatus stages
 * Execute, IsDone, OnFinsh and Dispose as HttpNet.Tick calls it. HttpRequset wraps a WWW, and
 * LuaRequest routes its results to Lua callback ids. RequestQuene runs its items one after another
 * while occupying a single pipeline slot.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace com.ixrinia.moments.net
{
	/// <summary>
	/// Order matters: NextStatus advances by adding 1, so the stages must stay consecutive.
	/// </summary>
	public enum NetStatus : int
	{
		Execute = 0,
		IsDone = 1,
		OnFinsh = 2,
		Dispose = 3,
		Other = 4,
	}

	public abstract class INetRequest:IDisposable
	{
		public NetStatus status = NetStatus.Execute;

		public virtual void NextStatus (){
			status = status + 1;
		}

		/// <summary>
		/// Tick calls this on removal; RequestQuene overrides it so that it can be reused.
		/// </summary>
		public virtual void DoDispose (){
			Dispose ();
		}

		public abstract void Execute ();

		public abstract bool IsDone ();

		public abstract void OnFinsh ();

		public abstract void Dispose ();
	}

	abstract public class HttpRequset:INetRequest
	{
		public string wwwUrl = String.Empty;
		public WWW www;
		public byte[] postData;

		/// <summary>
		/// Without a WWW the request counts as finished.
		/// </summary>
		public override bool IsDone ()
		{
			if (www == null)
				return true;
			return www.isDone;
		}

		public override void Execute ()
		{
			// A null postData gives a GET, otherwise a POST.
			www =	new WWW (wwwUrl, postData);
		}

		public override void OnFinsh ()
		{
			if (!string.IsNullOrEmpty (www.error)) {
				Debug.LogFormat ("error wwwUrl:{0} www.error：{1}", wwwUrl, www.error);
				ErrorFinsh (www.error);

			} else {
				HandlerFinsh ();
			}
		}

		public virtual void HandlerFinsh ()
		{
			
		}

		public virtual void ErrorFinsh (string str)
		{ 

		}

		public override void Dispose ()
		{
			if (www != null) {
				www.Dispose ();
				www = null;
			}
			postData = null;
		}
	}


	public class LuaRequest:HttpRequset
	{
		public Action<LuaRequest>	finshAction;

		public int luaIdFinsh = -1;
		public int luaIdError = -1;
		public int luaidProgress = -1;

		/// <summary>
		/// Exceptions thrown by finshAction are logged so they don't escape Tick.
		/// </summary>
		public override void HandlerFinsh ()
		{
			try {
				if (finshAction != null) {

					finshAction(this);

				}
			} catch (Exception e) {
				Debug.LogError (e);
			}
		}

		public override void ErrorFinsh (string str)
		{
			base.ErrorFinsh (str);
			if (ProxyLua.BeginPush (luaIdError)) {
				ProxyLua.Push (str);
				ProxyLua.EndPCall ();
			} 
		}

		/// <summary>
		/// Releases the three Lua callback ids through ProxyLua before the WWW and post data are
		/// released.
		/// </summary>
		public override void Dispose ()
		{
			ProxyLua.DestoryId (ref luaIdFinsh);
			ProxyLua.DestoryId (ref luaIdError);
			ProxyLua.DestoryId (ref luaidProgress);
			finshAction = null;
			base.Dispose ();
		}
	}

	public class HttpNet
	{
			

		public Dictionary<Type, List<INetRequest>> pool;

		List<INetRequest> requestingList = new List<INetRequest> ();


		/// <summary>
		/// Walks from the end because Request inserts at index 0, so older requests are served
		/// first. A continue keeps the same index, letting a request pass several stages in one
		/// tick: one whose IsDone is already true runs Execute, IsDone, OnFinsh and disposal in a
		/// single call.
		/// </summary>
		public void Tick ()
		{
			if (requestingList.Count == 0) {
				return;
			}
			int index = requestingList.Count - 1;

			while (index>= 0) {
				INetRequest request = requestingList [index];
				switch (request.status) {


				case NetStatus.Execute:
					request.Execute ();
					request.NextStatus ();
					continue;
				
				case NetStatus.IsDone:
					if (request.IsDone ()) {
						request.NextStatus ();
						continue;
					}
					// Not done yet: it stays at IsDone and the loop moves to the next request.
					break;
				
				case NetStatus.OnFinsh:
					request.OnFinsh ();
					request.NextStatus ();
					continue;
				
				case NetStatus.Dispose:
				case NetStatus.Other:
					// Removing at index leaves smaller indices unchanged, so the decrement below
					// still reaches the next request.
					requestingList.RemoveAt (index);
					request.DoDispose ();
					break;
				default:
					break;
				}
				index--;
			}

		}

		public void Request (INetRequest httpRequset)
		{
			requestingList.Insert (0, httpRequset);
		}


	}

	/// <summary>
	/// Runs its items one at a time while sitting in HttpNet as a single request; the items are
	/// driven through this wrapper and are never added to HttpNet themselves.
	/// </summary>
	public class RequestQuene<T> : INetRequest where T :INetRequest
	{
		public List<T> requestList = new List<T>();
		T cureentItem = default(T);
		bool isDisposeFlag = true;

		public override  void Execute (){
			// An empty queue sets Dispose, which Tick's NextStatus turns into Other, so the
			// wrapper is removed.
			if (requestList.Count == 0) {
				status = NetStatus.Dispose;
			} else {
				cureentItem = requestList [0];
				cureentItem.Execute ();
			}
		}

		public override  bool IsDone ()
		{
			// An item that Pop cancelled while it was running is done at once.
			return cureentItem.status == NetStatus.Dispose || cureentItem.IsDone ();
		}

		public override  void OnFinsh ()
		{
			// A cancelled item gets no finish callback but is still removed and disposed.
			if (cureentItem.status != NetStatus.Dispose) {
				cureentItem.OnFinsh ();
			}
			requestList.Remove (cureentItem);
			cureentItem.Dispose ();
			cureentItem = default(T);
			if (requestList.Count != 0) {
				// Sets -1 so that Tick's NextStatus brings it back to Execute (0), which runs the
				// next item in the same tick.
				status = NetStatus.Execute - 1;
			}
		}

		/// <summary>
		/// Keeps the items and only marks the wrapper as detached, so the next Push registers it
		/// with MonoMoments again.
		/// </summary>
		public override  void DoDispose(){
			isDisposeFlag = true;
		}

		public override  void Dispose (){
		}

		public void	Push (T request){
			requestList.Add (request);
			if (isDisposeFlag) {
				isDisposeFlag = false;
				status = NetStatus.Execute;
				MonoMoments.Request (this);
			}
		}

		/// <summary>
		/// Marks the item cancelled and drops it; if it is the running item, IsDone returns true at
		/// once.
		/// </summary>
		public void	Pop (object request){
			T req = request as T;
			if (req != null) {
				req.status = NetStatus.Dispose;
				requestList.Remove (req);
			}
		}

	}


}
