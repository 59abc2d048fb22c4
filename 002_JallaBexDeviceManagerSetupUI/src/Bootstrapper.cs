/*
 * Hosts the installer's user interface on top of the WiX engine. Run first loads the bundle
 * description, then either opens the language window and pumps a WPF dispatcher until a window
 * shuts it down, passing Model.ResultCode to Engine.Quit, or, in passive and silent modes, makes a
 * hidden form for a window handle, starts engine detection and runs a message loop. Detect scans
 * the 32-bit uninstall entries in the registry for a bundle with the same upgrade code and sets
 * Model.State from what it finds. Bundle is set only in Run, so Detect and FindPackageById must
 * not be called before it.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using WixToolset.Mba.Core;
using JallaBex.Device.Manager.Setup.UI.Model;
using System.Windows.Forms;
using Microsoft.Win32;
using JallaBex.Support;

namespace JallaBex.Device.Manager.Setup.UI
{
    public class Bootstrapper : BootstrapperApplication
    {
        #region Public Constructors

        public Bootstrapper(IEngine engine, IBootstrapperCommand command)
            : base(engine)
        {
            this.Command = command;
            this.Model = new ViewModel(this);
            this.WindowHandle = IntPtr.Zero;
        }

        #endregion Public Constructors

        #region Public properties

        public IEngine Engine { get { return engine; } }
        public IBootstrapperCommand Command { get; private set; }
        public ViewModel Model { get; private set; }
        public Bundle Bundle { get; private set; }
        public Bundle DetectedBundle { get; private set; }
        public System.IntPtr WindowHandle { get; set; }

        #endregion Public properties

        #region Public methods

        public void Detect(RegistrationType engineRegistration)
        {
            String[] localBundleUpgradeCode;

            // Registry32 means that on 64-bit Windows this reads the 32-bit (WOW6432Node) view of
            // the uninstall entries.
            using (RegistryKey localKeyProductManagerEntries = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey localKeyUninstall = localKeyProductManagerEntries.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    foreach (String localKeyNameProduct in localKeyUninstall.GetSubKeyNames())
                    {
                        using (RegistryKey localKeyProduct = localKeyUninstall.OpenSubKey(localKeyNameProduct))
                        {
                            // Only entries that yield a BundleUpgradeCode string array are
                            // compared. Other products are skipped.
                            if (localKeyProduct.TryGetValue("BundleUpgradeCode", out localBundleUpgradeCode))
                            {
                                // Format "B" gives the braced, hyphenated form, such as "{…-…}",
                                // and the comparison ignores case.
                                if (localBundleUpgradeCode.Contains(this.Bundle.UpgradeCode.ToString("B"), StringComparer.OrdinalIgnoreCase))
                                {
                                    DetectedBundle = new Bundle()
                                    {
                                        DisplayName = (String)localKeyProduct.GetValue("DisplayName"),
                                        DisplayVersion = new Version((String)localKeyProduct.GetValue("DisplayVersion")),
                                        UpgradeCode = this.Bundle.UpgradeCode
                                    };

                                    // A matching upgrade code with a different display name is a
                                    // conflict. A matching name means an update when the engine
                                    // reports Full registration, and "present" otherwise.
                                    if (DetectedBundle.DisplayName.Equals(this.Bundle.DisplayName))
                                    {
                                        Model.State = engineRegistration == RegistrationType.Full ? InstallationState.DetectedUpdate : InstallationState.DetectedPresent;
                                    }
                                    else
                                    {
                                        Model.State = InstallationState.DetectedConflict;
                                    }

                                    return; // Otherwise: More products are to check although we have found the searched bundle upgrade code.
                                }
                            }
                        }
                    }
                }
            }

            // This is reached only when no entry matched, so an earlier detection result is
            // cleared.
            this.DetectedBundle = null;
            this.Model.State = InstallationState.DetectedAbsent;
        }

        public Package FindPackageById(String id)
        {
            // Returns null when no package has this id, and throws if two packages share it.
            return Bundle.Packages.SingleOrDefault(p => p.Id == id);
        }

        #endregion Public methods

        #region Protected methods

        protected override void Run()
        {
            // Load bundle
            this.Bundle = BootstrapperApplicationData.LoadBundle();

            // Run GUI
            if (this.Command.Display == Display.Full)
            {
                WindowLanguage window = new WindowLanguage(this);
                window.Show();

                // Blocks until a window calls Dispatcher.InvokeShutdown in its Closed handler.
                // Only after that is the result code handed to the engine.
                Dispatcher.Run();

                this.Engine.Quit(Model.ResultCode);
            }
            else if (Command.Display == Display.Passive || Command.Display == Display.None)
            {
                Form form = new Form();
                // Reading Handle forces the native window to be created even though the form is
                // never shown.
                WindowHandle = form.Handle;
                Engine.Detect();
                // Blocks in a WinForms message loop, so Run returns only when that loop ends.
                Application.Run();
            }
        }

        #endregion
    }
}
