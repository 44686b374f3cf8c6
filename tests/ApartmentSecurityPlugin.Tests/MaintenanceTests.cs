/*
 * Maintenance dues and payment captures: the charge rule of the engine, the dues preview, the
 * checks on a new capture, and the posting flow that applies a receipt to the flat's bills.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ApartmentSecurityPlugin.Data;
using ApartmentSecurityPlugin.Engines;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ApartmentSecurityPlugin.Tests
{
    public class MaintenanceTests : CompanyTest
    {
        [Fact]
        public void ChargeRuleCoversModesThresholdAndRounding()
        {
            // Base is area × rate: 1000 × 2.5 = 2500. GST is 18% of 2500 + 100 + 50 = 2650, which
            // is 477, so the total is 2650 + 477 = 3127.
            var perSqFt = MaintenanceBillingEngine.Calculate(new MaintenanceChargeInput { Mode = MaintenanceCalcMode.PerSqFt, AreaSqFt = 1000, Rate = 2.5m, SinkingFund = 100, LateFee = 50, GstPercent = 18 });
            Assert.Equal(2500m, perSqFt.BaseMaintenance);
            Assert.Equal(477m, perSqFt.GstAmount);
            Assert.Equal(3127m, perSqFt.TotalAmount);

            // In Fixed mode the rate is the base and the area is ignored: 2000 plus 18% GST is
            // 2360.
            var fixedRate = MaintenanceBillingEngine.Calculate(new MaintenanceChargeInput { Mode = MaintenanceCalcMode.Fixed, AreaSqFt = 1000, Rate = 2000, GstPercent = 18 });
            Assert.Equal(2000m, fixedRate.BaseMaintenance);
            Assert.Equal(2360m, fixedRate.TotalAmount);

            // No mode is given, and the base is the rate itself. 7000 + 500 = 7500 equals the
            // threshold but is not above it, so no GST is charged.
            var atThreshold = MaintenanceBillingEngine.Calculate(new MaintenanceChargeInput { Rate = 7000, SinkingFund = 500, GstPercent = 18, GstExemptionThreshold = 7500 });
            Assert.Equal(0m, atThreshold.GstAmount);
            Assert.Equal(7500m, atThreshold.TotalAmount);
            // 7000.01 + 500 = 7500.01 is just over the threshold, so GST is charged on the whole
            // amount and not only on the excess: 7500.01 × 18% = 1350.0018, rounded to 1350.
            var overThreshold = MaintenanceBillingEngine.Calculate(new MaintenanceChargeInput { Rate = 7000.01m, SinkingFund = 500, GstPercent = 18, GstExemptionThreshold = 7500 });
            Assert.Equal(1350m, overThreshold.GstAmount);

            // 333 × 1.005 = 334.665 becomes 334.67, so halves round away from zero; banker's
            // rounding would give 334.66. GST is 334.67 × 18% = 60.2406, which becomes 60.24.
            var rounded = MaintenanceBillingEngine.Calculate(new MaintenanceChargeInput { Mode = MaintenanceCalcMode.PerSqFt, AreaSqFt = 333, Rate = 1.005m, GstPercent = 18 });
            Assert.Equal(334.67m, rounded.BaseMaintenance);
            Assert.Equal(60.24m, rounded.GstAmount);
            Assert.Equal(394.91m, rounded.TotalAmount);
            // A second argument of 0 rounds to whole units: with no GST, 334.665 becomes 335.
            Assert.Equal(335m, MaintenanceBillingEngine.Calculate(new MaintenanceChargeInput { Mode = MaintenanceCalcMode.PerSqFt, AreaSqFt = 333, Rate = 1.005m }, 0).TotalAmount);
        }

        [Fact]
        public async Task DuesPreviewChargesEachFlat()
        {
            // Area comes in as text, and the third flat's "n/a" cannot be parsed, yet that flat
            // still gets a due.
            var heads = new[] { new { headId = 1, areaSqFt = "1000" }, new { headId = 2, areaSqFt = "1200" }, new { headId = 3, areaSqFt = "n/a" } };
            var (status, body) = await Call("GenerateMaintenanceDues", new { period = "2026-11", perSqFt = true, rate = 2.5, sinkingFund = 100, gstPercent = 18, heads });
            Assert.Equal(200, status);
            Assert.Equal(3, (int)body["count"]);
            var calcs = body["dues"].Select(d => d["calc"]).ToList();
            Assert.Equal(new[] { 2500m, 3000m, 0m }, calcs.Select(c => (decimal)c["BaseMaintenance"]));
            // Worked through: 2500 + 100 = 2600 gives GST 468 and total 3068; 3000 + 100 = 3100
            // gives 558 and 3658; the unparsed flat has base 0, so only the sinking fund of 100 is
            // taxed, giving 18 and 118.
            Assert.Equal(new[] { 468m, 558m, 18m }, calcs.Select(c => (decimal)c["GstAmount"]));
            Assert.Equal(new[] { 3068m, 3658m, 118m }, calcs.Select(c => (decimal)c["TotalAmount"]));

            (_, body) = await Call("GenerateMaintenanceDues", new { perSqFt = false, rate = 2.5, heads });
            Assert.All(body["dues"], d => Assert.Equal(2.5m, (decimal)d["calc"]["BaseMaintenance"]));
        }

        [Fact]
        public async Task NewCaptureIsCheckedBeforeItIsStored()
        {
            var good = new { fyYear = "2026-2027", headId = 11, amount = 500, paymentMode = "UPI", referenceNo = "UTR-7" };
            // The refused requests in turn lack fyYear, use a "Refund" captureType, lack headId,
            // have an amount of 0, and are UPI without a referenceNo.
            Assert.Equal(400, (await Call("CreatePaymentCapture", new { headId = 11, amount = 500, paymentMode = "Cash" })).Status);
            Assert.Equal(400, (await Call("CreatePaymentCapture", new { fyYear = "2026-2027", captureType = "Refund", headId = 11, amount = 500, paymentMode = "Cash" })).Status);
            Assert.Equal(400, (await Call("CreatePaymentCapture", new { fyYear = "2026-2027", amount = 500, paymentMode = "Cash" })).Status);
            Assert.Equal(400, (await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 11, amount = 0, paymentMode = "Cash" })).Status);
            Assert.Equal(400, (await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 11, amount = 500, paymentMode = "UPI" })).Status);

            var (status, saved) = await Call("CreatePaymentCapture", good);
            Assert.Equal(200, status);
            Assert.Equal("Pending", (string)saved["Status"]);
            // The reference " utr-7 " clashes with "UTR-7" once it is trimmed and compared
            // ignoring case. The clash holds within the same financial year even for another flat.
            Assert.Equal(409, (await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 12, amount = 10, paymentMode = "UPI", referenceNo = " utr-7 " })).Status);
            // The same reference is accepted in the next financial year, so the duplicate check is
            // per fyYear.
            Assert.Equal(200, (await Call("CreatePaymentCapture", new { fyYear = "2027-2028", headId = 12, amount = 10, paymentMode = "UPI", referenceNo = "UTR-7" })).Status);

            // A resident may only capture for their own units; head 12 is not in unitIds.
            Assert.Equal(403, (await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 12, amount = 10, paymentMode = "Cash", isResidentRole = true, unitIds = new[] { 11 } })).Status);
            // Unit 11 is the resident's own, yet this capture is still refused, so ownership alone
            // does not let a resident record it.
            Assert.Equal(403, (await Call("CreatePaymentCapture", new { fyYear = "2026-2027", captureType = "Payment", headId = 11, amount = 10, paymentMode = "Cash", isResidentRole = true, unitIds = new[] { 11 } })).Status);

            // A repeated captureUid returns the first record unchanged: the same Id and the first
            // amount of 20, not 99.
            var (_, first) = await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 11, amount = 20, paymentMode = "Cash", captureUid = "retry-1" });
            var (_, again) = await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 11, amount = 99, paymentMode = "Cash", captureUid = "retry-1" });
            Assert.Equal((string)first["Id"], (string)again["Id"]);
            Assert.Equal(20m, (decimal)again["Amount"]);
        }

        [Fact]
        public async Task PostedReceiptIsAppliedToTheFlatsBills()
        {
            // Three unpaid bills of 1000 each are stored directly for flat 21, so the receipt
            // below has something to be applied to.
            var store = new ApartmentSqliteStore(Company);
            foreach (var period in new[] { "2026-10", "2026-11", "2026-12" })
                await store.InsertMaintenanceBillIfNotExistsAsync(new AptMaintenanceBill { BranchId = 1, HeadId = 21, Period = period, FyYear = "2026-2027", BaseAmount = 1000, TotalAmount = 1000 });

            var (_, capture) = await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 21, amount = 1500, paymentMode = "Cash", period = "2026-11" });
            string id = (string)capture["Id"];
            // A second claim while the first one holds gets 400; releasing the claim puts the
            // capture back to Pending.
            Assert.Equal(200, (await Call("ClaimPaymentCaptureForPosting", new { id })).Status);
            Assert.Equal(400, (await Call("ClaimPaymentCaptureForPosting", new { id })).Status);
            await Call("ReleasePaymentCaptureClaim", new { id });
            Assert.Equal("Pending", (string)(await Call("GetPaymentCaptureById", new { id })).Body["Status"]);

            var (status, posted) = await Call("MarkPaymentCapturePosted", new { id, fyYear = "2026-2027", voucherNo = "R-9", voucherType = "Receipt", cashBankHeadId = 5 });
            Assert.Equal(200, status);
            Assert.Equal("Posted", (string)posted["Status"]);
            Assert.Equal("R-9", (string)posted["HostVoucherNo"]);

            var (_, bills) = await Call("GetMaintenanceBills", new { headId = 21, isResidentRole = true, unitIds = new[] { 21 } });
            var byPeriod = bills.ToDictionary(b => (string)b["Period"]);
            // The 1500 goes first to the named period 2026-11 (1000, Paid), then its remaining 500
            // goes to the earlier 2026-10 (Partial). 2026-12 is left untouched.
            Assert.Equal(("Paid", 1000m), ((string)byPeriod["2026-11"]["Status"], (decimal)byPeriod["2026-11"]["PaidAmount"]));
            Assert.Equal(("Partial", 500m), ((string)byPeriod["2026-10"]["Status"], (decimal)byPeriod["2026-10"]["PaidAmount"]));
            Assert.Equal(("Unpaid", 0m), ((string)byPeriod["2026-12"]["Status"], (decimal)byPeriod["2026-12"]["PaidAmount"]));
            // With no headId, a resident only sees bills for their unitIds, and unit 99 has none.
            Assert.Empty((await Call("GetMaintenanceBills", new { isResidentRole = true, unitIds = new[] { 99 } })).Body);

            // A capture that has already been posted cannot then be rejected.
            Assert.Equal(400, (await Call("MarkPaymentCaptureRejected", new { id, reason = "late" })).Status);
            var (_, other) = await Call("CreatePaymentCapture", new { fyYear = "2026-2027", headId = 22, amount = 10, paymentMode = "Cash" });
            var (_, rejected) = await Call("MarkPaymentCaptureRejected", new { id = (string)other["Id"], reason = "bounced" });
            Assert.Equal("Rejected", (string)rejected["Status"]);
            Assert.Equal("bounced", (string)rejected["RejectionReason"]);

            // Resident scoping lists only the capture for unit 22 and leaves out the posted one
            // for flat 21.
            var (_, mine) = await Call("GetPaymentCaptures", new { isResidentRole = true, unitIds = new[] { 22 } });
            Assert.Equal((string)other["Id"], (string)mine.Single()["Id"]);
        }
    }
}
