/*
 * Exposes an apartment security dashboard to a host through MEF and passes requests between host
 * and plug-in in both directions. Inbound, the host calls Proc to set up the tray icon and the
 * local SQLite schema. It calls Func with a dynamic bag whose Action picks either a roles lookup
 * or an API dispatch, and GetView to build the dashboard. Outbound, each Trigger method packs an
 * Action name, values and callbacks into an ExpandoObject and raises RaisePluginEvent, which does
 * nothing when no handler is attached. Host context arrives as lists of string-keyed dictionaries,
 * which are converted into typed summaries before the caller's callbacks run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing.Imaging;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using ApartmentSecurityPlugin.Data;
using ApartmentSecurityPlugin.View;
using Newtonsoft.Json.Linq;
using InventoryPlusPlugIn;

namespace ApartmentSecurityPlugin
{
    /// <summary>
    /// The MEF export lets the host discover this class as an IVisualPlugin, and MEF creates it
    /// through the public parameterless constructor.
    /// </summary>
    [Export(typeof(IVisualPlugin))]
    public class ApartmentSecurityService : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        #region Properties

        /// <summary>
        /// Each constructor call sets this, so it always refers to the most recently created
        /// instance, and it stays null until one has been created.
        /// </summary>
        public static ApartmentSecurityService Instance { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        public string Name { get; set; } = "Apartment Security";

        private string _connection;
        public string Connection
        {
            get => _connection;
            set
            {
                // Raising PropertyChanged lets WPF bindings on this object, which is the
                // dashboard's DataContext, pick up the new value.
                _connection = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Connection"));
            }
        }

        private TrayIconManager _trayManager;
        /// <summary>
        /// Dashboard pages created by GetView, for SendNotification. Untyped, so that making the
        /// service never loads the WPF page type.
        /// </summary>
        private readonly List<WeakReference> _views = new List<WeakReference>();
        // ── Plugin image (embedded PNG, cached) ─────────────────────────────
        private byte[] _cachedImageBytes;
        /// <summary>
        /// The image is loaded on first read and then cached. If the resource is missing or reading
        /// fails, the null result is not cached, so each later read tries again.
        /// </summary>
        public  byte[] image => _cachedImageBytes ?? (_cachedImageBytes = LoadEmbeddedResourceBytes("ApartmentSecurityPlugin.Images.Apartment32x32.png"));

        /// <summary>
        /// Copies the manifest stream into memory and returns its bytes. A missing resource or any
        /// read error gives null instead of an exception.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        public List<PluginType> Extention => new List<PluginType>() { PluginType.Payroll };

        public object param { get; set; }

        public int Permission => 3;

        #endregion Properties

        #region Constructor
        public ApartmentSecurityService()
        {
            Instance = this;
            Name = "Apartment Security";
            try
            {
                // A failure here is logged rather than thrown, so composition still succeeds.
                // _trayManager then stays null until EnsureTrayInitialized tries again.
                _trayManager = new TrayIconManager();
            }
            catch (Exception ex)
            {
                Trace.TraceError("ApartmentSecurityService init error: " + ex.Message);
            }
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Creates the tray manager only when the constructor failed to or Dispose cleared it. Any
        /// exception is swallowed and leaves the field null.
        /// </summary>
        void EnsureTrayInitialized()
        {
            try
            {
                if (_trayManager == null)
                {
                    _trayManager = new TrayIconManager();
                }
            }
            catch { }
        }

        public void Proc()
        {
            // _trayManager initialised in constructor; ensure it exists.
            EnsureTrayInitialized();

            // The config is reloaded on every call, and its CompanyKey is passed to the store, so
            // the schema setup targets the configured company.
            var cfg = new ApartmentConfigService().Load();
            var store = new ApartmentSqliteStore(cfg.CompanyKey);
            store.InitializeSchemaAsync().GetAwaiter().GetResult();
        }

        public void Func(dynamic paramIn)
        {
            // The bag is stored in param even when it turns out to carry no usable Action.
            param = paramIn;

            if (paramIn == null)
                return;

            string action = null;
            // Reading a member the bag lacks throws at runtime, and a non-string Action becomes
            // null through as. Both cases leave action null, so the call returns having done
            // nothing.
            try { action = paramIn.Action as string; } catch { }
            if (string.IsNullOrWhiteSpace(action))
                return;

            // Action names match without regard to case, so "getuserroles" takes this branch. Any
            // other name falls through and is ignored.
            if (string.Equals(action, "GetUserRoles", StringComparison.OrdinalIgnoreCase))
            {
                var cfg = new ApartmentConfigService().Load();
                // The roles are written back onto the same bag as Result, which is how the caller
                // receives them. A null config yields null.
                paramIn.Result = cfg?.UserRoles;
            }
            else if (string.Equals(action, "RestApi", StringComparison.OrdinalIgnoreCase))
            {
                string command = paramIn.Command as string;
                var payload = paramIn.Payload as JObject;
                // A Command or Payload of the wrong type reaches the dispatcher as null. The
                // dispatch result is stored as ResultTask and not waited on here, so Func returns
                // at once.
                paramIn.ResultTask = ApartmentApiDispatcher.DispatchAsync(command, payload);
            }
        }

        public object GetView()
        {
            return TrackView(new ApartmentDashboard { DataContext = this });
        }

        public object GetView(dynamic paramIn)
        {
            // Support callers that pass an object bag carrying a TabIndex value.
            param = paramIn;
            var view = TrackView(new ApartmentDashboard { DataContext = this });
            try
            {
                if (paramIn != null)
                {
                    // try TabIndex property if present
                    var tabIndexVal = paramIn.TabIndex;
                    // For example, a TabIndex of 2 or "2" converts to 2 and selects that tab. A
                    // bag without TabIndex, or a value Convert cannot turn into an int, throws
                    // into the empty catch, and the dashboard opens on its default tab.
                    if (tabIndexVal != null)
                    {
                        var t = Convert.ToInt32(tabIndexVal);
                        view.SelectTab(t);
                    }
                }
            }
            catch { }

            return view;
        }

        /// <summary>
        /// Remembers a dashboard page that GetView handed out, weakly, so SendNotification can
        /// reach it while the host keeps it open without keeping closed pages alive.
        /// </summary>
        private ApartmentDashboard TrackView(ApartmentDashboard view)
        {
            lock (_views)
            {
                _views.RemoveAll(w => !w.IsAlive);
                _views.Add(new WeakReference(view));
            }
            return view;
        }

        /// <summary>
        /// "RefreshDashboard" makes every live dashboard page refresh itself on its own dispatcher,
        /// since the tray menu sends it from the tray thread. Other messages are ignored.
        /// </summary>
        public void SendNotification(NotificationMessage<string> message)
        {
            if (!string.Equals(message?.Content, "RefreshDashboard", StringComparison.Ordinal)) return;
            List<ApartmentDashboard> live;
            lock (_views)
            {
                live = _views.Select(w => w.Target as ApartmentDashboard).Where(v => v != null).ToList();
            }
            foreach (var view in live)
            {
                view.Dispatcher.InvokeAsync(() => view.RefreshAllAsync());
            }
        }

        /// <summary>
        /// The requested tab travels with the request as TabIndex, the same member the GetView
        /// overload reads.
        /// </summary>
        public void TriggerOpenDashboard(int tabIndex = 0)
        {
            dynamic plugInParam = new ExpandoObject();
            plugInParam.Action = "OpenApartmentDashboard";
            plugInParam.TabIndex = tabIndex;
            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.Payroll,
                param = plugInParam
            });
        }

        /// <summary>
        /// Passes the given payload to the host as a sales voucher request.
        /// </summary>
        public void TriggerOpenSalesVoucher(object payload)
        {
            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.Payroll,
                param = payload
            });
        }

        public void TriggerSaveUserRoles(Dictionary<string, string> roles, Action<bool, string> onDone = null)
        {
            dynamic plugInParam = new ExpandoObject();
            plugInParam.Action = "SaveApartmentUserRoles";
            // A null roles map is replaced by an empty case-insensitive dictionary, so the request
            // always carries a dictionary.
            plugInParam.Roles = roles ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            plugInParam.OnDone = onDone;

            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.Payroll,
                param = plugInParam
            });
        }

        /// <summary>
        /// Wraps the typed callbacks in raw ones that accept lists of string-keyed dictionaries,
        /// then sends them all in one "LoadApartmentHostContext" request. onLoaded is always
        /// wrapped and is checked with ?. when it runs. Each other typed callback that is left null
        /// produces a null raw callback on the bag.
        /// </summary>
        public void TriggerLoadHostContext(long branchId, Action<List<HostUserSummary>, List<HostUnitSummary>> onLoaded, Action<string> onError = null, Action<List<HostBrokerSummary>> onBrokersLoaded = null, Action<List<HostLedgerHeadOption>, List<HostLedgerHeadOption>, List<HostLedgerHeadOption>> onLedgerHeadsLoaded = null, Action<List<HostLocationOption>> onLocationsLoaded = null)
        {
            Action<List<Dictionary<string, object>>, List<Dictionary<string, object>>> onLoadedRaw = (rawUsers, rawUnits) =>
            {
                var users = new List<HostUserSummary>();
                if (rawUsers != null)
                {
                    foreach (var r in rawUsers)
                    {
                        // For example, a row with Id "42" gives Id 42, and a missing or null Id
                        // gives 0. A non-string Username or SplFld1 becomes null. Convert.ToInt64
                        // throws on a value such as "abc", and that exception leaves the callback.
                        users.Add(new HostUserSummary
                        {
                            Id = r.TryGetValue("Id", out var id) && id != null ? Convert.ToInt64(id) : 0,
                            Username = r.TryGetValue("Username", out var un) ? un as string : null,
                            SplFld1 = r.TryGetValue("SplFld1", out var fn) ? fn as string : null
                        });
                    }
                }
                var units = new List<HostUnitSummary>();
                if (rawUnits != null)
                {
                    foreach (var r in rawUnits)
                    {
                        // A missing Occupancy defaults to "Owner", but a present non-string value
                        // becomes null. HasPortalPassword is true only when the value is present,
                        // non-null and converts to true, such as true or "True". A value like
                        // "yes" makes Convert.ToBoolean throw.
                        units.Add(new HostUnitSummary
                        {
                            HeadId = r.TryGetValue("HeadId", out var headId) && headId != null ? Convert.ToInt64(headId) : 0,
                            FlatNo = r.TryGetValue("FlatNo", out var flatNo) ? flatNo as string : null,
                            ResidentName = r.TryGetValue("ResidentName", out var resident) ? resident as string : null,
                            Phone = r.TryGetValue("Phone", out var phone) ? phone as string : null,
                            Tower = r.TryGetValue("Tower", out var tower) ? tower as string : null,
                            Floor = r.TryGetValue("Floor", out var floor) ? floor as string : null,
                            Occupancy = r.TryGetValue("Occupancy", out var occ) ? occ as string : "Owner",
                            HasPortalPassword = r.TryGetValue("HasPortalPassword", out var hpw) && hpw != null && Convert.ToBoolean(hpw)
                        });
                    }
                }
                onLoaded?.Invoke(users, units);
            };

            Action<List<Dictionary<string, object>>> onBrokersLoadedRaw = null;
            if (onBrokersLoaded != null)
            {
                // This callback is built only when the caller asked for brokers, so the host
                // otherwise receives null. Inside it, onBrokersLoaded is called directly because
                // it is already known to be non-null.
                onBrokersLoadedRaw = (rawBrokers) =>
                {
                    var brokers = new List<HostBrokerSummary>();
                    if (rawBrokers != null)
                    {
                        foreach (var r in rawBrokers)
                        {
                            brokers.Add(new HostBrokerSummary
                            {
                                Id = r.TryGetValue("Id", out var bid) && bid != null ? Convert.ToInt64(bid) : 0,
                                Name = r.TryGetValue("Name", out var bname) ? bname as string : null,
                                Phone = r.TryGetValue("Phone", out var bphone) ? bphone as string : null
                            });
                        }
                    }
                    onBrokersLoaded(brokers);
                };
            }

            Action<List<Dictionary<string, object>>, List<Dictionary<string, object>>, List<Dictionary<string, object>>> onLedgerHeadsLoadedRaw = null;
            if (onLedgerHeadsLoaded != null)
            {
                // All three lists go through ParseLedgerHeads, so cash, bank and expense heads are
                // converted by the same rules.
                onLedgerHeadsLoadedRaw = (rawCash, rawBank, rawExp) =>
                    onLedgerHeadsLoaded(ParseLedgerHeads(rawCash), ParseLedgerHeads(rawBank), ParseLedgerHeads(rawExp));
            }

            Action<List<Dictionary<string, object>>> onLocationsLoadedRaw = null;
            if (onLocationsLoaded != null)
            {
                onLocationsLoadedRaw = (rawLocs) =>
                {
                    var locs = new List<HostLocationOption>();
                    if (rawLocs != null)
                    {
                        foreach (var r in rawLocs)
                        {
                            // Location names fall back to an empty string rather than null, the
                            // same as ledger head names in ParseLedgerHeads.
                            locs.Add(new HostLocationOption
                            {
                                Id = r.TryGetValue("Id", out var lid) && lid != null ? Convert.ToInt64(lid) : 0,
                                Name = r.TryGetValue("Name", out var lname) ? lname as string ?? string.Empty : string.Empty
                            });
                        }
                    }
                    onLocationsLoaded(locs);
                };
            }

            dynamic plugInParam = new ExpandoObject();
            plugInParam.Action = "LoadApartmentHostContext";
            plugInParam.BranchId = branchId;
            plugInParam.OnLoaded = onLoadedRaw;
            plugInParam.OnError = onError;
            plugInParam.OnBrokersLoaded = onBrokersLoadedRaw;
            plugInParam.OnLedgerHeadsLoaded = onLedgerHeadsLoadedRaw;
            plugInParam.OnLocationsLoaded = onLocationsLoadedRaw;

            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.Payroll,
                param = plugInParam
            });
        }

        /// <summary>Asks the host to open its customer screen; onClosed is passed along with the request.</summary>
        public void TriggerOpenCustomerScreen(Action onClosed = null)
        {
            dynamic plugInParam = new ExpandoObject();
            plugInParam.Action = "OpenCustomerScreen";
            // The close callback is only passed along in the request; nothing in this class
            // invokes it.
            plugInParam.OnClosed = onClosed;
            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.Payroll,
                param = plugInParam
            });
        }

        /// <summary>Asks the host to set the resident portal password hash for the unit; onCompleted is passed along with the request.</summary>
        public void TriggerSetResidentPassword(long headId, string passwordHash, Action<bool, string> onCompleted)
        {
            dynamic plugInParam = new ExpandoObject();
            plugInParam.Action = "SetResidentPortalPassword";
            plugInParam.HeadId = headId;
            // Only the hash is placed in the request. headId names the unit, in the same way as
            // HeadId on HostUnitSummary.
            plugInParam.PasswordHash = passwordHash;
            plugInParam.OnCompleted = onCompleted;
            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.Payroll,
                param = plugInParam
            });
        }

        #endregion Methods

        /// <summary>Dispose tray icon manager.</summary>
        public void Dispose()
        {
            // Clearing the field after disposal means a later Proc call creates a fresh tray
            // manager through EnsureTrayInitialized.
            _trayManager?.Dispose();
            _trayManager = null;
        }

        /// <summary>
        /// Returns an empty list, never null, for a null source. A missing or null HeadId becomes
        /// 0, and a missing or non-string Name becomes an empty string. For example, HeadId 7 with
        /// Name null gives HeadId 7 and Name "".
        /// </summary>
        internal static List<HostLedgerHeadOption> ParseLedgerHeads(List<Dictionary<string, object>> src)
        {
            var result = new List<HostLedgerHeadOption>();
            if (src == null) return result;
            foreach (var r in src)
            {
                result.Add(new HostLedgerHeadOption
                {
                    HeadId = r.TryGetValue("HeadId", out var hid) && hid != null ? Convert.ToInt64(hid) : 0,
                    Name   = r.TryGetValue("Name",   out var nm)  ? nm as string ?? string.Empty : string.Empty
                });
            }
            return result;
        }
    }
}
