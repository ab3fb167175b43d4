/*
 * Navigation-bar plugin that supplies one menu group holding the status settings and design
 * settings tab pages. Each read of MenuGroup parses the assembly's GuidAttribute into the static
 * AssemblyId and then builds new page objects. If parsing fails, it shows an error dialog, and the
 * menu is still returned.
 */
using Resto.BackApi.Core.Plugin;
using System.Windows.Forms;
using Resto.Common;
using Resto.Data;
using Resto.Framework.Data;
using Resto.Framework.UI.Common;
using System;
using System.Collections.Generic;
using Resto.BackApi.Core;
using System.Reflection;
using System.Runtime.InteropServices;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using MenuItem = Resto.BackApi.Core.MenuItem;

namespace Get.Back.Plugins.SousChef
{
    public class StatusExtenderPlugin : INavBarPlugin
    {
        public static Guid AssemblyId;
        public MenuGroup MenuGroup
        {
            get
            {
                // TryParse sets AssemblyId to Guid.Empty when the attribute value is not a valid
                // Guid.
                bool parseSuccess =
                    Guid.TryParse(Assembly.GetExecutingAssembly().GetCustomAttribute<GuidAttribute>().Value,
                        out AssemblyId);
                var items = EntityManager.INSTANCE.GetAll<Product>().Where(w => !w.Deleted).ToList();

                if (!parseSuccess)
                {
                    // The Russian text tells the user that the settings could not be loaded and
                    // asks them to contact support.
                    MessageBox.Show("Не удалось загрузить настройки.\n Обратитесь в поддержку.", "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                var menuItems = new List<BaseMenuItem>
                {
                    new MenuItem(new Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.StatusesSettingsTabPage("Настройки статусов"), null),
                     new MenuItem(new Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.DesignSettingsTabPage("Настройки дизайна"), null),
             };

                // The third argument is the group's identifier string, and the array order sets
                // the order of the pages.
                return new MenuGroup("Get It: Настройки сушефа", menuItems.ToArray(), "LormeDor_SuCheff_Statuses");

            }
        }

        /// <summary>
        /// Kept only to satisfy the interface; it does nothing with the adapter.
        /// </summary>
        [Obsolete]
        public void SetAdapter(IPluginAdapter adapter)
        {
        }
    }
}
