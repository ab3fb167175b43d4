using System;
using System.Collections.Generic;
using System.Linq;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Get.Front.Plugins.SousChef.iiko;

namespace Get.Front.Plugins.SousChef.Services
{
    /// <summary>
    /// The kitchen statuses saved in iikoOffice and the stages they give each kitchen.
    /// </summary>
    public static class StatusesSettings
    {
        private static List<StatusRecord> _statuses;

        /// <summary>
        /// Loads the statuses; true when none could be had.
        /// </summary>
        public static bool CheckStatuses()
        {
            _statuses = SousChefSettingsForApp.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName);
            return _statuses == null || _statuses.Count == 0;
        }

        public static List<StatusRecord> GetAll() => _statuses;

        /// <summary>
        /// The stages of a kitchen (restaurant section): its statuses by order, each followed by
        /// its sub-statuses by order.
        /// </summary>
        public static List<Guid> GetStatesByCategory(Guid? kitchenId) =>
            _statuses
                .Where(s => kitchenId.HasValue && s.Categories != null && s.Categories.Contains(kitchenId.Value))
                .OrderBy(s => s.Order)
                .SelectMany(s => new[] { s.Id }.Concat(s.SubStatuses.OrderBy(sub => sub.Order).Select(sub => sub.Id)))
                .ToList();
    }
}
