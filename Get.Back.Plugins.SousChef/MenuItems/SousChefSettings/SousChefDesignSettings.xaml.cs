/*
 * Edits per-order-type colour settings in a WPF panel. A combo box lists the order types, ten
 * colour buttons show the selected type's colours, and one ColorsDesigner held in _colorSettings
 * stores the records. Choosing a type paints its record onto the buttons, and picking a colour
 * writes a new record built from all ten buttons back into _colorSettings. The selected type is
 * found by matching the combo box item against _currentOrderTypes, so that dictionary and the
 * combo box items must stay in step whenever types are added, renamed or removed. Save, cancel,
 * import, export and reset each act on _colorSettings and then repaint the buttons from it.
 */
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.DesignSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.ImportExportSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Resto.Data;
using Resto.Framework.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DColor = System.Drawing.Color;
using MColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings
{
    /// <summary>
    /// Логика взаимодействия для SousChefDesignSettings.xaml
    /// </summary>
    public partial class SousChefDesignSettings : UserControl
    {
        /// <summary>
        /// Filled when the control is constructed, because field initializers run before the
        /// constructor. CheckOrderTypes later replaces it with a fresh read.
        /// </summary>
        List<OrderType> _orderTypes = EntityManager.INSTANCE.GetAllNotDeleted<OrderType>().ToList();
        /// <summary>
        /// Maps each order type id to the same name object that was added to the combo box, so the
        /// combo box's SelectedItem can be matched back to an id by reference.
        /// </summary>
        readonly Dictionary<Guid, LocalizableValue> _currentOrderTypes = new Dictionary<Guid, LocalizableValue>();
        ColorsDesigner _colorSettings;
        /// <summary>
        /// Finds the id whose stored name is the selected item. Both sides are compared as objects,
        /// so the match is by reference. With nothing selected or no match, FirstOrDefault yields a
        /// default pair and the id is Guid.Empty.
        /// </summary>
        Guid _orderTypeId => _currentOrderTypes.FirstOrDefault(c => c.Value == OrderTypesComboBox.SelectedItem).Key;

        public SousChefDesignSettings()
        {
            InitializeComponent();
            // LoadSettings must run after InitializeComponent, because it fills OrderTypesComboBox
            // and sets NotSendDefaultColors, which exist only once the XAML is loaded.
            LoadSettings();
        }

        private void LoadSettings()
        {
            // Creates the single ColorsDesigner that every other method here reads and writes.
            _colorSettings = new ColorsDesigner();

            foreach (var orderType in _orderTypes)
            {
                OrderTypesComboBox.Items.Add(orderType.Name);
                // The combo box item and the dictionary value are the same object, which
                // _orderTypeId relies on.
                _currentOrderTypes.Add(orderType.Id, orderType.Name);
            }

            // The checkbox starts from the flag on the record returned for Guid.Empty. This method
            // only ever sets it to checked and never clears it.
            if (_colorSettings.GetColorsSettingsByOrderTypeId(Guid.Empty).NotSendDefaultColors)
            {
                NotSendDefaultColors.IsChecked = true;
            }
        }

        /// <summary>
        /// Выбор цвета настройки.
        /// </summary>
        private void SetColorButton(Button button)
        {
            // With no type selected, _orderTypeId would be Guid.Empty, so the method stops after
            // CheckSelectedItem shows its warning.
            if (!CheckSelectedItem())
            {
                return;
            }

            var colorDialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true
            };

            // Cancelling leaves both the button and the stored record unchanged.
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
            {
                return;
            }

            var mColor = colorDialog.Color.DColorToMColor();
            // The button is repainted before the record is built, because the record below is read
            // back from the buttons' backgrounds.
            button.Background = new SolidColorBrush(mColor);

            // The whole record is rebuilt from all ten buttons, not just the changed one. Every
            // button must therefore already show the selected type's colours, and each Background
            // must be a SolidColorBrush or the cast throws.
            _colorSettings.AddOrUpdateColor(new ColorRecord
            {
                OrderTypeId = _orderTypeId,
                BackgroundColor = ((SolidColorBrush)BackgroundColor.Background).ConvertColor(),
                FontColor = ((SolidColorBrush)FontColor.Background).ConvertColor(),
                CommentBackgroundColor = ((SolidColorBrush)CommentBackgroundColor.Background).ConvertColor(),
                CommentFontColor = ((SolidColorBrush)CommentFontColor.Background).ConvertColor(),
                DefaultProductBackgroundColor = ((SolidColorBrush)DefaultProductBackgroundColor.Background).ConvertColor(),
                DefaultProductFontColor = ((SolidColorBrush)DefaultProductFontColor.Background).ConvertColor(),
                ModifierBackgroundColor = ((SolidColorBrush)ModifierBackgroundColor.Background).ConvertColor(),
                ModifierFontColor = ((SolidColorBrush)ModifierFontColor.Background).ConvertColor(),
                ProductCommentBackgroundColor = ((SolidColorBrush)ProductCommentBackgroundColor.Background).ConvertColor(),
                ProductCommentFontColor = ((SolidColorBrush)ProductCommentFontColor.Background).ConvertColor()
            });
        }

        /// <summary>
        /// Обновление UI согласно настройкам. 
        /// </summary>
        private void UpdateColorsSettings()
        {
            if (!CheckSelectedItem())
            {
                return;
            }

            // Reads the stored record for the selected type and paints each of the ten buttons
            // from its matching field.
            var colorRecord = _colorSettings.GetColorsSettingsByOrderTypeId(_orderTypeId);

            BackgroundColor.Background = colorRecord.BackgroundColor.ConvertColor();
            FontColor.Background = colorRecord.FontColor.ConvertColor();
            CommentBackgroundColor.Background = colorRecord.CommentBackgroundColor.ConvertColor();
            CommentFontColor.Background = colorRecord.CommentFontColor.ConvertColor();
            DefaultProductBackgroundColor.Background = colorRecord.DefaultProductBackgroundColor.ConvertColor();
            DefaultProductFontColor.Background = colorRecord.DefaultProductFontColor.ConvertColor();
            ModifierBackgroundColor.Background = colorRecord.ModifierBackgroundColor.ConvertColor();
            ModifierFontColor.Background = colorRecord.ModifierFontColor.ConvertColor();
            ProductCommentBackgroundColor.Background = colorRecord.ProductCommentBackgroundColor.ConvertColor();
            ProductCommentFontColor.Background = colorRecord.ProductCommentFontColor.ConvertColor();
        }

        private bool CheckSelectedItem()
        {
            // Serves as the guard for most actions: it returns false after a warning when no order
            // type is selected.
            if (OrderTypesComboBox.SelectedItem == null)
            {
                MessageBox.Show("Выберите тип заказа", "SousChef", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверяет список типов заказов на наличие новых позиций.
        /// </summary>
        private void CheckOrderTypes()
        {
            // Re-reads the non-deleted order types, then reconciles the dictionary and combo box
            // against them in three steps: drop, rename, add.
            _orderTypes = EntityManager.INSTANCE.GetAllNotDeleted<OrderType>().ToList();

            // The keys are copied first because RemoveOrderType and UpdateOrderType change the
            // dictionary while the loop runs.
            var orderTypeIds = _currentOrderTypes.Keys.ToList();
            foreach (var orderTypeId in orderTypeIds)
            {
                var orderType = _orderTypes.FirstOrDefault(c => c.Id == orderTypeId);
                if (orderType == null)
                {
                    RemoveOrderType(orderTypeId);
                }
                else if (orderType.Name != _currentOrderTypes[orderTypeId])
                {
                    UpdateOrderType(orderTypeId, orderType);
                }
            }

            // Removals have already been applied, so a count difference means new types exist. For
            // example, with 3 known types, one deleted and two added remotely, 4 are fetched;
            // after the removal 2 remain, 2 ≠ 4, so CheckAndAddOrderType runs.
            if (_currentOrderTypes.Count != _orderTypes.Count)
            {
                CheckAndAddOrderType();
            }
        }

        /// <summary>
        /// Удаляет тип заказа.
        /// </summary>
        private void RemoveOrderType(Guid orderTypeId)
        {
            // If the removed type is the selected one, the user is told and the selection is
            // cleared before the item disappears.
            if (OrderTypesComboBox.SelectedItem == _currentOrderTypes[orderTypeId])
            {
                MessageBox.Show($"Тип заказа '{_currentOrderTypes[orderTypeId]}' был удален.", "SousChef", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                OrderTypesComboBox.SelectedItem = null;
            }

            // The dictionary entry is removed last because the lines above still look it up by id.
            // The type's colour record is dropped as well.
            OrderTypesComboBox.Items.Remove(_currentOrderTypes[orderTypeId]);
            _colorSettings.RemoveColorByOrderTypeId(orderTypeId);
            _currentOrderTypes.Remove(orderTypeId);
        }

        /// <summary>
        /// Обновляет тип заказа.
        /// </summary>
        private void UpdateOrderType(Guid orderTypeId, OrderType orderTypeIiko)
        {
            // Shows the new name only when the renamed type is currently selected.
            if (OrderTypesComboBox.SelectedItem == _currentOrderTypes[orderTypeId])
            {
                MessageBox.Show($"Наименование тпиа заказа было изменено на '{orderTypeIiko.Name}'.", "SousChef", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // The old name object is removed and the new one is added at the end of the list, so
            // the combo box item and the dictionary value stay the same object. The colour record
            // stays under the unchanged id.
            OrderTypesComboBox.Items.Remove(_currentOrderTypes[orderTypeId]);
            _currentOrderTypes[orderTypeIiko.Id] = orderTypeIiko.Name;
            OrderTypesComboBox.Items.Add(_currentOrderTypes[orderTypeIiko.Id]);
        }

        /// <summary>
        /// Проверяет наличие нового типа заказа.
        /// </summary>
        private void CheckAndAddOrderType()
        {
            foreach (var orderType in _orderTypes)
            {
                // Known ids are skipped, so only new types are added.
                if (_currentOrderTypes.ContainsKey(orderType.Id)) continue;

                _currentOrderTypes.Add(orderType.Id, orderType.Name);

                // Each new type starts with a record that carries only its id.
                _colorSettings.AddOrUpdateColor(new ColorRecord
                {
                    OrderTypeId = orderType.Id
                });

                OrderTypesComboBox.Items.Add(orderType.Name);
            }

            // Shown once after the loop, however many types were added.
            MessageBox.Show("В список добавлен новый тип заказа.", "SousChef", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        private void SaveSettings()
        {
            if (!CheckSelectedItem())
            {
                return;
            }

            // The checkbox chooses how _colorSettings is prepared before the save: cleared and set
            // to null colours, or given the default-values record with default colours removed
            // from the custom list.
            if (NotSendDefaultColors.IsChecked.Value)
            {
                _colorSettings.ClearAll();
                _colorSettings.SetNullColors();
            }
            else
            {
                _colorSettings.AddOrUpdateColor(_colorSettings.GetDefaultValuesForColors());
                _colorSettings.DeleteDefaultColorsFromCustomList();
            }

            // After saving, the UI thread sleeps 1.5 seconds, then CheckAndSetSettings reloads and
            // the buttons are repainted from the reloaded records.
            _colorSettings.SaveSettings(true);
            System.Threading.Thread.Sleep(1500);
            _colorSettings.CheckAndSetSettings();
            UpdateColorsSettings();

            MessageBox.Show("Настройки сохранены.", "SousChef", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Отмена изменений. Установка последних сохраненных настроек.
        /// </summary>
        private void CancelUpdate()
        {
            if (!CheckSelectedItem())
            {
                return;
            }

            // Drops unsaved changes held in _colorSettings, reloads, and then repaints the
            // buttons.
            _colorSettings.ClearAllAndCheckSettings();

            UpdateColorsSettings();

            MessageBox.Show("Изменения отменены.", "SousChef", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ImportSettings()
        {
            var records = FileHandler.ImportSettings();

            foreach (var record in records)
            {
                // A record is applied only if its order type already has a record here; records
                // for any other id are skipped.
                if (_colorSettings.GetColorsSettingsByOrderTypeId(record.OrderTypeId) != null)
                {
                    _colorSettings.AddOrUpdateColor(record);
                }
            }

            // The selection check comes after the import, so records are applied even with nothing
            // selected. Only the repaint is skipped, and a warning is shown.
            if (!CheckSelectedItem())
            {
                return;
            }

            UpdateColorsSettings();
        }

        private void SetDefaultSettings()
        {
            // There is no selection check before the reset, so the defaults still apply with
            // nothing selected, and UpdateColorsSettings then shows the warning.
            _colorSettings.SetDefaultColors();

            UpdateColorsSettings();
        }

        #region События элементов формы

        private void OrderTypesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Repaints the buttons from the newly selected type's record.
            UpdateColorsSettings();
        }

        private void BackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            // Each of the ten colour handlers passes its own button to SetColorButton, which both
            // repaints it and stores the full record.
            SetColorButton(BackgroundColor);
        }

        private void FontColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(FontColor);
        }

        private void CommentBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(CommentBackgroundColor);
        }

        private void CommentFontColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(CommentFontColor);
        }

        private void DefaultProductBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(DefaultProductBackgroundColor);
        }

        private void DefaultProductFontColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(DefaultProductFontColor);
        }

        private void ModifierFontColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(ModifierFontColor);
        }

        private void ModifierBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(ModifierBackgroundColor);
        }

        private void ProductCommentBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(ProductCommentBackgroundColor);
        }

        private void ProductCommentFontColor_Click(object sender, RoutedEventArgs e)
        {
            SetColorButton(ProductCommentFontColor);
        }

        private void ImportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ImportSettings();
        }

        private void ExportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports every record in _colorSettings, whatever is selected.
            FileHandler.ExportSettings(_colorSettings.GetAll());
        }

        private void CancelSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            CancelUpdate();
        }

        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        private void UpdateSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Reconciles the combo box and dictionary with the current order types.
            CheckOrderTypes();
        }

        private void SetDefaultSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SetDefaultSettings();
        }

        #endregion
    }
}
