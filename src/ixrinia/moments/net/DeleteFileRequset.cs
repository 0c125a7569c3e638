/*
 * A Lua request that follows a directory deletion tracked in deleteInfo, reporting progress every
 * tick and calling a no-argument finish callback when the deletion reports done.
 */
using UnityEngine;
using System.Collections.Generic;


namespace com.ixrinia.moments.net
{
	public class DeleteFileRequset : LuaRequest
	{

		public static DeleteFileRequset current;

		public string folderFullName;

		public HashSet<string> whilteHashSet;

		public DeleteInfo deleteInfo;

		/// <summary>
		/// Creates no WWW; it only publishes itself through the static current field, which Dispose
		/// clears.
		/// </summary>
		public override void Execute ()
		{
			current = this;
		}

		public override bool IsDone ()
		{ 
			if (deleteInfo.DeleteReturnIsDone ()) {
				CallProgress ();
				return true;
			}
			CallProgress ();
			return false;


		}

		/// <summary>
		/// Pushes deleted size, total size, deleted count, total count and a false flag, in that
		/// order.
		/// </summary>
		void CallProgress(){
			if (ProxyLua.BeginPush (luaidProgress)) {
				ProxyLua.Push (deleteInfo.MaxFileSizeDelete);
				ProxyLua.Push (deleteInfo.MaxFileSize);
				ProxyLua.Push (deleteInfo.MaxFileNumDelete);
				ProxyLua.Push (deleteInfo.MaxFileNum);
				ProxyLua.Push (false);
				ProxyLua.EndPCall ();
			}
		}


		public override void OnFinsh ()
		{
			if (ProxyLua.BeginPush (luaIdFinsh)) {
				ProxyLua.EndPCall ();
			}

		}

		public override void Dispose ()
		{
			current = null;
			base.Dispose ();
		}
	}

}
