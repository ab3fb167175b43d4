// Plays iikoFront's start for the till plug-in: the host constructs a plug-in only when the
// licence module named in its [PluginLicenseModuleId] is licensed, and the stand-in licenses none.
using System;
using System.Reflection;
using Get.Front.Plugins.SousChef;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Host;

namespace FrontHost
{
    public static class Program
    {
        public static int Main()
        {
            var moduleId = typeof(SousChefPlugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
            Console.WriteLine($"Checking the licence of module {moduleId} for {nameof(SousChefPlugin)}...");
            if (!Licensing.IsModuleLicensed(moduleId))
            {
                Console.WriteLine($"Module {moduleId} is not licensed: {nameof(SousChefPlugin)} is not started.");
                return 1;
            }
            return 0;
        }
    }
}
