/*
 * Keeps the per-order-type color records that the design settings edit and save: one record for
 * each current order type, plus a Guid.Empty record used as the fallback. CheckAndSetSettings runs
 * from every constructor. It loads the stored list and reconciles it with a freshly built default
 * list, adding records for new order types and dropping records for order types that are gone.
 * When nothing is stored, the defaults are used as they are. All three lists are static, so every
 * instance reads and changes the same state.
 */
using System;
using System.Collections.Generic;
using Resto.Data;
using Resto.Framework.Data;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using System.Linq;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.DesignSettings
{
    public class ColorsDesigner
    {
        /// <summary>
        /// Reassigned on each load or reset, so a list obtained earlier from GetAll stops being the
        /// one in use.
        /// </summary>
        private static List<ColorRecord> _colorsForOrderTypes = new List<ColorRecord>();
        /// <summary>
        /// Filled when the type is first used and refreshed by every GetDefaultColors call.
        /// </summary>
        private static List<OrderType> _orderTypes = EntityManager.INSTANCE.GetAllNotDeleted<OrderType>().ToList();
        private static List<ColorRecord> _defaultColors = new List<ColorRecord>();

        public ColorsDesigner()
        {
            CheckAndSetSettings();
        }

        public void CheckAndSetSettings()
        {
            _defaultColors = GetDefaultColors();
            _colorsForOrderTypes = SousChefSettings.LoadExternalSettings<List<ColorRecord>>(GeneralSettings.DesignSettingsName);
            if (_colorsForOrderTypes != null && _colorsForOrderTypes.Count != 0)
            {
                // Copies the flag from the first stored record onto the Guid.Empty default, which
                // is first in the default list.
                if (_colorsForOrderTypes.FirstOrDefault().NotSendDefaultColors)
                {
                    _defaultColors.FirstOrDefault().NotSendDefaultColors = true;
                }
                // Adding runs before deleting. New order types get default records, then records
                // for removed types go, while stored records for existing types keep their colors.
                CheckAndAddNewOrderTypes(_defaultColors);
                CheckAndDeleteOldOrderTypes(_defaultColors);
            }
            else
            {
                _colorsForOrderTypes = GetDefaultColors();
            }
        }

        /// <summary>
        /// Метод сохраняет пользовательские цвета при добавление новых типов заказов
        /// </summary>
        private void CheckAndAddNewOrderTypes(List<ColorRecord> defaultColors)
        {
            foreach (var item in defaultColors)
            {
                var colorRecord = _colorsForOrderTypes.FirstOrDefault(c => c.OrderTypeId == item.OrderTypeId);
                if (colorRecord == null)
                {
                    AddOrUpdateColor(item);
                }
            }
        }

        /// <summary>
        /// Метод сохраняет пользовательские цвета при удалении типов заказов
        /// </summary>
        private void CheckAndDeleteOldOrderTypes(List<ColorRecord> defaultColors)
        {
            // Iterating a copy lets RemoveColor change the live list without breaking the loop.
            var bufferSettings = new List<ColorRecord>();
            _colorsForOrderTypes.ForEach(c => bufferSettings.Add(c));
            // The scan is skipped when the counts match. For example, with 4 stored records
            // against 3 defaults, the record whose order type is absent from the defaults is
            // removed.
            if (_colorsForOrderTypes.Count != defaultColors.Count)
            {
                foreach (var item in bufferSettings)
                {
                    var colorRecord = defaultColors.FirstOrDefault(c => c.OrderTypeId == item.OrderTypeId);
                    if (colorRecord == null)
                    {
                        RemoveColor(item);
                    }
                    
                }
            }
        }

        private List<ColorRecord> GetDefaultColors()
        {
            _orderTypes = EntityManager.INSTANCE.GetAllNotDeleted<OrderType>().ToList();
            // The Guid.Empty record always comes first, so two order types give three records, the
            // first serving as the fallback in GetColorsSettingsByOrderTypeId.
            var list = new List<ColorRecord>() { new ColorRecord() { OrderTypeId = Guid.Empty } };
            foreach (var orderType in _orderTypes)
            {
                if (!orderType.Deleted)
                {
                    list.Add(new ColorRecord() { OrderTypeId = orderType.Id });
                }
            }
            return list;
        }

        public void AddOrUpdateColor(ColorRecord colorRecord)
        {
            // Matching is by order type id only, and a match is replaced in place, keeping the
            // list order.
            var ourColorRecord = _colorsForOrderTypes.FirstOrDefault(colorRec => colorRec.OrderTypeId == colorRecord.OrderTypeId);
            if (ourColorRecord != null)
            {
                _colorsForOrderTypes[_colorsForOrderTypes.IndexOf(ourColorRecord)] = colorRecord;
            }
            else
            {
                _colorsForOrderTypes.Add(colorRecord);
            }
        }

        public void DeleteDefaultColorsFromCustomList()
        {
            // ColorRecord does not override Equals, so this removes only records that are still
            // the same instances held in _defaultColors, such as defaults added for new order
            // types and not replaced since; the Guid.Empty record is kept.
            foreach (var colorRecord in _defaultColors)
            {
                if (colorRecord.OrderTypeId != Guid.Empty &&
                    _colorsForOrderTypes.FirstOrDefault(colorRec => colorRec.Equals(colorRecord)) != null)
                {
                    RemoveColor(colorRecord);
                }
            }
        }

        public void SetNullColors()
        {
            // Builds a fallback record with every color null and the flag set, replacing any
            // existing Guid.Empty record.
            var colorRecord = new ColorRecord() {
                NotSendDefaultColors = true,
                OrderTypeId = Guid.Empty,
                BackgroundColor = null,
                FontColor = null,
                CommentBackgroundColor = null,
                CommentFontColor = null,
                DefaultProductBackgroundColor = null,
                DefaultProductFontColor = null,
                ModifierBackgroundColor = null,
                ModifierFontColor = null,
                ProductCommentBackgroundColor = null,
                ProductCommentFontColor = null
            };
            AddOrUpdateColor(colorRecord);
        }

        public void ClearAllAndCheckSettings()
        {
            _colorsForOrderTypes.Clear();
            CheckAndSetSettings();
        }

        public void ClearAll()
        {
            _colorsForOrderTypes.Clear();
        }

        public void SaveSettings(bool deleteDefaultAndSendColors = true)
        {
            // Stores the whole list under the company id and the same settings name that
            // CheckAndSetSettings loads from.
            SousChefSettings.SaveExternalSettings(GeneralSettings.CompanyId, _colorsForOrderTypes, GeneralSettings.DesignSettingsName);
        }

        public ColorRecord GetColorsSettingsByOrderTypeId(Guid orderTypeId)
        {
            var colorRecord = _colorsForOrderTypes.FirstOrDefault(colorRec => colorRec.OrderTypeId == orderTypeId);
            // An unknown id falls back to the first record, which is the Guid.Empty one when the
            // list came from the defaults; on an empty list, First throws
            // InvalidOperationException.
            return colorRecord ?? _colorsForOrderTypes.First();
        }

        public ColorRecord GetDefaultValuesForColors()
        {
            return new ColorRecord() { OrderTypeId = Guid.Empty };
        }

        public List<ColorRecord> GetAll()
        {
            // Returns the live list, so changes the caller makes alter the shared state directly.
            return _colorsForOrderTypes;
        }

        public bool RemoveColor(ColorRecord colorRecord)
        {
            return _colorsForOrderTypes.Remove(colorRecord);
        }

        public bool RemoveColorByOrderTypeId(Guid orderTypeId)
        {
            // An id with no record removes nothing.
            var item = _colorsForOrderTypes.FirstOrDefault(colorRec => colorRec.OrderTypeId == orderTypeId);
            return _colorsForOrderTypes.Remove(item);
        }

        public void SetDefaultColors()
        {
            _colorsForOrderTypes = GetDefaultColors();
        }
    }
}
