/*
 * Wraps the selection view model for use as a modal dialog: accepting stores the result in
 * DialogResult and then hands it to the callback given by the window's creator.
 */
#region Using

using System;

#endregion

namespace Renrebex.Deployment
{
    public class DeploymentDataflowSelectionDialogViewModel : DeploymentDataflowSelectionViewModel
    {
        private Action<Nullable<bool>> onAcceptDelegate;

        public DeploymentDataflowSelectionDialogViewModel(ApplicationMode appMode, Action<Nullable<bool>> onAcceptDelegate)
            :base(appMode)
        {
            this.onAcceptDelegate = onAcceptDelegate;
        }

        #region Subclass signatures 

        protected override void OnAccept(Nullable<bool> result)
        {
            // Stored before the callback runs, so the callback can already read DialogResult.
            this.DialogResult = result;
            onAcceptDelegate(result);
        }

        /// <summary>
        /// Gets the result of the popup dialog
        /// </summary>
        public Nullable<bool> DialogResult { get; private set; }

        #endregion

    }

}
