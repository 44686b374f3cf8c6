/*
 * Moves finished records for one calendar year out of the live SQLite database into a per-year
 * archive file beside it, and can later list, search or copy those archives back. Archiving and
 * restoring both attach the archive file to a connection on the live database, so rows pass
 * between the two with plain INSERT…SELECT statements inside one transaction. The archive file is
 * named from the live database's base name plus the year, and listing relies on that same pattern.
 * Archiving can also delete old media files under a given root once the database work has
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ApartmentSecurityPlugin.Data
{
    public class ApartmentArchiveService
    {
        /// <summary>
        /// Supplies the live database path, the archive folder, connection strings and schema
        /// creation for archive files.
        /// </summary>
        private readonly ApartmentSqliteStore _store;

        public ApartmentArchiveService(ApartmentSqliteStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Builds the archive file name from the live database's base name, e.g. DbPath "apt.db"
        /// and year 2024 give "apt_2024.db" inside ArchiveDirectory; every other method finds its
        /// archive through this.
        /// </summary>
        public string GetArchiveDbPath(int year)
        {
            string baseName = Path.GetFileNameWithoutExtension(_store.DbPath);
            return Path.Combine(_store.ArchiveDirectory, $"{baseName}_{year}.db");
        }

        /// <summary>
        /// Returns an empty list when the archive folder does not exist; otherwise the result is
        /// sorted newest year first.
        /// </summary>
        public List<ArchiveYearInfo> ListArchivedYears()
        {
            var list = new List<ArchiveYearInfo>();
            if (!Directory.Exists(_store.ArchiveDirectory)) return list;

            string baseName = Path.GetFileNameWithoutExtension(_store.DbPath);
            // The base name is escaped because it goes into a pattern and may contain dots or
            // other regex characters; the pattern then demands exactly four digits, so
            // "apt_2024_old.db" passes the file glob below but is skipped.
            var regex = new System.Text.RegularExpressions.Regex(
                "^" + System.Text.RegularExpressions.Regex.Escape(baseName) + "_(\\d{4})\\.db$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            foreach (string file in Directory.GetFiles(_store.ArchiveDirectory, baseName + "_*.db"))
            {
                string name = Path.GetFileName(file);
                var m = regex.Match(name);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int year))
                {
                    list.Add(new ArchiveYearInfo
                    {
                        Year = year,
                        FileName = name,
                        SizeBytes = new FileInfo(file).Length
                    });
                }
            }
            list.Sort((a, b) => b.Year.CompareTo(a.Year));
            return list;
        }

        /// <summary>
        /// Runs in a fixed order: create the archive schema, attach, move all tables in one
        /// transaction, commit, detach, vacuum the live file, then optionally purge media. A row
        /// moves only if it falls in the year and has reached a final state; open items stay live.
        /// </summary>
        public async Task<ArchiveSummary> ArchiveYearAsync(int year, string mediaRoot = null, int photoRetentionDays = 90)
        {
            string archivePath = GetArchiveDbPath(year);
            // The archive file needs the tables before any INSERT into archive_db can succeed, so
            // the schema is created first.
            await _store.EnsureSchemaOnFileAsync(archivePath).ConfigureAwait(false);

            // Bounds form a half-open range compared as text, which works because ISO-style
            // timestamps sort as strings: for 2024, "2024-12-31T23:59:59" is below
            // "2025-01-01T00:00:00" and is included, while the next year's first second is not.
            string startIso = $"{year:D4}-01-01T00:00:00";
            string endIso = $"{(year + 1):D4}-01-01T00:00:00";
            // Date-only bounds for the shift_date column, which is matched against "yyyy-MM-dd"
            // text rather than full timestamps.
            string startDate = $"{year:D4}-01-01";
            string endDate = $"{(year + 1):D4}-01-01";

            var summary = new ArchiveSummary { Year = year, ArchivePath = archivePath };

            using (var conn = new SqliteConnection(_store.BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // ATTACH runs before the transaction starts, since SQLite refuses to attach a
                // database while a transaction is open.
                using (var attach = conn.CreateCommand())
                {
                    attach.CommandText = "ATTACH DATABASE @arch AS archive_db;";
                    attach.Parameters.AddWithValue("@arch", archivePath);
                    await attach.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // All seven moves share one transaction, so an exception disposes it uncommitted
                // and rolls back every table, leaving both files as they were.
                using (var tx = conn.BeginTransaction())
                {
                    // A visit is archived when it was rejected or timed out, or when it has a
                    // non-empty check-out time; visits still inside the gate stay live.
                    summary.MovedVisitors = await MoveTableAsync(conn, tx,
                        "apt_visitor_logs",
                        "check_in_at >= @s AND check_in_at < @e AND (approval_status IN ('Rejected','TimedOut') OR (check_out_at IS NOT NULL AND check_out_at <> ''))",
                        startIso, endIso).ConfigureAwait(false);

                    // useDateAliases switches the parameter names to @sd and @ed to match the
                    // placeholders in this filter.
                    summary.MovedAttendance = await MoveTableAsync(conn, tx,
                        "apt_staff_attendance",
                        "shift_date >= @sd AND shift_date < @ed AND check_out_at IS NOT NULL AND check_out_at <> ''",
                        startDate, endDate, useDateAliases: true).ConfigureAwait(false);

                    summary.MovedParcels = await MoveTableAsync(conn, tx,
                        "apt_parcels",
                        "received_at >= @s AND received_at < @e AND status IN ('Collected','Returned')",
                        startIso, endIso).ConfigureAwait(false);

                    summary.MovedIncidents = await MoveTableAsync(conn, tx,
                        "apt_incidents",
                        "reported_at >= @s AND reported_at < @e AND status = 'Resolved'",
                        startIso, endIso).ConfigureAwait(false);

                    summary.MovedPasses = await MoveTableAsync(conn, tx,
                        "apt_gate_passes",
                        "created_at >= @s AND created_at < @e AND status IN ('Used','Expired','Revoked')",
                        startIso, endIso).ConfigureAwait(false);

                    summary.MovedComplaints = await MoveTableAsync(conn, tx,
                        "apt_complaints",
                        "created_at >= @s AND created_at < @e AND status IN ('Resolved','Closed')",
                        startIso, endIso).ConfigureAwait(false);

                    summary.MovedPaymentCaptures = await MoveTableAsync(conn, tx,
                        "apt_payment_captures",
                        "captured_at_utc >= @s AND captured_at_utc < @e AND status IN ('Posted','Rejected')",
                        startIso, endIso).ConfigureAwait(false);

                    tx.Commit();
                }

                // Detach happens only after commit; the archive file is then no longer tied to
                // this connection.
                using (var detach = conn.CreateCommand())
                {
                    detach.CommandText = "DETACH DATABASE archive_db;";
                    await detach.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // VACUUM runs outside any transaction and rebuilds the live file so the space
                // freed by the deletes is returned.
                using (var vacuum = conn.CreateCommand())
                {
                    vacuum.CommandText = "VACUUM;";
                    await vacuum.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }

            // Purging is skipped when no media root is given or retention is zero or negative;
            // with 90 days, files last written more than 90 days before now are removed.
            if (!string.IsNullOrWhiteSpace(mediaRoot) && photoRetentionDays > 0)
            {
                summary.PurgedPhotos = PurgeExpiredMedia(mediaRoot, DateTime.UtcNow.AddDays(-photoRetentionDays));
            }

            return summary;
        }

        /// <summary>
        /// Reads only the archive file for that year; a missing file gives an empty list and no
        /// file is created. At most 200 rows come back, newest check-in first.
        /// </summary>
        public async Task<List<AptVisitorLog>> SearchArchivedVisitorsAsync(int year, long branchId, string query = null)
        {
            string archivePath = GetArchiveDbPath(year);
            var list = new List<AptVisitorLog>();
            if (!File.Exists(archivePath)) return list;

            using (var conn = new SqliteConnection(_store.BuildConnectionString(archivePath)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    bool hasQ = !string.IsNullOrWhiteSpace(query);
                    cmd.CommandText = hasQ
                        ? "SELECT * FROM apt_visitor_logs WHERE branch_id = @b AND (visitor_name LIKE @q OR visitor_phone LIKE @q OR vehicle_plate LIKE @q) ORDER BY check_in_at DESC LIMIT 200;"
                        : "SELECT * FROM apt_visitor_logs WHERE branch_id = @b ORDER BY check_in_at DESC LIMIT 200;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    // The trimmed query is wrapped in % so it matches anywhere in name, phone or
                    // plate.
                    if (hasQ) cmd.Parameters.AddWithValue("@q", "%" + query.Trim() + "%");

                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // pass_id keeps null, while the other text columns go through
                            // ToString, so a NULL there becomes an empty string.
                            list.Add(new AptVisitorLog
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                GateLocationId = Convert.ToInt64(r["gate_location_id"]),
                                HeadId = Convert.ToInt64(r["head_id"]),
                                PassId = r["pass_id"] == DBNull.Value ? null : r["pass_id"].ToString(),
                                VisitorName = r["visitor_name"].ToString(),
                                VisitorPhone = r["visitor_phone"].ToString(),
                                Purpose = r["purpose"].ToString(),
                                Company = r["company"].ToString(),
                                VehiclePlate = r["vehicle_plate"].ToString(),
                                PhotoPath = r["photo_path"].ToString(),
                                ApprovalStatus = r["approval_status"].ToString(),
                                ApprovalNote = r["approval_note"].ToString(),
                                CheckInAt = r["check_in_at"].ToString(),
                                CheckOutAt = r["check_out_at"].ToString(),
                                GuardUserId = r["guard_user_id"].ToString(),
                                ApprovedBy = r["approved_by"].ToString(),
                                IsRestored = Convert.ToInt32(r["is_restored"]) == 1
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Copies every row of every archived table back into the live database in one transaction;
        /// the archive file and its rows are left untouched. Returns the total rows inserted, so a
        /// second restore of the same year counts only rows not already present.
        /// </summary>
        public async Task<int> RestoreYearAsync(int year)
        {
            string archivePath = GetArchiveDbPath(year);
            if (!File.Exists(archivePath)) return 0;

            int restored = 0;
            using (var conn = new SqliteConnection(_store.BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (var attach = conn.CreateCommand())
                {
                    attach.CommandText = "ATTACH DATABASE @arch AS archive_db;";
                    attach.Parameters.AddWithValue("@arch", archivePath);
                    await attach.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                using (var tx = conn.BeginTransaction())
                {
                    // Visitor logs are the only table whose restored rows are flagged, which lets
                    // them be told apart from rows that never left.
                    restored += await RestoreTableAsync(conn, tx, "apt_visitor_logs", markRestored: true).ConfigureAwait(false);
                    restored += await RestoreTableAsync(conn, tx, "apt_staff_attendance").ConfigureAwait(false);
                    restored += await RestoreTableAsync(conn, tx, "apt_parcels").ConfigureAwait(false);
                    restored += await RestoreTableAsync(conn, tx, "apt_incidents").ConfigureAwait(false);
                    restored += await RestoreTableAsync(conn, tx, "apt_gate_passes").ConfigureAwait(false);
                    restored += await RestoreTableAsync(conn, tx, "apt_complaints").ConfigureAwait(false);
                    restored += await RestoreTableAsync(conn, tx, "apt_payment_captures").ConfigureAwait(false);
                    tx.Commit();
                }

                using (var detach = conn.CreateCommand())
                {
                    detach.CommandText = "DETACH DATABASE archive_db;";
                    await detach.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            return restored;
        }

        /// <summary>
        /// Copies matching rows into the archive, then deletes the same rows from main using the
        /// identical filter and bounds. Table name and filter are spliced into the SQL text, so
        /// they come only from the fixed literals in ArchiveYearAsync; the bounds go in as
        /// parameters.
        /// </summary>
        private static async Task<int> MoveTableAsync(
            SqliteConnection conn,
            SqliteTransaction tx,
            string tableName,
            string whereClause,
            string startVal,
            string endVal,
            bool useDateAliases = false)
        {
            using (var ins = conn.CreateCommand())
            {
                ins.Transaction = tx;
                ins.CommandText = $"INSERT OR IGNORE INTO archive_db.{tableName} SELECT * FROM main.{tableName} WHERE {whereClause};";
                // Parameter names must match the placeholders inside whereClause, or the command
                // fails.
                ins.Parameters.AddWithValue(useDateAliases ? "@sd" : "@s", startVal);
                ins.Parameters.AddWithValue(useDateAliases ? "@ed" : "@e", endVal);
                await ins.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = $"DELETE FROM main.{tableName} WHERE {whereClause};";
                del.Parameters.AddWithValue(useDateAliases ? "@sd" : "@s", startVal);
                del.Parameters.AddWithValue(useDateAliases ? "@ed" : "@e", endVal);
                // The returned count comes from the delete, so it counts rows removed from main,
                // including any whose insert was ignored because a matching row was already in the
                // archive.
                return await del.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        private static async Task<int> RestoreTableAsync(
            SqliteConnection conn,
            SqliteTransaction tx,
            string tableName,
            bool markRestored = false)
        {
            // An archive file lacking this table contributes 0 instead of making the whole restore
            // fail.
            using (var check = conn.CreateCommand())
            {
                check.Transaction = tx;
                check.CommandText = "SELECT COUNT(*) FROM archive_db.sqlite_master WHERE type = 'table' AND name = @t;";
                check.Parameters.AddWithValue("@t", tableName);
                long exists = Convert.ToInt64(await check.ExecuteScalarAsync().ConfigureAwait(false));
                if (exists == 0) return 0;
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // With markRestored the column list is written out and ends in a literal 1, which
                // relies on the live table's columns being in this order with is_restored last;
                // the plain form relies on both files having the same column order.
                cmd.CommandText = markRestored
                    ? $"INSERT OR IGNORE INTO main.{tableName} SELECT id, branch_id, gate_location_id, head_id, pass_id, visitor_name, visitor_phone, purpose, company, vehicle_plate, photo_path, approval_status, approval_note, check_in_at, check_out_at, guard_user_id, approved_by, 1 FROM archive_db.{tableName};"
                    : $"INSERT OR IGNORE INTO main.{tableName} SELECT * FROM archive_db.{tableName};";
                return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Walks every file under the root, of any type, and deletes those last written before the
        /// cutoff. A file that cannot be read or deleted is skipped silently, so one locked file
        /// does not stop the rest; only successful deletes are counted.
        /// </summary>
        private static int PurgeExpiredMedia(string mediaRoot, DateTime cutoffUtc)
        {
            if (!Directory.Exists(mediaRoot)) return 0;
            int removed = 0;
            foreach (string file in Directory.GetFiles(mediaRoot, "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoffUtc)
                    {
                        File.Delete(file);
                        removed++;
                    }
                }
                catch
                {
                }
            }
            return removed;
        }
    }
}
