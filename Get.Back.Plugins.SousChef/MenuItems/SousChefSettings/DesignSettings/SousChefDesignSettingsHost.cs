/*
 * Embeds the WPF SousChefDesignSettings view in a Windows Forms ElementHost so the design settings
 * can sit inside a WinForms container, with the host filling this 800 by 500 control.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.DesignSettings
{
    public class SousChefDesignSettingsHost : UserControl
    {
        private IContainer components;
        private ElementHost wpfHost;
        private SousChefDesignSettings SousChefDesignSettings1;

        public SousChefDesignSettingsHost()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            wpfHost = new ElementHost();
            SousChefDesignSettings1 = new SousChefDesignSettings();
            SuspendLayout();
            wpfHost.Dock = DockStyle.Fill;
            wpfHost.Location = new Point(0, 0);
            wpfHost.Name = "wpfHost";
            wpfHost.Size = new Size(800, 500);
            wpfHost.TabIndex = 0;
            wpfHost.Text = "wpfHost";
            wpfHost.Child = SousChefDesignSettings1;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(wpfHost);
            Name = "DesignSettingsHost";
            Size = new Size(800, 500);
            ResumeLayout(false);
        }
    }
}
