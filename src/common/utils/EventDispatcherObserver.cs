/*
 * Keeps one combined delegate per key and runs it on dispatch. Adding a listener creates the key
 * if needed and chains the action onto that key's delegate. Removing unchains it and drops the key
 * once nothing is left. Dispatching walks the chain and calls only listeners whose signature
 * matches the call, so a mismatched listener is passed over without notice.
 */
using System;
using System.Collections.Generic;

namespace com.common.utils
{
    public class EventDispatcherObserver<TKeyType>
    {
        public void AddListener(TKeyType type, Action action)
        {
            CheckAdding(type, action);
            // Combine with a null first operand returns the action itself, which is how the first
            // listener for a new key is stored.
            m_DelegateDic[type] = Delegate.Combine(m_DelegateDic[type], action);
        }

        public void Add<T>(TKeyType type, Action<T> action)
        {
            CheckAdding(type, action);
            // Delegate.Combine needs both delegates to be of one type, so a key keeps a single
            // listener signature.
            m_DelegateDic[type] = Delegate.Combine((Action<T>)m_DelegateDic[type], action);
        }

        private void CheckAdding(TKeyType type, Delegate action)
        {
            if (!m_DelegateDic.ContainsKey(type))
            {
                m_DelegateDic.Add(type, null);
            }
        }

        public void Remove(TKeyType type, Action action)
        {
            if (CheckRemoving(type, action))
            {
                // Delegate.Remove returns null once the chain is empty, and CheckRemovedKey then
                // drops the key.
                m_DelegateDic[type] =
                    Delegate.Remove(m_DelegateDic[type], action);
                CheckRemovedKey(type);
            }
        }

        public void Remove<T>(TKeyType type, Action<T> action)
        {
            if (CheckRemoving(type, action))
            {
                m_DelegateDic[type] =
                    Delegate.Remove((Action<T>)m_DelegateDic[type], action);
                CheckRemovedKey(type);
            }
        }

        public void RemoveListener(TKeyType type, Action action)
        {
            if (CheckRemoving(type, action))
            {
                m_DelegateDic[type] = Delegate.Remove((Action)m_DelegateDic[type], action);
                CheckRemovedKey(type);
            }
        }

        private void CheckRemovedKey(TKeyType type)
        {
            if (m_DelegateDic.ContainsKey(type) && m_DelegateDic[type] == null)
            {
                m_DelegateDic.Remove(type);
            }
        }

        private bool CheckRemoving(TKeyType type, Delegate dDelegate)
        {
            if (!m_DelegateDic.ContainsKey(type))
            {
                return false;
            }
            return true;
        }

        public void Dispatch(TKeyType type)
        {
            Delegate d;
            if (!m_DelegateDic.TryGetValue(type, out d))
            {
                return;
            }
            // The invocation list is a snapshot array, so a handler that adds or removes listeners
            // does not change which ones run in this dispatch.
            Delegate[] delList = d.GetInvocationList();
            foreach (var del in delList)
            {
                var p = del as Action;
                if (p != null)
                    p.Invoke();
            }
        }

        public void Dispatch<T>(TKeyType type, T arg)
        {
            Delegate d;
            if (!m_DelegateDic.TryGetValue(type, out d))
            {
                return;
            }
            Delegate[] delList = d.GetInvocationList();
            foreach (var del in delList)
            {
                // as yields null for a listener of another signature, e.g. an Action<int> under a
                // key dispatched with a string, and that listener is skipped.
                var p = del as Action<T>;
                if (p != null)
                    p.Invoke(arg);
            }
        }

        private Dictionary<TKeyType, Delegate> m_DelegateDic = new Dictionary<TKeyType, Delegate>();
    }
}
