/*
 * Caches the terminal's order types, each with its PNG icon as Base64 text, or null when no file
 * exists, and hands them out with colours attached. Until SetPngForOrderTypes runs, GetAll returns
 * an empty list. Icons are read only when SetPngForOrderTypes is called, while colours are looked
 * up again on every GetAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Get.Front.Plugins.SousChef.Services;
using Get.Front.Plugins.SousChef.Transport;
using Resto.Front.Api;

namespace Get.Front.Plugins.SousChef.DesignSettings
{
    /// <summary>
    /// The terminal's order types for the kitchen screens, each with its icon
    /// (Icons/{order type id}.png in the plugin data folder) and its colours.
    /// </summary>
    public static class IconsOrderTypes
    {
        private static List<OrderType> _orderTypes = new List<OrderType>();

        public static void SetPngForOrderTypes()
        {
            var iconsPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Icons");
            _orderTypes = PluginContext.Operations.GetOrderTypes().Select(orderType =>
            {
                var iconPath = Path.Combine(iconsPath, orderType.Id + ".png");
                return new OrderType
                {
                    Id = orderType.Id,
                    Name = orderType.Name,
                    Image = File.Exists(iconPath) ? Convert.ToBase64String(File.ReadAllBytes(iconPath)) : null
                };
            }).ToList();
        }

        public static List<OrderType> GetAll()
        {
            // Overwrites the colours on the cached objects, so lists returned earlier change too.
            // A type with neither its own record nor a default record gets null.
            _orderTypes.ForEach(orderType => orderType.ColorsSettings = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderType.Id));
            return _orderTypes;
        }
    }
}
