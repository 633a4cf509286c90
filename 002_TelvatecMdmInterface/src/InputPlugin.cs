using System;
using System.Collections.Generic;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Interface for Input plugin.
    /// </summary>
    public interface InputPlugin
    {
        /// <summary>
        /// Dictionary of all inputs
        /// </summary>
        Dictionary<string, InputBase> Inputs { get; }
        
        /// <summary>
        /// Event, which will send after updating inputs.
        /// </summary>
        event EventHandler UpdatedInputs;

        /// <summary>
        /// Returns name of InputPlugin
        /// </summary>
        string PluginName { get; }

        /// <summary>
        /// Loads the plugin
        /// </summary>
        void LoadPlugin();

        /// <summary>
        /// Unloads the plugin
        /// </summary>
        void UnloadPlugin();

        /// <summary>
        /// Saves the config
        /// </summary>
        void SavePluginSettings();
    }
}
