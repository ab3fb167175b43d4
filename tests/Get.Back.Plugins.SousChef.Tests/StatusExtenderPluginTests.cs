/*
 * Drives the plug-in's settings menu and its statuses tab the way a user would: the tab is
 * created, added to a shown form and worked through its tree, text boxes and the buttons in
 * PanelTop, with DialogAnswerer closing every message box and keeping its text. After each step
 * the tests read the saved statuses back from the shared storage server, which ShowStatusesTab
 * seeds first, so each test starts from its own list. They check adding statuses and sub-statuses,
 * renaming, deleting, the refusal to save duplicate names, and the "save settings?" prompt that
 * appears when the form is disposed with unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Xunit;
using MenuItem = Resto.BackApi.Core.MenuItem;

namespace Get.Back.Plugins.SousChef.Tests
{
    public class StatusExtenderPluginTests
    {
        public StatusExtenderPluginTests() => BackOffice.Start();

        [Fact]
        public void MenuGroupHoldsTheStatusesAndDesignTabs()
        {
            // The menu group is expected to hold exactly two tabs, statuses and then design, with
            // these names and ids.
            var group = new StatusExtenderPlugin().MenuGroup;

            Assert.Equal("Get It: Настройки сушефа", group.Name);
            Assert.Equal("LormeDor_SuCheff_Statuses", group.Id);
            // The items are the host menu items (MenuItem is aliased to the host's type), and each
            // carries the tab page the group opens.
            var tabs = group.Items.Cast<MenuItem>().Select(i => i.TabPage).ToList();
            Assert.Equal(new[] { "Настройки статусов", "Настройки дизайна" }, tabs.Select(t => t.GetTabPageName()));
            Assert.Equal(new[] { "SousChefStatusExtender", "SousChefDesignSettings" }, tabs.Select(t => t.GetTabPageId()));
            Assert.NotEqual(Guid.Empty, StatusExtenderPlugin.AssemblyId);
        }

        [Fact]
        public void StatusesTabLoadsAddsEditsSavesAndDeletesStatuses()
        {
            // One status with one sub-status, both with fixed ids, so the tree starts with a
            // single parent and one child.
            var cooking = new StatusRecord
            {
                Id = Guid.NewGuid(), Name = "Готовится", Order = 1, Categories = new List<Guid>(),
                SubStatuses = new List<SubStatusRecord> { new SubStatusRecord { Id = Guid.NewGuid(), Name = "Жарка", Order = 1, IsSub = true } }
            };
            // Created before the form, so message boxes raised while the form is built or disposed
            // are answered too.
            using var answerer = new DialogAnswerer();
            using var form = new Form();
            var control = ShowStatusesTab(form, new List<StatusRecord> { cooking });
            var tree = Find<TreeView>(control, "StatusesTreeView");
            // Buttons are found by their captions; ToDictionary throws if two buttons share a
            // caption.
            var buttons = control.Controls["PanelTop"].Controls.Cast<Button>().ToDictionary(b => b.Text);
            Assert.Equal("Готовится", tree.Nodes[0].Text);
            Assert.Equal("Жарка", tree.Nodes[0].Nodes[0].Text);

            // With nothing selected, Add makes a new top-level status; with that status selected,
            // Add makes a sub-status under it.
            Click(tree);
            buttons["Добавить"].PerformClick();
            tree.SelectedNode = tree.Nodes[1];
            buttons["Добавить"].PerformClick();
            // The new status is named NewStatus2 and, as read back after saving, gets Order 2, one
            // past the existing order 1.
            Assert.Equal("NewStatus2", tree.Nodes[1].Text);

            Find<TextBox>(control, "StatusNameBox").Text = "Выдача";
            // Item 0 of the categories list is expected to be HotKitchen, which the saved
            // Categories then holds.
            Find<CheckedListBox>(control, "CategoriesListBox").SetItemChecked(0, true);
            buttons["Сохранить"].PerformClick();
            var saved = SousChefSettings.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName);
            var issue = saved.Single(s => s.Name == "Выдача");
            Assert.Equal(2, issue.Order);
            Assert.Equal(new[] { BackOffice.HotKitchen.Id }, issue.Categories);
            Assert.Equal("NewSubStatus1", issue.SubStatuses.Single().Name);
            Assert.Equal("NewSubStatus1", tree.Nodes[1].Nodes[0].Text);

            // Renaming the new status to an existing name makes Save refuse with the message
            // below, leaving the stored list as it was.
            Find<TextBox>(control, "StatusNameBox").Text = "Готовится";
            buttons["Сохранить"].PerformClick();
            Assert.Contains("Name and order should be unique. \nSettings have not been saved.", answerer.Texts);
            Assert.Contains(SousChefSettings.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName), s => s.Name == "Выдача");

            // Deleting the first status and saving leaves only the renamed new status in storage.
            tree.SelectedNode = tree.Nodes[0];
            buttons["Удалить"].PerformClick();
            buttons["Сохранить"].PerformClick();
            Assert.Equal(new[] { "Выдача" }, SousChefSettings.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName).Select(s => s.Name));
        }

        [Fact]
        public void StatusesTabAsksToSaveChangesWhenItGoesAway()
        {
            var statuses = new List<StatusRecord> { new StatusRecord { Id = Guid.NewGuid(), Name = "Новый", Order = 1, SubStatuses = new List<SubStatusRecord>() } };
            using var answerer = new DialogAnswerer();
            var form = new Form();
            var control = ShowStatusesTab(form, statuses);
            // Clearing and then setting the selection raises the tree's select events, so the
            // first status is loaded into the edit fields.
            Find<TreeView>(control, "StatusesTreeView").SelectedNode = null;
            Find<TreeView>(control, "StatusesTreeView").SelectedNode = Find<TreeView>(control, "StatusesTreeView").Nodes[0];

            Find<TextBox>(control, "StatusNameBox").Text = "Принят";
            // Disposing the form with an unsaved rename brings up the save prompt; the answerer's
            // OK stores the new name.
            form.Dispose();

            Assert.Contains("Сохранитиь настройки?", answerer.Texts);
            Assert.Equal("Принят", SousChefSettings.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName).Single().Name);
        }

        [Fact]
        public void StatusesTabSavesNoDuplicateAndKeepsFailedSavesUnsaved()
        {
            var statuses = new[] { "A", "B", "C" }.Select((name, i) => new StatusRecord { Id = Guid.NewGuid(), Name = name, Order = i + 1, SubStatuses = new List<SubStatusRecord>() }).ToList();
            using var answerer = new DialogAnswerer();
            var form = new Form();
            var control = ShowStatusesTab(form, statuses);
            var tree = Find<TreeView>(control, "StatusesTreeView");
            var name = Find<TextBox>(control, "StatusNameBox");
            var buttons = control.Controls["PanelTop"].Controls.Cast<Button>().ToDictionary(b => b.Text);
            List<string> Saved() => SousChefSettings.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName).Select(s => s.Name).ToList();

            // Deletes C and adds a new status in its place; the generated name is read from the
            // tree, not assumed.
            tree.SelectedNode = tree.Nodes[2];
            buttons["Удалить"].PerformClick();
            buttons["Добавить"].PerformClick();
            buttons["Сохранить"].PerformClick();
            var added = tree.Nodes[2].Text;
            Assert.Equal(new[] { "A", "B", added }, Saved());

            // Renaming A to the existing name B and then moving the selection shows the duplicate
            // message as soon as the node is left.
            tree.SelectedNode = tree.Nodes[0];
            name.Text = "B";
            tree.SelectedNode = tree.Nodes[2];
            Assert.Contains("Name and order should be unique. \nSettings have not been saved.", answerer.Texts);
            // After the name is changed to A2, moving to the second node loads B into the name
            // box.
            name.Text = "A2";
            tree.SelectedNode = tree.Nodes[1];
            Assert.Equal("B", name.Text);

            // B renamed to the added status's name is a duplicate, so neither Save stores it;
            // storage keeps A2, B and the added name.
            name.Text = added;
            buttons["Сохранить"].PerformClick();
            buttons["Сохранить"].PerformClick();
            Assert.Equal(new[] { "A2", "B", added }, Saved());

            // The same duplicate rename, met by the prompt on disposal, still leaves storage
            // unchanged.
            name.Text = added;
            form.Dispose();
            Assert.Contains("Сохранитиь настройки?", answerer.Texts);
            Assert.Equal(new[] { "A2", "B", added }, Saved());
        }

        /// <summary>
        /// The statuses in storage, and the statuses tab made and shown in the form, as iikoOffice shows it.
        /// </summary>
        private static Control ShowStatusesTab(Form form, List<StatusRecord> statuses)
        {
            // Seeds storage with the given statuses first, since the tab loads them from there
            // when its control is created.
            Assert.True(SousChefSettings.SaveExternalSettings(GeneralSettings.CompanyId, statuses, GeneralSettings.StatusesSettingsName));
            var control = new StatusesSettingsTabPage("Настройки статусов").CreateControl();
            form.Controls.Add(control);
            // Showing the form gives the controls window handles, so selection set from code
            // raises the tree's select events as a user's would.
            form.Show();
            return control;
        }

        /// <summary>
        /// A click on the tree's empty area, which clears its selection.
        /// </summary>
        private static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

        /// <summary>
        /// Searches all descendants by name; Single throws if there is no match or more than one.
        /// </summary>
        internal static T Find<T>(Control control, string name) where T : Control => (T)control.Controls.Find(name, true).Single();
    }
}
