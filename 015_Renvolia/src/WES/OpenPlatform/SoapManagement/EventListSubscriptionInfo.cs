/*
 * Pairs a callback URI with a list of subscribed events, which is filled once from the constructor
 * arguments.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Renvolia.Serialization;
using Renvolia.Memory;
using Renvolia.Text;
namespace Renvolia.WES.OpenPlatform.SoapManagement
{
    public sealed class EventListSubscriptionInfo<TEvent>
    {
        public EventListSubscriptionInfo(string callbackUri, params TEvent[] eventNames)
        {
            CallbackUri = callbackUri;
            // Passing null explicitly for the params array leaves the list empty instead of
            // reaching AddRange.
            if (eventNames != null)
            {
                EventNames.AddRange(eventNames);
            }
        }

        public string CallbackUri { get; }

        public List<TEvent> EventNames { get; } = new List<TEvent>();
    }

}
