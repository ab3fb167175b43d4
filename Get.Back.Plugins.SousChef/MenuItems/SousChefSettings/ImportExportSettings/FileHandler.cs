/*
 * Lets the user move lists of ColorRecord between the program and a JSON file chosen in a file
 * dialog. The public ImportSettings and ExportSettings wrap the private Import and Export. Each
 * wrapper catches any exception and shows it in an error box, so callers never receive one. Import
 * reads the file through Open, and Export writes it through Save. No state is kept between calls.
 */
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.ImportExportSettings
{
    public static class FileHandler
    {
        /// <summary>
        /// Open dialog and import settings
        /// </summary>
        public static List<ColorRecord> ImportSettings()
        {
            // Any failure, including malformed JSON from Open, lands in the catch, and the caller
            // then gets an empty list.
            try
            {
                return Import();
            }
            catch(Exception ex)
            {
                MessageBox.Show(String.Format("Ошибка, при попытки импорта.\nПроверьте содержимое файла.\n{0}", ex.Message), "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return new List<ColorRecord>();
            }
        }

        public static void ExportSettings(List<ColorRecord> colorRecords)
        { 
            // Errors from the dialog or the write are shown and swallowed, so the caller cannot
            // tell whether the export succeeded.
            try
            {
                Export(colorRecords);
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("Ошибка, при попытки экспорта.\n{0}", ex.Message), "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static List<ColorRecord> Import()
        {
            List<ColorRecord> importColorCollection = new List<ColorRecord>();

            // FilterIndex is one-based, so 2 preselects the all-files filter, not json; the using
            // block disposes the dialog.
            using (var openFileDialog = new OpenFileDialog
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Filter = "json files (*.json)|*.json|All files (*.*)|*.*",
                FilterIndex = 2,
                RestoreDirectory = true,
                Multiselect = false
            })
            {
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    importColorCollection = Open(openFileDialog);
                    MessageBox.Show($"Импортированный файл настроек: {openFileDialog.FileName}", openFileDialog.SafeFileName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            // A file holding the JSON literal null deserializes to null, which becomes an empty
            // list here; a cancelled dialog also returns the empty list.
            return importColorCollection != null ? importColorCollection : new List<ColorRecord>();
        }

        private static void Export(List<ColorRecord> colorRecords)
        { 
            // This is the WPF dialog, unlike Import's Windows Forms one; the suggested name joins
            // the current year and GeneralSettings.CompanyId.
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = $"SousChefSettings_{DateTime.Now.Year}_{GeneralSettings.CompanyId}",
                DefaultExt = ".json",
                Filter = "Text documents (.json)|*.json"
            };

            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true saves; false or null
            // takes the cancel branch.
            if (result == true)
            {
                Save(dialog.FileName, colorRecords);
                MessageBox.Show($"Файл с настройками находится по пути: {dialog.FileName}", dialog.SafeFileName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Операция экспорта была отменена.", "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private static List<ColorRecord> Open(OpenFileDialog openFileDialog)
        {
            // OpenFile opens the chosen file read-only, and disposing the reader closes that
            // stream.
            using (StreamReader reader = new StreamReader(openFileDialog.OpenFile()))
            {
                return JsonConvert.DeserializeObject<List<ColorRecord>>(reader.ReadToEnd());
            }
        }
        private static void Save(string filename, List<ColorRecord> colorRecords)
        {
            // Export writes with Json.NET, as import reads, so ColorRecord's JSON names hold both
            // ways and an exported file imports back.
            JsonSerializer jsonFormatter = new JsonSerializer();
            // FileMode.Create replaces an existing file of that name instead of appending to it.
            using (StreamWriter fs = new StreamWriter(new FileStream(filename, FileMode.Create)))
            {
                jsonFormatter.Serialize(fs, colorRecords);
            }
        }
    }
}
