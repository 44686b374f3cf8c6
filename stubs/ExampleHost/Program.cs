/*
 * Stand-in for the desktop host program, which cannot be had here. It does the host's part and no
 * more: loads ApartmentSecurityPlugin.dll from its own folder, composes it through MEF, prints the
 * Action of each request the plug-in raises, calls Proc(), then runs one call:
 *   GetUserRoles                 prints the settings' user-role map as JSON
 *   <Command> [payload-json]     runs an API command and prints its status code and body
 * The exit code is 0 for a 2xx status (or GetUserRoles), else 1.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using InventoryPlusPlugIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExampleHost
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ExampleHost GetUserRoles | <Command> [payload-json]");
                return 2;
            }

            IVisualPlugin plugin = Compose(Path.Combine(AppContext.BaseDirectory, "ApartmentSecurityPlugin.dll"));
            plugin.RaisePluginEvent += (sender, e) =>
            {
                dynamic bag = e.param;
                Console.WriteLine("host request: " + (string)bag.Action);
            };
            plugin.Proc();

            dynamic call = new ExpandoObject();
            if (args[0] == "GetUserRoles")
            {
                call.Action = "GetUserRoles";
                plugin.Func(call);
                Console.WriteLine(JsonConvert.SerializeObject((object)call.Result, Formatting.Indented));
                return 0;
            }

            call.Action = "RestApi";
            call.Command = args[0];
            call.Payload = JObject.Parse(args.Length > 1 ? args[1] : "{}");
            plugin.Func(call);
            Tuple<int, object> result = await (Task<Tuple<int, object>>)call.ResultTask;
            Console.WriteLine(result.Item1);
            Console.WriteLine(JsonConvert.SerializeObject(result.Item2, Formatting.Indented));
            return result.Item1 >= 200 && result.Item1 < 300 ? 0 : 1;
        }

        /// <summary>
        /// Builds the MEF catalog from the plug-in's loadable types: off Windows its WPF types
        /// cannot load, and an AssemblyCatalog would throw on them.
        /// </summary>
        public static IVisualPlugin Compose(string pluginPath)
        {
            Assembly assembly = Assembly.LoadFrom(pluginPath);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            var container = new CompositionContainer(new TypeCatalog(types));
            return container.GetExportedValue<IVisualPlugin>();
        }
    }
}
