/*
 * Works out one flat's maintenance charge for a period: the base from a fixed rate or a rate per
 * square foot, plus sinking fund and late fee, then GST on that charge unless it falls within the
 * exemption threshold. Every amount is rounded the way the store rounds money.
 */
using System;

namespace ApartmentSecurityPlugin.Engines
{
    /// <summary>
    /// A GstExemptionThreshold of zero means no exemption.
    /// </summary>
    public class MaintenanceChargeInput
    {
        public MaintenanceCalcMode Mode { get; set; }
        public decimal AreaSqFt { get; set; }
        public decimal Rate { get; set; }
        public decimal SinkingFund { get; set; }
        public decimal LateFee { get; set; }
        public decimal GstPercent { get; set; }
        public decimal GstExemptionThreshold { get; set; }
    }

    /// <summary>
    /// The parts of one flat's bill, each already rounded; TotalAmount is their sum.
    /// </summary>
    public class MaintenanceChargeResult
    {
        public decimal BaseMaintenance { get; set; }
        public decimal SinkingFund { get; set; }
        public decimal LateFee { get; set; }
        public decimal GstAmount { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public static class MaintenanceBillingEngine
    {
        /// <summary>
        /// Base is Rate in Fixed mode and Rate x AreaSqFt in PerSqFt mode. GST is GstPercent of base
        /// + sinking fund + late fee, except that a charge at or under a positive threshold is
        /// exempt. Example: PerSqFt, rate 2.5, 1000 sq ft, sinking fund 100, GST 18 and no threshold
        /// give base 2500, GST 468 and total 3068.
        /// </summary>
        public static MaintenanceChargeResult Calculate(MaintenanceChargeInput input, int decimals = 2)
        {
            decimal Round(decimal value) => Math.Round(value, decimals, MidpointRounding.AwayFromZero);

            var result = new MaintenanceChargeResult
            {
                BaseMaintenance = Round(input.Mode == MaintenanceCalcMode.PerSqFt ? input.Rate * input.AreaSqFt : input.Rate),
                SinkingFund = Round(input.SinkingFund),
                LateFee = Round(input.LateFee)
            };
            decimal charge = result.BaseMaintenance + result.SinkingFund + result.LateFee;
            bool exempt = input.GstExemptionThreshold > 0m && charge <= input.GstExemptionThreshold;
            result.GstAmount = exempt ? 0m : Round(charge * input.GstPercent / 100m);
            result.TotalAmount = Round(charge + result.GstAmount);
            return result;
        }
    }
}
