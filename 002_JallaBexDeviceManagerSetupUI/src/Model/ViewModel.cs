/*
 * Drives a WiX bootstrapper through detect, plan and apply by handling its engine events, and
 * exposes state, progress, messages and result codes to a UI through property-change
 * notifications. The constructor copies the launch action, sets the Initializing state and
 * subscribes every handler. DetectComplete starts planning on its own only for uninstall, a resume
 * after reboot, or a passive or silent display. PlanComplete then starts Apply, and ApplyComplete
 * records the outcome and quits the engine when unattended. Cache and execute handlers merge their
 * percentages into Progress, and several callbacks poll the Canceled flag to ask the engine to
 * stop.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WixToolset.Mba.Core;
using JallaBex.Support;

namespace JallaBex.Device.Manager.Setup.UI.Model
{
    /// <summary>
    /// States the UI moves through; the handlers in this class assign Initializing, Applying,
    /// Applied, RestartRequired and Failed.
    /// </summary>
    public enum InstallationState
    {
        Initializing,

        DetectedAbsent,
        DetectedPresent,
        DetectedUpdate,
        DetectedConflict,

        Applying,

        Applied,
        RestartRequired,
        Failed
    }

    public enum PackageType
    {
        EXE,
        MSI,
        MSP,
        MSU
    }

    public class ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of the command line (action, display mode, resume type), the engine, the detected
        /// bundle and the window handle used by every handler.
        /// </summary>
        private Bootstrapper bootstrapper;
        /// <summary>
        /// Polled by the cache, execute and overall progress handlers, which set e.Cancel, and by
        /// the MSI message handler, which answers Result.Cancel.
        /// </summary>
        private bool canceled;
        /// <summary>
        /// Set to true only on the unattended path of DetectComplete; Shutdown reads it to decide
        /// whether to ask the engine for a restart.
        /// </summary>
        private bool restartAllowed;
        /// <summary>
        /// Low 16 bits of a non-restart apply status, e.g. 0x80070643 &amp; 0xFFFF = 0x0643 = 1603.
        /// </summary>
        private int errorCode;
        /// <summary>
        /// Holds 1641 when the restart was initiated and 3010 when it is only required; used as the
        /// exit code in that case.
        /// </summary>
        private int restartResult;
        private int resultCode;
        private int progress;
        private string progressMessage;
        private LaunchAction launchAction;
        private InstallationState state;

        // Track progress manually since the workflow consists of multiple phases.
        private int cacheProgress;
        /// <summary>
        /// Last OverallPercentage from the execute phase, added to cacheProgress before dividing by
        /// phaseCount.
        /// </summary>
        private int executeProgress;
        /// <summary>
        /// Set by ApplyBegin, which the engine raises before cache and execute progress arrive; it
        /// is the divisor for the combined percentage.
        /// </summary>
        private int phaseCount;

        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382.aspx
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_INVALID_FUNCTION = 1;
        /// <summary>
        /// Exit code used when the apply completed with a restart already initiated.
        /// </summary>
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        /// <summary>
        /// Exit code used when the apply completed and a restart is still needed.
        /// </summary>
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        private const int ERROR_INSTALL_USEREXIT = 1602;
        /// <summary>
        /// Exit code passed to QuitIfUnattended when Engine.Apply throws.
        /// </summary>
        private const int ERROR_INSTALL_FAILURE = 1603;

        /// <summary>
        /// The action is copied once from the command so ExecutePackageBegin can word its messages;
        /// the state is set before handlers are attached, so no engine event can run before
        /// Initializing is in place.
        /// </summary>
        public ViewModel(Bootstrapper bootstrapper)
        {
            // Save a reference to the bootstrapper
            this.bootstrapper = bootstrapper;
            LaunchAction = bootstrapper.Command.Action;

            // Initialize the UI state
            State = InstallationState.Initializing;

            // Initialize the UI to handle MBA events.
            RegisterEvents(bootstrapper);
        }

        /// <summary>
        /// Raised only from SetValue, and only when a backing field actually changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Canceled
        {
            get
            {
                return this.canceled;
            }

            set
            {
                this.SetValue(ref this.canceled, value);
            }
        }

        /// <summary>
        /// Read straight from the bootstrapper and not backed by SetValue, so a change raises no
        /// notification.
        /// </summary>
        public Bundle DetectedBundle
        {
            get 
            {
                return bootstrapper.DetectedBundle;
            }
        }

        /// <summary>
        /// Assigned only when the apply finishes without a restart.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return this.errorCode;
            }

            set
            {
                this.SetValue(ref this.errorCode, value);
            }
        }

        public LaunchAction LaunchAction
        {
            get
            {
                return this.launchAction;
            }

            set
            {
                this.SetValue(ref this.launchAction, value);
            }
        }

        public InstallationState State
        {
            get
            {
                return this.state;
            }

            set
            {
                this.SetValue(ref this.state, value);
            }
        }

        public bool RestartAllowed
        {
            get
            {
                return this.restartAllowed;
            }

            set
            {
                this.SetValue(ref this.restartAllowed, value);
            }
        }

        public int RestartResult
        {
            get
            {
                return this.restartResult;
            }

            set
            {
                this.SetValue(ref this.restartResult, value);
            }
        }

        /// <summary>
        /// Full status from ApplyComplete or a failed PlanComplete, kept alongside the truncated
        /// ErrorCode.
        /// </summary>
        public int ResultCode
        {
            get
            {
                return this.resultCode;
            }

            set
            {
                this.SetValue(ref this.resultCode, value);
            }
        }

        /// <summary>
        /// Combined percentage from the cache and execute phases.
        /// </summary>
        public int Progress
        {
            get
            {
                return this.progress;
            }

            set
            {
                this.SetValue(ref this.progress, value);
            }
        }

        /// <summary>
        /// Set from cache acquisition, package execution and MSI ActionStart messages, so the
        /// latest of these wins.
        /// </summary>
        public string ProgressMessage
        {
            get
            {
                return this.progressMessage;
            }
            set
            {
                this.SetValue(ref this.progressMessage, value);
            }
        }

        /// <summary>
        /// Called once from the constructor; calling it again would attach each handler twice and
        /// run it twice per event.
        /// </summary>
        private void RegisterEvents(Bootstrapper bootstrapper)
        {
            bootstrapper.ApplyComplete += this.Bootstrapper_ApplyComplete;

            bootstrapper.DetectBegin += this.Bootstrapper_DetectBegin;
            bootstrapper.DetectComplete += this.Bootstrapper_DetectComplete;
            bootstrapper.PlanComplete += this.Bootstrapper_PlanComplete;
            bootstrapper.ExecuteMsiMessage += this.Bootstrapper_ExecuteMsiMessage;

            bootstrapper.ExecutePackageBegin += this.Bootstrapper_ExecutePackageBegin;
            bootstrapper.ExecutePackageComplete += this.Bootstrapper_ExecutePackageComplete;
            bootstrapper.ExecuteProgress += this.Bootstrapper_ApplyExecuteProgress;

            bootstrapper.CacheAcquireResolving += this.Bootstrapper_CacheAcquireResolving;

            bootstrapper.Shutdown += this.Bootstrapper_Shutdown;
            
            bootstrapper.ApplyBegin += this.Bootstrapper_ApplyBegin;
            bootstrapper.CacheAcquireBegin += this.Bootstrapper_CacheAcquireBegin;
            bootstrapper.CacheAcquireProgress += this.Bootstrapper_CacheAcquireProgress;
            bootstrapper.CacheComplete += this.Bootstrapper_CacheComplete;
            bootstrapper.Progress += this.Bootstrapper_ApplyProgress;
        }

        /// <summary>
        /// With a restart, State becomes RestartRequired and ErrorCode is left untouched. Without
        /// one, a non-negative status means success, e.g. Status 0 gives Applied, while a negative
        /// status gives Failed.
        /// </summary>
        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Did the apply require a restart?
            if (e.Restart != ApplyRestart.None)
            {
                this.State = InstallationState.RestartRequired;
                this.RestartResult = (e.Restart == ApplyRestart.RestartInitiated) ? ERROR_SUCCESS_REBOOT_INITIATED : ERROR_SUCCESS_REBOOT_REQUIRED;
                this.ResultCode = e.Status;
            }
            else
            {
                this.State = (0 <= e.Status) ? InstallationState.Applied : InstallationState.Failed;
                this.ErrorCode = e.Status & 0xFFFF;
                this.ResultCode = e.Status;
            }

            // Only passive and silent runs quit here, with the restart code when one applies, e.g.
            // Quit(3010); with a full display the process keeps running so the UI can show the
            // result.
            if (this.bootstrapper.Command.Display == Display.Passive || this.bootstrapper.Command.Display == Display.None)
            {
                this.bootstrapper.Engine.Quit((this.State == InstallationState.RestartRequired) ? this.RestartResult : this.ResultCode);
            }
        }

        /// <summary>
        /// Hands the registration type from the event to the bootstrapper's Detect method.
        /// </summary>
        private void Bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
        {
            this.bootstrapper.Detect(e.RegistrationType);
        }

        /// <summary>
        /// The order of the checks matters: uninstall is tested first, so it plans Uninstall even
        /// on a reboot resume, and RestartAllowed stays false on both the uninstall and resume
        /// paths. With a full display and no uninstall or resume, the method returns without
        /// planning.
        /// </summary>
        private void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            /*
             * NOTE: Uninstallation is always done silent!
             * 
             * For more complex scenarios we would need to ask the user how to handle
             * existing products. E.g. if the new installation package has a greater
             * version than the matching product code detected on the machine we should
             * ask the user to uninstall the existing version with his agreement.
             */
            if (this.bootstrapper.Command.Action == LaunchAction.Uninstall)
            {
                this.bootstrapper.Engine.Plan(LaunchAction.Uninstall);
                
                return;
            }

            if (this.bootstrapper.Command.Resume == ResumeType.Reboot)
            {
                this.bootstrapper.Engine.Plan(this.bootstrapper.Command.Action);

                return;
            }

            if (this.bootstrapper.Command.Display == Display.Passive || this.bootstrapper.Command.Display == Display.None)
            {
                this.RestartAllowed = true;

                this.bootstrapper.Engine.Plan(this.bootstrapper.Command.Action);

                return;
            }
        }

        /// <summary>
        /// Uses the LaunchAction property copied in the constructor, not the live command. An id
        /// that does not resolve to a package, or any other action, clears the message.
        /// </summary>
        private void Bootstrapper_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            Package package = bootstrapper.FindPackageById(e.PackageId);

            if (package != null)
            {
                switch (this.LaunchAction)
                {
                    case LaunchAction.Install:
                        this.ProgressMessage = string.Format("Installing: {0}", package.DisplayName);
                        break;
                    case LaunchAction.Repair:
                        this.ProgressMessage = string.Format("Repairing: {0}", package.DisplayName);
                        break;
                    case LaunchAction.Uninstall:
                        this.ProgressMessage = string.Format("Uninstalling: {0}", package.DisplayName);
                        break;
                    default:
                        this.ProgressMessage = string.Empty;
                        break;
                }
            }
            else
            {
                this.ProgressMessage = string.Empty;
            }
        }

        /// <summary>
        /// Suspending stops the engine from running the remaining packages; the restart then shows
        /// up in ApplyComplete as RestartRequired.
        /// </summary>
        private void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            // Suspend when a package requires a restart.
            if (e.Restart != ApplyRestart.None)
            {
                e.Action = BOOTSTRAPPER_EXECUTEPACKAGECOMPLETE_ACTION.BOOTSTRAPPER_EXECUTEPACKAGECOMPLETE_ACTION_SUSPEND;
            }
        }

        /// <summary>
        /// A non-negative status means planning succeeded. State moves to Applying before Apply is
        /// called so the UI changes first. If Apply throws, State becomes Failed and the unattended
        /// exit code is 1603, while ResultCode keeps its previous value.
        /// </summary>
        private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (0 <= e.Status)
            {
                try
                {
                    this.State = InstallationState.Applying;

                    this.bootstrapper.Engine.Apply(this.bootstrapper.WindowHandle);
                }
                catch
                {
                    this.State = InstallationState.Failed;
                    this.QuitIfUnattended(ERROR_INSTALL_FAILURE);
                }
            }
            else
            {
                this.State = InstallationState.Failed;
                this.ResultCode = e.Status;
                this.QuitIfUnattended(e.Status);
            }
        }

        /// <summary>
        /// Shared by the plan failure paths; with a full display the engine is left running.
        /// </summary>
        private void QuitIfUnattended(int exitCode)
        {
            if (this.bootstrapper.Command.Display == Display.Passive || this.bootstrapper.Command.Display == Display.None)
            {
                this.bootstrapper.Engine.Quit(exitCode);
            }
        }

        /// <summary>
        /// Only a payload that was not found locally and has a non-empty download URL is switched
        /// to Download; in every other case the engine's chosen action stands.
        /// </summary>
        private void Bootstrapper_CacheAcquireResolving(object sender, CacheAcquireResolvingEventArgs e)
        {
            if (!e.FoundLocal)
            {
                // If we have payloads reference external locations simply let the engine deal with it.
                if (!string.IsNullOrEmpty(e.DownloadUrl))
                {
                    e.Action = CacheResolveOperation.Download;
                }
            }
        }

        /// <summary>
        /// Acts only after an apply ended in RestartRequired. The restart is requested only when
        /// RestartAllowed was set on the unattended path; otherwise the message is just logged and
        /// no restart action is set.
        /// </summary>
        private void Bootstrapper_Shutdown(object sender, ShutdownEventArgs e)
        {
            // Only care about the reload because of restart case.
            if (this.State == InstallationState.RestartRequired)
            {
                if (this.RestartAllowed)
                {
                    this.bootstrapper.Engine.Log(
                        LogLevel.Standard, 
                        "The prerequisites scheduled a restart. The bootstrapper application will be reloaded after the computer is restarted.");

                    e.Action = BOOTSTRAPPER_SHUTDOWN_ACTION.BOOTSTRAPPER_SHUTDOWN_ACTION_RESTART;
                }
                else
                {
                    this.bootstrapper.Engine.Log(
                        LogLevel.Standard,
                        "A restart is required by the prerequisites but the user delayed it. The bootstrapper application will be reloaded after the computer is restarted.");
                }
            }
        }

        /// <summary>
        /// Only ActionStart messages change the text. Answering Cancel is how a user cancel reaches
        /// a running MSI package.
        /// </summary>
        private void Bootstrapper_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            if (e.MessageType == InstallMessage.ActionStart)
            {
                this.ProgressMessage = e.Message;
            }
            
            e.Result = this.Canceled ? Result.Cancel : Result.Ok;
        }

        /// <summary>
        /// For example, with phaseCount 2, cache at 100 and execute at 40, Progress is (100 + 40) /
        /// 2 = 70, using integer division. An embedded bundle also forwards the package percentage
        /// and this overall value to its parent.
        /// </summary>
        private void Bootstrapper_ApplyExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            this.executeProgress = e.OverallPercentage;
            this.Progress = (this.cacheProgress + this.executeProgress) / this.phaseCount;

            if (this.bootstrapper.Command.Display == Display.Embedded)
            {
                this.bootstrapper.Engine.SendEmbeddedProgress(e.ProgressPercentage, this.Progress);
            }

            if (this.Canceled)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Recorded before any cache or execute progress so the divisor is ready.
        /// </summary>
        private void Bootstrapper_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            this.phaseCount = e.PhaseCount;
        }

        /// <summary>
        /// Carries no percentage update; it only turns the Canceled flag into a cancel request.
        /// </summary>
        private void Bootstrapper_ApplyProgress(object sender, ProgressEventArgs e)
        {
            if (this.Canceled)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The id may name a package or a container; when it does not resolve to a package the
        /// message is cleared. A cache operation other than Copy, Download or Extract clears it
        /// too.
        /// </summary>
        private void Bootstrapper_CacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            Package package = bootstrapper.FindPackageById(e.PackageOrContainerId);

            if (package != null)
            {
                switch (e.Action)
                {
                    case CacheOperation.Copy:
                        this.ProgressMessage = string.Format("Copying: {0}", package.DisplayName);
                        break;
                    case CacheOperation.Download:
                        this.ProgressMessage = string.Format("Downloading: {0}", package.DisplayName);
                        break;
                    case CacheOperation.Extract:
                        this.ProgressMessage = string.Format("Extracting: {0}", package.DisplayName);
                        break;
                    default:
                        this.ProgressMessage = string.Empty;
                        break;
                }
            }
            else
            {
                this.ProgressMessage = string.Empty;
            }
        }

        /// <summary>
        /// Uses the same formula as the execute handler, so the two phases share one bar.
        /// </summary>
        private void Bootstrapper_CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            this.cacheProgress = e.OverallPercentage;
            this.Progress = (this.cacheProgress + this.executeProgress) / this.phaseCount;

            if (this.Canceled)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Pins the cache share at 100 so that later execute updates count the cache phase as
        /// finished, e.g. with phaseCount 2 and execute at 0, Progress is 50.
        /// </summary>
        private void Bootstrapper_CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            this.cacheProgress = 100;
            this.Progress = (this.cacheProgress + this.executeProgress) / this.phaseCount;
        }
        
        /// <summary>
        /// CallerMemberName supplies the calling property's name. object.Equals handles null and
        /// boxed values, and an unchanged value raises no event.
        /// </summary>
        private void SetValue<T>(ref T property, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (!object.Equals(property, newValue))
            {
                T oldValue = property;
                property = newValue;

                this.PropertyChanged.Raise(this, oldValue, newValue, propertyName);
            }
        }
    }
}
