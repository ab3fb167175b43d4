/*
 * Settings tab page for the design settings. It creates a SousChefDesignSettingsHost control and
 * identifies itself by SettingName, which GeneralSettings also exposes. LoadData and Closed do
 * nothing and always report success.
 */
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.DesignSettings;
using Resto.Common;
using Resto.Framework.UI.Common;
using System.Windows.Forms;
using Resto.Framework.Data;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings
{
    public class DesignSettingsTabPage : BaseTabPage
    {
        public DesignSettingsTabPage(string baseTabName) : base(baseTabName)
        {
            // The one-argument constructor sets help index 3050 after the base call. The
            // two-argument one keeps whatever index is passed.
            tabHelpIndex = 3050;
        }

        public DesignSettingsTabPage(string tabBaseName, int? tabHelpIndex) : base(tabBaseName, tabHelpIndex)
        {
        }

        /// <summary>
        /// GetTabPageId returns this mutable static, so assigning it changes the page id.
        /// </summary>
        public static string SettingName = "SousChefDesignSettings";

        public override UserControl CreateControl()
        {
            return new SousChefDesignSettingsHost();
        }

        public override string GetTabPageName()
        {
            return tabBaseName;
        }

        public override string GetTabPageId()
        {
            return SettingName;
        }

        public override bool LoadData(UserControl control)
        {
            return true;
        }

        public override bool Closed(UserControl control)
        {
            return true;
        }
    }
}
