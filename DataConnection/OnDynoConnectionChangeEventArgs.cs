/*
 * Event payload reporting whether the dyno is connected, as one flag.
 */
using System;
using System.Management;
using Settings.Properties;

namespace DataConnection
{
    public class OnDynoConnectionChangeEventArgs : EventArgs
    {
        public bool dynoConnected { get; set; }
    }
}
