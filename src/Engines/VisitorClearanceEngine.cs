/*
 * The rules of a visit at the gate: how a plate is compared, when a walk-in waiting for the
 * resident has timed out, which answers a visit can still take, when a visitor has stayed too long
 * and may be checked out, and whether a number-plate camera read repeats one just seen. Statuses
 * are the strings the store keeps: PendingResident, Approved, Rejected, PreApproved, TimedOut.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ApartmentSecurityPlugin.Engines
{
    public static class VisitorClearanceEngine
    {
        /// <summary>
        /// A camera read of the same plate within this many seconds counts as the same sighting.
        /// </summary>
        public const int AnprDuplicateWindowSeconds = 60;

        /// <summary>
        /// Last read time per camera and normalized plate; guarded by its own lock because
        /// webhook calls arrive on any thread.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastAnprReads = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The same form UpsertVehicleAsync stores: spaces removed, trimmed, upper case. Null gives
        /// an empty string, e.g. " mh 12 ab 1234 " gives "MH12AB1234".
        /// </summary>
        public static string NormalizePlate(string plate)
        {
            return (plate ?? string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Only a visit still waiting for the resident can time out, once it has waited longer than
        /// the walk-in timeout.
        /// </summary>
        public static bool IsTimedOut(string approvalStatus, DateTime checkInUtc, DateTime nowUtc, int timeoutSeconds)
        {
            return string.Equals(approvalStatus, "PendingResident", StringComparison.OrdinalIgnoreCase)
                && (nowUtc - checkInUtc).TotalSeconds > timeoutSeconds;
        }

        /// <summary>
        /// A resident's answer moves a PendingResident visit to Approved or Rejected; a visit in any
        /// other status has been answered already and returns false.
        /// </summary>
        public static bool TryResolveResponse(string currentStatus, bool approve, out string nextStatus)
        {
            nextStatus = currentStatus;
            if (!string.Equals(currentStatus, "PendingResident", StringComparison.OrdinalIgnoreCase)) return false;
            nextStatus = approve ? "Approved" : "Rejected";
            return true;
        }

        /// <summary>
        /// A visitor not yet checked out whose round-trip check-in time is more than the alert hours
        /// ago. A check-in that does not parse is never an overstay.
        /// </summary>
        public static bool IsOverstay(string checkInAt, string checkOutAt, DateTime nowUtc, int overstayAlertHours)
        {
            if (!string.IsNullOrWhiteSpace(checkOutAt)) return false;
            if (!DateTime.TryParse(checkInAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var checkIn)) return false;
            return (nowUtc - checkIn.ToUniversalTime()).TotalHours > overstayAlertHours;
        }

        /// <summary>
        /// True for the visits GetInsideVisitorsAsync counts as inside: Approved or PreApproved with
        /// no check-out yet.
        /// </summary>
        public static bool CanCheckOut(string approvalStatus, string checkOutAt)
        {
            bool inside = string.Equals(approvalStatus, "Approved", StringComparison.OrdinalIgnoreCase)
                || string.Equals(approvalStatus, "PreApproved", StringComparison.OrdinalIgnoreCase);
            return inside && string.IsNullOrWhiteSpace(checkOutAt);
        }

        /// <summary>
        /// Records this read and says whether the same camera read the same plate within the
        /// window. Reads older than the window are dropped so the map stays small.
        /// </summary>
        public static bool IsAnprDuplicate(string cameraId, string plateNumber, DateTime nowUtc)
        {
            string key = (cameraId ?? string.Empty).Trim() + "|" + NormalizePlate(plateNumber);
            var window = TimeSpan.FromSeconds(AnprDuplicateWindowSeconds);
            lock (_lastAnprReads)
            {
                foreach (var stale in _lastAnprReads.Where(kv => nowUtc - kv.Value > window).Select(kv => kv.Key).ToList())
                    _lastAnprReads.Remove(stale);
                bool duplicate = _lastAnprReads.ContainsKey(key);
                _lastAnprReads[key] = nowUtc;
                return duplicate;
            }
        }
    }
}
