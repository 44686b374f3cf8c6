/*
 * Gate jobs through Func: visitor pre-approval and the gate check, walk-in visitors, staff
 * attendance, vehicles with the number-plate camera, and parcels.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ApartmentSecurityPlugin.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ApartmentSecurityPlugin.Tests
{
    /// <summary>
    /// Each test drives API commands through Call, which hands back a status code and a JSON body,
    /// and checks the outcome from the caller's side. One walk-in test also opens the store on
    /// Company directly, to seed records whose times are already past the walk-in timeout and the
    /// overstay alert. Tests whose checks rely on an empty list call Single(), so they expect only
    /// the records they create themselves.
    /// </summary>
    public class GateTests : CompanyTest
    {
        /// <summary>
        /// Puts 'A' at index i, or 'B' if that character is already 'A', so the result always
        /// differs from s at exactly one place. Example: ("xyz", 1) gives "xAz".
        /// </summary>
        private static string ChangeCharAt(string s, int i) => s.Substring(0, i) + (s[i] == 'A' ? 'B' : 'A') + s.Substring(i + 1);

        [Fact]
        public async Task PreApprovedPassTokenIsCheckedAtTheGate()
        {
            var (status, pass) = await Call("PreApproveVisitor", new { headId = 201, visitorName = "Ravi" });
            Assert.Equal(200, status);
            // Exactly six digits, so a code whose leading zeros were dropped would fail the
            // pattern.
            Assert.Matches(new Regex("^[0-9]{6}$"), (string)pass["otp"]);
            string token = (string)pass["qrToken"];
            // Base64url characters and the '.' separator are left alone by EscapeDataString, so
            // the URL's tail is the token as issued.
            Assert.EndsWith("/#/apartmentsecurity/" + Uri.EscapeDataString(token), (string)pass["shareUrl"]);

            var (_, gate) = await Call("VerifyPass", new { qrToken = token });
            Assert.True((bool)gate["allowed"]);
            Assert.Equal("PreApproved", (string)gate["log"]["ApprovalStatus"]);
            Assert.Equal((string)pass["passId"], (string)gate["log"]["PassId"]);

            (_, gate) = await Call("VerifyPass", new { qrToken = token });
            Assert.False((bool)gate["allowed"]);

            var (_, other) = await Call("PreApproveVisitor", new { headId = 201, visitorName = "Asha" });
            string otherToken = (string)other["qrToken"];
            // Index 5 falls in the payload, so the signature no longer matches it. IndexOf('.') +
            // 3 falls inside the signature. The last index is the signature's final character,
            // whose changed trailing bits the decoder refuses.
            foreach (int i in new[] { 5, otherToken.IndexOf('.') + 3, otherToken.Length - 1 })
            {
                (_, gate) = await Call("VerifyPass", new { qrToken = ChangeCharAt(otherToken, i) });
                Assert.False((bool)gate["allowed"]);
            }
            // After revocation the signature still holds, so the refusal gives the revocation
            // reason rather than calling the token malformed.
            Assert.Equal(200, (await Call("RevokeGatePass", new { id = (string)other["passId"] })).Status);
            (_, gate) = await Call("VerifyPass", new { qrToken = otherToken });
            Assert.False((bool)gate["allowed"]);
            Assert.Contains("revoked", (string)gate["reason"]);

            // A window that ended an hour ago is refused as expired, even though the signature is
            // good.
            var (_, expired) = await Call("PreApproveVisitor", new { headId = 201, validFrom = DateTimeOffset.UtcNow.AddHours(-3), validUntil = DateTimeOffset.UtcNow.AddHours(-1) });
            (_, gate) = await Call("VerifyPass", new { qrToken = (string)expired["qrToken"] });
            Assert.False((bool)gate["allowed"]);
            Assert.Contains("expired", (string)gate["reason"]);

            // A caller in the resident role whose unit list lacks head 201 is refused with 403.
            Assert.Equal(403, (await Call("PreApproveVisitor", new { headId = 201, isResidentRole = true, unitIds = new[] { 299 } })).Status);
        }

        [Fact]
        public async Task PassOtpIsCheckedForItsFlat()
        {
            var (_, pass) = await Call("PreApproveVisitor", new { headId = 202, visitorName = "Asha" });
            string otp = (string)pass["otp"];

            // The wrong code is chosen so that it can never equal the real one. The response also
            // flags the failure for recording.
            var (_, gate) = await Call("VerifyPass", new { headId = 202, otp = otp == "000000" ? "111111" : "000000" });
            Assert.False((bool)gate["allowed"]);
            Assert.True((bool)gate["recordOtpFailure"]);

            (_, gate) = await Call("VerifyPass", new { headId = 203, otp });
            Assert.False((bool)gate["allowed"]);

            (_, gate) = await Call("VerifyPass", new { headId = 202, otp });
            Assert.True((bool)gate["allowed"]);
            Assert.Equal("Asha", (string)gate["log"]["VisitorName"]);

            // A pass that becomes valid an hour from now refuses its own correct code.
            var (_, later) = await Call("PreApproveVisitor", new { headId = 204, validFrom = DateTimeOffset.UtcNow.AddHours(1) });
            (_, gate) = await Call("VerifyPass", new { headId = 204, otp = (string)later["otp"] });
            Assert.False((bool)gate["allowed"]);
        }

        [Fact]
        public async Task WalkInVisitorIsAnsweredCheckedOutOrTimedOut()
        {
            // Seeds a visit left pending for a day and an approved visit checked in two days ago,
            // with no check-out.
            var store = new ApartmentSqliteStore(Company);
            await store.InitializeSchemaAsync();
            await store.UpsertVisitorLogAsync(new AptVisitorLog { Id = "stale", BranchId = 1, HeadId = 301, VisitorName = "Old", ApprovalStatus = "PendingResident", CheckInAt = DateTime.UtcNow.AddDays(-1).ToString("o") });
            await store.UpsertVisitorLogAsync(new AptVisitorLog { Id = "long", BranchId = 1, HeadId = 301, VisitorName = "Long", ApprovalStatus = "Approved", CheckInAt = DateTime.UtcNow.AddDays(-2).ToString("o") });

            var (_, log) = await Call("LogWalkIn", new { headId = 301, visitorName = "Courier", vehiclePlate = "ka 01 x 9" });
            string id = (string)log["Id"];
            Assert.Equal("KA01X9", (string)log["VehiclePlate"]);

            // Only the new walk-in is listed, and afterwards the day-old pending visit is stored
            // as TimedOut.
            var (_, pending) = await Call("GetPendingVisitors", new { });
            Assert.Equal(new[] { id }, pending.Select(v => (string)v["Id"]));
            Assert.Equal("TimedOut", (await store.GetVisitorLogByIdAsync(1, "stale")).ApprovalStatus);

            var (status, answered) = await Call("RespondWalkIn", new { id, approve = true, actorRole = "Resident" });
            Assert.Equal(200, status);
            Assert.Equal("Approved", (string)answered["ApprovalStatus"]);
            // A second answer is refused because the visit is no longer pending.
            Assert.Equal(400, (await Call("RespondWalkIn", new { id, approve = false })).Status);

            var (_, active) = await Call("GetActiveVisitors", new { });
            Assert.False((bool)active.Single(v => (string)v["log"]["Id"] == id)["isOverstay"]);
            // The visit checked in two days ago and never checked out counts as an overstay; the
            // fresh walk-in does not.
            Assert.True((bool)active.Single(v => (string)v["log"]["Id"] == "long")["isOverstay"]);

            var (_, left) = await Call("CheckOutVisitor", new { id });
            Assert.False(string.IsNullOrEmpty((string)left["CheckOutAt"]));
            // A second check-out is refused with 400, while an id with no record gives 404.
            Assert.Equal(400, (await Call("CheckOutVisitor", new { id })).Status);
            Assert.Equal(404, (await Call("CheckOutVisitor", new { id = "missing" })).Status);
        }

        [Fact]
        public async Task StaffCheckInOutAndBlacklist()
        {
            // A name of only spaces counts as blank and is rejected.
            Assert.Equal(400, (await Call("SaveStaff", new { staff = new { FullName = " " } })).Status);
            var (_, staff) = await Call("SaveStaff", new { staff = new { FullName = "Meena", Phone = "9000" } });
            string staffId = (string)staff["Id"];

            var (status, checkIn) = await Call("StaffCheckIn", new { staffId });
            Assert.Equal(200, status);
            string attendanceId = (string)checkIn["attendance"]["Id"];
            var (_, attendance) = await Call("GetStaffAttendance", new { date = DateTime.UtcNow.ToString("yyyy-MM-dd") });
            Assert.Equal(staffId, (string)attendance.Single()["StaffId"]);

            await Call("StaffCheckOut", new { id = attendanceId, staffId });
            (_, attendance) = await Call("GetStaffAttendance", new { });
            Assert.False(string.IsNullOrEmpty((string)attendance.Single()["CheckOutAt"]));

            await Call("SaveStaff", new { staff = new { Id = staffId, FullName = "Meena", IsBlacklisted = true, BlacklistReason = "Theft" } });
            var (blocked, refusal) = await Call("StaffCheckIn", new { staffId });
            // A blacklisted staff member gets 409, with the reason saved on the record as the
            // refusal reason.
            Assert.Equal(409, blocked);
            Assert.Equal("Theft", (string)refusal["reason"]);
            // An unknown staff id is answered with 400, not 404.
            Assert.Equal(400, (await Call("StaffCheckIn", new { staffId = "nobody" })).Status);
        }

        [Fact]
        public async Task AnprMatchesActiveResidentVehiclesAndDropsRepeatReads()
        {
            // A fresh camera id keeps this test's reads apart from any others. The duplicate map
            // is static and lasts for the whole process.
            string camera = Guid.NewGuid().ToString("N");
            var (_, vehicle) = await Call("SaveVehicle", new { vehicle = new { HeadId = 401, PlateNumber = "mh 12 ab 1234", StickerNo = "S-1" } });
            Assert.Equal("MH12AB1234", (string)vehicle["PlateNumber"]);
            await Call("SaveVehicle", new { vehicle = new { HeadId = 402, PlateNumber = "DL1C0001", IsActive = false } });
            Assert.Equal(400, (await Call("SaveVehicle", new { vehicle = new { HeadId = 401 } })).Status);

            var (_, read) = await Call("AnprWebhook", new { cameraId = camera, plateNumber = " MH12AB 1234 " });
            Assert.True((bool)read["isResidentVehicle"]);
            Assert.Equal(401, (long)read["headId"]);
            (_, read) = await Call("AnprWebhook", new { cameraId = camera, plateNumber = "mh12ab1234" });
            Assert.True((bool)read["duplicate"]);

            (_, read) = await Call("AnprWebhook", new { cameraId = camera, plateNumber = "DL1C0001" });
            Assert.False((bool)read["isResidentVehicle"]);
            (_, read) = await Call("AnprWebhook", new { cameraId = camera, plateNumber = "XX99" });
            Assert.False((bool)read["isResidentVehicle"]);
        }

        [Fact]
        public async Task ParcelCodeIsShownToAdminAndNeededToCollect()
        {
            var (_, logged) = await Call("LogParcel", new { parcel = new { HeadId = 501, Carrier = "Post" } });
            string id = (string)logged["parcel"]["Id"];
            string code = (string)logged["collectionOtp"];

            var (_, asAdmin) = await Call("GetParcels", new { actorRole = "Admin" });
            // The Admin role is shown the decrypted code, while a Guard gets null.
            Assert.Equal(code, (string)asAdmin.Single()["collectionOtp"]);
            var (_, asGuard) = await Call("GetParcels", new { actorRole = "Guard" });
            Assert.Null((string)asGuard.Single()["collectionOtp"]);

            Assert.Equal(400, (await Call("CollectParcel", new { id, otp = code == "000000" ? "111111" : "000000" })).Status);
            var (status, collected) = await Call("CollectParcel", new { id, otp = code });
            Assert.Equal(200, status);
            Assert.Equal("Collected", (string)collected["Status"]);
            (_, asAdmin) = await Call("GetParcels", new { actorRole = "Admin" });
            // Once the parcel is collected, even the Admin role no longer gets the code.
            Assert.Null((string)asAdmin.Single()["collectionOtp"]);
        }
    }
}
