/*
 * Runs a system-tray client for the device manager service. Main lets only one instance run, sets
 * up log4net and every exception hook, starts a background crash-report upload, and then runs this
 * ApplicationContext until the message loop ends. The constructor builds the tray menu and icon.
 * Under a retry policy it then connects the event broker, the notification client and the service
 * clients, applies the saved culture, and asks for credentials when not authenticated. Menu and
 * icon handlers reload settings through those clients. Each window field holds at most one open
 * window and is cleared on Closed. ApplicationExit closes the windows and releases the
 * connections.
 */
using log4net;
using log4net.Config;
using log4net.Util;
using JallaBex.API;
using JallaBex.Support;
using JallaBex.Channels;
using JallaBex.Device.Manager.Resources;
using JallaBex.Device.Manager.UI;
using JallaBex.Events;
using JallaBex.Exceptions;
using JallaBex.Logging;
using JallaBex.Messaging;
using JallaBex.Notifications;
using JallaBex.Notifications.UI;
using JallaBex.Resources;
using JallaBex.UI;
using JallaBex.UI.Controls;
using JallaBex.UI.Support;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using Application = System.Windows.Forms.Application;

namespace JallaBex.Device.Manager.Client
{
  public class DeviceManagerContext : ApplicationContext
  {
    /// <summary>
    /// Assigned in Main only after log4net is configured, and the exception hooks are registered
    /// after that, so HandleException can log.
    /// </summary>
    private static ILog logger;

    /// <summary>
    /// One random id per process, passed to both Connect and Disconnect on the notification
    /// service.
    /// </summary>
    private static readonly string clientId = Guid.NewGuid().ToString();
    /// <summary>
    /// Shared by every client created here and disposed in Application_ApplicationExit.
    /// </summary>
    private static readonly DeviceManagerServiceProvider serviceProvider = new DeviceManagerServiceProvider();

    /// <summary>
    /// Names given to the menu items in CreateContextMenu; ContextMenu_Opening finds items by these
    /// names with Single(), so each name must match exactly one item.
    /// </summary>
    private const string KEY_LAUNCHER = "Launcher";
    private const string KEY_SETTINGS = "Settings";
    private const string KEY_HELP = "Help";
    private const string KEY_EXIT = "Exit";
    private const string KEY_HELP_REMOTE_SUPPORT = "Help.RemoteSupport";
    private const string KEY_HELP_ABOUT = "Help.About";

    /// <summary>
    /// The service fields stay null until the constructor's retry block succeeds; handlers pass
    /// them through EnsureService so a null field fails like an unreachable endpoint.
    /// </summary>
    private IDeviceManager deviceManager;
    private ISettingsService settingsService;
    private IAuthenticationService authenticationService;
    private EventBroker eventBroker;
    private INotificationService notificationService;
    private NotificationClient notificationClient;
    private readonly MagicContextMenu contextMenu;
    private readonly NotifyIcon notifyIcon;
    /// <summary>
    /// Latch so the bad-credentials balloon appears once, until a CREDENTIALS_CHANGED event clears
    /// it.
    /// </summary>
    private bool authenticationFailed;
    /// <summary>
    /// Single-instance window references, reset to null by each window's Closed handler.
    /// </summary>
    private WindowCredentials windowCredentials;
    private WindowService windowService;
    private WindowAbout windowAbout;

