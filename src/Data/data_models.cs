/*
 * Plain record classes with public setters. Only three members compute anything: the flat's
 * display label, the fixed role list and a bill's outstanding amount. Payment and bill records
 * give themselves a fresh id and a UTC timestamp when they are constructed.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace ApartmentSecurityPlugin.Data
{
	public class HostUnitSummary
	{
		public long HeadId { get; set; }
		public string? FlatNo { get; set; }
		public string? ResidentName { get; set; }
		public string? Phone { get; set; }
		public string? Tower { get; set; }
		public string? Floor { get; set; }
		public string? Occupancy { get; set; }
		public string? AreaSqFt { get; set; }
		public bool HasPortalPassword { get; set; }

		public string DisplayLabel
		{
			get
			{
				// The resident name is preferred over the flat number for the primary text, and
				// both are trimmed; whitespace-only values count as missing.
				var primary = !string.IsNullOrWhiteSpace(ResidentName)
					? ResidentName!.Trim()
					: FlatNo?.Trim();

				if (string.IsNullOrWhiteSpace(primary))
				{
					// This is reached only when both the name and the flat number are blank; for
					// example, HeadId 42 gives "Flat #42".
					return $"Flat #{HeadId}";
				}

				// Unit number first, then the resident name.
				if (!string.IsNullOrWhiteSpace(FlatNo) && !string.IsNullOrWhiteSpace(ResidentName) &&
				    !string.Equals(FlatNo!.Trim(), ResidentName!.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					// This applies only when both values are present and differ ignoring case. For
					// example, "A-101" and "Owner" become "A-101 - Owner", while equal values are
					// not repeated.
					primary = $"{FlatNo!.Trim()} - {ResidentName!.Trim()}";
				}

				var tower = Tower?.Trim() ?? string.Empty;
				var floor = Floor?.Trim() ?? string.Empty;
				// A space is inserted only when both tower and floor are non-empty. Tower "T2" and
				// floor "5" give "T2 5", while tower alone gives "T2".
				var location = string.IsNullOrEmpty(tower) || string.IsNullOrEmpty(floor)
					? tower + floor
					: $"{tower} {floor}";
				var result = string.IsNullOrWhiteSpace(location) ? primary : $"{primary} - {location}";

				// The trimmed phone is appended in parentheses after the location, giving for
				// example "A-101 - Owner - T2 5 (phone)".
				return string.IsNullOrWhiteSpace(Phone) ? result : $"{result} ({Phone.Trim()})";
			}
		}
	}

	public class HostBrokerSummary
	{
		public long Id { get; set; }
		public string? Name { get; set; }
		public string? Phone { get; set; }
	}

	public class UserRoleRow
	{
		public string? Username { get; set; }
		public string? Role { get; set; }
		/// <summary>
		/// A new three-element array is built on every read, so changing it does not affect later
		/// reads.
		/// </summary>
		public string[] AvailableRoles => new[] { "Admin", "Committee", "Guard" };
	}

	/// <summary>
	/// A payment captured for a unit, pending posting to the host.
	/// </summary>
	public class AptPaymentCapture
	{
		/// <summary>
		/// Each instance gets 32 hex digits without hyphens (Guid format "N"), which a setter can
		/// overwrite.
		/// </summary>
		public string Id { get; set; } = Guid.NewGuid().ToString("N");
		public string CaptureUid { get; set; } = string.Empty;
		public long BranchId { get; set; }
		public string FyYear { get; set; } = string.Empty;
		public string CaptureType { get; set; } = "Receipt";
		public long HeadId { get; set; }
		public string HeadName { get; set; } = string.Empty;
		public string Period { get; set; } = string.Empty;
		public decimal Amount { get; set; }
		public string PaymentMode { get; set; } = "UPI";
		public string ReferenceNo { get; set; } = string.Empty;
		public long HostCashBankHeadId { get; set; }
		public string Notes { get; set; } = string.Empty;
		public string ProofPhotoPath { get; set; } = string.Empty;
		public string CapturedBy { get; set; } = string.Empty;
		public string CapturedRole { get; set; } = string.Empty;
		/// <summary>ISO 8601 (round-trip, "O") timestamp.</summary>
		public string CapturedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
		public string Status { get; set; } = "Pending";
		public string HostVoucherNo { get; set; } = string.Empty;
		public string HostVoucherType { get; set; } = string.Empty;
		public string PostedAtUtc { get; set; } = string.Empty;
		public string PostedBy { get; set; } = string.Empty;
		public string RejectionReason { get; set; } = string.Empty;
	}

	/// <summary>
	/// A periodic maintenance charge billed to a unit for a period.
	/// </summary>
	public class AptMaintenanceBill
	{
		public string Id { get; set; } = Guid.NewGuid().ToString("N");
		public long BranchId { get; set; }
		public long HeadId { get; set; }
		public string HeadName { get; set; } = string.Empty;
		public string Period { get; set; } = string.Empty;
		public decimal BaseAmount { get; set; }
		public decimal SinkingFund { get; set; }
		public decimal LateFee { get; set; }
		public decimal GstAmount { get; set; }
		public decimal TotalAmount { get; set; }
		public string FyYear { get; set; } = string.Empty;
		public decimal PaidAmount { get; set; }
		public string Status { get; set; } = "Unpaid";
		/// <summary>
		/// The timestamp is taken when the object is constructed, in the same round-trip form as
		/// CapturedAtUtc.
		/// </summary>
		public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
		/// <summary>
		/// The difference is clamped at zero, so overpayment never shows as negative. For example,
		/// total 1500 and paid 600 give 900, and paid 2000 gives 0. TotalAmount is used as stored
		/// and is not summed from its components.
		/// </summary>
		public decimal OutstandingAmount => Math.Max(0m, TotalAmount - PaidAmount);
	}
}
