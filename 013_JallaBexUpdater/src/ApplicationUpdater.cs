/*
 * Polls an update server on a background thread and installs whatever the downloaded bundle calls
 * for: a .NET Framework installer, prerequisite and add-on installers, the main application
 * package and a remote support executable. Each poll reads the bundle XML and decides item by item
 * whether it should run. It then hands each item to a Plan overload, which downloads and
 * signature-checks the file and either runs it at once, queues it on a DeferredExecutor, or skips
 * it, depending on the bundle's update mode. Every install runs under a named system mutex, and
 * the wait for it is abandoned once Dispose sets the close handle. The reboot flag, the current
 * bundle and the failed-version list are shared between the polling thread and the public methods,
 * and the constructor starts polling immediately.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Microsoft.Win32;
using JallaBex.Logging;
using JallaBex.Notifications;
using JallaBex.Service;
using JallaBex.Support;
using JallaBex.Updater.Model;
using JallaBex.Updater.Support;
using ErrorEventArgs = JallaBex.Events.ErrorEventArgs;
using ErrorEventHandler = JallaBex.Events.ErrorEventHandler;

namespace JallaBex.Updater
{
	public class ApplicationUpdater : IDisposable
	{
		#region Private fields

		/// <summary>
		/// Name of the system-wide mutex taken by RunSynchronized; being a named kernel object, it
		/// serializes update work across processes as well as across threads in this one.
		/// </summary>
		private const string UPDATE_MUTEX = "{60454870-1F2E-477A-BC51-FD37A66CA652}";

		#endregion

		#region Private constants

		/// <summary>
		/// Win32 error code that IsRecoverable compares with the low 16 bits of an IOException's
		/// HResult.
		/// </summary>
		private const uint ERROR_SHARING_VIOLATION = 0x00000020;

		#endregion

		#region Private static readonly fields

		/// <summary>
		/// Public key blob passed to HashUtils.VerifyFile to check the SHA256 signature of every
		/// downloaded file.
		/// </summary>
		private static readonly byte[] RSA_PUBLIC_KEY = Convert.FromBase64String(
			"BgIAAACkAABSU0ExAAQAAAEAAQA1uPstfjC9ni4vLED9mAI6oCgjpql0/aK3wyWVx8sChaBxSehK7KGdeQ6SPJsQPmDMtECgW51aPMQ6I22PoIUmywYaQHjSbo8dzp/8L/pClnDDCPsfuTTRWYdORGZBAmhdy6DS0Q1BK2MPPVUKGpKv0VAmWXfZ+kBj/weeAJXE6A==");

		private static readonly ILog logger = LogManager.GetLogger(typeof(ApplicationUpdater));

		#endregion

		#region private fields

		/// <summary>
		/// Manual-reset event set by Dispose; it stays signaled, so every later RunSynchronized
		/// wait returns at once without running its action.
		/// </summary>
		private readonly EventWaitHandle handleClose = new ManualResetEvent(false);
		private readonly INotificationService notificationService;

		/// <summary>
		/// Auto-reset event that wakes the polling loop before its delay ends; ForcePending sets
		/// it, and one wait consumes the signal.
		/// </summary>
		private readonly AutoResetEvent handleResume = new AutoResetEvent(false);

		/// <summary>
		/// Versions whose main-package update failed with an error other than a sharing violation;
		/// always accessed while holding a lock on the list itself.
		/// </summary>
		private readonly List<Model.Version> failedVersions = new List<Model.Version>();

		/// <summary>
		/// Start of the current 24-hour failure window; IsFailed clears the list once more than a
		/// day has passed since this time.
		/// </summary>
		private DateTime lastFailedCheck = DateTime.Now;

		/// <summary>
		/// volatile because Configure can replace these from another thread while the polling
		/// thread reads them.
		/// </summary>
		private volatile Model.Application application;
		private volatile IRemoteLoggingService remoteLogger;
		private volatile string tenant;

		private DeferredExecutor deferredExecutor;

		/// <summary>
		/// True for the first poll and after ForcePending; it makes CheckForUpdates recompute the
		/// reboot flag and look for leftover update files. DoPolling clears it after every poll.
		/// </summary>
		private bool isStarting = true;

		/// <summary>
		/// Set by the startup registry checks or by an installer returning 3010. It is recomputed
		/// only when isStarting is true, so once set it blocks every later poll until ForcePending
		/// triggers a new startup check.
		/// </summary>
		private bool isRebootRequired;

		private ServiceMonitor serviceMonitor;

		private Bundle currentBundle;

		private Thread backgroundThread;

		#endregion

		#region Constructors and Destructor

		/// <summary>
		/// Configure must run before StartPolling, because the polling thread is named after the
		/// application and reads it on its first check.
		/// </summary>
		public ApplicationUpdater(Model.Application application, INotificationService notificationService, IRemoteLoggingService remoteLogger)
		{
			this.notificationService = notificationService;

			Configure(application, remoteLogger);
			StartPolling();
		}

		#endregion

		#region Public events

		public event EventHandler PackageCompleted;

		#endregion

		#region Public methods

		/// <summary>
		/// The close handle is set first so that a thread waiting in RunSynchronized gives up; then
		/// the service monitor is disposed and the polling thread is aborted.
		/// </summary>
		public void Dispose()
		{
			handleClose.Set();
			StopMonitoring();
			StopPolling();

			GC.SuppressFinalize(this);
		}

		public void ForcePending()
		{
			// Locks the same object that DoPolling holds during a check, so the flag cannot change
			// mid-poll; setting the resume event cuts the five-minute wait short.
			lock (this)
			{
				isStarting = true;
				handleResume.Set();
			}
		}

		public void ResetFailed()
		{
			lock (failedVersions)
			{
				// Resetting the window start means versions cleared here get a full day before the
				// next automatic reset.
				failedVersions.Clear();
				lastFailedCheck = DateTime.Now;
			}
		}

		#endregion

		#region Public API

		public void Configure(Model.Application application, IRemoteLoggingService remoteLogger)
		{
			this.application = application;
			this.remoteLogger = remoteLogger;

			// The tenant comes from the "tenant" query parameter of the bundle URL, and any
			// exception while parsing it is caught by Try.Catch. DownloadFile appends a non-empty
			// tenant to every download address.
			tenant = Try.Catch<Exception, string>(() => new Uri(application.Url).GetQueryParameter("tenant"));

			// The monitor is disposed and rebuilt so that it uses the new configuration;
			// StartMonitoring only creates a monitor when none exists.
			StopMonitoring();
			StartMonitoring(application.ServiceMonitorConfiguration);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Order matters: framework and prerequisites come first, then the reboot flag is checked
		/// again, then the main package, add-ons or features, and remote support.
		/// </summary>
		private void CheckForUpdates()
		{
			var forceApply = false;
			var updateDirectory = application.GetUpdateDirectory();
			// When a deferred executor exists, the bundle is read while holding its Lock; when
			// none exists, a newly created object is locked instead.
			lock (deferredExecutor == null ? new object() : deferredExecutor.Lock)
			{
				logger.TraceFormat("Checking for updates... (name={0}, version={1})", application.Name, application.Version);

				// ReadXml throws for a non-https URL or an unexpected host; DoPolling catches this
				// and logs it as an unknown error.
				currentBundle = ReadXml<Bundle>(application.Url);
			}

			if (isStarting)
			{
				// Check for pending reboot flag
				isRebootRequired = IsRebootRequired(currentBundle);

				// Scan for interrupted update
				if (Directory.Exists(updateDirectory) && !IsDirectoryEmpty(updateDirectory))
				{
					logger.Trace("Pending updates detected! Forcing updates...");
					// A non-empty update directory at startup means files were left behind by an
					// interrupted run. forceApply then makes every item run immediately, whatever
					// its mode or ShouldExecute result, except a main-package version listed as
					// failed.
					forceApply = true;
				}
			}

			// Check for reboot to allow pending system updates to finish
			if (isRebootRequired)
			{
				logger.Trace("Reboot required! Skipping updates...");
				return;
			}

			// Update .NET Framework
			if (currentBundle.Framework != null && currentBundle.Framework.ShouldExecute())
				Plan(currentBundle.Framework, currentBundle.UpdateMode, forceApply);

			// Update pre-requisites
			if (currentBundle.Prerequisites != null)
			{
				foreach (var package in currentBundle.Prerequisites)
				{
					// With forceApply, ShouldExecute is bypassed, so every prerequisite is
					// replayed after an interrupted update.
					if (forceApply || package.ShouldExecute(application.UpgradeCode))
					{
						Plan(package, currentBundle.UpdateMode, forceApply);
					}
					else
						logger.TraceFormat("Addon '{0}' already up to date!", package.Name);
				}
			}

			// Did any of the previous updates require a reboot?
			if (isRebootRequired)
			{
				logger.Trace("One of the previous steps requires a reboot, skipping any further steps...");
				return;
			}

			// Update software package
			if (IsFailed(currentBundle.Version))
			{
				// IsFailed is checked before forceApply, so even a forced run skips a version that
				// failed inside the current window.
				logger.TraceFormat("Skipping failed version! (version={0})", currentBundle.Version);
			}
			else if (forceApply || currentBundle.ShouldExecute(application.Version))
			{
				Plan(currentBundle, currentBundle.UpdateMode, forceApply);
			}
			else
				logger.Trace("Application already up to date!");

			// Update optional add-ons
			if (currentBundle.Addons != null)
			{
				foreach (var addon in currentBundle.Addons)
				{
					if (forceApply || addon.ShouldExecute(application.UpgradeCode))
					{
						Plan(addon, currentBundle.UpdateMode, forceApply);
					}
					else
						logger.TraceFormat("Addon '{0}' already up to date!", addon.Name);
				}
			}
			else
			{
				// Features are used only when the bundle has no Addons list; each is cast to Addon
				// and planned in the same way.
				if (currentBundle.Features != null)
				{
					foreach (var addon in currentBundle.Features)
					{
						if (forceApply || addon.ShouldExecute(application.UpgradeCode))
						{
							Plan((Addon) addon, currentBundle.UpdateMode, forceApply);
						}
						else
							logger.TraceFormat("Feature '{0}' already up to date!", addon.Name);
					}
				}
			}

			// Update remote support executable
			if (currentBundle.RemoteSupport != null)
			{
				// Remote support is checked against the application directory rather than the
				// upgrade code, and its Plan overload reads the update mode from currentBundle
				// itself.
				if (forceApply || currentBundle.RemoteSupport.ShouldExecute(application.GetDirectory()))
				{
					Plan(currentBundle.RemoteSupport, forceApply);
				}
				else
					logger.TraceFormat("'{0}' already up to date!", currentBundle.RemoteSupport.Name);
			}
		}

		/// <summary>
		/// Immediate mode or forceApply downloads the file if it is missing and executes it, all
		/// inside the mutex. Deferred mode downloads outside the mutex and queues execution, and
		/// Manual mode downloads nothing. The nested RunSynchronized call in Execute succeeds
		/// because a Windows mutex can be re-acquired by the thread that already owns it.
		/// </summary>
		private void Plan(Bundle bundle, UpdateMode updateMode, bool forceApply)
		{
			var package = bundle.Package;
			var updateDirectory = application.GetUpdateDirectory();
			// An existing file at this path counts as already downloaded. DownloadFile deletes any
			// file that fails verification, so the next poll downloads it again.
			string fileName = package.GetFile(updateDirectory);

			if (forceApply || updateMode == UpdateMode.Immediate)
			{
				RunSynchronized(UPDATE_MUTEX, () =>
				{
					if (!File.Exists(fileName))
					{
						logger.TraceFormat("New application update found! (version={0})", bundle.Version);
						if (!DownloadFile(package.DownloadUrl, package.Signature, fileName))
							return;
					}

					Execute(bundle);
				});
			}
			else if (updateMode == UpdateMode.Deferred)
			{
				if (!File.Exists(fileName))
				{
					logger.TraceFormat("New application update found! (version={0})", bundle.Version);

					if (!DownloadFile(package.DownloadUrl, package.Signature, fileName))
						return;
				}

				// The executor is created lazily. Its Close event runs ShutdownDeferred, which
				// drops it and deletes the update directory, so the next deferred plan builds a
				// fresh one.
				if (deferredExecutor == null)
				{
					deferredExecutor = new DeferredExecutor();
					deferredExecutor.Close += (s, e) => ShutdownDeferred();
				}

				// The file path is the queue key, which stops each five-minute poll from adding
				// the same package again.
				if (!deferredExecutor.Contains(fileName))
				{
					logger.TraceFormat("Schedule application update for execution at {0}", deferredExecutor.ExecutionTime.ToString("u"));
					deferredExecutor.Enqueue(fileName, () => Execute(bundle));
				}
				else logger.Trace("Skipping application update, already scheduled!");
			}
			else if (updateMode == UpdateMode.Manual)
			{
				logger.Trace("Skipping application update, manual update!");
			}
		}

		/// <summary>
		/// Runs the package's ApplicationUpdate with the service monitor paused. PackageCompleted
		/// is raised in the finally block, so listeners are told on failure as well as on success,
		/// and bundle archives matching *Binaries-*.zip are deleted after every attempt.
		/// </summary>
		private void Execute(Bundle bundle)
		{
			RunSynchronized(UPDATE_MUTEX, () =>
			{
				if (logger.IsTraceEnabled())
					logger.Trace("Updating application...");

				var setup = CreateAppDomainSetup(bundle);

				// The delegate receives an ApplicationUpdate from Isolation.RunIsolated, using the
				// domain setup built by CreateAppDomainSetup.
				Isolation.RunIsolated<ApplicationUpdate>(bundle.Name, setup, delegate(ApplicationUpdate update)
				{
					try
					{
						// stop monitoring to prevent error logging during software update
						if (serviceMonitor != null)
							serviceMonitor.Stop();

						update.Execute(application, bundle);
						// Recording the new version lets the next poll's ShouldExecute compare
						// against what is now installed.
						this.application.Version = bundle.Version;

						// update version number in Windows Control Panel
						TrySetDisplayVersion(bundle.Version);

						logger.Trace("Application update successful!");
					}
					catch (Exception e)
					{
						// prevent an endless restart loop when update cannot be installed
						if (!IsRecoverable(e))
							SetFailed(bundle.Version);

						// allow service to continue operating if update has failed
						remoteLogger.Error("Error updating application!", e);

						// For a ReflectionTypeLoadException, each loader exception is logged
						// separately through HandleTypeLoadException instead of the outer
						// exception.
						if (e is ReflectionTypeLoadException)
							HandleTypeLoadException((ReflectionTypeLoadException) e);
						else
							logger.Error("Error updating application!", e);
					}
					finally
					{
						// resume monitoring
						if (serviceMonitor != null)
							serviceMonitor.Start();

						// Signal monitor to handle shutdown (don't use Process.Exit to allow resource handles to close first)
						PackageCompleted.Raise(this, EventArgs.Empty);

						// remove old update packages in update folder
						TryDeleteFiles(Directory.EnumerateFiles(application.GetUpdateDirectory(), "*Binaries-*.zip"));
					}
				});
			});
		}

		/// <summary>
		/// Same flow as the bundle overload, but it uses the add-on's own download URL, signature
		/// and file path.
		/// </summary>
		private void Plan(Addon addon, UpdateMode updateMode, bool forceApply)
		{
			var updateDirectory = application.GetUpdateDirectory();
			string fileName = addon.GetFile(updateDirectory);

			if (forceApply || updateMode == UpdateMode.Immediate)
			{
				RunSynchronized(UPDATE_MUTEX, () =>
				{
					if (!File.Exists(fileName))
					{
						logger.TraceFormat("New add-on found! (name={0}, version={1})", addon.Name, addon.Version);
						if (!DownloadFile(addon.DownloadUrl, addon.Signature, fileName))
							return;
					}

					Execute(addon);
				});
			}
			else if (updateMode == UpdateMode.Deferred)
			{
				if (!File.Exists(fileName))
				{
					logger.TraceFormat("New add-on found! (name={0}, version={1})", addon.Name, addon.Version);

					if (!DownloadFile(addon.DownloadUrl, addon.Signature, fileName))
						return;
				}

				if (deferredExecutor == null)
				{
					deferredExecutor = new DeferredExecutor();
					deferredExecutor.Close += (s, e) => ShutdownDeferred();
				}

				if (!deferredExecutor.Contains(fileName))
				{
					logger.TraceFormat("Schedule add-on '{0}' for execution at {1}", addon.Name, deferredExecutor.ExecutionTime.ToString("u"));
					deferredExecutor.Enqueue(fileName, () => Execute(addon));
				}
				else
					logger.TraceFormat("Skipping add-on '{0}', already scheduled!", addon.Name);
			}
			else if (updateMode == UpdateMode.Manual)
			{
				logger.TraceFormat("Skipping add-on '{0}', manual update!", addon.Name);
			}
		}

		/// <summary>
		/// Runs the add-on installer with no arguments and waits for it. Exit code 0 means success;
		/// 3010 sets the reboot flag, which CheckForUpdates reads after the prerequisite loop; any
		/// other code is reported to both loggers. The installer is deleted in the finally block
		/// whatever the outcome, and a missing file does nothing.
		/// </summary>
		private void Execute(Addon addon)
		{
			RunSynchronized(UPDATE_MUTEX, () =>
			{
				var updateDirectory = application.GetUpdateDirectory();
				var fileName = addon.GetFile(updateDirectory);
				if (File.Exists(fileName))
				{
					try
					{
						if (logger.IsTraceEnabled())
							logger.TraceFormat("Installing add-on... (name={0}, path={1})", addon.Name, fileName);

						var process = Process.Start(fileName);
						if (logger.IsVerboseEnabled())
							logger.VerboseFormat("Waiting for installation to finish... (pid={0})", process.Id);

						// wait for add-on installation to finish
						process.WaitForExit();
						// Example: a prerequisite that exits with 3010 leaves the rest of the
						// prerequisite loop running, but the flag check after the loop then skips
						// the main package and add-ons for this poll.
						if (process.ExitCode == 0)
						{
							logger.TraceFormat("Add-on '{0}' successfully installed!", addon.Name);
						}
						else if (process.ExitCode == 3010)
						{
							// reboot pending, stop individual installations
							logger.TraceFormat("Feature '{0}' requires a reboot to continue!", addon.Name);

							isRebootRequired = true;
						}
						else
						{
							string message = string.Format("Error installing add-on! (name={0}, result={1})", addon.Name, process.ExitCode);
							remoteLogger.Error(message);
							logger.Error(message);
						}
					}
					finally
					{
						// remove setup
						TryDeleteFile(fileName);
					}
				}
			});
		}

		/// <summary>
		/// Same flow as the bundle overload, using the framework's download URL, signature and file
		/// path.
		/// </summary>
		private void Plan(Framework framework, UpdateMode updateMode, bool forceApply)
		{
			var updateDirectory = application.GetUpdateDirectory();
			string fileName = framework.GetFile(updateDirectory);

			if (forceApply || updateMode == UpdateMode.Immediate)
			{
				RunSynchronized(UPDATE_MUTEX, () =>
				{
					if (!File.Exists(fileName))
					{
						logger.TraceFormat(".NET Framework update required! (version={0})", framework.Version);
						if (!DownloadFile(framework.DownloadUrl, framework.Signature, fileName))
							return;
					}

					Execute(framework);
				});
			}
			else if (updateMode == UpdateMode.Deferred)
			{
				if (!File.Exists(fileName))
				{
					logger.TraceFormat(".NET Framework update required! (version={0})", framework.Version);

					if (!DownloadFile(framework.DownloadUrl, framework.Signature, fileName))
						return;
				}

				if (deferredExecutor == null)
				{
					deferredExecutor = new DeferredExecutor();
					deferredExecutor.Close += (s, e) => ShutdownDeferred();
				}

				if (!deferredExecutor.Contains(fileName))
				{
					logger.TraceFormat("Schedule .NET Framework update for execution at {0}", deferredExecutor.ExecutionTime.ToString("u"));
					deferredExecutor.Enqueue(fileName, () => Execute(framework));
				}
				else logger.Trace("Skipping .NET Framework update, already scheduled!");
			}
			else if (updateMode == UpdateMode.Manual)
			{
				logger.Trace("Skipping .NET Framework update, manual update!");
			}
		}

		/// <summary>
		/// The installer gets "/q /norestart", so it runs without UI and leaves any reboot to the
		/// 3010 exit-code handling below.
		/// </summary>
		private void Execute(Framework framework)
		{
			RunSynchronized(UPDATE_MUTEX, () =>
			{
				var updateDirectory = application.GetUpdateDirectory();
				var fileName = framework.GetFile(updateDirectory);
				if (File.Exists(fileName))
				{
					try
					{
						// install .NET Framework update
						if (logger.IsTraceEnabled())
							logger.TraceFormat("Installing .NET Framework... (path={0})", fileName);

						var process = Process.Start(fileName, "/q /norestart");
						if (logger.IsVerboseEnabled())
							logger.VerboseFormat("Waiting for .NET Framework installation to finish... (pid={0})", process.Id);

						// wait for .Net framework update to end
						process.WaitForExit();
						if (process.ExitCode == 0)
						{
							logger.Trace(".NET Framework successfully installed!");
						}
						else if (process.ExitCode == 3010)
						{
							// reboot pending, stop service patching
							logger.Trace(".NET Framework installation requires a reboot!");

							isRebootRequired = true;
						}
						else
						{
							string message = string.Format("Error installing .NET Framework! (result={0})", process.ExitCode);
							remoteLogger.Error(message);
							logger.Error(message);
						}
					}
					finally
					{
						// remove setup
						TryDeleteFile(fileName);
					}
				}
			});
		}

		/// <summary>
		/// Unlike the other overloads, the update mode comes from currentBundle rather than from a
		/// parameter.
		/// </summary>
		private void Plan(RemoteSupport remoteSupport, bool forceApply)
		{
			var updateDirectory = application.GetUpdateDirectory();
			string fileName = remoteSupport.GetFile(updateDirectory);

			if (forceApply || currentBundle.UpdateMode == UpdateMode.Immediate)
			{
				RunSynchronized(UPDATE_MUTEX, () =>
				{
					if (!File.Exists(fileName))
					{
						logger.TraceFormat("New remote support found! (version={0})", remoteSupport.Version);
						if (!DownloadFile(remoteSupport.DownloadUrl, remoteSupport.Signature, fileName))
							return;
					}

					Execute(remoteSupport);
				});
			}
			else if (currentBundle.UpdateMode == UpdateMode.Deferred)
			{
				if (!File.Exists(fileName))
				{
					logger.TraceFormat("New remote support found! (version={0})", remoteSupport.Version);

					if (!DownloadFile(remoteSupport.DownloadUrl, remoteSupport.Signature, fileName))
						return;
				}

				if (deferredExecutor == null)
				{
					deferredExecutor = new DeferredExecutor();
					deferredExecutor.Close += (s, e) => ShutdownDeferred();
				}

				if (!deferredExecutor.Contains(fileName))
				{
					logger.TraceFormat("Schedule remote support update for execution at {0}", deferredExecutor.ExecutionTime.ToString("u"));
					deferredExecutor.Enqueue(fileName, () => Execute(remoteSupport));
				}
				else logger.Trace("Skipping remote support, already scheduled!");
			}
			else if (currentBundle.UpdateMode == UpdateMode.Manual)
			{
				logger.Trace("Skipping remote support, manual update!");
			}
		}

		/// <summary>
		/// The updater is given the downloaded file and the installed copy's path in the
		/// application directory. Failures are logged but never added to failedVersions, so a
		/// failed remote support update is retried on the next poll.
		/// </summary>
		private void Execute(RemoteSupport remoteSupport)
		{
			RunSynchronized(UPDATE_MUTEX, () =>
			{
				string sourcePath = remoteSupport.GetFile(application.GetDirectory());
				string updatePath = remoteSupport.GetFile(application.GetUpdateDirectory());

				var updater = new RemoteSupport.Updater(updatePath, sourcePath);
				try
				{
					updater.Execute();
					logger.Trace("Remote support update successful!");
				}
				catch (Exception e)
				{
					remoteLogger.Error("Error updating remote support!", e);
					logger.Error("Error updating remote support!", e);
				}
				finally
				{
					// remove updater setup file
					TryDeleteFile(updatePath);
				}
			});
		}

		/// <summary>
		/// The window runs from lastFailedCheck, not from the failure itself. Example: construction
		/// at 08:00 and a failure at 20:00 mean the first poll after 08:00 the next day clears the
		/// list and retries, about 12 hours after the failure.
		/// </summary>
		private bool IsFailed(Model.Version version)
		{
			// allow retry after 24 hours
			if (DateTime.Now.Subtract(lastFailedCheck) > TimeSpan.FromDays(1))
			{
				ResetFailed();
				return false;
			}

			lock (failedVersions)
				return failedVersions.Contains(version);
		}

		/// <summary>
		/// Duplicate entries are possible but harmless, because IsFailed only uses Contains.
		/// </summary>
		private void SetFailed(Model.Version version)
		{
			lock (failedVersions)
				failedVersions.Add(version);
		}

		/// <summary>
		/// A null config leaves monitoring off. Service errors and recoveries are forwarded to the
		/// remote logger together with the configured service name.
		/// </summary>
		private void StartMonitoring(ServiceMonitorConfig config)
		{
			if (config == null)
				return;

			if (serviceMonitor == null)
			{
				serviceMonitor = new ServiceMonitor(config.ServiceName)
				                 {
					                 Delay = config.Delay,
					                 Timeout = config.Timeout
				                 };

				serviceMonitor.Error += (sender, e) =>
				                        {
					                        string message = string.Format("Service '{0}' has failed!", config.ServiceName);
					                        remoteLogger.Error(message, e.Exception);
				                        };
				serviceMonitor.Recovery += (sender, e) => { remoteLogger.DebugFormat("Service '{0}' has recovered!", config.ServiceName); };
				serviceMonitor.Start();
			}
		}

		private void StopMonitoring()
		{
			if (serviceMonitor != null)
			{
				serviceMonitor.Dispose();
				serviceMonitor = null;
			}
		}

		/// <summary>
		/// The whole update directory is deleted recursively, including files downloaded but not
		/// yet run; later polls find them missing and download them again.
		/// </summary>
		private void ShutdownDeferred()
		{
			deferredExecutor = null;

			// clean deferred updates from update directory
			var updatePath = application.GetUpdateDirectory();
			TryDeleteDirectory(updatePath, recursive: true);
		}

		/// <summary>
		/// Fixed interval between polls; ForcePending can end a wait early.
		/// </summary>
		private TimeSpan GetDelay()
		{
			return TimeSpan.FromMinutes(5);
		}

		/// <summary>
		/// Only one polling thread is created; a second call does nothing while backgroundThread is
		/// set.
		/// </summary>
		private void StartPolling()
		{
			if (backgroundThread == null)
			{
				backgroundThread = new Thread(DoPolling);
				backgroundThread.Name = application.Name;
				backgroundThread.Start();
			}
		}

		/// <summary>
		/// Abort raises a ThreadAbortException on the polling thread, which DoPolling catches to
		/// leave its loop.
		/// </summary>
		private void StopPolling()
		{
			if (backgroundThread != null)
			{
				try
				{
					// NOTE: Thread is in Sleep/WaitSleepJoin during normal operation - abort will casue a delayed exception
					backgroundThread.Abort();
				}
				catch (ThreadAbortException)
				{
					// swallow
				}
				finally
				{
					backgroundThread = null;
				}
			}
		}

		private void DoPolling()
		{
			if (logger.IsTraceEnabled())
				logger.Trace("Start polling...");

			for (;;)
			{
				lock (this) // worker may not be cancelled during update (will result in "file in use" problem)
				{
					try
					{
						CheckForUpdates();
					}

					catch (WebException e)
					{
						if (logger.IsTraceEnabled())
							logger.Trace("Network error while polling!", e);
					}
					catch (ThreadAbortException)
					{
						break;
					}
					catch (Exception e)
					{
						logger.Warn("Unknown error while polling!", e);
					}
					finally
					{
						// Cleared even when the check throws, so the startup checks are not
						// repeated after a failed first poll.
						isStarting = false;
					}
				}

				TimeSpan sleepTime = GetDelay();
				// Returns early when ForcePending sets the resume event; the close handle does not
				// wake this wait.
				handleResume.WaitOne(sleepTime);
			}

			if (logger.IsTraceEnabled())
				logger.Trace("Polling stopped!");
		}

		/// <summary>
		/// Copies the base directory, application name and private bin path from the current
		/// domain. The configuration is the package's "&lt;name&gt;.Updater.dll.config" entry with
		/// its binding redirects rewritten by AssemblyBindingUtils; when the entry is absent or the
		/// zip cannot be read, the current domain's configuration file is used.
		/// </summary>
		private AppDomainSetup CreateAppDomainSetup(Bundle bundle)
		{
			var setup = new AppDomainSetup();
			var current = AppDomain.CurrentDomain.SetupInformation;
			setup.ApplicationBase = current.ApplicationBase;
			setup.ApplicationName = current.ApplicationName;
			setup.PrivateBinPath = current.PrivateBinPath;

			try
			{
				var package = bundle.Package;
				var updateDirectory = application.GetUpdateDirectory();
				using (var zipFile = ZipFile.OpenRead(package.GetFile(updateDirectory)))
				{
					// SingleOrDefault throws if more than one entry matches; the catch below then
					// falls back to the current configuration file.
					var zipEntry = zipFile.Entries.SingleOrDefault(entry => entry.FullName.Equals(package.Name + ".Updater.dll.config", StringComparison.OrdinalIgnoreCase));

					XDocument updaterDoc = null;
					if (zipEntry != null)
					{
						using (var reader = new StreamReader(zipEntry.Open()))
							updaterDoc = AssemblyBindingUtils.ReplaceBindingRedirects(XDocument.Load(reader));
					}

					if (updaterDoc != null)
						setup.SetConfigurationBytes(Encoding.UTF8.GetBytes(updaterDoc.ToString()));
					else
						setup.ConfigurationFile = current.ConfigurationFile;
				}
			}
			catch (Exception e)
			{
				logger.Error("Error reading .config file!", e);
				setup.ConfigurationFile = current.ConfigurationFile;
			}
			return setup;
		}

		private bool DownloadFile(string address, string signature, string fileName)
		{
			return DownloadFile(new Uri(address), signature, fileName);
		}

		/// <summary>
		/// Downloads straight to the target path and verifies it afterwards. A signature mismatch
		/// or a verification error deletes the file and returns false, while download errors such
		/// as WebException propagate to the caller and up to DoPolling.
		/// </summary>
		private bool DownloadFile(Uri address, string signature, string fileName)
		{
			using (WebClient client = new WebClient())
			{
				if (!string.IsNullOrEmpty(tenant))
					address = address.AddQueryParameter("tenant", tenant);

				if (logger.IsVerboseEnabled())
					logger.VerboseFormat("Downloading file... (address={0})", address);

				client.DownloadFile(address, fileName);
			}

			try
			{
				// The signature arrives base64-encoded in the bundle and is checked against a
				// SHA256 hash of the file.
				if (HashUtils.VerifyFile(fileName, Convert.FromBase64String(signature), RSA_PUBLIC_KEY, "SHA256"))
					return true;
				else
					logger.Error("Signature did not match!");
			}
			catch (Exception e)
			{
				logger.Warn("Unable to verify signature!", e);
			}

			// clean up unverified file
			TryDeleteFile(fileName);
			return false;
		}

		private void HandleTypeLoadException(ReflectionTypeLoadException exception)
		{
			logger.Error("Error executing update!");
			foreach (var ex in exception.LoaderExceptions)
			{
				logger.Error(string.Empty, ex);
			}
		}

		/// <summary>
		/// Only top-level files are counted, so a directory that holds nothing but subdirectories
		/// counts as empty.
		/// </summary>
		private bool IsDirectoryEmpty(string path)
		{
			return !Directory.EnumerateFiles(path).Any();
		}

		/// <summary>
		/// Each registry check runs only when the bundle contains the matching kind of item: a
		/// framework or a non-empty prerequisite list.
		/// </summary>
		private static bool IsRebootRequired(Bundle bundle)
		{
			// check .NET Framework for pending reboot
			if (bundle.Framework != null)
			{
				using (var subKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing"))
				{
					// A subkey named RebootPending under Component Based Servicing marks a pending
					// servicing reboot.
					if (subKey.GetSubKeyNames().Any(name => name.Equals("RebootPending", StringComparison.OrdinalIgnoreCase)))
						return true;
				}
			}

			// check windows updates for pending reboot
			if (bundle.Prerequisites != null && !bundle.Prerequisites.IsEmpty())
			{
				using (var subKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
				{
					// Any subkey at all under the Windows Update RebootRequired key counts as a
					// pending reboot.
					if (subKey != null && !subKey.GetSubKeyNames().IsEmpty())
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Example: an HResult of 0x80070020 masks to 0x20, so the error is a sharing violation;
		/// the version is not marked failed and the update is retried on the next poll.
		/// </summary>
		private bool IsRecoverable(Exception exception)
		{
			return exception is IOException && (exception.HResult & 0xFFFF) == ERROR_SHARING_VIOLATION;
		}

		private T ReadXml<T>(string url)
		{
			var uri = new Uri(url, UriKind.Absolute);
			// Only https URLs on ApplicationInfo.DownloadServer are accepted; anything else throws
			// before any request is sent.
			if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) || !uri.Host.Equals(ApplicationInfo.DownloadServer, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("Unexpected update server: " + url);

			var request = (HttpWebRequest) WebRequest.Create(uri);
			// The user agent carries the assembly name, its version and the OS version.
			request.UserAgent = string.Format("{0}/{1} ({2})", ApplicationInfo.AssemblyName, ApplicationInfo.Version, Environment.OSVersion);
			using (var response = (HttpWebResponse) request.GetResponse())
			using (var stream = response.GetResponseStream())
			{
				var xdoc = XDocument.Load(stream);

				// patch namespace due to malformed IIS mapping
				var xmlns = xdoc.Root.Attribute("xmlns");
				const string patchedNamespace = "http://schemas.devicemanager.com/updater";
				const string originalNamespace = "http://schemas.datacontract.org/2004/07/MagicLine.Updater.Model";
				// Only a root whose xmlns equals the original namespace is rewritten; the document
				// is then serialized back to text so that DataContractSerializer reads the patched
				// namespace.
				if (xmlns.Value == originalNamespace)
				{
					xmlns.Value = patchedNamespace;
					xdoc.Root.ReplaceNamespace(originalNamespace, patchedNamespace);
				}

				var serializer = new DataContractSerializer(typeof(T));
				return (T) serializer.ReadObject(new XmlTextReader(new StringReader(xdoc.ToString())));
			}
		}

		/// <summary>
		/// WaitAny returns 0 when the mutex is acquired and 1 when the close handle is signaled; in
		/// the second case the action is skipped silently. Because the owning thread can re-acquire
		/// the mutex, nested calls from Plan into Execute on the same thread do not block.
		/// </summary>
		private void RunSynchronized(string name, Action action)
		{
			using (var mutex = new Mutex(initiallyOwned: false, name: name))
			{
				int signaledIndex = WaitHandle.WaitAny(new WaitHandle[] {mutex, handleClose});
				if (signaledIndex == 0)
				{
					try
					{
						action();
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
			}
		}

		/// <summary>
		/// Any failure is logged as a warning and reported as false; the callers here ignore the
		/// result.
		/// </summary>
		private bool TryDeleteDirectory(string path, bool recursive)
		{
			try
			{
				if (logger.IsVerboseEnabled())
					logger.VerboseFormat("Deleting directory... (path={0})", path);

				Directory.Delete(path, recursive);
				return true;
			}
			catch (Exception e)
			{
				logger.Warn("Error deleting directory!", e);
				return false;
			}
		}

		/// <summary>
		/// Any failure, such as a file still in use, is logged as a warning and reported as false.
		/// </summary>
		private bool TryDeleteFile(string path)
		{
			try
			{
				if (logger.IsVerboseEnabled())
					logger.VerboseFormat("Deleting file... (path={0})", path);

				File.Delete(path);
				return true;
			}
			catch (Exception e)
			{
				logger.Warn("Error deleting file!", e);
				return false;
			}
		}

		private bool TryDeleteFiles(IEnumerable<string> files)
		{
			// True only when every deletion succeeds; an empty sequence gives true.
			return files.Select(file => TryDeleteFile(file)).All(result => result);
		}

		/// <summary>
		/// Update version number in Windows control panel
		/// </summary>
		/// <param name="newVersion"></param>
		/// <returns></returns>
		private bool TrySetDisplayVersion(Model.Version newVersion)
		{
			const string AOVE_INSTALLER_CODE = "{043bbaa0-31e6-46d7-a55f-2ebc56f1619f}";

			try
			{
				// The 32-bit registry view is opened explicitly, so on 64-bit Windows the search
				// covers the WOW6432Node uninstall entries.
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var uninstallSubKey = hklm.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
				{
					foreach (var id in uninstallSubKey.GetSubKeyNames())
					{
						using (var cpSubKey = uninstallSubKey.OpenSubKey(id, writable: true))
						{
							string[] codes;
							// Only entries whose BundleUpgradeCode values contain the constant
							// code, compared case-insensitively, are updated; the first match ends
							// the search.
							if (cpSubKey.TryGetValue("BundleUpgradeCode", out codes) && codes.Any(code => code.Equals(AOVE_INSTALLER_CODE, StringComparison.OrdinalIgnoreCase)))
							{
								cpSubKey.SetValue("DisplayVersion", newVersion.ToString());
								return true;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				logger.Warn("Error updating DisplayVersion!", e);
			}

			return false;
		}

		#endregion
	}
}
