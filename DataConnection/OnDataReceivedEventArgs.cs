/*
 * Event payload carrying one processed dyno sample and one averaged sample together.
 */
using System;

namespace DataConnection
{
    public class OnDataReceivedEventArgs : EventArgs
    {
        public OneProcessedSample processedDynoSample { get; set; }
        public OneProcessedSample averagedDynoSample { get; set; }

    }
}
