// Stand-in for EPiServer CMS 6's remote events (EPiServer.Events), not EPiServer itself: events are raised in this process only.
using System;
using System.Collections.Generic;

namespace EPiServer.Events
{
    public class EventNotificationEventArgs : EventArgs
    {
        public EventNotificationEventArgs(Guid raiserId, object param)
        {
            RaiserId = raiserId;
            Param = param;
        }

        public Guid RaiserId { get; private set; }
        public object Param { get; private set; }
    }
}

namespace EPiServer.Events.Clients
{
    public class Event
    {
        private static readonly Dictionary<Guid, Event> _events = new Dictionary<Guid, Event>();

        public event EventHandler<EventNotificationEventArgs> Raised;

        public static Event Get(Guid eventId)
        {
            Event found;
            if (!_events.TryGetValue(eventId, out found))
                _events[eventId] = found = new Event();
            return found;
        }

        public void Raise(Guid raiserId, object param)
        {
            if (Raised != null)
                Raised(this, new EventNotificationEventArgs(raiserId, param));
        }
    }
}
