using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Get.Front.Plugins.SousChef.iiko;

namespace Get.Front.Plugins.SousChef.Services
{
    /// <summary>
    /// The colours per order type saved in iikoOffice: loaded at start, then reloaded by a timer
    /// that keeps the last good list when the storage can't be read.
    /// </summary>
    public static class ColorsPalleteOrderTypes
    {
        private static readonly TimeSpan _reloadPeriod = TimeSpan.FromMinutes(5);
        private static List<ColorRecord> _colors;
        private static Timer _reloadTimer;

        public static void StartTimer()
        {
            _colors = Load();
            _reloadTimer?.Dispose();
            _reloadTimer = new Timer(_ => _colors = Load() ?? _colors, null, _reloadPeriod, _reloadPeriod);
        }

        private static List<ColorRecord> Load() =>
            SousChefSettingsForApp.LoadExternalSettings<List<ColorRecord>>(GeneralSettings.DesignSettingsName);

        public static List<ColorRecord> GetAll() => _colors;

        /// <summary>
        /// The order type's colours, else the default record (empty order type id), else null.
        /// </summary>
        public static ColorRecord GetColorsByOrderTypeIdOrDefault(Guid? orderTypeId) =>
            _colors?.FirstOrDefault(c => c.OrderTypeId == orderTypeId) ?? _colors?.FirstOrDefault(c => c.OrderTypeId == Guid.Empty);
    }
}
