/*
 * Wraps the shell folder-browse dialog as a WinForms CommonDialog. Properties set the root (a
 * parsed path or a special folder), the title and a flags field that the bool properties toggle
 * bit by bit. RunDialog packs these into BROWSEINFO and blocks in SHBrowseForFolder. While the
 * dialog is open, the shell calls BrowseCallbackProc, which updates SelectedPath, raises
 * Initialized or SelectionChanged, and sends back to the dialog window whatever the handlers wrote
 * on the event args. After RunDialog returns, SelectedPath holds the chosen path or, on cancel,
 * its value from before the call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using WinForms = System.Windows.Forms;

namespace Renrebex.Deployment.Components
{
    /// <summary>
    /// Instances keep state between runs: the SelectedPath from one run seeds the next, unless
    /// DefaultSelectedPath names an existing directory.
    /// </summary>
    public sealed class FolderBrowserDialog : WinForms.CommonDialog
    {
        public FolderBrowserDialog()
        {
            Initialize();
        }

        public FolderBrowserRoot RootType { get; set; }
        public string RootPath { get; set; }
        public Environment.SpecialFolder RootSpecialFolder { get; set; }
        /// <summary>
        /// The callback writes this while the user browses, and RunDialog writes it on return. At
        /// start it is the fallback initial selection.
        /// </summary>
        public string SelectedPath { get; set; }

        /// <summary>
        /// This is used as the initial selection only when it is non-empty and the directory exists
        /// at the moment the dialog starts.
        /// </summary>
        public string DefaultSelectedPath { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// These bits become the Flags of BROWSEINFO. The bool properties below read and write
        /// single bits of them, and Initialize sets the defaults.
        /// </summary>
        private NativeMethods.FolderBrowserOptions dialogOptions;

        public bool BrowseFiles
        {
            get { return GetOption(NativeMethods.FolderBrowserOptions.BrowseFiles); }
            set { SetOption(NativeMethods.FolderBrowserOptions.BrowseFiles, value); }
        }

        public bool ShowEditBox
        {
            get { return GetOption(NativeMethods.FolderBrowserOptions.ShowEditBox); }
            set { SetOption(NativeMethods.FolderBrowserOptions.ShowEditBox, value); }
        }

        public bool BrowseShares
        {
            get { return GetOption(NativeMethods.FolderBrowserOptions.BrowseShares); }
            set { SetOption(NativeMethods.FolderBrowserOptions.BrowseShares, value); }
        }

        public bool ShowStatusText
        {
            get { return GetOption(NativeMethods.FolderBrowserOptions.ShowStatusText); }
            set { SetOption(NativeMethods.FolderBrowserOptions.ShowStatusText, value); }
        }

        public bool ValidateResult
        {
            get { return GetOption(NativeMethods.FolderBrowserOptions.ValidateResult); }
            set { SetOption(NativeMethods.FolderBrowserOptions.ValidateResult, value); }
        }

        /// <summary>
        /// This is the inverse of HideNewFolderButton. It is true by default because Initialize
        /// does not set that bit.
        /// </summary>
        public bool ShowNewFolderButton
        {
            get { return (!GetOption(NativeMethods.FolderBrowserOptions.HideNewFolderButton)); }
            set { SetOption(NativeMethods.FolderBrowserOptions.HideNewFolderButton, (!value)); }
        }

        /// <summary>
        /// Restores the root, title and flags to their defaults. SelectedPath, DefaultSelectedPath
        /// and the event handlers are left as they are.
        /// </summary>
        public override void Reset()
        {
            Initialize();
        }

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            var result = false;

            // Both ID lists are freed in finally only when non-zero, so they start at zero to
            // cover a call that never set them.
            var pidlRoot = IntPtr.Zero;
            var pidlSelected = IntPtr.Zero;
            var selectedPath = new StringBuilder(260);
            try
            {
                uint pchEaten;
                // With Path, RootPath is parsed into an ID list. Otherwise the enum value of the
                // special folder is cast to int and passed to SHGetFolderLocation.
                var hr = RootType == FolderBrowserRoot.Path 
                    ? NativeMethods.SHParseDisplayName(RootPath, IntPtr.Zero, out pidlRoot, 0, out pchEaten) 
                    : NativeMethods.SHGetFolderLocation(hwndOwner, (int) RootSpecialFolder, IntPtr.Zero, 0, out pidlRoot);

                var bi = new NativeMethods.BROWSEINFO
                             {
                                 HwndOwner = hwndOwner, 
                                 Root = pidlRoot, 
                                 DisplayName = new string(' ', 256), 
                                 Title = Title, 
                                 Flags = (uint) dialogOptions, 
                                 LParam = 0, 
                                 Callback = BrowseCallbackProc
                             };

                // The callback changes SelectedPath while the user browses.
                var priorSelectedPath = SelectedPath;
                pidlSelected = NativeMethods.SHBrowseForFolder(ref bi);
                // On cancel, result stays false and SelectedPath gets its prior value back.
                if (pidlSelected != IntPtr.Zero)
                {
                    result = true;
                    // Converts the chosen ID list into a file-system path, written into the
                    // 260-character buffer.
                    NativeMethods.SHGetPathFromIDList(pidlSelected, selectedPath);
                    SelectedPath = selectedPath.ToString();
                }
                else
                {
                    SelectedPath = priorSelectedPath;
                }
            }
            finally
            {
                // The ID lists go back through the shell's allocator, and its COM wrapper is
                // released straight after.
                var malloc = NativeMethods.GetSHMalloc();
                if (pidlRoot != IntPtr.Zero) malloc.Free(pidlRoot);
                if (pidlSelected != IntPtr.Zero) malloc.Free(pidlSelected);
                Marshal.ReleaseComObject(malloc);
            }

            return result;
        }

        private void Initialize()
        {
            RootType = FolderBrowserRoot.SpecialFolder;
            RootSpecialFolder = Environment.SpecialFolder.Desktop;
            RootPath = string.Empty;
            Title = string.Empty;

            dialogOptions =
                (
                    NativeMethods.FolderBrowserOptions.ShowStatusText |
                    NativeMethods.FolderBrowserOptions.ShowEditBox |
                    NativeMethods.FolderBrowserOptions.ValidateResult |
                    NativeMethods.FolderBrowserOptions.UseNewStyle |
                    NativeMethods.FolderBrowserOptions.BrowseFiles |
                    NativeMethods.FolderBrowserOptions.BrowseShares
                );
        }

        /// <summary>
        /// True when any bit of option is set in dialogOptions.
        /// </summary>
        private bool GetOption(NativeMethods.FolderBrowserOptions option)
        {
            return (!((dialogOptions & option) == 0));
        }

        [SecurityCritical]
        private void SetOption(NativeMethods.FolderBrowserOptions option, bool value)
        {
            if (value)
            {
                dialogOptions |= option;
            }
            else
            {
                // Clears only the bits of option and keeps all others. For example, with flags
                // A|B, clearing B leaves A.
                var mask = (~(int)option);
                dialogOptions = (NativeMethods.FolderBrowserOptions)((int)dialogOptions & mask);
            }
        }

        /// <summary>
        /// The shell calls this for dialog notifications. Messages 1 and 2 fill the event args and
        /// raise an event. Message 4 returns 1 at once, and any other message returns zero without
        /// raising events.
        /// </summary>
        private IntPtr BrowseCallbackProc(IntPtr hwnd, int msg, IntPtr lParam, IntPtr lpData)
        {
            var e = new FolderBrowserEventArgs();
            var selectedPath = new StringBuilder(260);
            
            switch (msg)
            {
                case 1:
                    {
                        // The default path is used only if it exists on disk. Otherwise the
                        // current SelectedPath is proposed.
                        e.SelectedPath = (!string.IsNullOrEmpty(this.DefaultSelectedPath) && System.IO.Directory.Exists(this.DefaultSelectedPath)) ? DefaultSelectedPath : this.SelectedPath;
                        // Clearing SelectedPath makes the comparison further down see a
                        // difference, so a non-empty initial path is always sent to the dialog.
                        SelectedPath = string.Empty;
                        OnInitialized(e);

                        break;
                    }
                case 2:
                    {
                        // lParam carries the ID list of the newly selected item. Its path becomes
                        // SelectedPath before the handlers see it.
                        NativeMethods.SHGetPathFromIDList(lParam, selectedPath);
                        SelectedPath = selectedPath.ToString();
                        e.SelectedPath = SelectedPath;
                        OnSelectionChanged(e);

                        break;
                    }
                case 4:
                    {
                        return (new IntPtr(1));
                    }
                default:
                {
                    return IntPtr.Zero;
                }
            }

            // The steps below apply what the handlers put on e, and each one is skipped when its
            // field is null or empty. They run only for messages 1 and 2, because the other cases
            // have already returned.
            var enableOk = e.OkButtonIsEnabled;
            if (enableOk.HasValue)
            {
                // Passes the handler's choice to the dialog window as 1 or 0 in lParam.
                NativeMethods.SendMessage(
                    hwnd,
                    1125,
                    IntPtr.Zero,
                    new IntPtr(e.OkButtonIsEnabled.Value ? 1 : 0)
                    );
            }

            if (!string.IsNullOrEmpty(e.OkButtonText))
            {
                NativeMethods.SendMessage(
                    hwnd,
                    1129,
                    IntPtr.Zero,
                    e.OkButtonText
                    );
            }

            if (!string.IsNullOrEmpty(e.ExpandedPath))
            {
                NativeMethods.SendMessage(
                    hwnd,
                    1130,
                    new IntPtr(1),
                    e.ExpandedPath
                    );
            }

            // Sent only when a handler's path differs from SelectedPath, so a plain selection
            // change does not echo the shell's own choice back to it.
            if (!string.IsNullOrEmpty(e.SelectedPath) && (e.SelectedPath != this.SelectedPath))
            {
                NativeMethods.SendMessage(
                    hwnd,
                    1127,
                    new IntPtr(1),
                    e.SelectedPath
                    );
            }

            if (!string.IsNullOrEmpty(e.StatusText))
            {
                NativeMethods.SendMessage(
                    hwnd,
                    1128,
                    new IntPtr(1),
                    e.StatusText
                    );
            }
            // After the sends, the base CommonDialog hook gets the same message, and its result
            // goes back to the shell.
            return (HookProc(hwnd, msg, lParam, lpData));
        }

        public event EventHandler<FolderBrowserEventArgs> Initialized;
        public event EventHandler<FolderBrowserEventArgs> SelectionChanged;
        
        /// <summary>
        /// The delegate is copied to a local so that a handler removed between the null check and
        /// the call cannot cause a call on null.
        /// </summary>
        private void OnInitialized(FolderBrowserEventArgs e)
        {
            var handler = Initialized;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnSelectionChanged(FolderBrowserEventArgs e)
        {
            var handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
