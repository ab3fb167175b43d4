/*
 * Holds an in-memory list of status records, each carrying its own list of sub-status records, and
 * offers lookups, additions, removals, duplicate checks, order numbering, JSON serialization and
 * TreeView filling over that list. The constructor copies each incoming record into a new
 * StatusRecord with a fresh SubStatuses list, so adding or removing sub-statuses here leaves the
 * caller's lists unchanged. The sub-status objects and the Categories lists are still shared by
 * reference. Lookups by name or Id return the first match. Methods that chain off a parent lookup
 * throw NullReferenceException when no parent matches.
 */
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Resto.Common;
using Resto.Framework.UI.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings
{
    public class DataStorage
    {
        public List<StatusRecord> Statuses { get; } = new List<StatusRecord>();

        public DataStorage(List<StatusRecord> statuses)
        {
            // A null argument leaves the list empty.
            if (statuses == null)
            {
                Statuses = new List<StatusRecord>();
                return;
            }

            statuses.ForEach(stat =>
            {
                Statuses.Add(new StatusRecord
                {
                    SubStatuses = new List<SubStatusRecord>(stat.SubStatuses),
                    IsSub = stat.IsSub,
                    Auto = stat.Auto,
                    Categories = stat.Categories,
                    Id = stat.Id,
                    Name = stat.Name,
                    Order = stat.Order
                });
            });
        }

        #region methods

        public int CountStatuses
        {
            get
            {
                return Statuses.Count();
            }
        }

        /// <summary>
        /// The name comparison is exact and case-sensitive, and the method returns null when
        /// nothing matches.
        /// </summary>
        public StatusRecord GetStatus(string name)
        {
            return Statuses.FirstOrDefault(node => node.Name == name);
        }

        public StatusRecord GetStatus(Guid id)
        {
            return Statuses.FirstOrDefault(node => node.Id == id);
        }

        public string Serialize(JavaScriptSerializer serializer)
        {
            // Serializes the whole Statuses list as one JSON array.
            return serializer.Serialize(Statuses);
        }

        /// <summary>
        /// Returns null when the parent exists but has no child with that name.
        /// </summary>
        public SubStatusRecord GetSubStatus(string parentName, string subName)
        {
            return Statuses.FirstOrDefault(par=>par.Name == parentName).SubStatuses.FirstOrDefault(node => node.Name == subName);
        }

        public void RemoveStatus(string name)
        {
            // Removes only the first record with this name; for an unknown name Remove(null) finds
            // nothing and the list is unchanged.
            Statuses.Remove(Statuses.FirstOrDefault(i => i.Name == name));
        }

        /// <summary>
        /// Returns one more than the highest Order, or 0 when the list is empty or every Order is
        /// negative. For orders 2, 5, 3, num goes 0 → 3 → 6 → 6, giving 6.
        /// </summary>
        public int GetOrderNumber()
        {
            int num = 0;
            foreach (var stat in Statuses)
            {
                if (stat.Order >= num)
                    num = stat.Order + 1;
            }
            return num;
        }

        /// <summary>
        /// The status is expected to be in the list already, so a count above 1 means another
        /// top-level record shares its name or order. Sub-status records are skipped in that count.
        /// For a top-level status it also checks its own sub-statuses. Sub-orders 1, 1 return true.
        /// </summary>
        public bool HasDuplicates(IStatusRecord status)
        {
            if (Statuses.Where(i => !i.IsSub && (i.Name == status.Name)).Count() > 1)
                return true;
            if (Statuses.Where(i => !i.IsSub && (i.Order == status.Order)).Count() > 1)
                return true;
            if (!status.IsSub)
            {
                // A status with IsSub false must be a StatusRecord, or the cast throws.
                foreach (var sub in ((StatusRecord)status).SubStatuses)
                {
                    if (((StatusRecord)status).SubStatuses.Where(i => (i.Name == sub.Name)).Count() > 1)
                        return true;
                    if (((StatusRecord)status).SubStatuses.Where(i => (i.Order == sub.Order)).Count() > 1)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans every parent's sub-statuses in list order and returns null when no Id matches.
        /// </summary>
        public SubStatusRecord GetSubStatus(Guid id)
        {
            foreach (var status in Statuses)
            {
                SubStatusRecord substat = status.SubStatuses.FirstOrDefault(stat => stat.Id == id);
                if (substat!=null)
                    return substat;
            }
            return null;
        }

        /// <summary>
        /// Duplicate names or orders are not rejected here; HasDuplicates reports them afterwards.
        /// </summary>
        public void AddStatus(string name, int order)
        {
            Statuses.Add(new StatusRecord
            {
                Id = Guid.NewGuid(),
                Name = name,
                Order = order,
                IsSub = false,
                SubStatuses = new List<SubStatusRecord>(),
                Categories = new List<Guid>()
            });
        }

        public void AddSubStatus(string parentName, string name, int order)
        {
            GetStatus(parentName).SubStatuses.Add(new SubStatusRecord
            {
                Id = Guid.NewGuid(),
                Name = name,
                Order = order,
                IsSub = true
            });
        }

        public void AddCategories(Guid id, List<Guid> categories)
        {
            // Replaces the Categories reference with the given list instead of copying it.
            Statuses.FirstOrDefault(node => node.Id == id).Categories = categories;
        }

        public void RemoveSubStatus(string parentName, string name)
        {
            List<SubStatusRecord> subStatuses = Statuses.FirstOrDefault(par => par.Name == parentName).SubStatuses;
            subStatuses.Remove(subStatuses.FirstOrDefault(i => i.Name == name));
        }

        public void FillTreeView(TreeView tree)
        {
            // Clears the tree first so repeated calls rebuild it rather than append, then adds one
            // root node per status.
            tree.Nodes.Clear();
            foreach (StatusRecord stat in Statuses)
            {
                tree.Nodes.Add(new TreeNode(stat.Name, stat.GetChildren()));
            }
        }
        #endregion
    }
}
