/*
 * Event data reporting whether a station add succeeded and the station's remote id, both fixed by
 * the constructor and read-only afterwards.
 */
using System;

namespace NorviTo.Shared.EventArguments
{
    public class StationAddedEventArgs : EventArgs
    {
        public bool Successful { get; private set; }
        public int RemoteStationId { get; private set; }

        public StationAddedEventArgs(bool successful, int remoteStationId)
        {
            Successful = successful;
            RemoteStationId = remoteStationId;
        }
    }
}
