using System;
using System.Collections.Generic;

namespace PluginContracts
{
    /// <summary>
    /// This class is needed for the plug-in and Dyno real-time software to communicate.  It describes one data
    /// variable owned by the plug-in.
    /// </summary>
    public class OnePlugInDataConnection
    {
        public string pluginName;
        /// <summary>
        /// Latest live value of this channel, written by the plug-in and read by the host.
        /// </summary>
        public float y;
        public int graphPane;
        /// <summary>
        /// Plots this channel against the secondary axis of the pane given by graphPane.
        /// </summary>
        public bool isY2Axis;
        public bool showGaugeInRunWindow;
        public string name;
        public string unit;
        public bool applyNoiseFiltering;
        public UnitType unitType;
    }

    public class ConnectionChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the full channel list after a settings change, so the host can replace its
        /// channels rather than patch them.
        /// </summary>
        public List<OnePlugInDataConnection> pluginDataConnections;
    }

    /// <summary>
    /// This is the event delegate for the confifuration change event.  We want to know when the user changes the plug-in configuration
    /// so that the updated data can be immediately passed to the dyno software.
    /// </summary>
    public delegate void ConfigChangeEventHandler(object source, ConnectionChangeEventArgs e);
}