    [STAThread]
    private static void Main()
    {
      // Looks for another process with the entry assembly's name; if one exists, its window is
      // brought forward and this process exits before anything else is set up.
      var currentProcess = Process.GetCurrentProcess();
      var previousProcess = Process
        .GetProcessesByName(Assembly.GetEntryAssembly().GetName().Name)
        .SingleOrDefault(p => p.Id != currentProcess.Id);
      if (previousProcess != null)
      {
        previousProcess.ShowMainWindow();
        return;
      }
      var deviceManagerAssembly = Assembly.GetEntryAssembly();
      // The log4net config file sits beside the executable and is named after the entry assembly
      // with a .log4net extension.
      var logConfigPath = PathUtils.Combine(Path.GetDirectoryName(deviceManagerAssembly.Location), $"{deviceManagerAssembly.GetName().Name}.log4net");

      // Set before configuring, so the config file can use LogOutputPath as a property.
      GlobalContext.Properties["LogOutputPath"] = StorageManager.CommonApplicationData;
      // ConfigureAndWatch also reapplies the configuration whenever the file changes.
      XmlConfigurator.ConfigureAndWatch(new FileInfo(logConfigPath));
      LogManager.GetRepository().RendererMap.Put(typeof(Exception), new ProductionStackTraceRenderer());
      logger = LogManager.GetLogger(typeof(DeviceManagerContext));

      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
      TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);
      // CatchException sends Windows Forms UI-thread exceptions to Application.ThreadException
      // instead of ending the process.
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
      Application.ThreadException += new ThreadExceptionEventHandler(Current_ThreadException);

      if (Dispatcher.CurrentDispatcher != null)
      {
        // WPF windows report their exceptions through the dispatcher, so they need their own hook.
        Dispatcher.CurrentDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
      }

      // Retries only on EndpointNotFoundException, forever, spacing attempts by GetDelay, so
      // reports upload once the service becomes reachable.
      var retry = new RetryPolicy.Builder()
          .Handle<EndpointNotFoundException>()
          .WaitAndRetryForever((uint attempt) => GetDelay(attempt));
      var crashReporting = retry.RetryAsync(() => serviceProvider.CreateClient<ICrashReportingService>("/Crash").SendReportsAsync(CrashReport.Location));

      BaseResourceManager.LoadApplicationRessources(
        new Uri(ApplicationInfo.BrandAssemblyPrefix + ".Commons.UI;component/Themes/Generic.xaml", UriKind.Relative),
        new Uri(ApplicationInfo.BrandAssemblyPrefix + ".Device.Manager.Resource;component/Resources.xaml", UriKind.Relative),
        new Uri(ApplicationInfo.BrandAssemblyPrefix + ".Device.Manager.UI;component/Styles/Notifications.xaml", UriKind.Relative)
        );

      // Blocks until the context's message loop ends.
      Application.Run(new DeviceManagerContext());

      // After the loop ends, retrying is stopped and any upload already in progress is awaited
      // before the process exits.
      retry.StopRetry();
      crashReporting?.Wait();
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      HandleException((Exception)e.ExceptionObject);
    }

