/*
 * Runs the society dashboard page. On load it reads the saved settings, opens a SQLite store keyed
 * by the company key, and then refreshes everything: every list for the active branch is fetched,
 * and the KPI counters and grids are filled in one pass on the UI thread. Host data arrives later
 * through callbacks registered with the service singleton: users, flats, staff names, ledger heads
 * and gate locations. Each list tab keeps a full cache plus page number, page size and page count,
 * and its Apply...FilterAndPage method rebuilds the visible page from those. Write actions save to
 * the store and then rerun the full refresh, while voucher posting is reached by reflection on a
 * host controller type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using InventoryPlusPlugIn;
using ApartmentSecurityPlugin.Data;
using ApartmentSecurityPlugin.Engines;
using Microsoft.Win32;

namespace ApartmentSecurityPlugin.View
{
    public partial class ApartmentDashboard : System.Windows.Controls.Page
    {
        /// <summary>
        /// Loads and saves the settings object and resolves the media folder. The same instance is
        /// used for the page's lifetime.
        /// </summary>
        private readonly ApartmentConfigService _configService = new ApartmentConfigService();
        /// <summary>
        /// Set by LoadConfigToUi and then changed in place by BtnSaveConfig_Click. The bill run,
        /// backup, archive, and the pairing and QR dialogs all read it, so unsaved edits in the
        /// form have no effect until Save is pressed.
        /// </summary>
        private ApartmentConfig _config;
        /// <summary>
        /// Built from the company key. It is created once in LoadConfigToUi and created again after
        /// each config save, so later reads and writes go through a store for the newly saved key.
        /// </summary>
        private ApartmentSqliteStore _store;

        /// <summary>
        /// Rows bound to GridUserRoles. Cell edits write straight into these objects, and
        /// BtnSaveUserRoles_Click reads them back, so the list must stay the same instance the grid
        /// is bound to.
        /// </summary>
        private List<UserRoleRow> _userRoleRows = new List<UserRoleRow>();
        /// <summary>
        /// Flats reported by the host. The list stays empty until the host callback fires. It
        /// drives the resident grid, the vehicle flat combo, the flat labels in the complaint grid
        /// and the bill run, which refuses to run while it is empty.
        /// </summary>
        private List<HostUnitSummary> _hostUnits = new List<HostUnitSummary>();
        /// <summary>
        /// Gate locations from the host. They fill the check-in gate combo and turn gate ids into
        /// names in the attendance report.
        /// </summary>
        private List<HostLocationOption> _hostLocations = new List<HostLocationOption>();
        /// <summary>
        /// Every vehicle for the branch, replaced on each refresh. The vehicle grid shows a
        /// filtered page of it.
        /// </summary>
        private List<AptVehicle> _allVehiclesCache = new List<AptVehicle>();
        /// <summary>
        /// Only today's open check-ins, each joined to its staff record. The staff grid pages over
        /// this list, not over all staff, so staff who are not checked in never appear there.
        /// </summary>
        private List<ActiveStaffGridRow> _activeStaffCache = new List<ActiveStaffGridRow>();
        /// <summary>
        /// Holds the Id of the vehicle row picked for editing, and null when adding.
        /// BtnAddVehicle_Click reuses this Id so that the upsert replaces that vehicle instead of
        /// creating a new one.
        /// </summary>
        private string _editingVehicleId = null;

        /// <summary>
        /// The four paging triples below all follow one rule. The page number is 1-based. The size
        /// starts at 25 to match the item marked IsSelected in XAML. The page count is never below
        /// 1, and the matching Apply method recomputes it and clamps the page.
        /// </summary>
        private int _residentPage = 1;
        private int _residentPageSize = 25;
        private int _residentTotalPages = 1;

        /// <summary>
        /// Paging state for the staff grid, which pages over _activeStaffCache.
        /// </summary>
        private int _staffPage = 1;
        private int _staffPageSize = 25;
        private int _staffTotalPages = 1;
        /// <summary>
        /// Every staff record for the branch. It maps attendance rows to names, prefills the staff
        /// form when a name is picked, and is reused by the attendance report instead of querying
        /// again.
        /// </summary>
        private List<AptStaff> _allStaffCache = new List<AptStaff>();

        /// <summary>
        /// Paging state for the vehicle grid.
        /// </summary>
        private int _vehiclePage = 1;
        private int _vehiclePageSize = 25;
        private int _vehicleTotalPages = 1;

        /// <summary>
        /// Every complaint for the branch. Grid rows are built from it with flat labels taken from
        /// _hostUnits.
        /// </summary>
        private List<AptComplaint> _allComplaintsCache = new List<AptComplaint>();
        private int _complaintPage = 1;
        private int _complaintPageSize = 25;
        private int _complaintTotalPages = 1;

        /// <summary>
        /// Payment captures for the branch, one grid row each.
        /// </summary>
        private List<AptPaymentCapture> _allDuesCache = new List<AptPaymentCapture>();
        /// <summary>
        /// Maintenance bills. These are never listed on their own; they only feed the totals line
        /// and the billed and paid columns of each capture row.
        /// </summary>
        private List<AptMaintenanceBill> _allBillsCache = new List<AptMaintenanceBill>();
        private int _duesPage = 1;
        private int _duesPageSize = 25;
        private int _duesTotalPages = 1;

        /// <summary>
        /// Order matters here. InitializeComponent must create the named controls before anything
        /// touches them, and LoadConfigToUi creates _store before the Loaded handler's refresh
        /// needs it. The bill period box starts at the current local month.
        /// </summary>
        public ApartmentDashboard()
        {
            InitializeComponent();
            ApplyHostTheme(this);
            if (TxtBillPeriod != null) TxtBillPeriod.Text = DateTime.Now.ToString("yyyy-MM");
            LoadConfigToUi();
            // The theme is applied again once the page is loaded, reading the main window and the
            // host theme a second time. Then the first full refresh runs.
            Loaded += async (s, e) => {
                ApplyHostTheme(this);
                await RefreshAllAsync().ConfigureAwait(false);
            };
        }

        /// <summary>
        /// Reads the host's theme and applies it to the target. Every host or library type is found
        /// by name among the loaded assemblies, so there is no compile-time reference, and each
        /// step does nothing if its type or member is missing. Any exception is swallowed, so a
        /// theming failure never stops the page from opening. It is internal static and accepts any
        /// DependencyObject, not only this page.
        /// </summary>
        internal static void ApplyHostTheme(System.Windows.DependencyObject target)
        {
            if (target == null) return;
            try
            {
                // 1) Enable standard WPF controls theming from host DevExpress WPF LightweightThemeManager
                var ltmType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("DevExpress.Xpf.Core.LightweightThemeManager", false))
                    .FirstOrDefault(t => t != null);
                // Calls the static SetAllowStandardControlsTheming(target, true) with exactly that
                // parameter signature. A null type or method simply skips the call.
                ltmType?.GetMethod("SetAllowStandardControlsTheming", new[] { typeof(System.Windows.DependencyObject), typeof(bool) })?.Invoke(null, new object[] { target, true });

                // 2) Fetch current host theme from Business.Data.Common.GlobalProperty
                string hostTheme = null;
                // The assembly-qualified lookup is tried first. Scanning every loaded assembly is
                // the fallback. MyTheme is read from the static Instance of the host's global
                // property type.
                var bType = Type.GetType("Business.Data.Common.GlobalProperty, Business.Data") ??
                            AppDomain.CurrentDomain.GetAssemblies()
                                .Select(a => a.GetType("Business.Data.Common.GlobalProperty", false))
                                .FirstOrDefault(t => t != null);
                var instance = bType?.GetProperty("Instance")?.GetValue(null);
                hostTheme = instance?.GetType().GetProperty("MyTheme")?.GetValue(instance) as string;

                // Fallback to DevExpress WPF's current ApplicationThemeName
                if (string.IsNullOrWhiteSpace(hostTheme))
                {
                    // Used only when the host gave no theme name. It reads the library's
                    // application-wide theme name instead.
                    var atType = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("DevExpress.Xpf.Core.ApplicationThemeHelper", false))
                        .FirstOrDefault(t => t != null);
                    hostTheme = atType?.GetProperty("ApplicationThemeName")?.GetValue(null) as string;
                }

                // 3) Sync active skin name on the plugin root element
                if (!string.IsNullOrWhiteSpace(hostTheme))
                {
                    // Gives the target the same theme name as the host, so library-styled content
                    // inside the page matches the host.
                    var tmType = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("DevExpress.Xpf.Core.ThemeManager", false))
                        .FirstOrDefault(t => t != null);
                    tmType?.GetMethod("SetThemeName", new[] { typeof(System.Windows.DependencyObject), typeof(string) })?.Invoke(null, new object[] { target, hostTheme });
                }

                // 4) Runtime dark-mode detection based on background luminance / theme name
                bool isDarkHost = false;
                // Three dark-mode checks run in order, and each runs only if the earlier ones
                // found nothing. The luma weights 0.299, 0.587 and 0.114 give a value from 0 to 1.
                var mainWin = System.Windows.Application.Current?.MainWindow;

                // Host skin foreground luminance
                if (mainWin?.GetValue(System.Windows.Documents.TextElement.ForegroundProperty) is System.Windows.Media.SolidColorBrush fgBrush)
                {
                    // Light text implies a dark background. Example: foreground (241,245,249)
                    // gives (72.06 + 143.82 + 28.39) / 255 ≈ 0.96, which is above 0.5, so the host
                    // counts as dark.
                    double luminance = (0.299 * fgBrush.Color.R + 0.587 * fgBrush.Color.G + 0.114 * fgBrush.Color.B) / 255.0;
                    isDarkHost = luminance > 0.50;
                }

                // Host window background luminance
                if (!isDarkHost && mainWin?.Background is System.Windows.Media.SolidColorBrush bgBrush)
                {
                    // A dark background is checked directly. Example: background (30,30,30) gives
                    // 30/255 ≈ 0.12, which is below 0.5, so the host counts as dark.
                    double luminance = (0.299 * bgBrush.Color.R + 0.587 * bgBrush.Color.G + 0.114 * bgBrush.Color.B) / 255.0;
                    isDarkHost = luminance < 0.50;
                }

                // Host skin name keyword check (e.g. Dark, Night, Black, Midnight)
                if (!isDarkHost && !string.IsNullOrWhiteSpace(hostTheme))
                {
                    // A case-insensitive substring match on the theme name is the last resort,
                    // used when neither brush is a SolidColorBrush.
                    isDarkHost = hostTheme.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 hostTheme.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 hostTheme.IndexOf("Midnight", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 hostTheme.IndexOf("Night", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                // Only dark hosts get a forced foreground. Light hosts keep the default. Both the
                // Foreground property and the inherited TextElement.Foreground are set, so plain
                // text children pick up the colour too.
                if (isDarkHost)
                {
                    // Force light slate foreground for readability on dark backgrounds
                    var lightFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249));
                    if (target is System.Windows.Controls.Control ctrl) ctrl.Foreground = lightFg;
                    else if (target is System.Windows.Controls.Page page) page.Foreground = lightFg;
                    target.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, lightFg);

                    // The tab control is set explicitly as well, since its own styles may not
                    // inherit the page value.
                    if (target is ApartmentDashboard dash && dash.MainTabs != null)
                    {
                        dash.MainTabs.Foreground = lightFg;
                        dash.MainTabs.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, lightFg);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets callers outside the page switch tabs. An index outside the tab range is ignored.
        /// </summary>
        public void SelectTab(int tabIndex)
        {
            if (MainTabs != null && tabIndex >= 0 && tabIndex < MainTabs.Items.Count)
            {
                MainTabs.SelectedIndex = tabIndex;
            }
        }

        /// <summary>
        /// Reads the settings and rebuilds the store from the company key, then copies every value
        /// into the form. Decimals use the invariant "0.##" format, so 1500.50 shows as "1500.5"
        /// and 12 shows as "12". The ledger head combos have no items yet at this point; their
        /// SelectedValue is set again when the host heads callback fills them.
        /// </summary>
        private void LoadConfigToUi()
        {
            _config = _configService.Load();
            _store = new ApartmentSqliteStore(_config.CompanyKey);

            TxtSocietyName.Text = _config.SocietyName;
            TxtSocietyBadge.Text = "(" + _config.SocietyName + ")";
            TxtCompanyKey.Text = _config.CompanyKey;
            TxtPortalUrl.Text = _config.PublicPortalBaseUrl;
            TxtWalkInTimeout.Text = _config.WalkInTimeoutSeconds.ToString();
            TxtOverstayHours.Text = _config.OverstayAlertHours.ToString();
            TxtPhotoRetention.Text = _config.PhotoRetentionDays.ToString();
            TxtMediaRoot.Text = ApartmentConfigService.ResolveMediaRoot(_config);
            TxtBackupPath.Text = _config.BackupPath;
            ChkWhatsAppAutoSend.IsChecked = _config.EnableWhatsAppAutoSend;
            CmbCalcMode.SelectedIndex = string.Equals(_config.MaintenanceCalcMode, "PerSqFt", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            TxtDefaultRate.Text = _config.DefaultMaintenanceRate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TxtDefaultSinkingFund.Text = _config.DefaultSinkingFund.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TxtDefaultLateFee.Text = _config.DefaultLateFee.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TxtDefaultGst.Text = _config.DefaultGstPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            CmbDefaultCashHead.SelectedValue = _config.DefaultCashHeadId;
            CmbDefaultBankHead.SelectedValue = _config.DefaultBankHeadId;
            CmbDefaultExpenseHead.SelectedValue = _config.DefaultExpenseHeadId;
            ChkRequireRefNonCash.IsChecked = _config.RequireReferenceForNonCash;
            ChkAutoPostToHost.IsChecked = _config.AutoPostReceiptsToHost;
            // The archive year defaults to the previous UTC year.
            TxtArchiveYear.Text = (DateTime.UtcNow.Year - 1).ToString();
        }

        /// <summary>
        /// Every store query and host call scopes by this id. The host's param.BranchId is read
        /// dynamically, and any error, null or non-positive value falls back to branch 1.
        /// </summary>
        private static long GetActiveBranchId()
        {
            try
            {
                dynamic hostParam = ApartmentSecurityService.Instance?.param;
                if (hostParam != null && hostParam.BranchId != null)
                {
                    long bId = Convert.ToInt64(hostParam.BranchId);
                    if (bId > 0) return bId;
                }
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// Joins attendance rows to staff records to list who is inside now. Staff ids must be
        /// non-null and unique ignoring case, or ToDictionary throws. Null inputs are treated as
        /// empty lists.
        /// </summary>
        private static List<ActiveStaffGridRow> BuildActiveStaffRows(List<AptStaff> staff, List<AptStaffAttendance> attendance)
        {
            var byId = (staff ?? new List<AptStaff>()).ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
            var rows = new List<ActiveStaffGridRow>();
            foreach (var a in attendance ?? new List<AptStaffAttendance>())
            {
                // Only show staff who have NOT checked out yet
                if (!string.IsNullOrWhiteSpace(a.CheckOutAt)) continue;
                // Attendance whose StaffId matches no staff record is dropped. A missing StaffId
                // is looked up as an empty string.
                byId.TryGetValue(a.StaffId ?? string.Empty, out var s);
                if (s == null) continue;
                
                string checkInLocal = a.CheckInAt;
                // The check-in time is parsed in the current culture and shown as local "dd-MMM
                // HH:mm". If it cannot be parsed, the raw stored text is shown.
                if (DateTimeOffset.TryParse(a.CheckInAt, out var dto)) checkInLocal = dto.ToLocalTime().ToString("dd-MMM HH:mm");

                rows.Add(new ActiveStaffGridRow
                {
                    Staff = s,
                    CheckInDisplay = checkInLocal
                });
            }
            return rows;
        }

        /// <summary>
        /// The single refresh path that every write action ends with. The schema is ensured first,
        /// then eleven queries run one after another for the active branch. Derived lists and
        /// caches are built off the UI thread, and one dispatcher call assigns all counters and
        /// grids. Host context and the report reload come after that. Any exception is reported in
        /// the status bar instead of being thrown.
        /// </summary>
        public async Task RefreshAllAsync()
        {
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                long branchId = GetActiveBranchId();

                var inside = await _store.GetInsideVisitorsAsync(branchId).ConfigureAwait(false);
                // Visitors waiting on a resident's decision, counted in the Pending Approval KPI.
                var pending = await _store.GetVisitorLogsByStatusAsync(branchId, "PendingResident").ConfigureAwait(false);
                var passes = await _store.GetActiveGatePassesAsync(branchId).ConfigureAwait(false);
                var parcels = await _store.GetParcelsAsync(branchId).ConfigureAwait(false);
                var incidents = await _store.GetIncidentsAsync(branchId).ConfigureAwait(false);
                var staff = await _store.GetStaffAsync(branchId).ConfigureAwait(false);
                // Attendance is keyed by the UTC date in yyyy-MM-dd form, the same key that
                // check-in writes as ShiftDate and check-out searches for.
                var attendance = await _store.GetStaffAttendanceAsync(branchId, DateTime.UtcNow.ToString("yyyy-MM-dd")).ConfigureAwait(false);
                var vehicles = await _store.GetVehiclesAsync(branchId).ConfigureAwait(false);
                var complaints = await _store.GetComplaintsAsync(branchId).ConfigureAwait(false);
                var dues = await _store.GetPaymentCapturesAsync(branchId).ConfigureAwait(false);
                var bills = await _store.GetMaintenanceBillsAsync(branchId).ConfigureAwait(false);

                // The parcel KPI and grid show only parcels with status AtGate. The incident KPI
                // counts everything not marked Resolved, including rows with a null status.
                var atGateParcels = parcels.Where(p => string.Equals(p.Status, "AtGate", StringComparison.OrdinalIgnoreCase)).ToList();
                var openIncidents = incidents.Where(i => !string.Equals(i.Status, "Resolved", StringComparison.OrdinalIgnoreCase)).ToList();

                // The staff cache is replaced before the active rows are built.
                // ResolveTargetStaffAsync and the attendance report read this cache later.
                _allStaffCache = staff ?? new List<AptStaff>();
                var activeStaffRows = BuildActiveStaffRows(_allStaffCache, attendance);

                await Dispatcher.InvokeAsync(() =>
                {
                    TxtKpiInside.Text = inside.Count.ToString();
                    TxtKpiPending.Text = pending.Count.ToString();
                    TxtKpiPasses.Text = passes.Count.ToString();
                    TxtKpiParcels.Text = atGateParcels.Count.ToString();
                    TxtKpiIncidents.Text = openIncidents.Count.ToString();
                    TxtKpiStaff.Text = activeStaffRows.Count.ToString();

                    GridInsideVisitors.ItemsSource = inside;
                    GridDashboardParcels.ItemsSource = atGateParcels;
                    GridDashboardIncidents.ItemsSource = openIncidents;
                    
                    // Each cache is swapped and then its Apply method is called, so the current
                    // search text, status filter and page survive a refresh; the page is clamped
                    // if the list shrank.
                    _activeStaffCache = activeStaffRows ?? new List<ActiveStaffGridRow>();
                    ApplyStaffFilterAndPage();
                    
                    _allVehiclesCache = vehicles ?? new List<AptVehicle>();
                    ApplyVehicleFilterAndPage();

                    _allComplaintsCache = complaints ?? new List<AptComplaint>();
                    ApplyComplaintFilterAndPage();

                    _allDuesCache = dues ?? new List<AptPaymentCapture>();
                    _allBillsCache = bills ?? new List<AptMaintenanceBill>();
                    ApplyDuesFilterAndPage();

                    TxtStatus.Text = $"Dashboard synced at {DateTime.Now:HH:mm:ss}.";
                });

                // Host data is requested again on each refresh. Its callbacks update their own
                // controls whenever they fire.
                LoadHostContext(branchId);
                await LoadSelectedReportAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors from any query or UI step end up here as a status message.
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Registers five callbacks with the service singleton: users and flats, errors, staff
        /// names, ledger heads and gate locations. Each one moves its work onto the UI thread. No
        /// order between the callbacks is assumed, which is why the complaint grid is rebuilt when
        /// flats arrive so that its labels pick up flat names.
        /// </summary>
        private void LoadHostContext(long branchId)
        {
            ApartmentSecurityService.Instance?.TriggerLoadHostContext(branchId, (users, units) =>
            {
                var roleRows = (users ?? new List<HostUserSummary>()).Select(u =>
                {
                    // The role comes from the user's SplFld1 field, trimmed. When it is blank, the
                    // user named admin (any case) gets Admin and everyone else gets Guard.
                    string role = !string.IsNullOrWhiteSpace(u.SplFld1) ? u.SplFld1.Trim() : (string.Equals(u.Username, "admin", StringComparison.OrdinalIgnoreCase) ? "Admin" : "Guard");
                    return new UserRoleRow { Username = u.Username, Role = role };
                }).ToList();

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _userRoleRows = roleRows;
                    GridUserRoles.ItemsSource = _userRoleRows;
                    _hostUnits = units ?? new List<HostUnitSummary>();

                    // Both grids are rebuilt because resident rows and complaint flat labels come
                    // from _hostUnits.
                    ApplyResidentFilterAndPage();
                    ApplyComplaintFilterAndPage();
                    
                    CmbVehicleUnit.ItemsSource = _hostUnits;
                    // The first flat is picked only when nothing is selected yet, so a choice the
                    // user already made survives later callbacks.
                    if (_hostUnits.Count > 0 && CmbVehicleUnit.SelectedIndex < 0)
                    {
                        CmbVehicleUnit.SelectedIndex = 0;
                    }
                }));
            }, 
            err => this.Dispatcher.BeginInvoke(new Action(() => TxtStatus.Text = "Host context load error: " + err)),
            brokers =>
        {
            // Runs on the thread pool so the store work stays off the UI thread. Each host staff
            // entry that matches no stored staff by id or by name gets a staff record in category
            // Staff. Then staff and today's attendance are read again so the grid reflects the
            // additions. Any exception is shown in the status line.
            _ = Task.Run(async () =>
            {
                try
                {
                    var brokerList = brokers ?? new List<HostBrokerSummary>();
                    if (brokerList.Count > 0 && _store != null)
                    {
                        await _store.InitializeSchemaAsync().ConfigureAwait(false);
                        long bId = GetActiveBranchId();
                        var existing = await _store.GetStaffAsync(bId).ConfigureAwait(false);
                        foreach (var b in brokerList)
                        {
                            // The invariant string of the host id becomes the staff Id, so
                            // repeated syncs find the same record instead of adding duplicates.
                            string bid = b.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            bool found = existing.Any(s => string.Equals(s.Id, bid, StringComparison.OrdinalIgnoreCase) || string.Equals(s.FullName, b.Name, StringComparison.OrdinalIgnoreCase));
                            // Entries with a blank name are never added.
                            if (!found && !string.IsNullOrWhiteSpace(b.Name))
                            {
                                await _store.UpsertStaffAsync(new AptStaff
                                {
                                    Id = bid,
                                    BranchId = bId,
                                    FullName = b.Name.Trim(),
                                    Phone = b.Phone?.Trim() ?? string.Empty,
                                    Category = "Staff"
                                }).ConfigureAwait(false);
                            }
                        }
                        
                        var refreshed = await _store.GetStaffAsync(bId).ConfigureAwait(false);
                        var att = await _store.GetStaffAttendanceAsync(bId, DateTime.UtcNow.ToString("yyyy-MM-dd")).ConfigureAwait(false);
                        _allStaffCache = refreshed ?? new List<AptStaff>();
                        var activeRows = BuildActiveStaffRows(_allStaffCache, att);

                        await Dispatcher.InvokeAsync(() =>
                        {
                            // The name combo lists the host entries themselves, not stored staff
                            // records. CmbStaffName_SelectionChanged then looks up the matching
                            // staff record.
                            CmbStaffName.ItemsSource = brokerList;
                            
                            _activeStaffCache = activeRows ?? new System.Collections.Generic.List<ActiveStaffGridRow>();
                            ApplyStaffFilterAndPage();
                        });
                    }
                    else
                    {
                        // With no entries or no store, only the combo is filled.
                        await Dispatcher.InvokeAsync(() => CmbStaffName.ItemsSource = brokerList);
                    }
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Host staff sync error: " + ex.Message);
                }
            });
        },
        (cashHeads, bankHeads, expHeads) =>
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // WithAutoOption puts head 0 first. A config value of 0, or a missing config,
                // selects that "Auto / None" row.
                CmbDefaultCashHead.ItemsSource = WithAutoOption(cashHeads);
                CmbDefaultBankHead.ItemsSource = WithAutoOption(bankHeads);
                CmbDefaultExpenseHead.ItemsSource = WithAutoOption(expHeads);

                CmbDefaultCashHead.SelectedValue = _config?.DefaultCashHeadId ?? 0L;
                CmbDefaultBankHead.SelectedValue = _config?.DefaultBankHeadId ?? 0L;
                CmbDefaultExpenseHead.SelectedValue = _config?.DefaultExpenseHeadId ?? 0L;
            }));
        },
        locations =>
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A null location list becomes empty. The first gate is picked only when none is
                // selected yet.
                _hostLocations = locations ?? new List<HostLocationOption>();
                CmbStaffGateLocation.ItemsSource = _hostLocations;
                if (_hostLocations.Count > 0 && CmbStaffGateLocation.SelectedIndex < 0)
                {
                    CmbStaffGateLocation.SelectedIndex = 0;
                }
            }));
        });
        }

        /// <summary>
        /// Case-insensitive substring test. A null or empty value never matches. Callers only call
        /// it with a non-empty trimmed query.
        /// </summary>
        private static bool ContainsText(string value, string query)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads the page size from the selected item's text, such as "50". It returns false when
        /// nothing is selected, the text is not a number, or the number is not positive. In that
        /// case the caller keeps its current size.
        /// </summary>
        private static bool TryGetPageSize(ComboBox combo, out int size)
        {
            size = 0;
            return combo?.SelectedItem is ComboBoxItem item && int.TryParse(item.Content?.ToString(), out size) && size > 0;
        }

        // ==================== RESIDENTS ====================

        private void ApplyResidentFilterAndPage()
        {
            if (GridUnits == null) return;
            string q = (TxtResidentSearch?.Text ?? string.Empty).Trim();
            IEnumerable<HostUnitSummary> query = _hostUnits ?? new List<HostUnitSummary>();
            if (!string.IsNullOrEmpty(q))
            {
                // The search covers flat number, resident, phone, tower, floor and occupancy.
                query = query.Where(u => ContainsText(u.FlatNo, q) || ContainsText(u.ResidentName, q) || ContainsText(u.Phone, q)
                    || ContainsText(u.Tower, q) || ContainsText(u.Floor, q) || ContainsText(u.Occupancy, q));
            }
            var filtered = query.ToList();
            int total = filtered.Count;
            _residentTotalPages = Math.Max(1, (int)Math.Ceiling((double)total / _residentPageSize));
            if (_residentPage < 1) _residentPage = 1;
            if (_residentPage > _residentTotalPages) _residentPage = _residentTotalPages;

            GridUnits.ItemsSource = filtered.Skip((_residentPage - 1) * _residentPageSize).Take(_residentPageSize).ToList();
            if (TxtResidentPageInfo != null) TxtResidentPageInfo.Text = $"Page {_residentPage} of {_residentTotalPages} ({total} flats)";
            if (BtnResidentFirst != null) BtnResidentFirst.IsEnabled = _residentPage > 1;
            if (BtnResidentPrev != null) BtnResidentPrev.IsEnabled = _residentPage > 1;
            if (BtnResidentNext != null) BtnResidentNext.IsEnabled = _residentPage < _residentTotalPages;
            if (BtnResidentLast != null) BtnResidentLast.IsEnabled = _residentPage < _residentTotalPages;
        }

        /// <summary>
        /// A new search starts from the first page of the new result.
        /// </summary>
        private void TxtResidentSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _residentPage = 1;
            ApplyResidentFilterAndPage();
        }

        /// <summary>
        /// Changing the size restarts at page 1. An unreadable size changes nothing.
        /// </summary>
        private void CmbResidentPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TryGetPageSize(CmbResidentPageSize, out int size))
            {
                _residentPageSize = size;
                _residentPage = 1;
                ApplyResidentFilterAndPage();
            }
        }

        private void BtnResidentFirst_Click(object sender, RoutedEventArgs e) { _residentPage = 1; ApplyResidentFilterAndPage(); }

        /// <summary>
        /// The guard keeps the page at 1 or more, and the Apply call redraws even when the page did
        /// not move.
        /// </summary>
        private void BtnResidentPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_residentPage > 1) _residentPage--;
            ApplyResidentFilterAndPage();
        }

        private void BtnResidentNext_Click(object sender, RoutedEventArgs e)
        {
            if (_residentPage < _residentTotalPages) _residentPage++;
            ApplyResidentFilterAndPage();
        }

        private void BtnResidentLast_Click(object sender, RoutedEventArgs e) { _residentPage = _residentTotalPages; ApplyResidentFilterAndPage(); }

        /// <summary>
        /// The button's DataContext is the row's flat. The dialog gets the portal base URL and the
        /// flat's display label and opens modally over this window.
        /// </summary>
        private void BtnFlatQrCode_Click(object sender, RoutedEventArgs e)
        {
            var unit = (sender as FrameworkElement)?.DataContext as HostUnitSummary;
            if (unit == null) return;
            var dialog = new ApartmentPairingDialog(_config?.PublicPortalBaseUrl, unit.DisplayLabel);
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
        }

        // ==================== STAFF ====================

        private void ApplyStaffFilterAndPage()
        {
            if (GridStaff == null) return;
            string q = (TxtStaffSearch?.Text ?? string.Empty).Trim();
            IEnumerable<ActiveStaffGridRow> query = _activeStaffCache ?? new List<ActiveStaffGridRow>();
            if (!string.IsNullOrEmpty(q))
            {
                query = query.Where(s => ContainsText(s.FullName, q) || ContainsText(s.Phone, q) || ContainsText(s.Category, q)
                    || ContainsText(s.PassCode, q) || ContainsText(s.CheckInDisplay, q));
            }
            var filtered = query.ToList();
            int total = filtered.Count;
            _staffTotalPages = Math.Max(1, (int)Math.Ceiling((double)total / _staffPageSize));
            if (_staffPage < 1) _staffPage = 1;
            if (_staffPage > _staffTotalPages) _staffPage = _staffTotalPages;

            GridStaff.ItemsSource = filtered.Skip((_staffPage - 1) * _staffPageSize).Take(_staffPageSize).ToList();
            if (TxtStaffPageInfo != null) TxtStaffPageInfo.Text = $"Page {_staffPage} of {_staffTotalPages} ({total} staff)";
            if (BtnStaffFirst != null) BtnStaffFirst.IsEnabled = _staffPage > 1;
            if (BtnStaffPrev != null) BtnStaffPrev.IsEnabled = _staffPage > 1;
            if (BtnStaffNext != null) BtnStaffNext.IsEnabled = _staffPage < _staffTotalPages;
            if (BtnStaffLast != null) BtnStaffLast.IsEnabled = _staffPage < _staffTotalPages;
        }

        private void TxtStaffSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _staffPage = 1;
            ApplyStaffFilterAndPage();
        }

        private void CmbStaffPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TryGetPageSize(CmbStaffPageSize, out int size))
            {
                _staffPageSize = size;
                _staffPage = 1;
                ApplyStaffFilterAndPage();
            }
        }

        private void BtnStaffFirst_Click(object sender, RoutedEventArgs e) { _staffPage = 1; ApplyStaffFilterAndPage(); }

        private void BtnStaffPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_staffPage > 1) _staffPage--;
            ApplyStaffFilterAndPage();
        }

        private void BtnStaffNext_Click(object sender, RoutedEventArgs e)
        {
            if (_staffPage < _staffTotalPages) _staffPage++;
            ApplyStaffFilterAndPage();
        }

        private void BtnStaffLast_Click(object sender, RoutedEventArgs e) { _staffPage = _staffTotalPages; ApplyStaffFilterAndPage(); }

        // ==================== VEHICLES ====================

        private void ApplyVehicleFilterAndPage()
        {
            if (GridVehicles == null) return;
            string q = (TxtVehicleSearch?.Text ?? string.Empty).Trim();
            IEnumerable<AptVehicle> query = _allVehiclesCache ?? new List<AptVehicle>();
            if (!string.IsNullOrEmpty(q))
            {
                query = query.Where(v => ContainsText(v.PlateNumber, q) || ContainsText(v.StickerNo, q) || ContainsText(v.VehicleType, q)
                    || v.HeadId.ToString().IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            var filtered = query.ToList();
            int total = filtered.Count;
            _vehicleTotalPages = Math.Max(1, (int)Math.Ceiling((double)total / _vehiclePageSize));
            if (_vehiclePage < 1) _vehiclePage = 1;
            if (_vehiclePage > _vehicleTotalPages) _vehiclePage = _vehicleTotalPages;

            GridVehicles.ItemsSource = filtered.Skip((_vehiclePage - 1) * _vehiclePageSize).Take(_vehiclePageSize).ToList();
            if (TxtVehiclePageInfo != null) TxtVehiclePageInfo.Text = $"Page {_vehiclePage} of {_vehicleTotalPages} ({total} vehicles)";
            if (BtnVehicleFirst != null) BtnVehicleFirst.IsEnabled = _vehiclePage > 1;
            if (BtnVehiclePrev != null) BtnVehiclePrev.IsEnabled = _vehiclePage > 1;
            if (BtnVehicleNext != null) BtnVehicleNext.IsEnabled = _vehiclePage < _vehicleTotalPages;
            if (BtnVehicleLast != null) BtnVehicleLast.IsEnabled = _vehiclePage < _vehicleTotalPages;
        }

        private void TxtVehicleSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _vehiclePage = 1;
            ApplyVehicleFilterAndPage();
        }

        private void CmbVehiclePageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TryGetPageSize(CmbVehiclePageSize, out int size))
            {
                _vehiclePageSize = size;
                _vehiclePage = 1;
                ApplyVehicleFilterAndPage();
            }
        }

        private void BtnVehicleFirst_Click(object sender, RoutedEventArgs e) { _vehiclePage = 1; ApplyVehicleFilterAndPage(); }

        private void BtnVehiclePrev_Click(object sender, RoutedEventArgs e)
        {
            if (_vehiclePage > 1) _vehiclePage--;
            ApplyVehicleFilterAndPage();
        }

        private void BtnVehicleNext_Click(object sender, RoutedEventArgs e)
        {
            if (_vehiclePage < _vehicleTotalPages) _vehiclePage++;
            ApplyVehicleFilterAndPage();
        }

        private void BtnVehicleLast_Click(object sender, RoutedEventArgs e) { _vehiclePage = _vehicleTotalPages; ApplyVehicleFilterAndPage(); }

        // ==================== COMPLAINTS ====================

        private void ApplyComplaintFilterAndPage()
        {
            if (GridComplaints == null) return;
            var unitMap = (_hostUnits ?? new List<HostUnitSummary>())
                .GroupBy(u => u.HeadId)
                .ToDictionary(g => g.Key, g => g.First().DisplayLabel);
            string q = (TxtComplaintSearch?.Text ?? string.Empty).Trim();
            // The filter uses the item's display text. Because ComplaintGridRow.Status turns
            // stored "InProgress" into "In Progress", choosing In Progress matches both spellings.
            string statusFilter = (CmbComplaintStatusFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";

            IEnumerable<ComplaintGridRow> query = (_allComplaintsCache ?? new List<AptComplaint>()).Select(c =>
            {
                unitMap.TryGetValue(c.HeadId, out var label);
                return new ComplaintGridRow
                {
                    Source = c,
                    FlatLabel = !string.IsNullOrWhiteSpace(label) ? label : $"Flat #{c.HeadId}",
                    CreatedDisplay = FormatLocalTimestamp(c.CreatedAt),
                    ResolvedDisplay = string.IsNullOrWhiteSpace(c.ResolvedAt) ? "-" : FormatLocalTimestamp(c.ResolvedAt)
                };
            });
            if (!string.Equals(statusFilter, "All", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(r => string.Equals(r.Status, statusFilter, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrEmpty(q))
            {
                // The search runs over display values, so it matches the label as shown, not the
                // raw head id.
                query = query.Where(r => ContainsText(r.FlatLabel, q) || ContainsText(r.Category, q) || ContainsText(r.Description, q)
                    || ContainsText(r.AssignedTo, q) || ContainsText(r.ResolutionComment, q) || ContainsText(r.Status, q));
            }
            var filtered = query.ToList();
            int total = filtered.Count;
            _complaintTotalPages = Math.Max(1, (int)Math.Ceiling((double)total / _complaintPageSize));
            if (_complaintPage < 1) _complaintPage = 1;
            if (_complaintPage > _complaintTotalPages) _complaintPage = _complaintTotalPages;

            GridComplaints.ItemsSource = filtered.Skip((_complaintPage - 1) * _complaintPageSize).Take(_complaintPageSize).ToList();
            if (TxtComplaintPageInfo != null) TxtComplaintPageInfo.Text = $"Page {_complaintPage} of {_complaintTotalPages} ({total} complaints)";
            if (BtnComplaintFirst != null) BtnComplaintFirst.IsEnabled = _complaintPage > 1;
            if (BtnComplaintPrev != null) BtnComplaintPrev.IsEnabled = _complaintPage > 1;
            if (BtnComplaintNext != null) BtnComplaintNext.IsEnabled = _complaintPage < _complaintTotalPages;
            if (BtnComplaintLast != null) BtnComplaintLast.IsEnabled = _complaintPage < _complaintTotalPages;
        }

        private void TxtComplaintSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _complaintPage = 1;
            ApplyComplaintFilterAndPage();
        }

        /// <summary>
        /// Changing the status filter also returns to the first page.
        /// </summary>
        private void CmbComplaintStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _complaintPage = 1;
            ApplyComplaintFilterAndPage();
        }

        private void CmbComplaintPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TryGetPageSize(CmbComplaintPageSize, out int size))
            {
                _complaintPageSize = size;
                _complaintPage = 1;
                ApplyComplaintFilterAndPage();
            }
        }

        private void BtnComplaintFirst_Click(object sender, RoutedEventArgs e) { _complaintPage = 1; ApplyComplaintFilterAndPage(); }

        private void BtnComplaintPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_complaintPage > 1) _complaintPage--;
            ApplyComplaintFilterAndPage();
        }

        private void BtnComplaintNext_Click(object sender, RoutedEventArgs e)
        {
            if (_complaintPage < _complaintTotalPages) _complaintPage++;
            ApplyComplaintFilterAndPage();
        }

        private void BtnComplaintLast_Click(object sender, RoutedEventArgs e) { _complaintPage = _complaintTotalPages; ApplyComplaintFilterAndPage(); }

        /// <summary>
        /// Copies the selected complaint into the editors and enables Update and Close. The status
        /// combo is matched by display text. If no item matches, the combo keeps its previous
        /// selection. Clearing the selection also disables both buttons.
        /// </summary>
        private void GridComplaints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = GridComplaints?.SelectedItem as ComplaintGridRow;
            if (row?.Source == null)
            {
                TxtSelectedComplaint.Text = "Select a complaint row below to track or close";
                BtnUpdateComplaint.IsEnabled = false;
                BtnCloseComplaint.IsEnabled = false;
                return;
            }

            TxtSelectedComplaint.Text = row.FlatLabel + " — " + row.Category;
            TxtComplaintAssignedTo.Text = row.AssignedTo ?? string.Empty;
            TxtComplaintComment.Text = row.ResolutionComment ?? string.Empty;
            foreach (ComboBoxItem item in CmbComplaintStatus.Items)
            {
                if (string.Equals(item.Content?.ToString(), row.Status, StringComparison.OrdinalIgnoreCase))
                {
                    CmbComplaintStatus.SelectedItem = item;
                    break;
                }
            }
            BtnUpdateComplaint.IsEnabled = true;
            BtnCloseComplaint.IsEnabled = true;
        }

        /// <summary>
        /// Saves the combo's display text as the status, so "In Progress" is stored with its space.
        /// A null selection saves as Open.
        /// </summary>
        private async void BtnUpdateComplaint_Click(object sender, RoutedEventArgs e)
        {
            string status = (CmbComplaintStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Open";
            await SaveSelectedComplaintAsync(status).ConfigureAwait(false);
        }

        /// <summary>
        /// Closing needs a non-empty comment. Update does not check for one.
        /// </summary>
        private async void BtnCloseComplaint_Click(object sender, RoutedEventArgs e)
        {
            string comment = (TxtComplaintComment.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(comment))
            {
                TxtStatus.Text = "Please enter a closure comment before closing the complaint.";
                return;
            }
            await SaveSelectedComplaintAsync("Closed").ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the selection and editor texts through the dispatcher and then writes into the
        /// cached complaint object in place. ResolvedAt is stamped only the first time the status
        /// becomes Resolved or Closed. Moving back to Open keeps the old stamp. After the upsert, a
        /// full refresh rebuilds the grid.
        /// </summary>
        private async Task SaveSelectedComplaintAsync(string targetStatus)
        {
            var row = await Dispatcher.InvokeAsync(() => GridComplaints.SelectedItem as ComplaintGridRow);
            if (row?.Source == null) return;
            string assignedTo = await Dispatcher.InvokeAsync(() => (TxtComplaintAssignedTo.Text ?? string.Empty).Trim());
            string comment = await Dispatcher.InvokeAsync(() => (TxtComplaintComment.Text ?? string.Empty).Trim());
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                var updated = row.Source;
                updated.Status = targetStatus;
                updated.AssignedTo = assignedTo;
                updated.ResolutionComment = comment;
                updated.UpdatedAt = DateTime.UtcNow.ToString("o");
                if (string.Equals(targetStatus, "Resolved", StringComparison.OrdinalIgnoreCase) || string.Equals(targetStatus, "Closed", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(updated.ResolvedAt)) updated.ResolvedAt = DateTime.UtcNow.ToString("o");
                }
                await _store.UpsertComplaintAsync(updated).ConfigureAwait(false);
                await RefreshAllAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Complaint updated to " + targetStatus + ".");
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Complaint update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Converts a stored round-trip timestamp to local time as "dd-MMM-yyyy HH:mm" with
        /// invariant month names. Blank input gives an empty string, and unparseable text is
        /// returned unchanged.
        /// </summary>
        private static string FormatLocalTimestamp(string isoUtc)
        {
            if (string.IsNullOrWhiteSpace(isoUtc)) return string.Empty;
            if (DateTimeOffset.TryParse(isoUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dto))
            {
                return dto.ToLocalTime().ToString("dd-MMM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
            return isoUtc;
        }

        // ==================== REPORTS ====================

        private async Task LoadSelectedReportAsync()
        {
            if (_store == null) return;
            int idx = await Dispatcher.InvokeAsync(() => CmbReportType.SelectedIndex);
            long branchId = GetActiveBranchId();
            object rows = null;

            switch (idx)
            {
                case 0:
                    var inside = await _store.GetInsideVisitorsAsync(branchId).ConfigureAwait(false);
                    var pending = await _store.GetVisitorLogsByStatusAsync(branchId, "PendingResident").ConfigureAwait(false);
                    // The visitors report is the inside list followed by the pending list.
                    rows = inside.Concat(pending).ToList();
                    break;
                case 1:
                    // A null date asks for attendance across all dates, not just today.
                    var attendance = await _store.GetStaffAttendanceAsync(branchId, null).ConfigureAwait(false);
                    // The cached staff list is reused when it has entries. The store is queried
                    // only when the cache is empty.
                    var staffList = _allStaffCache != null && _allStaffCache.Count > 0
                        ? _allStaffCache
                        : await _store.GetStaffAsync(branchId).ConfigureAwait(false);
                    var staffById = staffList.ToDictionary(s => s.Id ?? string.Empty, s => s, StringComparer.OrdinalIgnoreCase);
                    // Location ids must be unique, or ToDictionary throws.
                    var locById = _hostLocations.ToDictionary(l => l.Id, l => l.Name);
                    rows = attendance.Select(a =>
                    {
                        staffById.TryGetValue(a.StaffId ?? string.Empty, out var member);
                        locById.TryGetValue(a.GateLocationId, out var gateName);
                        // Unknown staff fall back to the raw StaffId, and unknown gates to "Gate
                        // #" plus the id. Open shifts show "Inside" as the check-out.
                        return new
                        {
                            StaffName = member?.FullName ?? a.StaffId,
                            Phone = member?.Phone ?? string.Empty,
                            Category = member?.Category ?? string.Empty,
                            GateLocation = !string.IsNullOrWhiteSpace(gateName) ? gateName : $"Gate #{a.GateLocationId}",
                            ShiftDate = a.ShiftDate,
                            CheckIn = FormatLocalTimestamp(a.CheckInAt),
                            CheckOut = string.IsNullOrWhiteSpace(a.CheckOutAt) ? "Inside" : FormatLocalTimestamp(a.CheckOutAt),
                            Guard = a.GuardUserId
                        };
                    }).ToList();
                    break;
                case 2:
                    rows = await _store.GetParcelsAsync(branchId).ConfigureAwait(false);
                    break;
                case 3:
                    rows = await _store.GetIncidentsAsync(branchId).ConfigureAwait(false);
                    break;
                case 4:
                    rows = await _store.GetComplaintsAsync(branchId).ConfigureAwait(false);
                    break;
                case 5:
                    rows = await _store.GetActiveGatePassesAsync(branchId).ConfigureAwait(false);
                    break;
                case 6:
                    rows = await _store.GetPaymentCapturesAsync(branchId).ConfigureAwait(false);
                    break;
            }

            await Dispatcher.InvokeAsync(() => GridReport.ItemsSource = rows as System.Collections.IEnumerable);
        }

        private async void BtnRefreshAll_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAllAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The button's DataContext is the incident row. That object is marked Resolved, saved, and
        /// then drops off the open-incident list on refresh.
        /// </summary>
        private async void BtnResolveIncident_Click(object sender, RoutedEventArgs e)
        {
            var inc = (sender as FrameworkElement)?.DataContext as AptIncident;
            if (inc == null) return;
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                inc.Status = "Resolved";
                await _store.UpsertIncidentAsync(inc).ConfigureAwait(false);
                await RefreshAllAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Security incident marked as Resolved.");
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Resolve incident failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ignored until the page has loaded. A selection change raised while XAML is still loading
        /// would otherwise run a report before the first refresh, which loads the report anyway.
        /// </summary>
        private async void CmbReportType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            await LoadSelectedReportAsync().ConfigureAwait(false);
        }

        private async void BtnRunReport_Click(object sender, RoutedEventArgs e)
        {
            await LoadSelectedReportAsync().ConfigureAwait(false);
        }

        // ==================== DUES & PAYMENTS ====================

        private async void BtnPostCapture_Click(object sender, RoutedEventArgs e)
        {
            var row = GridDues?.SelectedItem as DuesGridRow;
            if (row?.Source == null)
            {
                TxtStatus.Text = "Select a Pending payment row in Dues & Payments first.";
                return;
            }
            await PostCaptureAsync(row.Source).ConfigureAwait(false);
        }

        /// <summary>
        /// The row button's DataContext is its DuesGridRow. The button is enabled only while
        /// CanPost is true.
        /// </summary>
        private async void BtnRowPostCapture_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as DuesGridRow;
            if (row?.Source == null) return;
            await PostCaptureAsync(row.Source).ConfigureAwait(false);
        }

        /// <summary>
        /// Only Pending captures may be posted, judged from the cached object. Posting goes through
        /// a static public method on the host controller, found by reflection and called with
        /// (branch id, capture id, 0L). Its task must be a Task&lt;Tuple&lt;bool,string&gt;&gt;.
        /// Any other result counts as a failure with an invalid-response message. The returned
        /// message is always shown, and a refresh follows only on success.
        /// </summary>
        private async Task PostCaptureAsync(AptPaymentCapture cap)
        {
            if (!string.Equals(cap.Status, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Capture is already " + cap.Status + ".");
                return;
            }
            try
            {
                var ctrlType = Type.GetType("InventoryPlus.Services.Rest.Controllers.ApartmentSecurityController, InventoryPlus") ??
                               AppDomain.CurrentDomain.GetAssemblies()
                                   .Select(a => a.GetType("InventoryPlus.Services.Rest.Controllers.ApartmentSecurityController", false))
                                   .FirstOrDefault(t => t != null);
                var method = ctrlType?.GetMethod("PostCaptureFromHostPluginAsync", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                // A missing host type or method means posting is unavailable, and the capture
                // stays Pending.
                if (method == null)
                {
                    await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Host voucher posting service is unavailable.");
                    return;
                }
                var task = method.Invoke(null, new object[] { GetActiveBranchId(), cap.Id, 0L }) as Task<Tuple<bool, string>>;
                var res = task != null ? await task.ConfigureAwait(false) : Tuple.Create(false, "Invalid host response.");
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = res.Item2);
                if (res.Item1) await RefreshAllAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Post failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates one maintenance bill per loaded flat for the entered month and optionally posts
        /// each new bill to the host. The period must be yyyy-MM; it is checked by appending "-01",
        /// so "2026-11" passes and "2026-13" or "11-2026" fail. Bills are only built from flats
        /// already received from the host.
        /// </summary>
        private async void BtnGenerateBills_Click(object sender, RoutedEventArgs e)
        {
            string period = (TxtBillPeriod?.Text ?? string.Empty).Trim();
            if (!DateTime.TryParseExact(period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var periodDate))
            {
                TxtStatus.Text = "Enter Bill Period in yyyy-MM format (e.g. 2026-11).";
                return;
            }
            if (_hostUnits == null || _hostUnits.Count == 0)
            {
                TxtStatus.Text = "No resident flats loaded to bill.";
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                long branchId = GetActiveBranchId();
                var cfg = _config ?? _configService.Load();
                // Any calc mode other than PerSqFt, including a missing one, bills as Fixed.
                var mode = string.Equals(cfg.MaintenanceCalcMode, "PerSqFt", StringComparison.OrdinalIgnoreCase) ? MaintenanceCalcMode.PerSqFt : MaintenanceCalcMode.Fixed;
                // The financial year starts in April. Period 2026-11 gives 2026-2027, and period
                // 2026-02 gives 2025-2026.
                int fyStart = periodDate.Month >= 4 ? periodDate.Year : periodDate.Year - 1;
                string fyYear = $"{fyStart}-{fyStart + 1}";
                int createdCount = 0;
                int postedCount = 0;

                foreach (var u in _hostUnits)
                {
                    // Area is parsed with the invariant culture. Unparseable or blank area becomes
                    // 0, which for per-square-foot billing gives a zero base charge.
                    decimal.TryParse(u.AreaSqFt, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var areaSqFt);
                    // The settings' default rate, sinking fund, late fee and GST percent apply to
                    // every flat. The second argument, 2, is passed to the engine along with them.
                    var calc = MaintenanceBillingEngine.Calculate(new MaintenanceChargeInput
                    {
                        Mode = mode,
                        AreaSqFt = areaSqFt,
                        Rate = cfg.DefaultMaintenanceRate,
                        SinkingFund = cfg.DefaultSinkingFund,
                        LateFee = cfg.DefaultLateFee,
                        GstPercent = cfg.DefaultGstPercent,
                        GstExemptionThreshold = cfg.GstExemptionThreshold > 0m ? cfg.GstExemptionThreshold : 7500m
                    }, 2);
                    // Flats whose computed total is zero or negative get no bill.
                    if (calc.TotalAmount <= 0m) continue;

                    // The store inserts a bill only when one does not already exist. A false
                    // result means nothing was created for that flat, and it is neither counted
                    // nor posted, so rerunning the same period adds only missing bills.
                    bool inserted = await _store.InsertMaintenanceBillIfNotExistsAsync(new AptMaintenanceBill
                    {
                        BranchId = branchId,
                        HeadId = u.HeadId,
                        HeadName = !string.IsNullOrWhiteSpace(u.ResidentName) ? u.ResidentName : u.FlatNo,
                        Period = period,
                        FyYear = fyYear,
                        BaseAmount = calc.BaseMaintenance,
                        SinkingFund = calc.SinkingFund,
                        LateFee = calc.LateFee,
                        GstAmount = calc.GstAmount,
                        TotalAmount = calc.TotalAmount,
                        PaidAmount = 0m,
                        Status = "Unpaid"
                    }).ConfigureAwait(false);
                    if (!inserted) continue;

                    createdCount++;
                    // The journal is posted only when an expense head is set. The host method gets
                    // (branch, flat head, period, total, expense head).
                    if (cfg.DefaultExpenseHeadId > 0)
                    {
                        try
                        {
                            var ctrlType = Type.GetType("InventoryPlus.Services.Rest.Controllers.ApartmentSecurityController, InventoryPlus") ??
                                           AppDomain.CurrentDomain.GetAssemblies()
                                               .Select(a => a.GetType("InventoryPlus.Services.Rest.Controllers.ApartmentSecurityController", false))
                                               .FirstOrDefault(t => t != null);
                            var method = ctrlType?.GetMethod("PostBillRunFromHostPluginAsync", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                            if (method != null)
                            {
                                var postTask = method.Invoke(null, new object[] { branchId, u.HeadId, period, calc.TotalAmount, cfg.DefaultExpenseHeadId }) as Task<Tuple<bool, string>>;
                                if (postTask != null && (await postTask.ConfigureAwait(false)).Item1) postedCount++;
                            }
                        }
                        catch { }
                    }
                }

                await RefreshAllAsync().ConfigureAwait(false);
                // The summary message says which path ran, based on whether an expense head is
                // configured, and counts only the journals the host reported as posted.
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = cfg.DefaultExpenseHeadId > 0
                    ? $"Bill run for {period}: {createdCount} new flat bill(s) generated, {postedCount} posted to Accounts."
                    : $"Bill run for {period}: {createdCount} new flat bill(s) generated (set Default Expense/Maintenance Head in Configuration to also post Journal vouchers).");
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Bill generation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only a capture in Posting state can be reset. The store returns whether it changed the
        /// row, and the grid refreshes only when it did.
        /// </summary>
        private async void BtnReleaseClaim_Click(object sender, RoutedEventArgs e)
        {
            var row = GridDues?.SelectedItem as DuesGridRow;
            if (row?.Source == null)
            {
                TxtStatus.Text = "Select a capture stuck in Posting state first.";
                return;
            }
            if (!string.Equals(row.Source.Status, "Posting", StringComparison.OrdinalIgnoreCase))
            {
                TxtStatus.Text = "Only 'Posting' captures can be released (current: " + row.Source.Status + ").";
                return;
            }
            bool released = await _store.ReleasePaymentCapturePostingClaimAsync(GetActiveBranchId(), row.Source.Id).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() => TxtStatus.Text = released ? "Stuck Posting capture reset to Pending." : "Unable to release claim.");
            if (released) await RefreshAllAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Rejects the selected capture. The capture must be Pending and the reason non-empty, and
        /// the reason box gets focus when it is blank. The store gets the branch, capture id,
        /// reason and the actor text "HostAdmin". On success the reason box is cleared and the page
        /// refreshes.
        /// </summary>
        private async void BtnRejectCapture_Click(object sender, RoutedEventArgs e)
        {
            var row = GridDues?.SelectedItem as DuesGridRow;
            if (row?.Source == null)
            {
                TxtStatus.Text = "Select a Pending payment row in Accounts first.";
                return;
            }
            var cap = row.Source;
            if (!string.Equals(cap.Status, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                TxtStatus.Text = "Capture is already " + cap.Status + ".";
                return;
            }
            string reason = (TxtRejectReason?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(reason))
            {
                TxtStatus.Text = "Please enter a rejection reason before rejecting.";
                TxtRejectReason?.Focus();
                return;
            }
            bool ok = await _store.MarkPaymentCaptureRejectedAsync(GetActiveBranchId(), cap.Id, reason, "HostAdmin").ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                TxtStatus.Text = ok ? "Payment capture rejected." : "Unable to reject payment capture.";
                if (ok && TxtRejectReason != null) TxtRejectReason.Text = string.Empty;
            });
            if (ok) await RefreshAllAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the totals line and the capture rows. The totals use every cached bill and ignore
        /// the search and status filter. Outstanding is floored at zero, so overpayment shows 0.00,
        /// not a negative.
        /// </summary>
        private void ApplyDuesFilterAndPage()
        {
            if (GridDues == null) return;
            string q = (TxtDuesSearch?.Text ?? string.Empty).Trim();
            string statusFilter = (CmbDuesStatusFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";
            var bills = _allBillsCache ?? new List<AptMaintenanceBill>();

            if (TxtAccountsSummary != null)
            {
                decimal billed = bills.Sum(b => b.TotalAmount);
                decimal paid = bills.Sum(b => b.PaidAmount);
                decimal outstanding = Math.Max(0m, billed - paid);
                TxtAccountsSummary.Text = $"Billed: {billed:N2} | Paid: {paid:N2} | Outstanding: {outstanding:N2}";
            }

            IEnumerable<DuesGridRow> query = (_allDuesCache ?? new List<AptPaymentCapture>()).Select(c =>
            {
                // The billed and paid columns for a capture sum the bills of the same flat. When
                // the capture has no period, every bill of that flat counts. Example: bills of
                // 1000 and 1200 with 1000 paid give Billed 2200, Paid 1000, Outstanding 1200.
                var related = bills.Where(b => b.HeadId == c.HeadId && (string.IsNullOrWhiteSpace(c.Period) || string.Equals(b.Period, c.Period, StringComparison.OrdinalIgnoreCase))).ToList();
                return new DuesGridRow
                {
                    Source = c,
                    BillTotal = related.Sum(b => b.TotalAmount),
                    BillPaid = related.Sum(b => b.PaidAmount),
                    CapturedDisplay = FormatLocalTimestamp(c.CapturedAtUtc)
                };
            });
            // The status filter compares the raw stored status, such as Pending, Posting, Posted
            // or Rejected.
            if (!string.Equals(statusFilter, "All", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(r => string.Equals(r.Status, statusFilter, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrEmpty(q))
            {
                // The search covers the flat or head name, period, reference, payment mode and
                // voucher number.
                query = query.Where(r => ContainsText(r.HeadName, q) || ContainsText(r.Period, q) || ContainsText(r.ReferenceNo, q)
                    || ContainsText(r.PaymentMode, q) || ContainsText(r.HostVoucherNo, q));
            }
            var filtered = query.ToList();
            int total = filtered.Count;
            _duesTotalPages = Math.Max(1, (int)Math.Ceiling((double)total / _duesPageSize));
            if (_duesPage < 1) _duesPage = 1;
            if (_duesPage > _duesTotalPages) _duesPage = _duesTotalPages;

            GridDues.ItemsSource = filtered.Skip((_duesPage - 1) * _duesPageSize).Take(_duesPageSize).ToList();
            if (TxtDuesPageInfo != null) TxtDuesPageInfo.Text = $"Page {_duesPage} of {_duesTotalPages} ({total} records)";
            if (BtnDuesFirst != null) BtnDuesFirst.IsEnabled = _duesPage > 1;
            if (BtnDuesPrev != null) BtnDuesPrev.IsEnabled = _duesPage > 1;
            if (BtnDuesNext != null) BtnDuesNext.IsEnabled = _duesPage < _duesTotalPages;
            if (BtnDuesLast != null) BtnDuesLast.IsEnabled = _duesPage < _duesTotalPages;
        }

        private void TxtDuesSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _duesPage = 1;
            ApplyDuesFilterAndPage();
        }

        private void CmbDuesStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _duesPage = 1;
            ApplyDuesFilterAndPage();
        }

        private void CmbDuesPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TryGetPageSize(CmbDuesPageSize, out int size))
            {
                _duesPageSize = size;
                _duesPage = 1;
                ApplyDuesFilterAndPage();
            }
        }

        private void BtnDuesFirst_Click(object sender, RoutedEventArgs e) { _duesPage = 1; ApplyDuesFilterAndPage(); }

        private void BtnDuesPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_duesPage > 1) _duesPage--;
            ApplyDuesFilterAndPage();
        }

        private void BtnDuesNext_Click(object sender, RoutedEventArgs e)
        {
            if (_duesPage < _duesTotalPages) _duesPage++;
            ApplyDuesFilterAndPage();
        }

        private void BtnDuesLast_Click(object sender, RoutedEventArgs e) { _duesPage = _duesTotalPages; ApplyDuesFilterAndPage(); }

        /// <summary>
        /// Writes whatever the report grid currently shows, not what is in the dues grid. Nothing
        /// is written when the grid is empty or the dialog is cancelled. The file is UTF-8 and any
        /// exception is shown in the status bar.
        /// </summary>
        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var source = GridReport.ItemsSource;
                if (source == null)
                {
                    TxtStatus.Text = "No report rows to export.";
                    return;
                }
                var items = source.Cast<object>().ToList();
                if (items.Count == 0)
                {
                    TxtStatus.Text = "Report is empty.";
                    return;
                }
                var dialog = new SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = $"apartment_report_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
                };
                if (dialog.ShowDialog() != true) return;

                // Columns come from the first row's public instance properties, so every row is
                // read as that same type.
                var props = items[0].GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                var sb = new StringBuilder();
                sb.AppendLine(string.Join(",", props.Select(p => "\"" + p.Name + "\"")));
                foreach (var row in items)
                {
                    sb.AppendLine(string.Join(",", props.Select(p =>
                    {
                        string value = p.GetValue(row)?.ToString() ?? string.Empty;
                        // Every field is quoted and inner quotes are doubled, so a value of He
                        // said "hi" is written as "He said ""hi""". Nulls become empty fields.
                        return "\"" + value.Replace("\"", "\"\"") + "\"";
                    })));
                }
                File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                TxtStatus.Text = $"Exported {items.Count} rows to {dialog.FileName}.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "CSV export failed: " + ex.Message;
            }
        }

        // ==================== CONFIGURATION ====================

        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _config.SocietyName = string.IsNullOrWhiteSpace(TxtSocietyName.Text) ? "Apartment Society" : TxtSocietyName.Text.Trim();
                _config.CompanyKey = string.IsNullOrWhiteSpace(TxtCompanyKey.Text) ? "default" : TxtCompanyKey.Text.Trim();
                _config.PublicPortalBaseUrl = string.IsNullOrWhiteSpace(TxtPortalUrl.Text) ? "https://portal.example" : TxtPortalUrl.Text.Trim().TrimEnd('/');
                // Integer fields change only when they parse to a positive number. Otherwise the
                // previous value is kept silently.
                if (int.TryParse(TxtWalkInTimeout.Text, out int walkIn) && walkIn > 0) _config.WalkInTimeoutSeconds = walkIn;
                if (int.TryParse(TxtOverstayHours.Text, out int overstay) && overstay > 0) _config.OverstayAlertHours = overstay;
                if (int.TryParse(TxtPhotoRetention.Text, out int retention) && retention > 0) _config.PhotoRetentionDays = retention;
                _config.MediaStorageRoot = TxtMediaRoot.Text?.Trim() ?? string.Empty;
                _config.BackupPath = TxtBackupPath.Text?.Trim() ?? string.Empty;
                _config.EnableWhatsAppAutoSend = ChkWhatsAppAutoSend.IsChecked == true;
                _config.MaintenanceCalcMode = CmbCalcMode.SelectedIndex == 1 ? "PerSqFt" : "Fixed";

                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var ns = System.Globalization.NumberStyles.Any;
                // Decimals are parsed with the invariant culture, so a comma decimal separator is
                // not read as one. Zero is accepted, but a negative or unparseable value leaves
                // the old value.
                if (decimal.TryParse(TxtDefaultRate.Text, ns, inv, out var rate) && rate >= 0m) _config.DefaultMaintenanceRate = rate;
                if (decimal.TryParse(TxtDefaultSinkingFund.Text, ns, inv, out var sinking) && sinking >= 0m) _config.DefaultSinkingFund = sinking;
                if (decimal.TryParse(TxtDefaultLateFee.Text, ns, inv, out var lateFee) && lateFee >= 0m) _config.DefaultLateFee = lateFee;
                if (decimal.TryParse(TxtDefaultGst.Text, ns, inv, out var gst) && gst >= 0m) _config.DefaultGstPercent = gst;

                // A head is stored only when the combo holds a long value. Choosing "Auto / None"
                // stores 0.
                if (CmbDefaultCashHead.SelectedValue is long cashHead && cashHead >= 0) _config.DefaultCashHeadId = cashHead;
                if (CmbDefaultBankHead.SelectedValue is long bankHead && bankHead >= 0) _config.DefaultBankHeadId = bankHead;
                if (CmbDefaultExpenseHead.SelectedValue is long expHead && expHead >= 0) _config.DefaultExpenseHeadId = expHead;
                _config.RequireReferenceForNonCash = ChkRequireRefNonCash.IsChecked == true;
                _config.AutoPostReceiptsToHost = ChkAutoPostToHost.IsChecked == true;

                _configService.Save(_config);
                // The store follows the saved company key from here on. The grids still show the
                // old data until the next refresh.
                _store = new ApartmentSqliteStore(_config.CompanyKey);
                TxtSocietyBadge.Text = "(" + _config.SocietyName + ")";
                TxtStatus.Text = "Configuration saved to AppData.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error saving config: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the database to a timestamped file, named with the company key and the UTC time
        /// as yyyyMMdd_HHmmss. A blank backup path uses a fixed folder under the user's local
        /// application data. The store's BackupToAsync does the copying.
        /// </summary>
        private async void BtnBackupNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                string backupDir = !string.IsNullOrWhiteSpace(_config.BackupPath)
                    ? _config.BackupPath.Trim()
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InventoryPlus", "ApartmentSecurity", "Backup");
                string dest = Path.Combine(backupDir, $"apartment_{_config.CompanyKey}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.db");
                await _store.BackupToAsync(dest).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Backup completed: " + dest);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Backup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts years from 2000 to 2100 inclusive. Archiving is given the resolved media root
        /// and the photo retention days from the settings, and the summary counts are reported as
        /// they come back. The page is not refreshed afterwards.
        /// </summary>
        private async void BtnArchiveYear_Click(object sender, RoutedEventArgs e)
        {
            if (!(int.TryParse(TxtArchiveYear.Text, out int year) && year >= 2000) || year > 2100)
            {
                TxtStatus.Text = "Enter a valid 4-digit year.";
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                var archiver = new ApartmentArchiveService(_store);
                var summary = await archiver.ArchiveYearAsync(year, ApartmentConfigService.ResolveMediaRoot(_config), _config.PhotoRetentionDays).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => TxtStatus.Text =
                    $"Archived {year}: {summary.MovedVisitors} visitors, {summary.MovedAttendance} attendance, {summary.MovedParcels} parcels, {summary.MovedIncidents} incidents, {summary.MovedComplaints} complaints, {summary.MovedPaymentCaptures} payment captures, {summary.PurgedPhotos} expired photos.");
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Archive failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same year check as archiving. The archive service returns how many records it
        /// brought back into the active store.
        /// </summary>
        private async void BtnRestoreYear_Click(object sender, RoutedEventArgs e)
        {
            if (!(int.TryParse(TxtArchiveYear.Text, out int year) && year >= 2000) || year > 2100)
            {
                TxtStatus.Text = "Enter a valid 4-digit year.";
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                var archiver = new ApartmentArchiveService(_store);
                int count = await archiver.RestoreYearAsync(year).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = $"Restored {count} historical records from {year} into active DB.");
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Restore failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Committing the cell and then the row pushes an in-progress role edit into its
        /// UserRoleRow before the rows are read. Rows with a blank username or role are skipped,
        /// and when usernames repeat ignoring case the last one wins. The success message counts
        /// map entries, not grid rows.
        /// </summary>
        private void BtnSaveUserRoles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridUserRoles?.CommitEdit(DataGridEditingUnit.Cell, true);
                GridUserRoles?.CommitEdit(DataGridEditingUnit.Row, true);
                var rolesMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in _userRoleRows)
                {
                    if (!string.IsNullOrWhiteSpace(row.Username) && !string.IsNullOrWhiteSpace(row.Role))
                    {
                        rolesMap[row.Username.Trim()] = row.Role.Trim();
                    }
                }
                // Saving is handed to the service singleton. Its callback result is shown on the
                // UI thread.
                ApartmentSecurityService.Instance?.TriggerSaveUserRoles(rolesMap, (ok, msg) =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtStatus.Text = ok ? $"Saved {rolesMap.Count} user role mappings." : msg ?? "Failed to save user roles.";
                    }));
                });
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error saving user roles: " + ex.Message;
            }
        }

        // ==================== RESIDENT ACTIONS ====================

        private void GridUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GridUnits.SelectedItem is HostUnitSummary unit)
            {
                TxtSelectedFlat.Text = "Selected Flat: " + unit.FlatNo + " (" + unit.ResidentName + ")";
                BtnSetResidentPassword.IsEnabled = true;
            }
            else
            {
                TxtSelectedFlat.Text = "Selected Flat: None (click a row below)";
                BtnSetResidentPassword.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens the host's customer screen. Host context is reloaded when the service calls back,
        /// so edits made there reach the resident grid.
        /// </summary>
        private void BtnOpenCustomerScreen_Click(object sender, RoutedEventArgs e)
        {
            ApartmentSecurityService.Instance?.TriggerOpenCustomerScreen(() => LoadHostContext(GetActiveBranchId()));
        }

        /// <summary>
        /// A double-click does the same, but only over a selected flat.
        /// </summary>
        private void GridUnits_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GridUnits.SelectedItem is HostUnitSummary)
            {
                ApartmentSecurityService.Instance?.TriggerOpenCustomerScreen(() => LoadHostContext(GetActiveBranchId()));
            }
        }

        /// <summary>
        /// Checks for a selected flat and a password of at least 6 characters, then hashes it with
        /// the store's HashPassword. Only the hash and the flat's head id go to the service. On
        /// success the box is cleared and host context is reloaded.
        /// </summary>
        private void BtnSetResidentPassword_Click(object sender, RoutedEventArgs e)
        {
            var unit = GridUnits.SelectedItem as HostUnitSummary;
            if (unit == null)
            {
                TxtStatus.Text = "Select a flat / resident unit first.";
                return;
            }
            string password = TxtResidentPassword.Password ?? string.Empty;
            if (password.Length < 6)
            {
                TxtStatus.Text = "Resident portal password must be at least 6 characters.";
                return;
            }
            string hash = ApartmentSqliteStore.HashPassword(password);
            ApartmentSecurityService.Instance?.TriggerSetResidentPassword(unit.HeadId, hash, (ok, msg) => this.Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtStatus.Text = ok ? msg : "Failed: " + msg;
                if (ok)
                {
                    TxtResidentPassword.Clear();
                    LoadHostContext(GetActiveBranchId());
                }
            })));
        }

        // ==================== STAFF ACTIONS ====================

        private void CmbStaffName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = CmbStaffName.SelectedItem as HostBrokerSummary;
            if (selected == null) return;
            if (!string.IsNullOrWhiteSpace(selected.Phone)) TxtStaffPhone.Text = selected.Phone;

            string selectedId = selected.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var existing = _allStaffCache?.FirstOrDefault(s => string.Equals(s.Id, selectedId, StringComparison.OrdinalIgnoreCase) || string.Equals(s.FullName, selected.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!string.IsNullOrWhiteSpace(existing.Phone)) TxtStaffPhone.Text = existing.Phone;
                if (!string.IsNullOrWhiteSpace(existing.Category)) CmbStaffCategory.Text = existing.Category;
                TxtStaffPassCode.Text = existing.PassCode ?? string.Empty;
            }
        }

        /// <summary>
        /// Grid rows are ActiveStaffGridRow wrappers. The plain AptStaff cast covers a grid bound
        /// directly to staff records.
        /// </summary>
        private void GridStaff_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var staff = (GridStaff.SelectedItem as ActiveStaffGridRow)?.Staff ?? GridStaff.SelectedItem as AptStaff;
            if (staff == null) return;
            CmbStaffName.Text = staff.FullName ?? string.Empty;
            TxtStaffPhone.Text = staff.Phone ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(staff.Category)) CmbStaffCategory.Text = staff.Category;
            TxtStaffPassCode.Text = staff.PassCode ?? string.Empty;
        }

        /// <summary>
        /// Picks the staff member for a check-in. A selected grid row wins. Otherwise the chosen
        /// host entry or the typed name is looked up among stored staff by host id or by name. With
        /// no match, a new record is built from the form and saved. Its Id is the host id when
        /// there is one, or else a new GUID. A blank name returns null.
        /// </summary>
        private async Task<AptStaff> ResolveTargetStaffAsync(long branchId)
        {
            if (GridStaff.SelectedItem is ActiveStaffGridRow rowSel && rowSel.Staff != null) return rowSel.Staff;
            if (GridStaff.SelectedItem is AptStaff gridSel) return gridSel;

            var broker = CmbStaffName.SelectedItem as HostBrokerSummary;
            string name = broker?.Name?.Trim() ?? CmbStaffName.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name)) return null;

            await _store.InitializeSchemaAsync().ConfigureAwait(false);
            var existing = await _store.GetStaffAsync(branchId).ConfigureAwait(false);
            string brokerId = broker != null ? broker.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            var match = existing.FirstOrDefault(s =>
                (!string.IsNullOrEmpty(brokerId) && string.Equals(s.Id, brokerId, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(s.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;

            // The category takes the selected item first and falls back to typed text and then
            // "Staff". The phone takes the box first and then the host entry's phone.
            string cat = await Dispatcher.InvokeAsync(() => (CmbStaffCategory.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? CmbStaffCategory.Text ?? "Staff");
            string phone = await Dispatcher.InvokeAsync(() => TxtStaffPhone.Text?.Trim() ?? broker?.Phone ?? string.Empty);
            string passCode = await Dispatcher.InvokeAsync(() => TxtStaffPassCode.Text?.Trim() ?? string.Empty);

            var created = new AptStaff
            {
                Id = !string.IsNullOrEmpty(brokerId) ? brokerId : Guid.NewGuid().ToString("N"),
                BranchId = branchId,
                FullName = name,
                Phone = phone,
                Category = cat,
                PassCode = passCode
            };
            await _store.UpsertStaffAsync(created).ConfigureAwait(false);
            return created;
        }

        /// <summary>
        /// Returns a random four-digit code. A random unsigned value modulo 8999, plus 1000, gives
        /// codes from 1000 to 9998.
        /// </summary>
        private static string GeneratePassCode()
        {
            var bytes = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return (1000 + (int)(BitConverter.ToUInt32(bytes, 0) % 8999u)).ToString();
        }

        /// <summary>
        /// Adds a staff record from the form. A category typed without picking an item saves as
        /// Maid, and a blank pass code is replaced by a generated one. The form is cleared before
        /// the refresh so the new record shows up in a clean state.
        /// </summary>
        private async void BtnAddStaff_Click(object sender, RoutedEventArgs e)
        {
            string name = CmbStaffName.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                TxtStatus.Text = "Enter or select staff full name.";
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                long branchId = GetActiveBranchId();
                string category = (CmbStaffCategory.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Maid";
                string passCode = string.IsNullOrWhiteSpace(TxtStaffPassCode.Text) ? GeneratePassCode() : TxtStaffPassCode.Text.Trim();
                await _store.UpsertStaffAsync(new AptStaff
                {
                    BranchId = branchId,
                    FullName = name,
                    Phone = TxtStaffPhone.Text?.Trim() ?? string.Empty,
                    Category = category,
                    PassCode = passCode
                }).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    CmbStaffName.SelectedIndex = -1;
                    CmbStaffName.Text = string.Empty;
                    TxtStaffPhone.Clear();
                    TxtStaffPassCode.Clear();
                });
                await RefreshAllAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Add staff failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Flips the blacklist flag on the selected staff record and saves it. Setting the flag
        /// stores a fixed reason, and clearing it empties the reason. Only checked-in staff appear
        /// in the grid, so only they can be toggled here.
        /// </summary>
        private async void BtnToggleBlacklist_Click(object sender, RoutedEventArgs e)
        {
            var selected = (GridStaff.SelectedItem as ActiveStaffGridRow)?.Staff ?? GridStaff.SelectedItem as AptStaff;
            if (selected == null)
            {
                TxtStatus.Text = "Select a staff member to toggle blacklist.";
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                selected.IsBlacklisted = !selected.IsBlacklisted;
                selected.BlacklistReason = selected.IsBlacklisted ? "Flagged by management" : string.Empty;
                await _store.UpsertStaffAsync(selected).ConfigureAwait(false);
                await RefreshAllAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Update staff failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Records a check-in for the resolved staff member. The gate is the selected location id
        /// when it is a positive long, and 1 otherwise. StaffAttendanceEngine.ValidateCheckIn can
        /// block the check-in with a reason. The row gets today's UTC date as ShiftDate, a
        /// round-trip UTC check-in time and the guard id "wpf-desk".
        /// </summary>
        private async void BtnStaffCheckIn_Click(object sender, RoutedEventArgs e)
        {
            long branchId = GetActiveBranchId();
            long gateLocId = CmbStaffGateLocation.SelectedValue is long gid && gid > 0 ? gid : 1L;
            var selected = await ResolveTargetStaffAsync(branchId).ConfigureAwait(false);
            if (selected == null)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Select or enter a staff member to check in.");
                return;
            }
            var validation = StaffAttendanceEngine.ValidateCheckIn(selected);
            if (!validation.Allowed)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Check-in blocked: " + validation.Reason);
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                await _store.UpsertStaffAttendanceAsync(new AptStaffAttendance
                {
                    BranchId = branchId,
                    StaffId = selected.Id,
                    GateLocationId = gateLocId,
                    ShiftDate = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    CheckInAt = DateTime.UtcNow.ToString("o"),
                    GuardUserId = "wpf-desk"
                }).ConfigureAwait(false);
                await RefreshAllAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = selected.FullName + " checked in.");
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Staff check-in failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The Check Out button in a staff row acts on that row's staff member, not on the current
        /// grid selection.
        /// </summary>
        private async void BtnRowCheckOut_Click(object sender, RoutedEventArgs e)
        {
            object dc = (sender as FrameworkElement)?.DataContext;
            var staff = (dc as ActiveStaffGridRow)?.Staff ?? dc as AptStaff;
            if (staff == null) return;
            await CheckOutStaffAsync(staff).ConfigureAwait(false);
        }

        private async void BtnStaffCheckOut_Click(object sender, RoutedEventArgs e)
        {
            long branchId = GetActiveBranchId();
            var selected = await ResolveTargetStaffAsync(branchId).ConfigureAwait(false);
            if (selected == null)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Select or enter a staff member to check out.");
                return;
            }
            await CheckOutStaffAsync(selected).ConfigureAwait(false);
        }

        /// <summary>
        /// Finds the member's first open shift in today's UTC attendance, stamps the check-out time
        /// and saves it. Shifts filed under an earlier UTC date are not searched, so they stay
        /// open. After the refresh the form and selection are cleared.
        /// </summary>
        private async Task CheckOutStaffAsync(AptStaff selected)
        {
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                long branchId = GetActiveBranchId();
                var todayLogs = await _store.GetStaffAttendanceAsync(branchId, DateTime.UtcNow.ToString("yyyy-MM-dd")).ConfigureAwait(false);
                var openShift = todayLogs.FirstOrDefault(a => string.Equals(a.StaffId, selected.Id, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(a.CheckOutAt));
                if (openShift == null)
                {
                    await Dispatcher.InvokeAsync(() => TxtStatus.Text = selected.FullName + " has no open check-in today.");
                    return;
                }
                openShift.CheckOutAt = DateTime.UtcNow.ToString("o");
                await _store.UpsertStaffAttendanceAsync(openShift).ConfigureAwait(false);
                await RefreshAllAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    GridStaff.SelectedItem = null;
                    CmbStaffName.SelectedIndex = -1;
                    CmbStaffName.Text = string.Empty;
                    TxtStaffPhone.Text = string.Empty;
                    TxtStaffPassCode.Text = string.Empty;
                    TxtStatus.Text = selected.FullName + " checked out.";
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Staff check-out failed: " + ex.Message);
            }
        }

        // ==================== VEHICLE ACTIONS ====================

        private void GridVehicles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(GridVehicles.SelectedItem is AptVehicle vehicle)) return;
            _editingVehicleId = vehicle.Id;
            CmbVehicleUnit.SelectedValue = vehicle.HeadId;
            TxtVehiclePlate.Text = vehicle.PlateNumber ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(vehicle.VehicleType)) CmbVehicleType.Text = vehicle.VehicleType;
            TxtVehicleSticker.Text = vehicle.StickerNo ?? string.Empty;
            BtnAddVehicle.Content = "Update Vehicle";
        }

        /// <summary>
        /// Leaves edit mode and resets the type to index 1, the 4W item. The flat selection is
        /// kept.
        /// </summary>
        private void BtnClearVehicle_Click(object sender, RoutedEventArgs e)
        {
            _editingVehicleId = null;
            GridVehicles.SelectedItem = null;
            TxtVehiclePlate.Text = string.Empty;
            TxtVehicleSticker.Text = string.Empty;
            CmbVehicleType.SelectedIndex = 1;
            BtnAddVehicle.Content = "Add Vehicle";
        }

        /// <summary>
        /// Flips IsActive on the selected cached vehicle, saves it and refreshes.
        /// </summary>
        private async void BtnToggleVehicleActive_Click(object sender, RoutedEventArgs e)
        {
            var v = GridVehicles.SelectedItem as AptVehicle;
            if (v == null)
            {
                TxtStatus.Text = "Select a vehicle row to toggle Active status.";
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                v.IsActive = !v.IsActive;
                await _store.UpsertVehicleAsync(v).ConfigureAwait(false);
                await RefreshAllAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Vehicle " + v.PlateNumber + " is now " + (v.IsActive ? "Active" : "Inactive") + ".");
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Failed to update vehicle: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a new vehicle, or updates the one held in _editingVehicleId. Both a plate and a
        /// flat are required. When editing, the active flag is copied from the selected row. New
        /// vehicles start active.
        /// </summary>
        private async void BtnAddVehicle_Click(object sender, RoutedEventArgs e)
        {
            string plate = TxtVehiclePlate.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(plate))
            {
                TxtStatus.Text = "Enter vehicle plate number.";
                return;
            }
            var selectedUnit = CmbVehicleUnit.SelectedItem as HostUnitSummary;
            if (selectedUnit == null)
            {
                TxtStatus.Text = "Select a resident flat for this vehicle.";
                return;
            }
            try
            {
                await _store.InitializeSchemaAsync().ConfigureAwait(false);
                long branchId = GetActiveBranchId();
                string vType = (CmbVehicleType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "4W";
                var vehicle = new AptVehicle
                {
                    Id = string.IsNullOrWhiteSpace(_editingVehicleId) ? Guid.NewGuid().ToString("N") : _editingVehicleId,
                    BranchId = branchId,
                    HeadId = selectedUnit.HeadId,
                    PlateNumber = plate,
                    VehicleType = vType,
                    StickerNo = TxtVehicleSticker.Text?.Trim() ?? string.Empty,
                    IsActive = (GridVehicles.SelectedItem as AptVehicle)?.IsActive ?? true
                };
                await _store.UpsertVehicleAsync(vehicle).ConfigureAwait(false);
                // Whether this was an edit is captured before the edit state is cleared, so the
                // message wording is correct.
                bool wasEdit = !string.IsNullOrWhiteSpace(_editingVehicleId);
                await RefreshAllAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    _editingVehicleId = null;
                    GridVehicles.SelectedItem = null;
                    TxtVehiclePlate.Text = string.Empty;
                    TxtVehicleSticker.Text = string.Empty;
                    BtnAddVehicle.Content = "Add Vehicle";
                    TxtStatus.Text = wasEdit ? "Vehicle " + plate.ToUpperInvariant() + " updated." : "Vehicle " + plate.ToUpperInvariant() + " registered.";
                });
                await Dispatcher.InvokeAsync(() =>
                {
                    TxtVehiclePlate.Clear();
                    TxtVehicleSticker.Clear();
                });
                await RefreshAllAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtStatus.Text = "Add vehicle failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the pairing dialog with no flat label. It is not given an owner.
        /// </summary>
        private void BtnPairing_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ApartmentPairingDialog(_config?.PublicPortalBaseUrl, null);
            dialog.ShowDialog();
        }

        private void BtnUserManual_Click(object sender, RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        /// <summary>
        /// Returns a new list that starts with head 0, "-- Auto / None --", followed by the source
        /// heads. A null source gives just that one row. The source list is not changed.
        /// </summary>
        internal static List<HostLedgerHeadOption> WithAutoOption(List<HostLedgerHeadOption> src)
        {
            var list = new List<HostLedgerHeadOption> { new HostLedgerHeadOption { HeadId = 0L, Name = "-- Auto / None --" } };
            if (src != null) list.AddRange(src);
            return list;
        }

        /// <summary>
        /// Wraps a checked-in staff record for the staff grid. Its fields are passed through for
        /// binding and search, and the formatted check-in time is added. A missing record reads as
        /// null fields and not blacklisted.
        /// </summary>
        private class ActiveStaffGridRow
        {
            public AptStaff Staff { get; set; }
            public string Id => Staff?.Id;
            public string FullName => Staff?.FullName;
            public string Phone => Staff?.Phone;
            public string Category => Staff?.Category;
            public string PassCode => Staff?.PassCode;
            public bool IsBlacklisted => Staff?.IsBlacklisted ?? false;
            public string CheckInDisplay { get; set; }
        }

        /// <summary>
        /// Grid row for one complaint with a resolved flat label and local times. Null source
        /// fields read as empty strings.
        /// </summary>
        private sealed class ComplaintGridRow
        {
            public AptComplaint Source { get; set; }
            public string FlatLabel { get; set; }
            public string Category => Source?.Category ?? string.Empty;
            public string Priority => Source?.Priority ?? string.Empty;
            public string Description => Source?.Description ?? string.Empty;
            /// <summary>
            /// Stored "InProgress" is shown as "In Progress", so the grid, the status filter and
            /// the edit combo all use one spelling.
            /// </summary>
            public string Status => string.Equals(Source?.Status, "InProgress", StringComparison.OrdinalIgnoreCase) ? "In Progress" : Source?.Status ?? string.Empty;
            public string AssignedTo => Source?.AssignedTo ?? string.Empty;
            public string ResolutionComment => Source?.ResolutionComment ?? string.Empty;
            public string CreatedDisplay { get; set; }
            public string ResolvedDisplay { get; set; }
        }

        /// <summary>
        /// Grid row for one payment capture plus the bill totals worked out in
        /// ApplyDuesFilterAndPage.
        /// </summary>
        private sealed class DuesGridRow
        {
            public AptPaymentCapture Source { get; set; }
            /// <summary>
            /// A blank head name falls back to "Flat #" plus the head id.
            /// </summary>
            public string HeadName => !string.IsNullOrWhiteSpace(Source?.HeadName) ? Source.HeadName : $"Flat #{Source?.HeadId}";
            public string CaptureType => Source?.CaptureType ?? string.Empty;
            public string Period => Source?.Period ?? string.Empty;
            public decimal BillTotal { get; set; }
            public decimal BillPaid { get; set; }
            /// <summary>
            /// Outstanding never goes below zero. Billed 1000 with 1200 paid shows 0.
            /// </summary>
            public decimal BillOutstanding => Math.Max(0m, BillTotal - BillPaid);
            public decimal Amount => Source?.Amount ?? 0m;
            public string PaymentMode => Source?.PaymentMode ?? string.Empty;
            public string ReferenceNo => Source?.ReferenceNo ?? string.Empty;
            public string FyYear => Source?.FyYear ?? string.Empty;
            public string Status => Source?.Status ?? string.Empty;
            public string HostVoucherNo => Source?.HostVoucherNo ?? string.Empty;
            public string CapturedDisplay { get; set; }
            /// <summary>
            /// A rejection reason, when present, replaces the capture's notes.
            /// </summary>
            public string NotesDisplay => string.IsNullOrWhiteSpace(Source?.RejectionReason) ? Source?.Notes ?? string.Empty : Source.RejectionReason;
            /// <summary>
            /// Drives the row's Post button, which is enabled only for Pending captures.
            /// </summary>
            public bool CanPost => string.Equals(Source?.Status, "Pending", StringComparison.OrdinalIgnoreCase);
        }
    }
}
