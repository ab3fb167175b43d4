// Stand-in for iikoOffice's plugin API (the host program, not to be had): the navigation-bar
// plug-in contract, its menu items and the settings tab base class, with only the members the
// back-office plug-in calls and the host reads.
using System.Drawing;
using System.Windows.Forms;
using Resto.BackApi.Core;
using Resto.Framework.UI.Common;

namespace Resto.BackApi.Core.Plugin
{
    public interface IPluginAdapter
    {
    }

    public interface INavBarPlugin
    {
        MenuGroup MenuGroup { get; }

        void SetAdapter(IPluginAdapter adapter);
    }
}

namespace Resto.BackApi.Core
{
    public abstract class BaseMenuItem
    {
    }

    public class MenuItem : BaseMenuItem
    {
        public MenuItem(BaseTabPage tabPage, Image image)
        {
            TabPage = tabPage;
            Image = image;
        }

        public BaseTabPage TabPage { get; }
        public Image Image { get; }
    }

    public class MenuGroup
    {
        public MenuGroup(string name, BaseMenuItem[] items, string id)
        {
            Name = name;
            Items = items;
            Id = id;
        }

        public string Name { get; }
        public BaseMenuItem[] Items { get; }
        public string Id { get; }
    }
}

namespace Resto.Framework.UI.Common
{
    /// <summary>
    /// A settings tab: the host shows CreateControl(), calls LoadData after and Closed when the tab goes away.
    /// </summary>
    public abstract class BaseTabPage
    {
        protected string tabBaseName;
        protected int? tabHelpIndex;

        protected BaseTabPage(string tabBaseName) : this(tabBaseName, null)
        {
        }

        protected BaseTabPage(string tabBaseName, int? tabHelpIndex)
        {
            this.tabBaseName = tabBaseName;
            this.tabHelpIndex = tabHelpIndex;
        }

        public abstract UserControl CreateControl();
        public abstract string GetTabPageName();
        public abstract string GetTabPageId();
        public abstract bool LoadData(UserControl control);
        public abstract bool Closed(UserControl control);
    }
}

namespace Resto.UI.Common.Helpers
{
    public static class GuiUtil
    {
        public static DialogResult ShowMessageBox(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
