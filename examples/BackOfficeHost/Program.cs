// Plays iikoOffice for the back-office plug-in: registers the entities of host.json in the API
// stand-in, reads StatusExtenderPlugin.MenuGroup and shows one tab per menu item.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Get.Back.Plugins.SousChef;
using Newtonsoft.Json.Linq;
using Resto.Common;
using Resto.Data;
using Resto.Framework.Data;
using Resto.Framework.UI.Common;
using MenuItem = Resto.BackApi.Core.MenuItem;

namespace BackOfficeHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Reads the file named by the first argument, or else host.json beside the executable.
            var host = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.json")));
            CompanySetup.INSTANCE.Department = new DepartmentEntity { Id = (Guid)host["department"]["id"], Name = (string)host["department"]["name"] };
            // The entities are registered before the plug-in is created, so they are already in
            // EntityManager when any tab is created or loaded.
            foreach (var section in host["restaurantSections"])
                EntityManager.INSTANCE.Register(new RestaurantSection { Id = (Guid)section["id"], Name = new LocalizableValue((string)section["name"]) });
            foreach (var orderType in host["orderTypes"])
                EntityManager.INSTANCE.Register(new OrderType { Id = (Guid)orderType["id"], Name = new LocalizableValue((string)orderType["name"]) });
            foreach (var product in host["products"])
                EntityManager.INSTANCE.Register(new Product { Id = (Guid)product["id"] });

            var group = new StatusExtenderPlugin().MenuGroup;
            var form = new Form { Text = group.Name, Size = new Size(1120, 660) };
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var shown = new List<(BaseTabPage Page, UserControl Control)>();
            // Items holds BaseMenuItem values, and this foreach casts each one to MenuItem, so any
            // other kind throws InvalidCastException.
            foreach (MenuItem item in group.Items)
            {
                var tab = new TabPage(item.TabPage.GetTabPageName());
                // A tab whose control cannot be built shows a label with the error instead. It is
                // left out of shown, so it never gets LoadData or Closed.
                try
                {
                    var control = item.TabPage.CreateControl();
                    control.Dock = DockStyle.Fill;
                    tab.Controls.Add(control);
                    shown.Add((item.TabPage, control));
                }
                catch (Exception ex)
                {
                    tab.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "This tab cannot be shown here:\n" + ex.Message });
                }
                tabs.TabPages.Add(tab);
            }
            form.Controls.Add(tabs);
            // Each tab's data loads only when the form loads, after all controls exist. The
            // results of LoadData and Closed are ignored.
            form.Load += (s, e) => shown.ForEach(t => t.Page.LoadData(t.Control));
            // Closed is called before the control is disposed, so a tab can still read its control
            // while closing.
            form.FormClosing += (s, e) => shown.ForEach(t => { t.Page.Closed(t.Control); t.Control.Dispose(); });
            Application.Run(form);
        }
    }
}
