/*
 * Members shared by statuses and their sub-statuses, including an IsSub flag.
 */
using System;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models
{
    public interface IStatusRecord
    {
        Guid Id { get; set; }
        string Name { get; set; }
        int Order { get; set; }
        bool IsSub { get; set; }
    }
}
