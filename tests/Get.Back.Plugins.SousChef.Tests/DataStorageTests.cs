/*
 * Tests DataStorage's order numbering and duplicate checks on statuses it builds in memory, and
 * the round trip of SousChefSettings' static load and save through the shared storage server. The
 * last test points StorageUrl at a port where nothing is expected to answer, closes the error
 * boxes with DialogAnswerer and counts them, then restores the URL in finally so the tests that
 * follow reach the running server again.
 */
using System;
using System.Collections.Generic;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Xunit;

namespace Get.Back.Plugins.SousChef.Tests
{
    public class DataStorageTests
    {
        public DataStorageTests() => BackOffice.Start();

        /// <summary>
        /// Builds a DataStorage with no source and adds one status per (name, order) pair, in the
        /// order given.
        /// </summary>
        private static DataStorage Storage(params (string Name, int Order)[] statuses)
        {
            var storage = new DataStorage(null);
            foreach (var (name, order) in statuses)
                storage.AddStatus(name, order);
            return storage;
        }

        [Fact]
        public void OrderNumberIsOnePastTheHighest()
        {
            // An empty storage gives 0; with orders 0, 5 and 2 the highest is 5, so 5 + 1 = 6.
            Assert.Equal(0, Storage().GetOrderNumber());
            Assert.Equal(6, Storage(("a", 0), ("b", 5), ("c", 2)).GetOrderNumber());
        }

        [Fact]
        public void DuplicateNamesOrOrdersAreFoundAmongStatusesAndInsideOneParent()
        {
            var sameName = Storage(("a", 1), ("a", 2));
            var sameOrder = Storage(("a", 1), ("b", 1));
            // Statuses[1] is the second status added; it clashes with the first by name in one
            // case and by order in the other.
            Assert.True(sameName.HasDuplicates(sameName.Statuses[1]));
            Assert.True(sameOrder.HasDuplicates(sameOrder.Statuses[1]));

            // Two parents may each have a sub-status "s" with order 1; within one parent, a second
            // sub-status with order 1 ("t") is a duplicate, and so is a second "s" with order 2.
            var storage = Storage(("a", 1), ("b", 2));
            storage.AddSubStatus("a", "s", 1);
            storage.AddSubStatus("b", "s", 1);
            Assert.False(storage.HasDuplicates(storage.GetStatus("a")));
            storage.AddSubStatus("a", "t", 1);
            Assert.True(storage.HasDuplicates(storage.GetStatus("a")));
            storage.RemoveSubStatus("a", "t");
            storage.AddSubStatus("a", "s", 2);
            Assert.True(storage.HasDuplicates(storage.GetStatus("a")));
        }

        [Fact]
        public void StorageAnswersAreReadAsSettingsOrDefault()
        {
            // A key never saved gives null, since the server answers 404 for it.
            Assert.Null(SousChefSettings.LoadExternalSettings<List<StatusRecord>>("NeverSaved" + Guid.NewGuid()));
            // Returns true once the server has stored the value under the company id and the data
            // type "Numbers".
            Assert.True(SousChefSettings.SaveExternalSettings(GeneralSettings.CompanyId, new[] { 1, 2 }, "Numbers"));
            Assert.Equal(new[] { 1, 2 }, SousChefSettings.LoadExternalSettings<int[]>("Numbers"));

            // Disposing a SousChefSettings instance leaves what was stored readable through the
            // static methods.
            new SousChefSettings().Dispose();
            Assert.Equal(new[] { 1, 2 }, SousChefSettings.LoadExternalSettings<int[]>("Numbers"));
        }

        [Fact]
        public void UnreachableStorageShowsAnErrorAndGivesNoSettings()
        {
            var storageUrl = GeneralSettings.StorageUrl;
            // Port 1 on the loopback address, where the test expects nothing to listen, so both
            // calls fail to connect.
            GeneralSettings.StorageUrl = "http://127.0.0.1:1/api/data/";
            try
            {
                using var answerer = new DialogAnswerer();
                Assert.Null(SousChefSettings.LoadExternalSettings<int[]>("Numbers"));
                Assert.False(SousChefSettings.SaveExternalSettings(GeneralSettings.CompanyId, new[] { 1 }, "Numbers"));
                // One error box for the failed load and one for the failed save.
                Assert.Equal(2, answerer.Texts.Count);
            }
            finally
            {
                // Restored in finally even when an assertion fails, so later tests reach the
                // running server again.
                GeneralSettings.StorageUrl = storageUrl;
            }
        }
    }
}
