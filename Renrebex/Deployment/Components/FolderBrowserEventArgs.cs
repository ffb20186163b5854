using System;
using System.Windows;

namespace Renrebex.Deployment.Components
{
    /// <summary>
    /// Provides data for the Host and the ViewModel to communicate.
    /// </summary>
    public class FolderBrowserEventArgs : EventArgs
    {
        //
        // Directly controllable aspects of the dialog presented over the ViewModel. 
        // Either side can manipulate these elements.
        //
        public Nullable<bool> OkButtonIsEnabled { get; set; }

        /// <summary>
        /// Data the host and the view model exchange for a folder browser; both sides may read and
        /// change these values.
        /// </summary>
        public string OkButtonText { get; set; }

        public string SelectedPath { get; set; }

        //
        // Providing extra fields of text that will be directly visible in the FolderBrowserDialog.
        // The layout will have to support this when rendered
        //
        public string ExpandedPath { get; set; }

        /// <summary>
        /// Extra text that the dialog layout must make room for in order to show it.
        /// </summary>
        public string StatusText { get; set; }
    }
}
