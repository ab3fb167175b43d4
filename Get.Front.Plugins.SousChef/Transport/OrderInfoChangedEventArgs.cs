/*
 * Event arguments that carry a single OrderInfo, set once in the constructor.
 */
using System;

namespace Get.Front.Plugins.SousChef.Transport
{
    public class OrderInfoChangedEventArgs : EventArgs
    {
        public readonly OrderInfo Order;
        public OrderInfoChangedEventArgs(OrderInfo order)
        {
            Order = order;
        }
    }
}
