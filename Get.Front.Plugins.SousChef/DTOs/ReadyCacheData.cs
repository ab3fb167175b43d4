/*
 * Carries an order number and three lists of item ids: all items, processed items and unprocessed
 * items.
 */
using System;
using System.Collections.Generic;

namespace Get.Front.Plugins.SousChef.DTOs
{
  internal class ReadyCacheData
  {
    public List<Guid> ItemGuids { get; set; }
    public List<Guid> Processed { get; set; }
    public List<Guid> Unprocessed { get; set; }

    public int OrderNumber { get; set; }
  }
}
