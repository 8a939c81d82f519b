/*
 * Wraps one KEventInterface as a .NET event: subscribe attaches the interface's callback, and
 * publish invokes it synchronously or through BeginInvoke, discarding the returned string.
 */
using System;

namespace commons
{
    class MyEvent
    { 
        private KEventInterface eventimpl;
        public delegate string Callback(string eventdatas);

        public event Callback eventaction;

        public MyEvent(KEventInterface eventimpl)
        {
            this.eventimpl = eventimpl;
        }
        public void publish(String eventdatas, bool async)
        {
            // subscribe must have run first; with no handler attached, eventaction is null and
            // invoking it throws.
            if (async == false)
            {
                eventaction(eventdatas); //同步发送
            }
            else
            {
                IAsyncResult asyncResult = eventaction.BeginInvoke(eventdatas, null, null); //异步发送
            }
        }
        public void subscribe()
        {
            eventaction += this.eventimpl.callback;
        }
    }
}
