using System;
using JumpList;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Stores a presentation of an automatic destination, along with it's last modified timestamp.
    /// </summary>
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination _destination;
        private readonly DateTime _timestamp;

        /// <summary>
        /// Neither argument is checked, so a null destination is stored and returned as is.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            _destination = automaticDestination;
            _timestamp = timestamp;
        }

        public AutomaticDestination AutomaticDestination => _destination;

        public DateTime Timestamp => _timestamp;
    }
}
