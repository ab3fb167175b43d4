/*
 * Writes objects to, and reads them from, files named fileName plus ".json" in the plugin's data
 * storage directory, using indented JSON. Both methods log failures instead of throwing.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.IO;

namespace Get.Front.Plugins.SousChef.iiko
{
  public static class DebugHelpers
  {
    public static void DumpToFile(string fileName, object content)
    {
      try
      {
        string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName + ".json");
        string contents = JsonConvert.SerializeObject(content,  Formatting.Indented);
        File.WriteAllText(path, contents);
      }
      catch (Exception ex)
      {
          PluginContext.Log.Error("Error dumping object to file", ex);
      }
    }

    /// <summary>
    /// A missing file and a failed read both return default(T), which is null for reference types,
    /// so a caller cannot tell them apart.
    /// </summary>
    public static T LoadFromFile<T>(string fileName)
    {
      try
      {
        var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName + ".json");
        if (!File.Exists(path))
        {
            PluginContext.Log.Warn("Trying to reach non-existent file " + path + ".");
            return default(T);
        }
        return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
      }
      catch (Exception ex)
      {
          PluginContext.Log.Error("Error loading object of type " + typeof(T).Name + " to file", ex);
        return default(T);
      }
    }
  }
}
