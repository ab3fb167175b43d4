/*
 * Tests the design tab's colour settings against the shared storage server: one test saves a
 * colour list, builds a ColorsDesigner from it and checks how saved records are matched to the
 * registered order types, then which records survive a save. The other saves the "do not send
 * default colours" state as a single record and checks that reloading the designer and an export
 * and import through FileHandler keep it. Both read back what was stored through SousChefSettings,
 * so each depends on BackOffice having started the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.DesignSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.ImportExportSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Xunit;

namespace Get.Back.Plugins.SousChef.Tests
{
    public class ColorsDesignerTests
    {
        /// <summary>
        /// Makes sure the fixture's order types and storage server exist before the test body runs.
        /// </summary>
        public ColorsDesignerTests() => BackOffice.Start();

        /// <summary>
        /// Reads back the colour list stored under the design settings name, the same place
        /// SaveSettings writes to.
        /// </summary>
        private static List<ColorRecord> Saved() => SousChefSettings.LoadExternalSettings<List<ColorRecord>>(GeneralSettings.DesignSettingsName);

        [Fact]
        public void DesignTabReconcilesSavedColoursWithOrderTypesAndSavesOnlyCustomOnes()
        {
            // An id no registered order type has, to see what the designer does with a record for
            // an order type that no longer exists.
            var vanished = Guid.NewGuid();
            // Stores three records: one for Guid.Empty (used by the designer as the default), one
            // customising Hall's background, and one for the unknown id.
            SousChefSettings.SaveExternalSettings(GeneralSettings.CompanyId, new List<ColorRecord>
            {
                new ColorRecord { OrderTypeId = Guid.Empty },
                new ColorRecord { OrderTypeId = BackOffice.Hall.Id, BackgroundColor = "#112233" },
                new ColorRecord { OrderTypeId = vanished }
            }, GeneralSettings.DesignSettingsName);

            var designer = new ColorsDesigner();

            // Expected order: the Guid.Empty record first, then Hall and Delivery; the record for
            // the unknown id is dropped and the deleted order type Removed is not listed.
            Assert.Equal(new[] { Guid.Empty, BackOffice.Hall.Id, BackOffice.Delivery.Id }, designer.GetAll().Select(c => c.OrderTypeId));
            Assert.Equal("#112233", designer.GetColorsSettingsByOrderTypeId(BackOffice.Hall.Id).BackgroundColor);
            // Delivery had no saved record, so it gets this background, which the designer fills
            // in for an order type with no custom record.
            Assert.Equal("#286E87", designer.GetColorsSettingsByOrderTypeId(BackOffice.Delivery.Id).BackgroundColor);
            // An unknown order type id is answered with the very same object as the Guid.Empty
            // record.
            Assert.Same(designer.GetColorsSettingsByOrderTypeId(Guid.Empty), designer.GetColorsSettingsByOrderTypeId(vanished));

            // Gives Hall a custom font colour, passes the default values back in, then strips
            // records that only repeat the defaults before saving; Delivery should be dropped and
            // Hall kept.
            designer.AddOrUpdateColor(new ColorRecord { OrderTypeId = BackOffice.Hall.Id, FontColor = "#000000" });
            designer.AddOrUpdateColor(designer.GetDefaultValuesForColors());
            designer.DeleteDefaultColorsFromCustomList();
            designer.SaveSettings(true);

            var saved = Saved();
            Assert.Equal(new[] { Guid.Empty, BackOffice.Hall.Id }, saved.Select(c => c.OrderTypeId));
            // Index 1 is Hall, since the saved list starts with the Guid.Empty record.
            Assert.Equal("#000000", saved[1].FontColor);
        }

        [Fact]
        public void DoNotSendDefaultColoursSavesOneEmptyRecordAndIsReadBack()
        {
            var designer = new ColorsDesigner();
            // With every record cleared and the null colours set, saving is expected to store one
            // record for Guid.Empty with NotSendDefaultColors true and no colours.
            designer.ClearAll();
            designer.SetNullColors();
            designer.SaveSettings(true);

            var saved = Saved().Single();
            Assert.True(saved.NotSendDefaultColors);
            Assert.Equal(Guid.Empty, saved.OrderTypeId);
            Assert.Null(saved.BackgroundColor);
            var reloaded = new ColorsDesigner();
            Assert.True(reloaded.GetColorsSettingsByOrderTypeId(Guid.Empty).NotSendDefaultColors);
            // Reloading still lists three records, Guid.Empty, Hall and Delivery, as the designer
            // fills in the live order types from storage.
            Assert.Equal(3, reloaded.GetAll().Count);

            // Save and Open are private statics, so they are called through reflection; Save
            // writes the designer's list to a temporary file.
            var file = Path.GetTempFileName();
            typeof(FileHandler).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { file, reloaded.GetAll() });
            using var dialog = new OpenFileDialog { FileName = file };
            // Open is handed a dialog whose FileName already names that file; the flag must
            // survive the export and import round trip.
            var imported = (List<ColorRecord>)typeof(FileHandler).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { dialog });
            Assert.True(imported.Single(c => c.OrderTypeId == Guid.Empty).NotSendDefaultColors);
        }
    }
}
