/*
 * Extends the operation service in two ways: authenticating the plugin user with the pin from the
 * plugin's settings, and finding the products that can be sold for an order based on its tables.
 */
using Get.Front.Plugins.SousChef.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.Plugins.SousChef.iiko
{
  internal static class OperationServiceExtensions
  {
        static string _pin;

        /// <summary>
        /// The pin is read from settings on every call, so a changed setting takes effect without a
        /// restart. Authentication failures are logged and rethrown, and callers handle them.
        /// </summary>
        public static ICredentials GetCredentials(this IOperationService operationService) {

            _pin = Settings.Default.iikoPin;
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));

            try
            {
                return operationService.AuthenticateByPin(_pin);
            }
            catch(Resto.Front.Api.Exceptions.AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                throw;
            }
        }

        /// <summary>
        /// Get products that can be sold for provided order depending on it's tables.
        /// </summary>
        public static List<IProduct> GetSuitableProductsForOrder(this IOperationService operationService, IOrder order)
        {
          if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));

          if (order == null)
                throw new ArgumentNullException(nameof(order));


            IReadOnlyList<ITable> tables = order.Tables;
            List<IProduct> products = new List<IProduct>();

            // A product is kept when any menu section that includes it lists any of the order's
            // tables, and is then dropped if its sale is restricted. Example: an order at table 5
            // gets a product whose section covers tables 5 and 6. An order with no tables gets an
            // empty list.
            foreach (IProduct p in operationService.GetActiveProducts().Where(p => operationService.GetIncludedInMenuSectionsByProduct(p).ToList().Exists(section => section.Tables.ToList().Exists(table => tables.Contains(table)))).ToList())
            {
                if (operationService.IsProductSellingRestricted(p) == false)
                    products.Add(p);
            }
            return products;
        }
  }  
}
