/*
 * The host-facing calls: composing the plug-in through MEF as the example host does, the settings'
 * role map and unknown commands through Func, and the requests the plug-in raises to its host.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ApartmentSecurityPlugin.Data;
using InventoryPlusPlugIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ApartmentSecurityPlugin.Tests
{
    public class HostTests
    {
        [Fact]
        public async Task ComposedPluginHasNameImageAndAnswersGetConfig()
        {
            // The plug-in is built from the compiled assembly in the test output folder, so this
            // checks the part the host would load and not just an instance made with new.
            IVisualPlugin plugin = ExampleHost.Program.Compose(Path.Combine(AppContext.BaseDirectory, "ApartmentSecurityPlugin.dll"));
            plugin.Proc();

            Assert.Equal("Apartment Security", plugin.Name);
            byte[] png = plugin.image;
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4));
            // The PNG header chunk follows the 8-byte signature, its 4-byte length and 4-byte
            // type, so bytes 16–19 hold the width and 20–23 the height, each big-endian; the
            // shifts rebuild them, expecting a 32 by 32 image.
            Assert.Equal(32, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            Assert.Equal(32, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);

            dynamic bag = new ExpandoObject();
            bag.Action = "RestApi";
            bag.Command = "GetConfig";
            bag.Payload = new JObject();
            plugin.Func(bag);
            // Func does not return the answer: it puts a task on the bag under ResultTask, whose
            // Item1 is the status code and Item2 the body.
            Tuple<int, object> result = await (Task<Tuple<int, object>>)bag.ResultTask;
            Assert.Equal(200, result.Item1);
            // JToken.FromObject lets the body be read by its JSON property names whatever its own
            // type is.
            var body = JToken.FromObject(result.Item2);
            // The key comes back as Base64 text; only the byte length of the decoded key is
            // checked, not its content.
            Assert.Equal(65, Convert.FromBase64String((string)body["ecdsaPublicKeyBase64"]).Length);
            // The payload has no companyKey, so the reply shows the key the plug-in uses when none
            // is given.
            Assert.Equal("default", (string)body["companyKey"]);
        }

        [Fact]
        public async Task UnknownCommandGives400()
        {
            // A fresh company key keeps this call apart from data that other tests create.
            var (status, body) = await PluginApi.Call("NoSuchCommand", new { companyKey = PluginApi.NewCompany() });
            Assert.Equal(400, status);
            Assert.Equal("Unknown Apartment API command: NoSuchCommand", (string)body["message"]);
        }

        [Fact]
        public void GetUserRolesReturnsTheSettingsRoleMap()
        {
            // This writes the shared settings file, which is one reason the tests run one at a
            // time.
            var configService = new ApartmentConfigService();
            var cfg = configService.Load();
            cfg.UserRoles["gate1"] = "Guard";
            configService.Save(cfg);

            dynamic bag = new ExpandoObject();
            // The action name is all lower case here and the plug-in still matches it.
            bag.Action = "getuserroles";
            // The shared plug-in instance, not the config service above, answers, so the saved map
            // has to reach a different object.
            PluginApi.Plugin.Func(bag);
            Dictionary<string, string> roles = bag.Result;
            // The role was saved under "gate1" but is found under "GATE1", so lookups in the
            // returned map ignore case.
            Assert.Equal("Guard", roles["GATE1"]);
        }

        [Fact]
        public void TriggersRaiseHostRequestsWithTheirValues()
        {
            var service = new ApartmentSecurityService();
            var sent = new List<PluginEventArgs>();
            service.RaisePluginEvent += (s, e) => sent.Add(e);
            // Reads the param of the most recent request as a map from names to values.
            IDictionary<string, object> Last() => (IDictionary<string, object>)sent.Last().param;

            service.TriggerOpenDashboard(2);
            Assert.Equal(PluginType.Payroll, sent.Last().pluginType);
            Assert.Equal("OpenApartmentDashboard", Last()["Action"]);
            Assert.Equal(2, Last()["TabIndex"]);

            var voucher = new object();
            service.TriggerOpenSalesVoucher(voucher);
            // This request's param is the voucher object itself, not a bag wrapped around it.
            Assert.Same(voucher, sent.Last().param);

            // With null roles the request still carries a map: an empty one that compares keys
            // ignoring case.
            service.TriggerSaveUserRoles(null);
            Assert.Equal("SaveApartmentUserRoles", Last()["Action"]);
            var roles = (Dictionary<string, string>)Last()["Roles"];
            Assert.Empty(roles);
            Assert.Same(StringComparer.OrdinalIgnoreCase, roles.Comparer);

            Action closed = () => { };
            service.TriggerOpenCustomerScreen(closed);
            Assert.Equal("OpenCustomerScreen", Last()["Action"]);
            Assert.Same(closed, Last()["OnClosed"]);

            service.TriggerSetResidentPassword(42, "v1$hash", (ok, msg) => { });
            Assert.Equal("SetResidentPortalPassword", Last()["Action"]);
            // The int 42 arrives as a long, so the request widens the head id.
            Assert.Equal(42L, Last()["HeadId"]);
            Assert.Equal("v1$hash", Last()["PasswordHash"]);

            List<HostUserSummary> users = null;
            List<HostUnitSummary> units = null;
            List<HostLedgerHeadOption> cash = null;
            List<HostLocationOption> locations = null;
            service.TriggerLoadHostContext(7, (u, f) => { users = u; units = f; },
                onLedgerHeadsLoaded: (c, b, x) => cash = c, onLocationsLoaded: l => locations = l);
            var bag = Last();
            Assert.Equal("LoadApartmentHostContext", bag["Action"]);
            Assert.Equal(7L, bag["BranchId"]);
            Assert.Null(bag["OnBrokersLoaded"]);
            Assert.Null(bag["OnError"]);

            // The test stands in for the host and calls the callback with raw rows, which the
            // service turns into typed summaries.
            var onLoaded = (Action<List<Dictionary<string, object>>, List<Dictionary<string, object>>>)bag["OnLoaded"];
            onLoaded(
                new List<Dictionary<string, object>> { new Dictionary<string, object> { ["Id"] = "9", ["Username"] = "admin", ["SplFld1"] = "Admin" } },
                new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { ["HeadId"] = 101L, ["FlatNo"] = "A-101", ["HasPortalPassword"] = "True" },
                    new Dictionary<string, object> { ["HeadId"] = 102, ["Occupancy"] = "Tenant" }
                });
            // Id arrived as the string "9" and is parsed to the long 9.
            Assert.Equal(9L, users.Single().Id);
            Assert.Equal("Admin", users.Single().SplFld1);
            // The first row has no Occupancy value, so it falls back to "Owner"; its
            // HasPortalPassword string "True" becomes true.
            Assert.Equal("Owner", units[0].Occupancy);
            Assert.True(units[0].HasPortalPassword);
            // The second row's HeadId is an int, not a long, and it is still read; with no
            // HasPortalPassword value the flag is false.
            Assert.Equal("Tenant", units[1].Occupancy);
            Assert.False(units[1].HasPortalPassword);

            ((Action<List<Dictionary<string, object>>, List<Dictionary<string, object>>, List<Dictionary<string, object>>>)bag["OnLedgerHeadsLoaded"])(
                new List<Dictionary<string, object>> { new Dictionary<string, object> { ["HeadId"] = "5", ["Name"] = null } }, null, null);
            // The string "5" becomes the head id 5, and a null Name becomes an empty string.
            Assert.Equal(5L, cash.Single().HeadId);
            Assert.Equal(string.Empty, cash.Single().Name);

            ((Action<List<Dictionary<string, object>>>)bag["OnLocationsLoaded"])(
                new List<Dictionary<string, object>> { new Dictionary<string, object> { ["Id"] = 3, ["Name"] = "Main Gate" } });
            Assert.Equal("Main Gate", locations.Single().Name);
        }
    }
}
