using System.Collections.Generic;
using System.Windows.Forms;

using DataConnection;

namespace PluginContracts
{
    /// <summary>
    /// This is the interface that the dyno software uses to talk to the plug-in
    /// </summary>
    public interface IDataIOProvider
    {
        string name { get; }
        string pluginDescription { get; }
        string version { get; }
        /// <summary>
        /// Hands the plug-in the host's data connection before it publishes data.
        /// </summary>
        void initDynoDataConnection(DynoDataConnection dynoDataConnection);
        List<OnePlugInDataConnection> pluginDataConnections { get; }
        ToolStripMenuItem pluginMenuEntry { get; }

        /// <summary>
        /// Raised when the user changes plug-in settings, so the host rereads the channels.
        /// </summary>
        event ConfigChangeEventHandler OnConfigurationChange;
    }
}
