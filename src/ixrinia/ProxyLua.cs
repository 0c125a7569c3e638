/*
 * Forwards calls to one script function set through SetProxyLua. Each call follows the order
 * BeginPush, then any number of Push calls, then EndPCall. BeginPush passes the id as the first
 * argument and returns false when no function is set or the id is -1. Callers then skip the
 * pushes, since the Push methods use the function without checking it.
 */
using System;
using UnityEngine;

namespace com.ixrinia
{
    public static class ProxyLua
    {
        public static void SetProxyLua(VirtualLuaFunction virtualLuaFunction)
        {
            luaFunc = virtualLuaFunction;
        }

        public static bool BeginPush(int luaId)
        {
            if (luaFunc == null || luaId == -1)
                return false;  
            luaFunc.BeginCall();
            Push(luaId);
            return true;
        }

        public static void Push(int value)
        {
            luaFunc.Push(value);
        }

        public static void Push(string value)
        {
            luaFunc.Push(value);
        }

        public static void Push(double value)
        {
            luaFunc.Push(value);
        }

        public static void Push(Boolean value)
        {
            luaFunc.Push(value);
        }

        public static void Push(Texture2D value)
        {
            luaFunc.Push(value);
        }

        public static void Push(WWW value)
        {
            luaFunc.Push(value);
        }

        public static void Push(object value)
        {
            luaFunc.Push(value);
        }

        public static void EndPCall()
        {
            try
            {
                if (luaFunc != null)
                {
                    luaFunc.EndPCall();
                }
            }
            catch (Exception e)
            {
                // Errors from the script call are logged here, so they do not reach callers such
                // as the speech and storage event handlers.
                Debug.LogError("com.ixrinia.ProxyLua.EndPcall Error:" + e);
            }
        }

        public static void DestoryId(ref int registerID)
        {
            if (luaFunc != null && registerID != -1)
            {
                luaFunc.BeginCall();
                Push(-1);
                Push(registerID);
                EndPCall();
            }
            // Reset to -1 even when nothing was sent, so a second call on the same variable does
            // nothing.
            registerID = -1;
        }

        private static VirtualLuaFunction luaFunc = null;

    }
}
