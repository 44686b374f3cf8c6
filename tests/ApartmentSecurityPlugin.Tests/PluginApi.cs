/*
 * Test helpers: the local application data folder is pointed at a fresh temporary folder before
 * any test runs, and API commands are sent as the host sends them, through Func with a RestApi bag.
 * Tests share one settings file, so they run one at a time.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ApartmentSecurityPlugin;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApartmentSecurityPlugin.Tests
{
    internal static class PluginApi
    {
        /// <summary>
        /// The folder must exist: off Windows an absent one makes the plug-in's paths relative.
        /// </summary>
        [ModuleInitializer]
        internal static void IsolateData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "apartment-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        public static readonly ApartmentSecurityService Plugin = new ApartmentSecurityService();

        /// <summary>A company key of its own gives a test a fresh database.</summary>
        public static string NewCompany() => "t" + Guid.NewGuid().ToString("N");

        public static async Task<(int Status, JToken Body)> Call(string command, object payload)
        {
            dynamic bag = new ExpandoObject();
            bag.Action = "RestApi";
            bag.Command = command;
            bag.Payload = JObject.FromObject(payload);
            Plugin.Func(bag);
            Tuple<int, object> result = await (Task<Tuple<int, object>>)bag.ResultTask;
            return (result.Item1, result.Item2 == null ? JValue.CreateNull() : JToken.FromObject(result.Item2));
        }
    }

    /// <summary>
    /// A test class with a fresh database of its own: each of its calls carries its company key.
    /// </summary>
    public abstract class CompanyTest
    {
        protected readonly string Company = PluginApi.NewCompany();

        protected Task<(int Status, JToken Body)> Call(string command, object args)
        {
            var payload = JObject.FromObject(args);
            payload["companyKey"] = Company;
            return PluginApi.Call(command, payload);
        }
    }
}
