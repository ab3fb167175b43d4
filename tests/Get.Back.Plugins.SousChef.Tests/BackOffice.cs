/*
 * Builds the fixture that every test class shares: touching BackOffice, which each test class's
 * constructor does through the empty Start, runs its static constructor once per run. That
 * constructor registers a department name, two restaurant sections and three order types (one
 * deleted) with the entity manager, then points GeneralSettings.StorageUrl at a free loopback port
 * and starts a PluginStorageServer there. DialogAnswerer lets a test run code that opens modal
 * message boxes by closing each box from a timer and keeping its text. Tests run one at a time
 * because they share these statics and the server, and one test swaps StorageUrl for a while.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings;
using PluginStorage;
using Resto.Common;
using Resto.Data;
using Resto.Framework.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Back.Plugins.SousChef.Tests
{
    /// <summary>
    /// Plays iikoOffice once for all tests: a department, restaurant sections and order types
    /// registered in the host stand-in, and the storage server on a free local port.
    /// </summary>
    public static class BackOffice
    {
        /// <summary>
        /// The test classes use these as fixed data: HotKitchen is the first category the statuses
        /// tab lists, Hall and Delivery are the live order types, and Removed, being Deleted, is
        /// expected to be left out of the colours list.
        /// </summary>
        public static readonly RestaurantSection HotKitchen = new RestaurantSection { Name = new LocalizableValue("Горячий цех") };
        public static readonly RestaurantSection Bar = new RestaurantSection { Name = new LocalizableValue("Бар") };
        public static readonly OrderType Hall = new OrderType { Name = new LocalizableValue("В зале") };
        public static readonly OrderType Delivery = new OrderType { Name = new LocalizableValue("Доставка") };
        public static readonly OrderType Removed = new OrderType { Name = new LocalizableValue("Старый"), Deleted = true };

        /// <summary>
        /// Runs once, on the first use of any BackOffice member, so the registrations and the
        /// server exist before any plug-in code reads them.
        /// </summary>
        static BackOffice()
        {
            CompanySetup.INSTANCE.Department = new DepartmentEntity { Name = "Кафе" };
            foreach (var entity in new PersistedEntity[] { HotKitchen, Bar, Hall, Delivery, Removed })
                EntityManager.INSTANCE.Register(entity);
            // Binding to port 0 makes the system choose a free port, which is read back and
            // released so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            GeneralSettings.StorageUrl = $"http://127.0.0.1:{port}/api/data/";
            // The server is kept in no variable and never disposed; it serves on its own
            // background thread, which does not keep the process alive.
            new PluginStorageServer(GeneralSettings.StorageUrl);
        }

        /// <summary>
        /// Empty on purpose: a call only forces the static constructor to run.
        /// </summary>
        public static void Start()
        {
        }
    }

    /// <summary>
    /// Answers each message box the plug-in shows, as the user would, and keeps its text.
    /// </summary>
    public sealed class DialogAnswerer : IDisposable
    {
        public readonly List<string> Texts = new List<string>();
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        /// <summary>
        /// A Windows Forms timer ticks through the UI thread's message loop, so it also fires while
        /// a modal dialog runs its own loop, which is when boxes need answering.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };

        public DialogAnswerer(DialogResult answer = DialogResult.OK)
        {
            _timer.Tick += (s, e) =>
            {
                // Adding to _answered inside the filter answers each form only once, even if it is
                // still open on the next tick; ToList takes a copy first because closing a form
                // changes OpenForms.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && _answered.Add(f)).ToList())
                {
                    // Reads the box's text from a private field by name; a form without that field
                    // adds null.
                    Texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form));
                    // Setting DialogResult on a modal form closes it and makes its ShowDialog
                    // return this answer.
                    form.DialogResult = answer;
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Only stops the timer; Texts stays readable after disposal.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }
}
