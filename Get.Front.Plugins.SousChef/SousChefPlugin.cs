/*
 * Entry point of the front plugin. The constructor reads the assembly Guid, registers an ApiClient
 * and global exception logging, checks design and status settings, then creates the category
 * button, an observer, an RPC server and an order-screen button, pushing each disposable onto a
 * stack. If any step throws, the message is shown, the exception is logged and
 * PluginContext.Shutdown is called. Dispose pops the stack, releasing parts in reverse order of
 * creation. The order-screen button starts an external executable named in settings, or brings its
 * running window to the front through user32 calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Get.Front.Plugins.SousChef.Api;
using Get.Front.Plugins.SousChef.Services;
using Get.Front.Plugins.SousChef.iiko;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System.Diagnostics;
using Get.Front.Plugins.SousChef.Transport;
using System.Reflection.Emit;

namespace Get.Front.Plugins.SousChef
{
    [PluginLicenseModuleId(21016318)]
    public sealed class SousChefPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Filled from the assembly's GuidAttribute in the constructor and left as Guid.Empty if
        /// the value does not parse; if the attribute is absent, reading Value throws and the catch
        /// shuts the plugin down.
        /// </summary>
        public static Guid AssemblyId;

        private readonly RPCServer _server;

        /// <summary>
        /// The nCmdShow value that makes ShowWindowAsync restore a minimized window to its earlier
        /// size and position.
        /// </summary>
        const int SW_RESTORE = 9;
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        public SousChefPlugin()
        {
            try
            {
                string assemblyId = ((GuidAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(GuidAttribute))).Value;
                bool parsed = Guid.TryParse(assemblyId, out AssemblyId);

                _subscriptions.Push(new ApiClient());

                PluginContext.Log.Info("AssemblyId - " + assemblyId);
                PluginContext.Log.Info("СompanyId - " + GeneralSettings.CompanyId.ToString());
                // A bad Guid only shows an error; start-up goes on.
                if (!parsed)
                {
                    PluginContext.Operations.AddErrorMessage(
                        "Ошибка, при запуске плагина. Обратитесь в техническую поддержку.",
                        "SousChef Plugin");
                }

                PluginContext.Operations.GetHostTerminal();

                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                // Calling SetObserved and returning true from Handle for every inner exception
                // keeps them from being rethrown; each is only logged with its type.
                TaskScheduler.UnobservedTaskException += (sender, eventArgs) =>
                {
                    eventArgs.SetObserved();
                    eventArgs.Exception.Handle(ex =>
                    {
                        PluginContext.Log.Error(String.Format("Exception type: {0}", ex.GetType()), ex);
                        return true;
                    });
                };

                DesignSettings.IconsOrderTypes.SetPngForOrderTypes();

                ColorsPalleteOrderTypes.StartTimer();
                // Start-up aborts through the catch below when no colour settings were loaded.
                if (ColorsPalleteOrderTypes.GetAll() == null || ColorsPalleteOrderTypes.GetAll().Count == 0)
                {
                    throw new Exception("Не удалось получить цветовые настройки сушефа. Проверьте настройки в iikoOffice.");
                }

                if (StatusesSettings.CheckStatuses())
                {
                    throw new Exception("Не удалось получить настройки статусов сушефа. Проверьте настройки в iikoOffice.");
                }

                if(Get.Front.Plugins.SousChef.Properties.Settings.Default.advancedLogging)
                {
                    PluginContext.Log.Info("Current design settings: " + JsonConvert.SerializeObject(ColorsPalleteOrderTypes.GetAll()).ToString());
                }


                Buttons buttons = new Buttons();

                SuChiefObserver suChiefObserver = new SuChiefObserver();

                _server = new RPCServer();

                // Push order fixes teardown order: the order-screen button is disposed first, then
                // the RPC server, the menu button and the observer, and ApiClient last.
                _subscriptions.Push(suChiefObserver);
                _subscriptions.Push(buttons);

                _subscriptions.Push(_server);

                _subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen(
                                                                                      "SousChef",
                                                                                      OpenAppSousChefHandler));
            }
            catch (Exception ex)
            {
                // The user sees only the exception message, for 30 seconds, while the log gets the
                // full exception text including the stack trace.
                PluginContext.Operations.AddErrorMessage(ex.Message, "SousChef Plugin", TimeSpan.FromSeconds(30));
                PluginContext.Log.Error(string.Format("{0}", ex));
                PluginContext.Shutdown();
            }
        }

        /// <summary>
        /// Handler for the order-edit button; the order, operation service and view manager are not
        /// used. A missing executable is reported and logged. Otherwise, a running process with the
        /// same name is reused; if there is none, a new one is started minimized.
        /// </summary>
        void OpenAppSousChefHandler((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                string exePath = Properties.Settings.Default.pathToSousChefExe;

                if(!File.Exists(exePath))
                {
                    PluginContext.Operations.AddErrorMessage("Проверьте настройки конфига плагина", "OpenSousChefApp");
                    PluginContext.Log.Error("Unable to open EXE file on path in config");
                    return;
                }

                string exeName = Path.GetFileNameWithoutExtension(exePath);
                // Matching uses the file name without extension, so any running process with that
                // name counts; when there are several, the first one returned is brought forward.
                Process[] existingProcesses = Process.GetProcessesByName(exeName);

                if (existingProcesses.Length == 0)
                {
                    Process process = new Process();
                    process.StartInfo.FileName = exePath;
                    process.StartInfo.UseShellExecute = true;
                    // The runas verb only takes effect with UseShellExecute set to true. It is used
                    // when the till runs as administrator; anyone else starts the app as themselves.
                    if(IsRunAsAdmin())
                        process.StartInfo.Verb = "runas";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    process.StartInfo.CreateNoWindow = false;
                    process.Start();
                }
                else
                {
                    Process existingProcess = existingProcesses[0];
                    IntPtr hWnd = existingProcess.MainWindowHandle;
                    // A minimized window is restored before SetForegroundWindow, so it is visible
                    // when brought to the front.
                    if (IsIconic(hWnd))
                    {
                        ShowWindowAsync(hWnd, SW_RESTORE);
                    }
                    SetForegroundWindow(hWnd);
                } 
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, and the user is shown nothing.
                PluginContext.Log.Error("[SousChefPlugin/OpenSousChefApp]: " + ex.Message);
            }

        }
        /// <summary>
        /// Checks the identity the host process runs under; the result decides whether the
        /// executable gets the runas verb.
        /// </summary>
        private static bool IsRunAsAdmin()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent()))
                   .IsInRole(WindowsBuiltInRole.Administrator);
            
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            PluginContext.Log.Error("Application_ThreadException", e.Exception);
        }

        private static void CurrentDomain_UnhandledException(
            object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; handling this event does not stop the runtime from terminating the
            // process after an unhandled exception.
            Exception ex = (Exception)e.ExceptionObject;
            PluginContext.Log.Error("CurrentDomain_UnhandledException", ex);
        }

        public void Dispose()
        {
            // A RemotingException from one item is ignored so the remaining items are still
            // disposed. The stack is empty afterwards, so a second Dispose only writes the log
            // line.
            while (_subscriptions.Any())
            {
                var disposable = _subscriptions.Pop();
                try
                {
                    disposable.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                }
            }
            PluginContext.Log.Info("SousChef Plugin stopped");
        }
    }
}
