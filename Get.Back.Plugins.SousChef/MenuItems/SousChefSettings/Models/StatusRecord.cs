/*
 * Models a status with an auto flag, category ids and nested sub-statuses, alongside a smaller
 * sub-status type that shares IStatusRecord so both can be handled through one interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models
{
    public class StatusRecord : IStatusRecord
    {
        public Guid Id { get ; set ; }
        public string Name { get ; set ; }
        public int Order { get ; set ; }

        public bool Auto { get; set; }
        public List<Guid> Categories { get; set; }
        public List<SubStatusRecord> SubStatuses { get; set; }
        public bool IsSub { get; set; }
        /// <summary>
        /// Builds one TreeNode per sub-status, labeled with its name and without further nesting.
        /// SubStatuses must be set, and an empty list gives an empty array.
        /// </summary>
        public TreeNode[] GetChildren()
        {
            if (SubStatuses.Count()<1 )
            {
                return new TreeNode[0];
            }
            var buf = new List<TreeNode>();
            foreach (var subStatus in SubStatuses)
            {
                buf.Add(new TreeNode(subStatus.Name));
            }
            return buf.ToArray();
        }
    }

    public class SubStatusRecord : IStatusRecord
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public bool IsSub { get; set; }
    }

}
