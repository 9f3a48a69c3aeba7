/*
 * Starts the application as a single instance, loads logging and configuration, and then builds
 * and wires the shared services, main window, tray icon and clipboard watcher that other code
 * reaches through App.Instance. CreateComponents must run before InitComponents, because
 * initialisation registers the window and installs and starts the components that were just built.
 * When another instance is launched, the helper raises OtherInstanceStarted and this instance
 * brings its main window to the front. BeginInvoke queues work onto the UI dispatcher and logs any
 * exception it throws.
 */
namespace Drarovia.Scatter
{
   using System;
   using System.Windows;
   using Windows.Interop;

   public partial class App
   {
      private readonly SingleInstanceHelper singleInstanceHelper = new SingleInstanceHelper();
      private NotifyIconController notifyIconController;
      private MainWindow mainWindow;
      private IClipboardWatcher clipboardWatcher;
      private DataModelService dataModelService;
      private Configuration configuration;

      protected override void OnExit(ExitEventArgs e)
      {
         // Runs even for a second instance that returned early from OnStartup, so the helper is
         // used without any component having been built.
         this.singleInstanceHelper.ExitInstance();
         
         // A second instance never reaches CreateComponents, so the controller is still null here.
         if (this.notifyIconController != null)
         {
            this.notifyIconController.Uninstall();
         }

         base.OnExit(e);
      }

      protected override void OnStartup(StartupEventArgs e)
      {
         // A later instance returns here before base.OnStartup, logging or configuration, so every
         // component field stays null and the accessors below return null or throw.
         if (!this.singleInstanceHelper.IsFirstInstance())
         {
            return;
         }

         base.OnStartup(e);

         Logger.Init(PathConfig.LogDirectoryPath);         

         this.configuration = Configuration.Load();
         
         CreateComponents();
         InitComponents();
      }        

      public NotifyIconController NotifyIconController
      {
         get
         {
            return this.notifyIconController;
         }
      }
      public DataModel DataModel
      {
         get
         {
            return this.dataModelService.DataModel;
         }
      }

      public DataModelService Service
      {
         get
         {
            return this.dataModelService;
         }
      }
      public IClipboardWatcher ClipboardWatcher
      {
         get
         {
            return this.clipboardWatcher;
         }
      }
      public MainWindow MainWindow
      {
         get
         {
            return this.mainWindow;
         }
      }

      private void CreateComponents()
      {
         this.dataModelService = new DataModelService();
         this.notifyIconController = new NotifyIconController();
         // The main window is created before the watcher because the factory receives it.
         this.mainWindow = new MainWindow();
         this.clipboardWatcher = ClipboardWatcherFactory.Create(this.mainWindow);
      }

      private void InitComponents()
      {         
         // The window is handed to the helper before the subscription so that a signal from
         // another instance has a window to bring forward.
         this.singleInstanceHelper.WindowCreated(this.mainWindow);
         this.singleInstanceHelper.OtherInstanceStarted += OnOtherInstanceStarted;

         this.mainWindow.Visibility = Visibility.Visible;            

         this.notifyIconController.Install();

         // The data service is initialised last, after the window is visible and the tray icon is
         // installed.
         this.dataModelService.Init();
      }

      private void OnOtherInstanceStarted(object sender, EventArgs e)
      {
         ShowMainWindow();
      }

      public Configuration Configuration
      {
         get
         {
            return this.configuration;
         }
      }

      /// <summary>
      /// Wraps an action so that an exception is logged and swallowed instead of escaping into the
      /// dispatcher loop.
      /// </summary>
      private Action GetGuardedAction(Action action)
      {
         return new Action(() =>
         {
            try
            {
               action.Invoke();
            }
            catch (Exception e)
            {
               Logger.LogException(e);
            }
         }
         );
      }

      public void ShowMainWindow()
      {
         Instance.MainWindow.BringToFront();
      }

      /// <summary>
      /// Returns at once; the action runs later on the UI thread, and any exception it throws only
      /// reaches the log.
      /// </summary>
      public void BeginInvoke(Action action)
      {
         this.Dispatcher.BeginInvoke(this.GetGuardedAction(action));
      }

      public static App Instance
      {
         // The cast throws if the current Application is not this App type.
         get { return (App)App.Current; }
      }
   }
}
