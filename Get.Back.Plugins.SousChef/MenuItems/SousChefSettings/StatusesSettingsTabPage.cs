/*
 * Settings tab page for the status settings. It builds a StatusExtenderForm as its control and
 * uses SettingName as its id. Its load and close hooks do nothing and always return true.
 */
using Resto.Framework.UI.Common;
using System.Windows.Forms;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings
{
    public class StatusesSettingsTabPage : BaseTabPage
    {
        public StatusesSettingsTabPage(string baseTabName) : base(baseTabName)
        {
            // Help index 3050 is set only by this constructor; the other one takes it from its
            // caller.
            tabHelpIndex = 3050;
        }

        public StatusesSettingsTabPage(string tabBaseName, int? tabHelpIndex) : base(tabBaseName, tabHelpIndex)
        {
        }

        /// <summary>
        /// GeneralSettings.StatusesSettingsName copies this value when that class initializes.
        /// </summary>
        public static string SettingName = "SousChefStatusExtender";

        public override UserControl CreateControl()
        {
            return new StatusExtenderForm();
        }

        public override string GetTabPageName()
        {
            return tabBaseName;
        }

        public override string GetTabPageId()
        {
            return SettingName;
        }

        /// <summary>
        /// Always reports a successful load without touching the control.
        /// </summary>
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
