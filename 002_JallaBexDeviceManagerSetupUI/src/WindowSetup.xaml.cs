/*
 * Drives the main install window. On load it stores the window handle and starts engine detection.
 * The install, repair and remove buttons call Plan, which hides the close button, records the
 * LaunchAction in Model and asks the engine to plan. PlanComplete, when the state is Failed, and
 * ApplyComplete re-enable the close button on the window's thread. Closing unsubscribes from the
 * bootstrapper's events and shuts down the dispatcher, ending the Dispatcher.Run in
 * Bootstrapper.Run, which then quits the engine with Model.ResultCode.
 */
using JallaBex.Device.Manager.Setup.UI.Model;
using JallaBex.UI.Controls;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using WixToolset.Mba.Core;

namespace JallaBex.Device.Manager.Setup.UI
{
    public partial class WindowSetup : MagicWindow
    {
        /// <summary>
        /// These are dependency properties so the XAML can bind to the product name and version
        /// shown in the header.
        /// </summary>
        public static readonly DependencyProperty ProductNameProperty = DependencyProperty.Register("ProductName", typeof(String), typeof(WindowSetup), new PropertyMetadata(null));
        public static readonly DependencyProperty VersionProperty = DependencyProperty.Register("Version", typeof(String), typeof(WindowSetup), new PropertyMetadata(null));
        
        private Bootstrapper Bootstrapper { get; set; }

        public WindowSetup(Bootstrapper bootstrapper)
        {
            InitializeComponent();
            // Subscribed here and removed in Window_Closed, because the bootstrapper outlives this
            // window.
            bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
            bootstrapper.PlanComplete += Bootstrapper_PlanComplete;
            Loaded += Window_Loaded;
            Closed += Window_Closed;

            using (System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName))
            {
                this.Icon = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }

            DataContext = bootstrapper;
            Bootstrapper = bootstrapper;
            ProductName = bootstrapper.Engine.GetVariableString("ProductName");
            // Prefers the version of a detected installed bundle. For example, a detected 2.1.0
            // shows "v2.1.0", and otherwise the engine's WixBundleVersion is shown.
            Version = "v" + GetBundleVersion(bootstrapper);

            // Assembly e-mail address.
            Email.Inlines.Clear();
            // The link text and its mailto target are built from the same address.
            Email.Inlines.Add(ApplicationInfo.SupportEmail);
            Email.NavigateUri = new Uri("mailto:" + ApplicationInfo.SupportEmail);
        }

        public String ProductName
        {
            get { return (String)GetValue(ProductNameProperty); }
            set { SetValue(ProductNameProperty, value); }
        }

        public String Version
        {
            get { return (String)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }

        private void Bootstrapper_ApplyComplete(Object sender, ApplyCompleteEventArgs e)
        {
            // The generic Invoke is needed because the lambda is an assignment expression whose
            // value is returned. It marshals the change onto the window's dispatcher thread.
            this.Dispatcher.Invoke<CloseButtonStyle>(() => { return CloseButton = CloseButtonStyle.Enabled; });
        }

        private void Bootstrapper_PlanComplete(Object sender, PlanCompleteEventArgs e)
        {
            // Only a failed plan re-enables closing. Otherwise the button stays hidden until the
            // apply completes.
            if (this.Bootstrapper.Model.State == InstallationState.Failed)
            {
                this.Dispatcher.Invoke<CloseButtonStyle>(() => { return CloseButton = CloseButtonStyle.Enabled; });
            }
        }

        private void Window_Loaded(Object sender, RoutedEventArgs e)
        {
            this.Bootstrapper.WindowHandle = new WindowInteropHelper(this).Handle;
            // Detection starts only after the handle has been stored.
            this.Bootstrapper.Engine.Detect();
        }

        private void Window_Closed(Object sender, EventArgs e)
        {
            this.Bootstrapper.ApplyComplete -= Bootstrapper_ApplyComplete;
            this.Bootstrapper.PlanComplete -= Bootstrapper_PlanComplete;
            this.Dispatcher.InvokeShutdown();
        }

        private void ButtonInstall_Click(Object sender, RoutedEventArgs e)
        {
            this.Plan(LaunchAction.Install);
        }

        private void ButtonModify_Click(Object sender, RoutedEventArgs e)
        {

        }

        private void ButtonRepair_Click(Object sender, RoutedEventArgs e)
        {
            this.Plan(LaunchAction.Repair);
        }

        private void ButtonRetry_Click(Object sender, RoutedEventArgs e)
        {
            // Retry runs detection again rather than repeating the previous plan.
            this.Bootstrapper.Engine.Detect();
        }

        private void ButtonRemove_Click(Object sender, RoutedEventArgs e)
        {
            this.Plan(LaunchAction.Uninstall);
        }

        private void ButtonFinish_Click(Object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ButtonRestart_Click(Object sender, RoutedEventArgs e)
        {
            // After the dispatcher shuts down, Bootstrapper.Run passes this result code to
            // Engine.Quit.
            Bootstrapper.Model.ResultCode = this.Bootstrapper.Model.RestartResult;
            Bootstrapper.Model.RestartAllowed = true;
            Close();
        }

        private void Hyperlink_RequestNavigate(Object sender, RequestNavigateEventArgs e)
        {
            if (e.Uri.Scheme == "mailto")
            {
                // Only mailto links are opened here. For any other scheme the event stays
                // unhandled.
                Process.Start(e.Uri.AbsoluteUri);
                e.Handled = true;
            }
        }

        private String GetBundleVersion(Bootstrapper bootstrapper)
        {
            if (bootstrapper.DetectedBundle != null)
            {
                return bootstrapper.DetectedBundle.DisplayVersion.ToString();
            }

            return bootstrapper.Engine.GetVariableString("WixBundleVersion");
        }

        private void Plan(LaunchAction action)
        {
            // The close button stays hidden from planning onward, until one of the engine event
            // handlers re-enables it.
            CloseButton = CloseButtonStyle.Hidden;
            this.Bootstrapper.Model.LaunchAction = action;
            this.Bootstrapper.Engine.Plan(action);
        }
    }
}
