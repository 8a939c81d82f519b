/*
 * Keeps a process-wide registry of event channels keyed by each subscriber's eventtag. subscribe
 * wraps a KEventInterface in a MyEvent and attaches its callback. publish looks up the channel by
 * tag and hands it the data, either synchronously or asynchronously.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace commons
{
    public class KEvent
    {
        private static Dictionary<string, MyEvent> _events = new Dictionary<string, MyEvent>();
        private static Dictionary<string, KEventInterface> _eventinterfaces = new Dictionary<string, KEventInterface>();
         
        public static void subscribe(KEventInterface eventimpl)
        {
            // Only the first subscriber for a tag is registered; a later one with the same tag is
            // ignored.
            if (_eventinterfaces.ContainsKey(eventimpl.eventtag()) == false || _eventinterfaces[eventimpl.eventtag()] == null)
            {
                MyEvent myvent = new MyEvent(eventimpl);
                _events.Add(eventimpl.eventtag(), myvent);
                _eventinterfaces.Add(eventimpl.eventtag(), eventimpl);
                myvent.subscribe();
            }
        }

        public static void publish(string eventtag, string eventdatas, bool async)
        {
            MyEvent myevent;
            _events.TryGetValue(eventtag, out myevent);
            if(myevent == null)
            {
                throw new Exception("事件通道未注册");
            }
            myevent.publish(eventdatas, async);
        }
    }
}
