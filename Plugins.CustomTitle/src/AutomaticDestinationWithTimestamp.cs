/*
 * Immutable pairing of a jump-list automatic destination with a timestamp; the constructor stores
 * both values unchanged, and they can only be read afterwards.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            AutomaticDestination = automaticDestination;
            Timestamp = timestamp;
        }

        public AutomaticDestination AutomaticDestination { get; }

        public DateTime Timestamp { get; }
    }
}
