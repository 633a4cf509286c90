namespace Telvatec.Mdm.Interface
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// This class provides the interface for all input plugins.
    /// </summary>
    public interface IInputPlugin
    {
        #region Plugin Methods
        /// <summary>
        /// Collection containing all the ids and associtated inputs for simple access.
        /// </summary>
        IDictionary<string, IInputBase> Inputs { get; }

        /// <summary>
        /// Nofifies that there has been a change in the inputs list.
        /// </summary>
        event EventHandler UpdatedInputs;

        /// <summary>
        /// Returns the Inputplugin name.
        /// </summary>
        String PluginName { get; }

        /// <summary>
        /// This method is called when the input Plugin is loaded.
        /// </summary>
        void LoadPlugin();

        /// <summary>
        /// This method is called when the input Plugin is unloaded.
        /// </summary>
        void UnloadPlugin();

        /// <summary>
        /// Persists the plugin's settings.
        /// </summary>
        void SavePluginSettings();

        void LoadPluginSettings();
        #endregion Plugin Methods
    }
}
