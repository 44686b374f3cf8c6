/*
 * Plain data types for the gate security records, plus small option types for users, ledger heads
 * and locations. Timestamps and dates are kept as strings, and the archive service compares those
 * same strings as text against "yyyy-MM-ddTHH:mm:ss" and "yyyy-MM-dd" bounds. Status values are
 * also strings, and specific values decide whether a record counts as finished and may be
 * archived.
 */
using System;

namespace ApartmentSecurityPlugin.Data
{
    /// <summary>
    /// The archiver moves a pass only once its status is Used, Expired or Revoked, compared against
    /// its creation time; the default Active keeps it live.
    /// </summary>
    public class AptGatePass
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public long HeadId { get; set; }
        public string VisitorName { get; set; }
        public string VisitorPhone { get; set; }
        public string OtpHash { get; set; }
        public string QrToken { get; set; }
        public string PassType { get; set; } = "SingleUse";
        /// <summary>
        /// A single-use pass starts with one allowed use and none consumed.
        /// </summary>
        public int MaxUses { get; set; } = 1;
        public int UsedCount { get; set; } = 0;
        public string ValidFrom { get; set; }
        public string ValidUntil { get; set; }
        public string Status { get; set; } = "Active";
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
    }

    /// <summary>
    /// SearchArchivedVisitorsAsync builds these from archive rows column by column, so a new
    /// property here also needs a column and a mapping there.
    /// </summary>
    public class AptVisitorLog
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public long GateLocationId { get; set; }
        public long HeadId { get; set; }
        public string PassId { get; set; }
        public string VisitorName { get; set; }
        public string VisitorPhone { get; set; }
        public string Purpose { get; set; }
        public string Company { get; set; }
        public string VehiclePlate { get; set; }
        public string PhotoPath { get; set; }
        /// <summary>
        /// New visits start pending; the archiver takes a visit only when it is Rejected or
        /// TimedOut, or once CheckOutAt is non-empty.
        /// </summary>
        public string ApprovalStatus { get; set; } = "PendingResident";
        public string ApprovalNote { get; set; }
        public string CheckInAt { get; set; }
        public string CheckOutAt { get; set; }
        public string GuardUserId { get; set; }
        public string ApprovedBy { get; set; }
        /// <summary>
        /// Read from the is_restored column, which the restore writes as 1 for every visitor row
        /// copied back.
        /// </summary>
        public bool IsRestored { get; set; }
    }

    public class AptStaff
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Category { get; set; } = "Maid";
        public string PassCode { get; set; }
        public string IdProofType { get; set; }
        public string IdProofLast4 { get; set; }
        public string AssignedHeadIds { get; set; }
        public bool IsBlacklisted { get; set; }
        public string BlacklistReason { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Attendance is archived by ShiftDate, a date-only string, and only once CheckOutAt is
    /// non-empty.
    /// </summary>
    public class AptStaffAttendance
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public string StaffId { get; set; }
        public long GateLocationId { get; set; }
        public string ShiftDate { get; set; }
        public string CheckInAt { get; set; }
        public string CheckOutAt { get; set; }
        public string GuardUserId { get; set; }
    }

    public class AptVehicle
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public long HeadId { get; set; }
        public string PlateNumber { get; set; }
        public string VehicleType { get; set; } = "4W";
        public string StickerNo { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Starts AtGate and stays live until its status is Collected or Returned; ReceivedAt decides
    /// which archive year it belongs to.
    /// </summary>
    public class AptParcel
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public long HeadId { get; set; }
        public long GateLocationId { get; set; }
        public string Carrier { get; set; }
        public string TrackingRef { get; set; }
        public string CollectionOtpHash { get; set; }
        public string CollectionOtpEnc { get; set; }
        public string PhotoPath { get; set; }
        public string Status { get; set; } = "AtGate";
        public string ReceivedAt { get; set; }
        public string CollectedAt { get; set; }
    }

    /// <summary>
    /// Archived only once Resolved or Closed, by CreatedAt year; Rating is nullable so an unrated
    /// complaint differs from any score.
    /// </summary>
    public class AptComplaint
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public long HeadId { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string PhotoPath { get; set; }
        public string Priority { get; set; } = "Medium";
        public string Status { get; set; } = "Open";
        public string AssignedTo { get; set; }
        public string ResolutionComment { get; set; }
        public string SlaDueAt { get; set; }
        public int? Rating { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public string ResolvedAt { get; set; }
    }

    /// <summary>
    /// HeadId is nullable here, unlike the other records, so an incident can exist without one; it
    /// is archived only when Resolved, by ReportedAt year.
    /// </summary>
    public class AptIncident
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public long GateLocationId { get; set; }
        public long? HeadId { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string PhotoPath { get; set; }
        public string Severity { get; set; } = "Medium";
        public string Status { get; set; } = "Open";
        public string ReportedAt { get; set; }
        public string GuardUserId { get; set; }
    }

    public class AptResident
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public long HeadId { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string PasswordHash { get; set; }
        public string Role { get; set; } = "Family";
        public bool MustChangePassword { get; set; }
        public string PrimaryResidentId { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsDeleted { get; set; }
        public string CreatedAt { get; set; }
    }

    /// <summary>
    /// Audit entries are not among the tables the archive service moves.
    /// </summary>
    public class AptAuditLog
    {
        public string Id { get; set; }
        public long BranchId { get; set; }
        public string ActorId { get; set; }
        public string ActorRole { get; set; }
        public string DeviceId { get; set; }
        public string Action { get; set; }
        public string Entity { get; set; }
        public string EntityId { get; set; }
        public string At { get; set; }
    }

    /// <summary>
    /// SplFld1 is the host user's special field, which the dashboard reads as the user's role.
    /// </summary>
    public class HostUserSummary
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string SplFld1 { get; set; }
    }

    public class HostLedgerHeadOption
    {
        public long HeadId { get; set; }
        public string Name { get; set; }
    }

    public class HostLocationOption
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One archive file found by ListArchivedYears: the year taken from its name, the file name and
    /// its size on disk.
    /// </summary>
    public class ArchiveYearInfo
    {
        public int Year { get; set; }
        public string FileName { get; set; }
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// What ArchiveYearAsync did for one year: the archive file it wrote to, the rows it removed
    /// from the live tables and the expired media files it deleted.
    /// </summary>
    public class ArchiveSummary
    {
        public int Year { get; set; }
        public string ArchivePath { get; set; }
        public int MovedVisitors { get; set; }
        public int MovedAttendance { get; set; }
        public int MovedParcels { get; set; }
        public int MovedIncidents { get; set; }
        public int MovedPasses { get; set; }
        public int MovedComplaints { get; set; }
        public int MovedPaymentCaptures { get; set; }
        public int PurgedPhotos { get; set; }
    }
}
