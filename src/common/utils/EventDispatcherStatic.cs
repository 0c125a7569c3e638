/*
 * Exposes one static event table per key type through static wrappers, so any code can add, remove
 * and dispatch listeners without holding an instance; EventDispatcher is the string-keyed form.
 */
using System;
namespace com.common.utils
{
    //已知类型通知
    public class EventDispatcherStatic<EventType>
    {
        /// <summary>
        /// Static fields of a generic class exist once per closed type, so EventDispatcher and
        /// every other user of EventDispatcherStatic&lt;string&gt; share this table.
        /// </summary>
        private static EventDispatcherObserver<EventType> mEventController = new EventDispatcherObserver<EventType>();

        public static void AddListener(EventType eventType, Action action)
        {
            mEventController.AddListener(eventType, action);
        }

        public static void AddListener<T>(EventType eventType, Action<T> action)
        {
            mEventController.Add<T>(eventType, action);
        }

        public static void RemoveListener(EventType eventType, Action action)
        {
            mEventController.Remove(eventType, action);
        }

        public static void RemoveListener<T>(EventType eventType, Action<T> action)
        {
            mEventController.Remove(eventType, action);
        }

        public static void Dispatch(EventType eventType)
        {
            mEventController.Dispatch(eventType);
        }

        public static void Dispatch<T>(EventType eventType, T arg)
        {
            mEventController.Dispatch(eventType, arg);
        }

    }

    //字符串通知
    public sealed class EventDispatcher : EventDispatcherStatic<string>{

    }
}
