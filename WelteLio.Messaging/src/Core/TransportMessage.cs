/*
 * Serializable envelope that pairs a message Body with a Location string.
 */
using System;

namespace WelteLio.Messaging.Core
{
    [Serializable]
    public class TransportMessage : IMessage
    {
        public string Location { get; set; }

        public IMessage Body { get; set; }
    }
}