    private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
      HandleException(e.Exception);
    }

    private static void Current_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
      HandleException(e.Exception);
    }

    private static void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      HandleException(e.Exception);
      // Marking the exception handled keeps the WPF dispatcher running after the dialog.
      e.Handled = true;
    }

    /// <summary>
    /// The crash report and the log entry are written before the handler returns, since the
    /// runtime ends the process once an unhandled exception's handlers have run.
    /// </summary>
    private static void HandleException(Exception exception)
    {
      exception.WriteCrashReport();
      logger.Error("Unhandled exception", exception);

      // A current SynchronizationContext shows the handler is on a UI thread that can show a modal
      // dialog; Abort ends the message loop and any other choice continues.
      if (SynchronizationContext.Current != null)
      {
        using (var dialog = new ThreadExceptionDialog(exception))
        {
          if (dialog.ShowDialog() == DialogResult.Abort)
          {
            Application.ExitThread();
          }
        }
      }
      else
      {
        logger.Warn("Unable to display exception dialog because we're not on UI thread!!!");
        logger.Warn("Closing application...");
        Application.ExitThread();
      }
    }

    public DeviceManagerContext()
    {
      // Registered first, so cleanup runs even if construction of the service connections never
      // completes.
      Application.ApplicationExit += Application_ApplicationExit;

      contextMenu = CreateContextMenu();
      // The first item is the launcher; the tray double-click handler triggers it through
      // DefaultItem.PerformClick.
      contextMenu.DefaultItem = contextMenu.Items[0];
      contextMenu.Opening += ContextMenu_Opening;

      // Must come after CreateContextMenu, because CreateNotifyIcon reads the contextMenu field.
      notifyIcon = CreateNotifyIcon();
      notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;

      // On EndpointNotFoundException or CommunicationObjectFaultedException, the whole block runs
      // again. It recreates the broker and the clients, so a partial earlier attempt is replaced.
      RetryForeverWithConfirmationDialog().RetryAsync(() =>
      {
        eventBroker = CreateEventBroker("/Messaging/Publisher", "/Messaging/Subscriber");
        eventBroker.Register(this);

        // NotificationClient is given a factory that creates the duplex client, connects it with
        // clientId and keeps it in notificationService for Disconnect at exit.
        notificationClient = new NotificationClient(client =>
        {
          notificationService = serviceProvider.CreateDuplexClient<INotificationService>("/Notifications", client);
          notificationService.Connect(clientId);
          return notificationService;
        });

        deviceManager = serviceProvider.CreateClient<IDeviceManager>("/");
        settingsService = serviceProvider.CreateClient<ISettingsService>("/Settings");
        authenticationService = serviceProvider.CreateClient<IAuthenticationService>("/API/Authentication");

        Settings settings = settingsService.Load();
        if (settings.Culture != null)
        {
          // Only a saved culture changes the UI strings; with none, the current resources stay as
          // they are.
          BaseResourceManager<Strings>.Initialize(settings.Culture);
        }
        if (!IsAuthenticated())
        {
          // With no saved label or password (first run), the credentials window opens with no
          // error; otherwise it shows that the saved credentials failed.
          var errorMessage = (settings.Label == null || settings.Password == null) ? null : "Unable to authenticate";
          // The WPF window is created and shown through the application dispatcher.
          System.Windows.Application.Current.Dispatcher.Invoke(() =>
          {
            ShowCredentialsForm(errorMessage);
          });
        }
      });
    }

    private void Application_ApplicationExit(object sender, EventArgs e)
    {
      if (windowAbout != null)
      {
        windowAbout.Close();
      }
      if (windowCredentials != null)
      {
        windowCredentials.Close();
      }
      if (windowService != null)
      {
        windowService.Close();
      }
      // Disconnect is wrapped in Try.Catch so an unreachable service cannot stop the client,
      // broker and provider from being disposed.
      if (notificationService != null && notificationClient != null)
      {
        Try.Catch<Exception>(() =>
        {
          notificationService.Disconnect(clientId);
        });
        notificationClient.Dispose();
      }
      if (eventBroker != null)
      {
        eventBroker.Dispose();
      }
      if (serviceProvider != null)
      {
        serviceProvider.Dispose();
      }
      if (notifyIcon != null)
      {
        // Hiding the icon before Dispose removes it from the tray right away.
        notifyIcon.Visible = false;
        notifyIcon.Dispose();
      }
      if (contextMenu != null)
      {
        contextMenu.Dispose();
      }
    }

    private void ContextMenu_Opening(object sender, CancelEventArgs e)
    {
      // The launcher stays disabled unless settings load and contain a domain; a failed load
      // leaves it disabled and opens the service window instead.
      var item_launcher = contextMenu.Items.Find(KEY_LAUNCHER, false).Cast<ToolStripMenuItem>().Single();

      item_launcher.Enabled = false;

      try
      {
        var settings = EnsureService(settingsService).Load();
        if (settings?.Domain != null)
        {
          var domain = new Uri(settings.Domain);
          var text = default(string);
          // The resource key is built from the lowercased second-level domain of the configured
          // domain URI. When no string exists for that key, the generic Open text is used.
          if (BaseResourceManager<Strings>.TryGetString(BaseResourceManager.ConvertKey($"device.manager.launch.{domain.GetSecondLevelDomain().ToLowerInvariant()}"), out text))
          {
            item_launcher.Text = (text);
          }
          else
          {
            item_launcher.Text = (Strings.CommonOpen);
          }
          item_launcher.Enabled = (true);
        }
        else
        {
          item_launcher.Text = (Strings.CommonOpen);
          item_launcher.Enabled = (false);
        }
      }
      catch (Exception exception) when (exception is EndpointNotFoundException || exception is CommunicationObjectFaultedException)
      {
        ShowServiceForm();
      }

      // The other items are retitled on every opening, so a culture change made in the credentials
      // window shows without a restart.
      contextMenu.Items.Find(KEY_SETTINGS, false).Cast<ToolStripMenuItem>().Single().With(item =>
      {
        item.Text = (Strings.CommonsSettings);
      });

      contextMenu.Items.Find(KEY_HELP, false).Cast<ToolStripMenuItem>().Single().With((item) =>
      {
        item.Text = (Strings.CommonsHelp);
        item.DropDownItems.Find(KEY_HELP_REMOTE_SUPPORT, false).Single().With(subitem =>
        {
          subitem.Text = (Strings.DeviceManagerRemoteSupport);
        });
        item.DropDownItems.Find(KEY_HELP_ABOUT, false).Single().With(subitem =>
        {
          subitem.Text = (string.Format(Strings.DeviceManagerAbout, ApplicationInfo.ProductName));
        });
      });

      contextMenu.Items.Find(KEY_EXIT, false).Cast<ToolStripMenuItem>().Single().With(item =>
      {
        item.Text = (Strings.CommonsExit);
      });
    }

    private void ContextMenu_OpenClick(object sender, EventArgs eventArgs)
    {
      var settings = Try.Catch<EndpointNotFoundException, Settings>(() => settingsService.Load(), null);
      if (settings?.Domain != null)
      {
        Process.Start(settings.Domain.Replace(".devices.", ".web."));
      }
    }

    private void ContextMenu_SettingsClick(object sender, EventArgs e)
    {
      // One retry after a service dialog; settings are loaded first only to prove the service
      // answers before the credentials window opens.
      RetryOnceWithConfirmationDialog().RetryAsync(() =>
      {
        EnsureService(settingsService).Load();
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
          ShowCredentialsForm();
        });
      });
    }

    private void ContextMenu_RemoteSupportClick(object sender, EventArgs e)
    {
      // The remote support program is expected beside the entry assembly; if it is missing, the
      // click is only logged.
      var baseDirPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
      var remoteSupportPath = PathUtils.Combine(baseDirPath, "Remote.Support.exe");
      if (System.IO.File.Exists(remoteSupportPath))
      {
        Process.Start(remoteSupportPath);
      }
      else
      {
        logger.Warn("Remote support application not found!");
      }
    }

    private void ContextMenu_AboutClick(object sender, EventArgs e)
    {
      ShowAboutForm();
    }

    private void ContextMenu_ExitClick(object sender, EventArgs e)
    {
      // Ends this context's message loop, so Application.Run in Main returns.
      ExitThread();
    }

    private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
    {
      RetryOnceWithConfirmationDialog().RetryAsync(() =>
      {
        // Without a configured domain, the user is sent to the credentials window; otherwise the
        // default item (the launcher) is clicked.
        if (EnsureService(settingsService).Load().Domain == null)
        {
          System.Windows.Application.Current.Dispatcher.Invoke(() =>
          {
            ShowCredentialsForm();
          });
        }
        else
        {
          contextMenu.DefaultItem.PerformClick();
        }
      });
    }

    /// <summary>
    /// Delivered through the event broker the constructor registered this instance with; clicking
    /// the 10-second balloon opens the credentials window.
    /// </summary>
    [EventSubscriptionAttribute("JallaBex.API.BAD_CREDENTIALS")]
    public void Service_BadCredentials(object sender, EventArgs e)
    {
      if (!authenticationFailed)
      {
        authenticationFailed = true;

        notifyIcon.ShowBalloonTip(
            10000, // ms
          Strings.ErrormessageAuthenticationFailure,
          Strings.ErrormessageAuthenticationFailed,
          ToolTipIcon.Error,
          (s2, e2) => { ShowCredentialsForm(); }
          );
      }
    }

    [EventSubscriptionAttribute("JallaBex.API.CREDENTIALS_CHANGED")]
    public void Service_CredentialsChanged(object sender, EventArgs e)
    {
      authenticationFailed = false;
    }

    /// <summary>
    /// The launcher is item 0, which the constructor sets as DefaultItem. Each "-" entry is added
    /// as text, which a Windows Forms tool strip turns into a separator.
    /// </summary>
    private MagicContextMenu CreateContextMenu() => new MagicContextMenu()
    {
      Items =
      {
        new ToolStripMenuItem(Strings.CommonOpen, null, ContextMenu_OpenClick, KEY_LAUNCHER),
        "-",
        new ToolStripMenuItem(Strings.CommonsSettings, null, ContextMenu_SettingsClick, KEY_SETTINGS),
        "-",
        new ToolStripMenuItem(Strings.CommonsHelp, null, null, KEY_HELP).With(menu => {
          menu.DropDownItems.Add(new ToolStripMenuItem(Strings.DeviceManagerRemoteSupport, null, ContextMenu_RemoteSupportClick, KEY_HELP_REMOTE_SUPPORT));
          menu.DropDownItems.Add("-");
          menu.DropDownItems.Add(new ToolStripMenuItem(string.Format(Strings.DeviceManagerAbout, ApplicationInfo.ProductName), null, ContextMenu_AboutClick, KEY_HELP_ABOUT));
        }),
        "-",
        new ToolStripMenuItem(Strings.CommonsExit, null, ContextMenu_ExitClick, KEY_EXIT)
      }
    };

    /// <summary>
    /// The broker gets a publisher client and a factory that builds the subscriber duplex client
    /// around the callback the broker supplies.
    /// </summary>
    private EventBroker CreateEventBroker(string publisherAddress, string subscriberAddress) => new EventBroker(
       serviceProvider.CreateClient<IPublisher>(publisherAddress),
       callback => serviceProvider.CreateDuplexClient<ISubscriber>(subscriberAddress, callback)
       );

    private NotifyIcon CreateNotifyIcon() => new NotifyIcon()
    {
      Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location),
      Text = ApplicationInfo.ProductName,
      ContextMenuStrip = contextMenu,
      Visible = true
    };

    /// <summary>
    /// Any failure counts as not authenticated, so the constructor opens the credentials window
    /// instead of retrying.
    /// </summary>
    private bool IsAuthenticated()
    {
      try
      {
        return authenticationService.IsAuthenticated();
      }
      catch (Exception)
      {
        return false;
      }
    }
    /// <summary>
    /// Back-off by attempt number: below 15 waits 10 seconds, 15 to 24 waits one minute, and from
    /// 25 on waits five minutes; for example, attempt 20 waits one minute.
    /// </summary>
    private static TimeSpan GetDelay(uint attempt)
    {
      if (attempt < 15)
      {
        return TimeSpan.FromSeconds(10);
      }
      else if (attempt < 25)
      {
        return TimeSpan.FromMinutes(1);
      }
      else
      {
        return TimeSpan.FromMinutes(5);
      }
    }

    /// <summary>
    /// Turns a client that was never created into EndpointNotFoundException, which the retry
    /// policies and the Opening handler already handle.
    /// </summary>
    private T EnsureService<T>(T service)
    {
      if (service != null)
      {
        return service;
      }
      throw new EndpointNotFoundException();
    }

    /// <summary>
    /// Allows one retry, 10 seconds after the first failure. On that failure, the service dialog's
    /// result sets ShouldWait, and a null result counts as true.
    /// </summary>
    private RetryPolicy RetryOnceWithConfirmationDialog() => new RetryPolicy.Builder()
        .Handle<EndpointNotFoundException>()
        .Handle<CommunicationObjectFaultedException>()
        .WaitAndRetry(1, attempt => TimeSpan.FromSeconds(10), (exception, retry) =>
        {
          if (retry.Attempt <= 1)
          {
            retry.ShouldWait = System.Windows.Application.Current.Dispatcher.Invoke(() => ShowServiceDialog()) ?? true;
          }
          else
          {
            retry.ShouldWait = true;
          }
        });

    /// <summary>
    /// Same dialog callback as RetryOnceWithConfirmationDialog, but retries without end, spaced by
    /// GetDelay.
    /// </summary>
    private RetryPolicy RetryForeverWithConfirmationDialog() => new RetryPolicy.Builder()
        .Handle<EndpointNotFoundException>()
        .Handle<CommunicationObjectFaultedException>()
        .WaitAndRetryForever((attempt) => GetDelay(attempt), (exception, retry) =>
        {
          if (retry.Attempt <= 1)
          {
            retry.ShouldWait = System.Windows.Application.Current.Dispatcher.Invoke(() => ShowServiceDialog()) ?? true;
          }
          else
          {
            retry.ShouldWait = true;
          }
        });

    /// <summary>
    /// While the credentials window is open, About is shown modally and owned by it so it stays on
    /// top; otherwise it opens modeless. A second call only activates the open window.
    /// </summary>
    private void ShowAboutForm()
    {
      if (windowAbout == null)
      {
        windowAbout = new WindowAbout();
        windowAbout.Closed += (sender, e) =>
        {
          windowAbout = null;
        };
        if (windowCredentials != null)
        {
          windowAbout.Owner = windowCredentials;
          windowAbout.ShowInTaskbar = false;
          windowAbout.ShowDialog();
        }
        else
        {
          windowAbout.Show();
        }
      }
      else
      {
        windowAbout.Activate();
      }
    }

    /// <summary>
    /// The errorMessage is applied only when the window is created; if the window is already open
    /// it is just activated. EnableModelessKeyboardInterop lets this modeless WPF window receive
    /// keyboard input under the Windows Forms message loop.
    /// </summary>
    private void ShowCredentialsForm(string errorMessage = null)
    {
      if (windowCredentials == null)
      {
        windowCredentials = new WindowCredentials(settingsService, authenticationService, deviceManager);
        if (!String.IsNullOrEmpty(errorMessage))
        {
          windowCredentials.ErrorMessage = errorMessage;
        }
        ElementHost.EnableModelessKeyboardInterop(windowCredentials);
        windowCredentials.Closed += (sender, e) =>
        {
          windowCredentials = null;
        };
        windowCredentials.Show();
      }
      else
      {
        windowCredentials.Activate();
      }
    }

    /// <summary>
    /// Shows the service window without taking focus; if one is already open, nothing happens.
    /// </summary>
    private void ShowServiceForm()
    {
      if (windowService == null)
      {
        windowService = new WindowService();
        windowService.Closed += (sender, e) =>
        {
          windowService = null;
        };
        windowService.ShowActivated = false;
        windowService.Show();
      }
    }

    /// <summary>
    /// Shares windowService with ShowServiceForm. With no window open, the dialog runs modally and
    /// its DialogResult is returned. If one is already open, it is activated and the call blocks on
    /// WaitForResult.
    /// </summary>
    private bool? ShowServiceDialog(Window parent = null)
    {
      if (windowService == null)
      {
        windowService = new WindowService();
        windowService.Closed += (sender, e) =>
        {
          windowService = null;
        };
        windowService.ShowActivated = false;
        if (parent != null)
        {
          windowService.Owner = parent;
          windowService.ShowInTaskbar = false;
        }
        return windowService.ShowDialog();
      }
      windowService.Activate();
      return windowService.WaitForResult();
    }
  }
}
