/*
 * Adds a plugins-menu button that serializes the front API's product categories to JSON and writes
 * them to categories.json in the plugin's data storage directory. The button registration is kept
 * in a CompositeDisposable, so disposing the instance removes the button again.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using static System.Collections.Specialized.BitVector32;
using Resto.Front.Api.Data.Orders;
using Newtonsoft.Json;

namespace Get.Front.Plugins.SousChef
{
    class Buttons : IDisposable
    {
        private readonly CompositeDisposable _subscriptions;

        public Buttons()
        {
            _subscriptions = new CompositeDisposable();

            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Выгрузить категории",
                  GetCategories));
        }

        /// <summary>
        /// The view manager and receipt printer passed in are not used. Any failure in the API
        /// call, the serialization or the file write is logged and shown as a warning instead of
        /// escaping the handler.
        /// </summary>
        private void GetCategories((IViewManager viewManager, IReceiptPrinter receiptPrinter) obj)
        {
            try
            {
                var categories = JsonConvert.SerializeObject(PluginContext.Operations.GetProductCategories());
                // WriteAllText replaces any earlier export with the same name.
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "categories.json"), categories);
                PluginContext.Operations.AddNotificationMessage("Success", "Dev");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Caught Exception while getting categories", ex);
                PluginContext.Operations.AddWarningMessage("Error see Log", "Dev");
            }
        }

        public void Dispose()
        {
            _subscriptions.Dispose();
        }
    }
}
