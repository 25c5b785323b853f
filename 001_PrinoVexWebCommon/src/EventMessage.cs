/*
 * An immutable envelope for one event: its name, its payload and an optional origin, stamped with
 * the UTC time it was created.
 */
using System;

namespace PrinoVex.Web.Common
{
    public class EventMessage<T>
    {
        public string EventName { get; private set; }

        public T Payload { get; private set; }

        public DateTime PublishedAt { get; private set; }

        public string Origin { get; private set; }

        public EventMessage(string EventName, T Payload, string Origin = null)
        {
            this.EventName = EventName;
            this.Payload = Payload;
            this.Origin = Origin;
            // Records when the message was built, which in EventBus is the moment of Publish.
            PublishedAt = DateTime.UtcNow;
        }
    }
}
