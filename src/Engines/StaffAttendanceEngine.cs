/*
 * Decides whether a staff member may be checked in at the gate: unknown or deleted staff are
 * refused, and blacklisted staff are refused with the reason recorded against them.
 */
using ApartmentSecurityPlugin.Data;

namespace ApartmentSecurityPlugin.Engines
{
    /// <summary>
    /// IsBlacklisted tells callers to answer 409 rather than a plain refusal.
    /// </summary>
    public class StaffCheckInValidation
    {
        public bool Allowed { get; set; }
        public bool IsBlacklisted { get; set; }
        public string Reason { get; set; }
    }

    public static class StaffAttendanceEngine
    {
        /// <summary>
        /// A null or deleted record is refused as not found; a blacklisted one is refused with its
        /// blacklist reason; anyone else is allowed.
        /// </summary>
        public static StaffCheckInValidation ValidateCheckIn(AptStaff staff)
        {
            if (staff == null || staff.IsDeleted)
                return new StaffCheckInValidation { Allowed = false, Reason = "Staff member not found." };
            if (staff.IsBlacklisted)
                return new StaffCheckInValidation
                {
                    Allowed = false,
                    IsBlacklisted = true,
                    Reason = string.IsNullOrWhiteSpace(staff.BlacklistReason) ? "Staff member is blacklisted." : staff.BlacklistReason
                };
            return new StaffCheckInValidation { Allowed = true, Reason = "OK" };
        }
    }
}
