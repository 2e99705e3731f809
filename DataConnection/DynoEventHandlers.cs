/*
 * Declares the delegate signatures for the dyno data-received and dyno connection-change events.
 */
using System.IO.Ports;
using System.Management;
using Settings.Properties;

namespace DataConnection
{
    public delegate void DynoDataReceivedEventHandler(object sender, OnDataReceivedEventArgs e);
    public delegate void DynoConnectionChangedEventHandler(object sender, OnDynoConnectionChangeEventArgs e);
}
