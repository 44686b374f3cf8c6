/*
 * Records jobs through Func: the yearly archive and its restore, the backup, settings, resident
 * sign-in, and complaints with incidents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ApartmentSecurityPlugin.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ApartmentSecurityPlugin.Tests
{
    public class RecordsTests : CompanyTest
    {
        [Fact]
        public async Task YearArchiveMovesFinishedRecordsAndRestoresThem()
        {
            // Records are stamped when they are created, so the archive is run for the current UTC
            // year.
            int year = DateTime.UtcNow.Year;
            var store = new ApartmentSqliteStore(Company);
            // One finished record of each archived kind is built through the commands. The walk-in
            // is approved and checked out, and a second walk-in is left waiting so the archive can
            // be shown to keep it.
            var (_, visit) = await Call("LogWalkIn", new { headId = 1, visitorName = "Kiran Rao", visitorPhone = "9811122233", vehiclePlate = "GJ05 ZZ 77" });
            string visitId = (string)visit["Id"];
            await Call("RespondWalkIn", new { id = visitId, approve = true });
            await Call("CheckOutVisitor", new { id = visitId });
            var (_, open) = await Call("LogWalkIn", new { headId = 1, visitorName = "Still Waiting" });
            var (_, incident) = await Call("CreateIncident", new { incident = new { Description = "Gate jammed" } });
            await Call("ResolveIncident", new { id = (string)incident["Id"] });
            var (_, parcel) = await Call("LogParcel", new { parcel = new { HeadId = 1 } });
            // The parcel is collected with the OTP that was returned when it was logged.
            await Call("CollectParcel", new { id = (string)parcel["parcel"]["Id"], otp = (string)parcel["collectionOtp"] });
            var (_, complaint) = await Call("CreateComplaint", new { complaint = new { HeadId = 1, Description = "Lift noise" } });
            // The complaint is closed by writing straight to the store, reusing its Id so the
            // existing row is overwritten.
            await store.UpsertComplaintAsync(new AptComplaint { Id = (string)complaint["Id"], BranchId = 1, HeadId = 1, Status = "Closed" });
            var (_, capture) = await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 1, amount = 10, paymentMode = "Cash" });
            await Call("MarkPaymentCapturePosted", new { id = (string)capture["Id"], fyYear = "2026-2027", voucherNo = "R1" });

            // A single run moves one record of each of the five kinds into the year's archive
            // file.
            var (status, summary) = await Call("RunArchive", new { year });
            Assert.Equal(200, status);
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { "MovedVisitors", "MovedIncidents", "MovedParcels", "MovedComplaints", "MovedPaymentCaptures" }.Select(k => (int)summary[k]));
            var (_, pending) = await Call("GetPendingVisitors", new { });
            // The walk-in that was never finished stays in the live data.
            Assert.Equal((string)open["Id"], (string)pending.Single()["Id"]);
            Assert.Empty((await Call("GetIncidents", new { })).Body);

            var (_, years) = await Call("GetArchiveYears", new { });
            // The archive file is named apartment_{company}_{year}.db.
            Assert.Equal($"apartment_{Company}_{year}.db", (string)years.Single()["FileName"]);
            // Search ignores case ("kiran"), matches part of the phone ("1112" in 9811122233), and
            // ignores the plate's spaces ("ZZ77" against "GJ05 ZZ 77").
            foreach (var q in new[] { "kiran", "1112", "ZZ77" })
                Assert.Equal(visitId, (string)(await Call("SearchArchive", new { year, q })).Body.Single()["Id"]);
            Assert.Empty((await Call("SearchArchive", new { year, q = "nobody" })).Body);

            var (_, restored) = await Call("RestoreArchive", new { year });
            Assert.Equal(5, (int)restored["restored"]);
            // Restored rows come back into the live store marked IsRestored.
            Assert.True((await store.GetVisitorLogByIdAsync(1, visitId)).IsRestored);
            // A year with no archive restores 0 records instead of failing.
            Assert.Equal(0, (int)(await Call("RestoreArchive", new { year = 1999 })).Body["restored"]);
        }

        [Fact]
        public async Task BackupWritesASqliteCopyToTheConfiguredFolder()
        {
            // The backup folder does not exist yet; it is only named in the settings before the
            // backup runs.
            string folder = Path.Combine(Path.GetTempPath(), "apartment-backup-" + Guid.NewGuid().ToString("N"));
            await Call("SaveConfig", new { dto = new { backupPath = folder } });
            var (status, body) = await Call("RunBackup", new { });
            Assert.Equal(200, status);
            string path = (string)body["backupPath"];
            Assert.Equal(folder, Path.GetDirectoryName(path));
            // The first 15 bytes of a SQLite database file are the text "SQLite format 3", so this
            // shows the backup is a real database copy.
            Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15));
        }

        [Fact]
        public async Task SaveConfigKeepsOldValuesForOutOfRangeFields()
        {
            // This first save sets the values that the out-of-range fields below should keep;
            // property names are accepted in PascalCase here and camelCase below.
            await Call("SaveConfig", new { dto = new { SocietyName = "Old Name", WalkInTimeoutSeconds = 90, OverstayAlertHours = 6, DefaultMaintenanceRate = 3, MaintenanceCalcMode = "Fixed" } });
            // A 10-second timeout, 0 overstay hours, a negative rate and an unknown mode are each
            // rejected in favour of the stored value, while the valid fields are still saved.
            var (status, _) = await Call("SaveConfig", new { dto = new { societyName = "Green Park", publicPortalBaseUrl = "https://gate.example/", walkInTimeoutSeconds = 10, overstayAlertHours = 0, defaultMaintenanceRate = -1, maintenanceCalcMode = "Hourly", defaultGstPercent = 18, allowedPaymentModes = new[] { "Cash", "upi", "UPI" } } });
            Assert.Equal(200, status);

            var (_, cfg) = await Call("GetConfig", new { });
            Assert.Equal("Green Park", (string)cfg["societyName"]);
            // The trailing slash of the portal URL is trimmed.
            Assert.Equal("https://gate.example", (string)cfg["publicPortalBaseUrl"]);
            Assert.Equal(90, (int)cfg["walkInTimeoutSeconds"]);
            Assert.Equal(6, (int)cfg["overstayAlertHours"]);
            Assert.Equal(3m, (decimal)cfg["defaultMaintenanceRate"]);
            Assert.Equal("Fixed", (string)cfg["maintenanceCalcMode"]);
            Assert.Equal(18m, (decimal)cfg["defaultGstPercent"]);
            // Payment modes are de-duplicated ignoring case, and the first spelling is kept: "upi"
            // stays and "UPI" is dropped.
            Assert.Equal(new[] { "Cash", "upi" }, cfg["allowedPaymentModes"].Select(m => (string)m));

            await Call("PreApproveVisitor", new { headId = 7, visitorName = "Guest" });
            await Call("SaveStaff", new { staff = new { FullName = "Raju" } });
            await Call("SaveVehicle", new { vehicle = new { HeadId = 7, PlateNumber = "KA01AA0001" } });
            // The bootstrap answer bundles settings with passes, staff and vehicles, so one call
            // shows what the saves above stored.
            var (_, boot) = await Call("GetBootstrapData", new { });
            Assert.Equal("Green Park", (string)boot["societyName"]);
            Assert.Equal("Guest", (string)boot["passes"].Single()["visitorName"]);
            Assert.Equal("Raju", (string)boot["staff"].Single()["FullName"]);
            Assert.Equal("KA01AA0001", (string)boot["vehicles"].Single()["PlateNumber"]);
        }

        [Fact]
        public async Task ResidentSignInAndFamilyPasswordChange()
        {
            var (_, hashed) = await Call("HashPassword", new { newPassword = "first-pass" });
            string hash = (string)hashed["hash"];
            Assert.True((bool)(await Call("VerifyPrimaryPassword", new { password = "first-pass", hash })).Body["valid"]);
            Assert.False((bool)(await Call("VerifyPrimaryPassword", new { password = "wrong", hash })).Body["valid"]);

            var store = new ApartmentSqliteStore(Company);
            // The schema is created before the resident rows are written straight to the store.
            await store.InitializeSchemaAsync();
            await store.UpsertResidentAsync(new AptResident { BranchId = 1, HeadId = 1, FullName = "Owner", Phone = "9000000001", Role = "ResidentOwner", PasswordHash = hash, MustChangePassword = true });
            // Both residents share a phone and a flat but have different passwords. Only the owner
            // must change theirs.
            await store.UpsertResidentAsync(new AptResident { BranchId = 1, HeadId = 1, FullName = "Spouse", Phone = "9000000001", PasswordHash = ApartmentSqliteStore.HashPassword("other-pass") });

            var (_, found) = await Call("FindValidFamilyResidents", new { phone = "9000000001", password = "first-pass" });
            // Each family member is checked against their own hash, so "first-pass" matches the
            // owner only.
            Assert.Equal("Owner", (string)found["data"].Single()["fullName"]);
            Assert.Empty((await Call("FindValidFamilyResidents", new { phone = "9000000001", password = "wrong" })).Body["data"]);

            string newHash = ApartmentSqliteStore.HashPassword("new-pass");
            // updateFamily applies the new hash to every resident on the actor's phone; both then
            // match it and neither must change their password.
            await Call("UpdateFamilyPasswordAndAudit", new { actorUsername = "9000000001", newHash, updateFamily = true });
            (_, found) = await Call("FindValidFamilyResidents", new { phone = "9000000001", password = "new-pass" });
            Assert.Equal(2, found["data"].Count());
            Assert.All(found["data"], r => Assert.False((bool)r["mustChangePassword"]));
        }

        [Fact]
        public async Task ComplaintsAndIncidents()
        {
            Assert.Equal(400, (await Call("CreateComplaint", new { complaint = new { HeadId = 3 } })).Status);
            // A resident for unit 4 cannot file a complaint for head 3.
            Assert.Equal(403, (await Call("CreateComplaint", new { isResidentRole = true, unitIds = new[] { 4 }, complaint = new { HeadId = 3, Description = "Leak" } })).Status);
            var (_, complaint) = await Call("CreateComplaint", new { complaint = new { HeadId = 3, Description = "Leak", Status = "Closed" } });
            // A Status sent in with the complaint is ignored; new complaints start Open.
            Assert.Equal("Open", (string)complaint["Status"]);
            Assert.Single((await Call("GetComplaints", new { isResidentRole = true, unitIds = new[] { 3 } })).Body);
            Assert.Empty((await Call("GetComplaints", new { isResidentRole = true, unitIds = new[] { 4 } })).Body);

            Assert.Equal(400, (await Call("CreateIncident", new { incident = new { } })).Status);
            // The actorId of the request is stored as the incident's GuardUserId.
            var (_, incident) = await Call("CreateIncident", new { actorId = "guard7", incident = new { Description = "Wall damaged" } });
            Assert.Equal("guard7", (string)incident["GuardUserId"]);
            var (_, resolved) = await Call("ResolveIncident", new { id = (string)incident["Id"] });
            Assert.Equal("Resolved", (string)resolved["Status"]);
            Assert.Equal("Resolved", (string)(await Call("GetIncidents", new { })).Body.Single()["Status"]);
            // Resolving an unknown id gives 404.
            Assert.Equal(404, (await Call("ResolveIncident", new { id = "missing" })).Status);
        }
    }
}
