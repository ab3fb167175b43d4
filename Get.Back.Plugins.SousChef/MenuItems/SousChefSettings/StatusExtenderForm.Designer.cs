using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Framework.Data;
using Resto.Data;

using System.Windows.Forms;
using System.ComponentModel;
using System.Web.Script.Serialization;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using System.Drawing;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings
{
    /// <summary>
    /// Describes the form extender for the kitchen management process. 
    /// </summary>
    public class StatusExtenderForm : UserControl
    {
        #region Fields
        Button _refreshButton;

        Button _saveSettings;
        Button _addStatus;
        Button _deleteStatus;

        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly string _settingName = "StatusExtender";

        private IStatusRecord _currStatus;

        private bool _savedCheckedChanged = false;
        private bool _changeLocker = false;
        private int _numberCounter;

        private DataStorage _statuses;

        private List<RestaurantSection> _categories;

        private FlowLayoutPanel panelTop = new FlowLayoutPanel();

        private bool _savedState = true;
        #endregion

        #region Satates
        /// <summary>
        /// Default
        /// </summary>
        public StatusExtenderForm()
        {
            try
            {               
                InitializeComponent();

                _statuses = new DataStorage(this.LoadSettings());
                if (_statuses.CountStatuses < 1)
                {
                    _numberCounter = 1;
                    MessageBox.Show("There is no available statuses");
                }
                else
                {
                    _numberCounter = _statuses.GetOrderNumber();
                }

                _categories = EntityManager.INSTANCE.GetAll<RestaurantSection>().Where(x => !x.Deleted).ToList();

                _statuses.FillTreeView(StatusesTreeView);
                StatusesTreeView.HideSelection = false;
                
                StatusesTreeView.BeforeSelect += OnBeforeSelected_Click;
                StatusesTreeView.Click += OnStatusList_Click;
                CategoriesListBox.ItemCheck += CategoriesListBox_ItemCheck;

                _refreshButton = new Button();

                _saveSettings = new Button();
                _addStatus = new Button();
                _deleteStatus = new Button();

                _saveSettings.Text = "Сохранить";
                _refreshButton.Text = "Обновить";
                _addStatus.Text = "Добавить";
                _deleteStatus.Text = "Удалить";

				_addStatus.Name = "AddStatusButton";

                _saveSettings.Click += SaveButton_Click;
                _refreshButton.Click += OnRefreshButton_Click;
                _addStatus.Click += OnNewStatus_Click;
                _deleteStatus.Click += OnDeleteStatus_Click;

                foreach (RestaurantSection c in _categories)
                {
                    CategoriesListBox.Items.Add(c.NameLocal);
                }


                panelTop.Controls.Add(_refreshButton);
                panelTop.Controls.Add(_saveSettings);
                panelTop.Controls.Add(_addStatus);
                panelTop.Controls.Add(_deleteStatus);
                panelTop.Width = 500;
                panelTop.Name = "PanelTop";
                this.Controls.Add(panelTop);

                    this.HandleDestroyed += OnFormClosing;
                    LockControl();
            }
            catch (Exception ex)
            {
                Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, ex.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Handling
        private void CategoriesListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            _savedCheckedChanged = true;
        }
        private void SaveButton_Click(object s, EventArgs a) 
        {
                if (_savedState) return;

                try
                {
                    CheckAndSave();

                    _savedState = SaveSettings();
                }
                catch(Exception ex)
                {
                Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, ex.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DataStorage temp = new DataStorage(this.LoadSettings());

                    var editedStatus = temp.Statuses.Where(w => w.Id == _currStatus?.Id).FirstOrDefault();
                    if (editedStatus != null)
                    {
                        this.StatusNameBox.Text = editedStatus.Name;
                        this.StatusNumberBox.Value = editedStatus.Order;
                    }

                    _savedState = false;
                }
        }

        private void FillStatusData()
        {
            if (_currStatus.IsSub)
            {
                this.AutoCheckBox.Checked = true;
                this.AutoCheckBox.Enabled = false;
                this.CategoriesListBox.Enabled = false;
            }
            else
            { 
                this.AutoCheckBox.Enabled = true;
                this.CategoriesListBox.Enabled = true;
            }

            this.StatusNameBox.Text = _currStatus.Name;
            this.StatusNumberBox.Value = _currStatus.Order;

            if (_currStatus.IsSub == false)
            {
                this.AutoCheckBox.Checked = ((_currStatus as StatusRecord)).Auto;
                    for (int i = 0; i < this.CategoriesListBox.Items.Count; i++)
                    {
                        if ((_currStatus as StatusRecord).Categories != null &&
                            (_currStatus as StatusRecord).Categories
                            .Contains(_categories.First(cat => cat.NameLocal.ToString() == this.CategoriesListBox.Items[i].ToString()).Id))
                        {
                            this.CategoriesListBox.SetItemCheckState(i, CheckState.Checked);
                        }
                        else
                        {
                            this.CategoriesListBox.SetItemCheckState(i, CheckState.Unchecked);
                        }
                    }
            }
        } 

        private void CheckAndSave()
        {
            bool flag = false;
            if (_statuses != null && _currStatus != null)
            {
                if (_statuses.HasDuplicates(this._currStatus))
                {
                    throw new Exception("Name and order should be unique. \nSettings have not been saved."); 
                }
                if (_currStatus.IsSub == false)
                {
                    CheckedListBox.CheckedItemCollection checkedItems = this.CategoriesListBox.CheckedItems;

                    _statuses.GetStatus(_currStatus.Id).Name = this.StatusNameBox.Text;
                    _statuses.GetStatus(_currStatus.Id).Order = (int)this.StatusNumberBox.Value;

                    (_currStatus as StatusRecord).Auto = this.AutoCheckBox.Checked;

                    if ((_currStatus as StatusRecord).Categories == null)
                    {
                        (_currStatus as StatusRecord).Categories = new List<Guid>();
                    }
                    (_currStatus as StatusRecord).Categories.Clear();
                    foreach (var cat in checkedItems)
                    {
                        (_currStatus as StatusRecord).Categories.Add(_categories.First(c => c.Name.ToString() == cat.ToString()).Id);
                    }

                    _statuses.AddCategories(_currStatus.Id, (_currStatus as StatusRecord).Categories);


                    _savedCheckedChanged = false;
                    flag = true;
                }
                else
                {
                    _statuses.GetSubStatus(_currStatus.Id).Name = this.StatusNameBox.Text;
                    _statuses.GetSubStatus(_currStatus.Id).Order = (int)this.StatusNumberBox.Value;
                    flag = true;
                }



                _savedState = false;
                if (flag)
                {
                    _statuses.FillTreeView(StatusesTreeView);
                    FillStatusData();
                }
            }
        }
        private void OnRefreshButton_Click(object s, EventArgs a)
        {
            try
            {
                FillStatusData();
            }
            catch (Exception ex)
            {
                Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, ex.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnFormClosing(object s, EventArgs a)
        {
            try
            {
                if (_savedState) return;
                if (Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, "Сохранитиь настройки?", "SousChef", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    CheckAndSave();
                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, ex.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
             
        private void CellChanged(object s, EventArgs a)
        {
            if (!_changeLocker)
            {
                _savedState = false;
                _currStatus.Name = this.StatusNameBox.Text;
                _currStatus.Order = (int)this.StatusNumberBox.Value;

            }
        }

        private void OnBeforeSelected_Click(object sender, TreeViewCancelEventArgs e)
        {
            try
            {
                UnlockControl();

                TreeNode node = e.Node;
                if (node == null) return;

                if (_currStatus != null && _currStatus.Name == node.Text) return;

                if (!_savedState && _currStatus != null)
                {
                    StatusesTreeView.BeforeSelect -= OnBeforeSelected_Click;
                    try
                    {
                        CheckAndSave();
                    }
                    finally
                    {
                        StatusesTreeView.BeforeSelect += OnBeforeSelected_Click;
                    }
                }

                IStatusRecord selectedStatus;


                if (node.Level == 0)
                {
                    selectedStatus = _statuses.GetStatus(node.Text);
                }
                else
                {
                    selectedStatus = _statuses.GetSubStatus(node.Parent.Text, node.Text);
                }

                if (_currStatus == selectedStatus) return;

               
                    _currStatus = selectedStatus;

                    _changeLocker = true;
                    if(_currStatus != null)
                    {
                        this.FillStatusData();
                    }
                    _changeLocker = false;

            }
            catch(Exception ex)
            {
                Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, ex.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void OnStatusList_Click(object sender, EventArgs e)
        {
            StatusesTreeView.SelectedNode = null;
        }

        private void LockControl()
        {
            foreach (Control c in this.Controls)
            {
                if (c.Name != StatusesTreeView.Name && c.Name != panelTop.Name )
                {
                    c.Enabled = false;
                }
            }
            _savedState = true;
        }
        private void UnlockControl()
        {
            foreach (Control c in this.Controls)
            {
                c.Enabled = true; ;
            }
        }

        private void OnNewStatus_Click(object s, EventArgs a)
        {
            try
            {

                TreeNodeCollection currentNodes;
                TreeNode createdNode;
                if (StatusesTreeView.SelectedNode == null)
                {

                    //new status
                    currentNodes = StatusesTreeView.Nodes;

                    _statuses.AddStatus("NewStatus" + _numberCounter, _numberCounter);

                    createdNode = new TreeNode("NewStatus" + _numberCounter);
                    currentNodes.Add(createdNode);

                }
                else if (StatusesTreeView.SelectedNode.Level == 0)
                {
                    //new substatus
                    currentNodes = StatusesTreeView.SelectedNode.Nodes;
                    int max = 1;
                    if ((_currStatus as StatusRecord).SubStatuses.Count == 2)
                    {
                        Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, "Нельзя создать больше 2 субстатусов.", "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    foreach (SubStatusRecord sub in (_currStatus as StatusRecord).SubStatuses)
                    {
                        if(sub.Order >= max)
                        {
                            max = sub.Order + 1;
                        }
                    }

                    _statuses.AddSubStatus(StatusesTreeView.SelectedNode.Text, "NewSubStatus" + max, max);

                    createdNode = new TreeNode("NewSubStatus" + max);
                    currentNodes.Add(createdNode);
                }
                else
                {
                    MessageBox.Show("Error, lad");
                    return;
                }

                StatusesTreeView.Refresh();

                _savedState = false;

                _numberCounter++;
            }
            catch (Exception ex)
            {
                Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, ex.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnDeleteStatus_Click(object s, EventArgs a)
        {
            try
            {
                if (StatusesTreeView.SelectedNode == null) return;

                if (StatusesTreeView.SelectedNode.Level == 0)
                {
                    _statuses.RemoveStatus(StatusesTreeView.SelectedNode.Text);
                }
                else
                {

                    _statuses.RemoveSubStatus(StatusesTreeView.SelectedNode.Parent.Text, StatusesTreeView.SelectedNode.Text);
                }


                _currStatus = null;

                StatusesTreeView.SelectedNode.Remove();

                StatusesTreeView.Refresh();

                if (StatusesTreeView.SelectedNode != null)
                    this.StatusNameBox.Text = StatusesTreeView.SelectedNode.Text;

                LockControl();
                _savedState = false;
            }
            catch(Exception ex)
            {
                Resto.UI.Common.Helpers.GuiUtil.ShowMessageBox(this, ex.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private bool SaveSettings()
        {
            return SousChefSettings.SaveExternalSettings<List<StatusRecord>>(GeneralSettings.CompanyId, _statuses.Statuses, GeneralSettings.StatusesSettingsName);
        }
        private List<StatusRecord> LoadSettings()
        {
            return SousChefSettings.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName);
        }
        #endregion

        #region Visuals
        IContainer components;
        private System.Windows.Forms.TextBox StatusNameBox;
        private System.Windows.Forms.Label StatusNameLabel;
        private System.Windows.Forms.NumericUpDown StatusNumberBox;
        private System.Windows.Forms.Label StatusNumberLabel;
        private System.Windows.Forms.CheckedListBox CategoriesListBox;
        private System.Windows.Forms.Label CategoriesLabel;
        private System.Windows.Forms.CheckBox AutoCheckBox;
        private System.Windows.Forms.TreeView StatusesTreeView;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.StatusNameBox = new System.Windows.Forms.TextBox();
            this.StatusNameLabel = new System.Windows.Forms.Label();
            this.StatusNumberBox = new System.Windows.Forms.NumericUpDown();
            this.StatusNumberLabel = new System.Windows.Forms.Label();
            this.CategoriesListBox = new System.Windows.Forms.CheckedListBox();
            this.CategoriesLabel = new System.Windows.Forms.Label();
            this.AutoCheckBox = new System.Windows.Forms.CheckBox();
            this.StatusesTreeView = new System.Windows.Forms.TreeView();
            ((System.ComponentModel.ISupportInitialize)(this.StatusNumberBox)).BeginInit();
            this.SuspendLayout();

            this.StatusNameBox.Location = new System.Drawing.Point(280, 65);
            this.StatusNameBox.Margin = new System.Windows.Forms.Padding(4);
            this.StatusNameBox.Name = "StatusNameBox";
            this.StatusNameBox.Size = new System.Drawing.Size(132, 22);
            this.StatusNameBox.TabIndex = 1;
            this.StatusNameBox.TextChanged += new System.EventHandler(this.CellChanged);

            this.StatusNameLabel.AutoSize = true;
            this.StatusNameLabel.Location = new System.Drawing.Point(276, 46);
            this.StatusNameLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.StatusNameLabel.Name = "StatusNameLabel";
            this.StatusNameLabel.Size = new System.Drawing.Size(81, 16);
            this.StatusNameLabel.TabIndex = 2;
            this.StatusNameLabel.Text = "Status name";

            // 
            // StatusNumberBox
            // 
            this.StatusNumberBox.Location = new System.Drawing.Point(280, 137);
            this.StatusNumberBox.Margin = new System.Windows.Forms.Padding(4);
            this.StatusNumberBox.Name = "StatusNumberBox";
            this.StatusNumberBox.Size = new System.Drawing.Size(160, 22);
            this.StatusNumberBox.TabIndex = 3;
            this.StatusNumberBox.ValueChanged += new System.EventHandler(this.CellChanged);
            // 
            // StatusNumberLabel
            // 
            this.StatusNumberLabel.AutoSize = true;
            this.StatusNumberLabel.Location = new System.Drawing.Point(276, 117);
            this.StatusNumberLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.StatusNumberLabel.Name = "StatusNumberLabel";
            this.StatusNumberLabel.Size = new System.Drawing.Size(79, 16);
            this.StatusNumberLabel.TabIndex = 4;
            this.StatusNumberLabel.Text = "Status order";
            // 
            // CategoriesListBox
            // 
            this.CategoriesListBox.FormattingEnabled = true;
            this.CategoriesListBox.Location = new System.Drawing.Point(485, 65);
            this.CategoriesListBox.Margin = new System.Windows.Forms.Padding(4);
            this.CategoriesListBox.Name = "CategoriesListBox";
            this.CategoriesListBox.Size = new System.Drawing.Size(276, 463);
            this.CategoriesListBox.TabIndex = 5;
            this.CategoriesListBox.SelectedValueChanged += new System.EventHandler(this.CellChanged);
            // 
            // CategoriesLabel
            // 
            this.CategoriesLabel.AutoSize = true;
            this.CategoriesLabel.Location = new System.Drawing.Point(481, 46);
            this.CategoriesLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CategoriesLabel.Name = "CategoriesLabel";
            this.CategoriesLabel.Size = new System.Drawing.Size(73, 16);
            this.CategoriesLabel.TabIndex = 6;
            this.CategoriesLabel.Text = "Categories";
            // 
            // AutoCheckBox
            // 
            this.AutoCheckBox.AutoSize = true;
            this.AutoCheckBox.Location = new System.Drawing.Point(280, 169);
            this.AutoCheckBox.Margin = new System.Windows.Forms.Padding(4);
            this.AutoCheckBox.Name = "AutoCheckBox";
            this.AutoCheckBox.Size = new System.Drawing.Size(56, 20);
            this.AutoCheckBox.TabIndex = 7;
            this.AutoCheckBox.Text = "Auto";
            this.AutoCheckBox.UseVisualStyleBackColor = true;
            this.AutoCheckBox.CheckedChanged += new System.EventHandler(this.CellChanged);

            // StatusesTreeView
            // 
            this.StatusesTreeView.Location = new System.Drawing.Point(0, 42);
            this.StatusesTreeView.Margin = new System.Windows.Forms.Padding(4);
            this.StatusesTreeView.Name = "StatusesTreeView";
            this.StatusesTreeView.Size = new System.Drawing.Size(241, 489);
            this.StatusesTreeView.TabIndex = 11;
            // 

            // StatusExtenderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.StatusesTreeView);
            this.Controls.Add(this.AutoCheckBox);
            this.Controls.Add(this.CategoriesLabel);
            this.Controls.Add(this.CategoriesListBox);
            this.Controls.Add(this.StatusNumberLabel);
            this.Controls.Add(this.StatusNumberBox);
            this.Controls.Add(this.StatusNameLabel);
            this.Controls.Add(this.StatusNameBox);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "StatusExtenderForm";
            this.Size = new System.Drawing.Size(1067, 554);
            ((System.ComponentModel.ISupportInitialize)(this.StatusNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
