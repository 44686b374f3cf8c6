/*
 * Keeps one SQLite file per company for a society's gate and billing data, opening and disposing a
 * fresh connection inside every call. The constructor fixes the file and archive paths, and
 * InitializeSchemaAsync creates the tables and adds columns that older files lack. Each entity has
 * an upsert that rewrites only chosen columns on conflict, plus readers filtered by branch.
 * Payment captures move from Pending to Posting to Posted, or from Pending to Rejected, through
 * UPDATEs guarded by status that report whether a row matched. Receipts are spread over a head's
 * open maintenance bills, and password hashing works without the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ApartmentSecurityPlugin.Data
{
    /// <summary>
    /// Holds only two paths and no open connection. Every public method opens its own
    /// SqliteConnection, does its work and disposes it, so no transaction ever spans two method
    /// calls.
    /// </summary>
    public class ApartmentSqliteStore
    {
        /// <summary>
        /// Full path of the company's database file, fixed in the constructor.
        /// BuildConnectionString falls back to it, so every data method uses it.
        /// </summary>
        public string DbPath { get; }
        /// <summary>
        /// Archive folder beside the database, created in the constructor. No method in this class
        /// reads or writes it.
        /// </summary>
        public string ArchiveDirectory { get; }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so the whole script can rerun on each
        /// EnsureSchemaOnFileAsync call against an existing file. The unique indexes carry rules
        /// the methods rely on: one capture per branch_id and capture_uid, and one bill per
        /// branch_id, head_id and period. CREATE TABLE IF NOT EXISTS leaves an existing table
        /// unchanged. A column added to this text later must therefore also get an ALTER step in
        /// EnsureSchemaOnFileAsync, or older files will lack it.
        /// </summary>
        private const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS apt_gate_passes (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    head_id INTEGER NOT NULL,
    pass_type TEXT NOT NULL,
    visitor_name TEXT,
    visitor_phone TEXT,
    otp_hash TEXT,
    qr_token TEXT,
    valid_from TEXT,
    valid_until TEXT,
    max_uses INTEGER NOT NULL DEFAULT 1,
    used_count INTEGER NOT NULL DEFAULT 0,
    status TEXT NOT NULL DEFAULT 'Active',
    created_by TEXT,
    created_at TEXT
);
CREATE INDEX IF NOT EXISTS idx_apt_passes_branch_head ON apt_gate_passes(branch_id, head_id, status);

CREATE TABLE IF NOT EXISTS apt_visitor_logs (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    gate_location_id INTEGER NOT NULL,
    head_id INTEGER NOT NULL,
    pass_id TEXT,
    visitor_name TEXT,
    visitor_phone TEXT,
    purpose TEXT,
    company TEXT,
    vehicle_plate TEXT,
    photo_path TEXT,
    approval_status TEXT NOT NULL,
    approval_note TEXT,
    check_in_at TEXT,
    check_out_at TEXT,
    guard_user_id TEXT,
    approved_by TEXT,
    is_restored INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_apt_visitors_branch_status ON apt_visitor_logs(branch_id, approval_status);

CREATE TABLE IF NOT EXISTS apt_staff (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    full_name TEXT NOT NULL,
    phone TEXT,
    category TEXT NOT NULL,
    pass_code TEXT,
    id_proof_type TEXT,
    id_proof_last4 TEXT,
    assigned_head_ids TEXT,
    is_blacklisted INTEGER NOT NULL DEFAULT 0,
    blacklist_reason TEXT,
    is_deleted INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS apt_staff_attendance (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    staff_id TEXT NOT NULL,
    gate_location_id INTEGER NOT NULL,
    shift_date TEXT NOT NULL,
    check_in_at TEXT NOT NULL,
    check_out_at TEXT,
    guard_user_id TEXT
);

CREATE TABLE IF NOT EXISTS apt_vehicles (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    head_id INTEGER NOT NULL,
    plate_number TEXT NOT NULL,
    vehicle_type TEXT NOT NULL,
    sticker_no TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    is_deleted INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS apt_parcels (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    head_id INTEGER NOT NULL,
    gate_location_id INTEGER NOT NULL,
    carrier TEXT,
    tracking_ref TEXT,
    collection_otp_hash TEXT,
    collection_otp_enc TEXT,
    photo_path TEXT,
    status TEXT NOT NULL,
    received_at TEXT NOT NULL,
    collected_at TEXT
);

CREATE TABLE IF NOT EXISTS apt_complaints (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    head_id INTEGER NOT NULL,
    category TEXT NOT NULL,
    priority TEXT NOT NULL,
    description TEXT,
    photo_path TEXT,
    status TEXT NOT NULL,
    assigned_to TEXT,
    resolution_comment TEXT,
    sla_due_at TEXT,
    rating INTEGER,
    created_at TEXT NOT NULL,
    updated_at TEXT,
    resolved_at TEXT
);

CREATE TABLE IF NOT EXISTS apt_incidents (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    gate_location_id INTEGER NOT NULL,
    head_id INTEGER,
    severity TEXT NOT NULL,
    category TEXT NOT NULL,
    description TEXT,
    photo_path TEXT,
    status TEXT NOT NULL,
    reported_at TEXT NOT NULL,
    guard_user_id TEXT
);

CREATE TABLE IF NOT EXISTS apt_residents (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    head_id INTEGER NOT NULL,
    full_name TEXT NOT NULL,
    phone TEXT NOT NULL,
    role TEXT NOT NULL,
    password_hash TEXT NOT NULL,
    must_change_password INTEGER NOT NULL DEFAULT 0,
    primary_resident_id TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_apt_residents_phone ON apt_residents(branch_id, phone);

CREATE TABLE IF NOT EXISTS apt_audit_log (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    actor_id TEXT,
    actor_role TEXT,
    device_id TEXT,
    action TEXT NOT NULL,
    entity TEXT NOT NULL,
    entity_id TEXT,
    at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS apt_payment_captures (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    capture_uid TEXT NOT NULL,
    fy_year TEXT NOT NULL,
    capture_type TEXT NOT NULL,
    head_id INTEGER NOT NULL,
    head_name TEXT NOT NULL DEFAULT '',
    period TEXT NOT NULL DEFAULT '',
    amount REAL NOT NULL,
    payment_mode TEXT NOT NULL,
    reference_no TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT '',
    proof_photo_path TEXT NOT NULL DEFAULT '',
    captured_by TEXT NOT NULL DEFAULT '',
    captured_role TEXT NOT NULL DEFAULT '',
    captured_at_utc TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    host_voucher_no TEXT NOT NULL DEFAULT '',
    host_voucher_type TEXT NOT NULL DEFAULT '',
    host_cash_bank_head_id INTEGER NOT NULL DEFAULT 0,
    posted_at_utc TEXT NOT NULL DEFAULT '',
    posted_by TEXT NOT NULL DEFAULT '',
    rejection_reason TEXT NOT NULL DEFAULT ''
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_apt_pay_captures_uid ON apt_payment_captures(branch_id, capture_uid);
CREATE INDEX IF NOT EXISTS idx_apt_pay_captures_fy_voucher ON apt_payment_captures(branch_id, fy_year, host_voucher_type, host_voucher_no);
CREATE INDEX IF NOT EXISTS idx_apt_pay_captures_head_status ON apt_payment_captures(branch_id, head_id, status);

CREATE TABLE IF NOT EXISTS apt_maintenance_bills (
    id TEXT PRIMARY KEY,
    branch_id INTEGER NOT NULL,
    head_id INTEGER NOT NULL,
    head_name TEXT NOT NULL DEFAULT '',
    period TEXT NOT NULL,
    fy_year TEXT NOT NULL,
    base_amount REAL NOT NULL,
    sinking_fund REAL NOT NULL DEFAULT 0,
    late_fee REAL NOT NULL DEFAULT 0,
    gst_amount REAL NOT NULL DEFAULT 0,
    total_amount REAL NOT NULL,
    paid_amount REAL NOT NULL DEFAULT 0,
    status TEXT NOT NULL DEFAULT 'Unpaid',
    created_at_utc TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_apt_bills_head_period ON apt_maintenance_bills(branch_id, head_id, period);
";

        /// <summary>
        /// Runs once per process before the first instance is built. It loads the native SQLite
        /// provider that Microsoft.Data.Sqlite reaches through SQLitePCLRaw.
        /// </summary>
        static ApartmentSqliteStore()
        {
            // Any failure is swallowed here, so a missing provider shows up later as an error on
            // the first connection open.
            try { SQLitePCL.Batteries_V2.Init(); } catch { }
        }

        /// <summary>
        /// Only works out paths and creates folders; no database file is opened here. A new file
        /// needs InitializeSchemaAsync before the gate methods use it. The payment and bill methods
        /// call that themselves.
        /// </summary>
        public ApartmentSqliteStore(string companyKey = "default", string customRootDir = null)
        {
            // The key becomes part of a file name, so SanitizeKey reduces it to letters, digits,
            // underscores and hyphens. A blank key gives default.
            var safeKey = SanitizeKey(companyKey);
            // A non-blank customRootDir wins. Otherwise the root is a fixed subfolder under the
            // user's local application data folder.
            var rootDir = !string.IsNullOrWhiteSpace(customRootDir) ? customRootDir :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "InventoryPlusData", "ApartmentSecurity");

            // Directory.CreateDirectory also builds any missing parent folders, so a deep custom
            // root works on first use.
            if (!Directory.Exists(rootDir)) Directory.CreateDirectory(rootDir);
            // The archive folder is made eagerly, next to the database, whenever an instance is
            // constructed.
            ArchiveDirectory = Path.Combine(rootDir, "archive");
            if (!Directory.Exists(ArchiveDirectory)) Directory.CreateDirectory(ArchiveDirectory);

            // Example: companyKey "north wing.2" sanitizes to north_wing_2, giving
            // apartment_north_wing_2.db in the root. Two keys that sanitize to the same text share
            // one file.
            DbPath = Path.Combine(rootDir, $"apartment_{safeKey}.db");
        }

        /// <summary>
        /// A path argument targets another file, which is how EnsureSchemaOnFileAsync can prepare a
        /// file other than DbPath. A null argument means DbPath.
        /// </summary>
        public string BuildConnectionString(string path = null)
        {
            // ReadWriteCreate makes SQLite create the file on first open when it is missing, which
            // is how a new company gets its database.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path ?? DbPath,
                Mode = SqliteOpenMode.ReadWriteCreate
            };
            return builder.ToString();
        }

        /// <summary>
        /// Called at the start of every payment-capture and bill method, so those tables exist even
        /// if the host never initialized the store. Each call reruns the full script and the column
        /// checks.
        /// </summary>
        public async Task InitializeSchemaAsync()
        {
            // The work is delegated so that the same schema and migrations can be applied to any
            // file path.
            await EnsureSchemaOnFileAsync(DbPath).ConfigureAwait(false);
        }

        public async Task EnsureSchemaOnFileAsync(string dbFilePath)
        {
            // The connection is disposed at the end of the using block, whatever the outcome of
            // the migration steps.
            using (var conn = new SqliteConnection(BuildConnectionString(dbFilePath)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var pragma = conn.CreateCommand())
                {
                    // journal_mode=WAL is recorded in the database file, so later connections to
                    // it also use WAL. busy_timeout applies only to this connection, which waits
                    // up to 5000 milliseconds on a locked file before failing.
                    pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
                    await pragma.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                using (var cmd = conn.CreateCommand())
                {
                    // Microsoft.Data.Sqlite executes each statement of a multi-statement text in
                    // turn, so the whole script runs through one command.
                    cmd.CommandText = SchemaSql;
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // Migration for apt_parcels: add collection_otp_enc if missing
                using (var alter = conn.CreateCommand())
                {
                    alter.CommandText = "SELECT COUNT(*) FROM pragma_table_info('apt_parcels') WHERE name = 'collection_otp_enc';";
                    long exists = Convert.ToInt64(await alter.ExecuteScalarAsync().ConfigureAwait(false));
                    // Fresh files already get the column from the script, so the ALTER runs only
                    // on files made before it existed. Adding it a second time would fail with a
                    // duplicate column error.
                    if (exists == 0)
                    {
                        using (var addCol = conn.CreateCommand())
                        {
                            // Rows already in the table get NULL in the new column;
                            // GetParcelsAsync maps that NULL to an empty string.
                            addCol.CommandText = "ALTER TABLE apt_parcels ADD COLUMN collection_otp_enc TEXT;";
                            await addCol.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }
                }

                // Migrations for apt_complaints: add resolution_comment and updated_at if missing
                foreach (var (col, colType) in new[] { ("resolution_comment", "TEXT"), ("updated_at", "TEXT") })
                {
                    // Same check-then-add pattern as above, repeated once per column in the fixed
                    // pair list.
                    using (var alter = conn.CreateCommand())
                    {
                        // The column name can be a parameter here because it is compared as a
                        // value in the WHERE clause, unlike in the ALTER below.
                        alter.CommandText = "SELECT COUNT(*) FROM pragma_table_info('apt_complaints') WHERE name = @col;";
                        alter.Parameters.AddWithValue("@col", col);
                        long exists = Convert.ToInt64(await alter.ExecuteScalarAsync().ConfigureAwait(false));
                        if (exists == 0)
                        {
                            using (var addCol = conn.CreateCommand())
                            {
                                // ALTER TABLE cannot take an identifier as a parameter, so the
                                // name is placed in the text. col and colType come only from the
                                // fixed pair list in the loop header.
                                addCol.CommandText = $"ALTER TABLE apt_complaints ADD COLUMN {col} {colType};";
                                await addCol.ExecuteNonQueryAsync().ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a compacted copy of DbPath to destinationFilePath with SQLite's VACUUM INTO. The
        /// copy is taken through an ordinary connection, so it includes changes still held in the
        /// WAL file.
        /// </summary>
        public async Task BackupToAsync(string destinationFilePath)
        {
            // A blank destination throws ArgumentException before anything on disk changes.
            if (string.IsNullOrWhiteSpace(destinationFilePath))
                throw new ArgumentException("destinationFilePath is required", nameof(destinationFilePath));

            // For a bare file name GetDirectoryName returns an empty string. No folder is created,
            // and the path is resolved against the current working directory.
            var dir = Path.GetDirectoryName(destinationFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // VACUUM INTO fails when the target exists and is not empty, so an earlier file at the
            // same path is deleted first. That file is gone even if the vacuum then fails.
            if (File.Exists(destinationFilePath))
                File.Delete(destinationFilePath);

            // The source is always DbPath through the default connection string, never another
            // file.
            using (var source = new SqliteConnection(BuildConnectionString()))
            {
                await source.OpenAsync().ConfigureAwait(false);
                using (var cmd = source.CreateCommand())
                {
                    // VACUUM INTO accepts an expression for its target, so the path is bound as a
                    // parameter and quotes in it need no escaping.
                    cmd.CommandText = "VACUUM INTO @dest;";
                    cmd.Parameters.AddWithValue("@dest", destinationFilePath);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds the value stored in apt_residents.password_hash. It draws a fresh random 16-byte
        /// salt per call, then runs PBKDF2 with SHA-256 for 10000 iterations to get 32 bytes.
        /// Hashing one password twice gives different strings, so compare only through
        /// VerifyPassword.
        /// </summary>
        public static string HashPassword(string password)
        {
            // Null or empty passwords throw here, whereas VerifyPassword returns false for them.
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password required", nameof(password));
            byte[] salt = new byte[16];
            // RandomNumberGenerator gives cryptographic random bytes, so two residents with the
            // same password still store different hashes.
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); }
            using (var pbkdf = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256))
            {
                byte[] hash = pbkdf.GetBytes(32);
                // The layout is v1$salt$hash with both parts in Base64. Base64 never contains $,
                // so VerifyPassword can split on it. The 16-byte salt encodes to 24 characters and
                // the 32-byte hash to 44.
                return "v1$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Recomputes PBKDF2 from the salt inside storedHash, with the same iteration count,
        /// algorithm and length as HashPassword, then compares bytes. Any change to those
        /// parameters in HashPassword must be matched here, or existing hashes stop verifying.
        /// </summary>
        public static bool VerifyPassword(string password, string storedHash)
        {
            // Blank input gives false, not an exception. That includes the empty string
            // UpsertResidentAsync writes for a null PasswordHash.
            if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(storedHash)) return false;
            var parts = storedHash.Split('$');
            // Only the v1 layout is understood; any other prefix or number of parts fails.
            if (parts.Length != 3 || parts[0] != "v1") return false;
            try
            {
                // Malformed Base64 throws FormatException here, and the catch turns it into false.
                byte[] salt = Convert.FromBase64String(parts[1]);
                byte[] expected = Convert.FromBase64String(parts[2]);
                using (var pbkdf = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256))
                {
                    byte[] actual = pbkdf.GetBytes(32);
                    // A stored hash that decodes to anything but 32 bytes can never match.
                    if (actual.Length != expected.Length) return false;
                    int diff = 0;
                    // Byte differences are OR-ed together instead of returning at the first
                    // mismatch, so the loop always runs the full 32 bytes whatever the input.
                    for (int i = 0; i < actual.Length; i++) diff |= actual[i] ^ expected[i];
                    // diff is zero only when every byte pair was equal.
                    return diff == 0;
                }
            }
            catch { return false; }
        }

        // ─── GATE PASSES ──────────────────────────────────────────────────────

        public async Task UpsertGatePassAsync(AptGatePass p)
        {
            // The generated Id and CreatedAt are written back onto p, so the caller holds the key
            // of the row just inserted. Format N gives 32 hex digits without hyphens.
            if (string.IsNullOrWhiteSpace(p.Id)) p.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(p.CreatedAt)) p.CreatedAt = DateTime.UtcNow.ToString("o");
            // Each call opens its own connection, so two upserts are not atomic together.
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // A new id inserts the full row. An existing id changes only used_count and
                    // status, so edits to visitor details, validity window, OTP hash or max_uses
                    // on a stored pass are not written by this method.
                    cmd.CommandText = @"
INSERT INTO apt_gate_passes
(id, branch_id, head_id, pass_type, visitor_name, visitor_phone, otp_hash, qr_token, valid_from, valid_until, max_uses, used_count, status, created_by, created_at)
VALUES (@id, @branch_id, @head_id, @pass_type, @visitor_name, @visitor_phone, @otp_hash, @qr_token, @valid_from, @valid_until, @max_uses, @used_count, @status, @created_by, @created_at)
ON CONFLICT(id) DO UPDATE SET
  used_count = excluded.used_count,
  status = excluded.status;";
                    cmd.Parameters.AddWithValue("@id", p.Id);
                    cmd.Parameters.AddWithValue("@branch_id", p.BranchId);
                    cmd.Parameters.AddWithValue("@head_id", p.HeadId);
                    // Null text is stored as an empty string. Null PassType and Status become
                    // SingleUse and Active, and the readers return empty columns as empty strings,
                    // not null.
                    cmd.Parameters.AddWithValue("@pass_type", p.PassType ?? "SingleUse");
                    cmd.Parameters.AddWithValue("@visitor_name", p.VisitorName ?? "");
                    cmd.Parameters.AddWithValue("@visitor_phone", p.VisitorPhone ?? "");
                    cmd.Parameters.AddWithValue("@otp_hash", p.OtpHash ?? "");
                    cmd.Parameters.AddWithValue("@qr_token", p.QrToken ?? "");
                    cmd.Parameters.AddWithValue("@valid_from", p.ValidFrom ?? "");
                    cmd.Parameters.AddWithValue("@valid_until", p.ValidUntil ?? "");
                    cmd.Parameters.AddWithValue("@max_uses", p.MaxUses);
                    cmd.Parameters.AddWithValue("@used_count", p.UsedCount);
                    cmd.Parameters.AddWithValue("@status", p.Status ?? "Active");
                    cmd.Parameters.AddWithValue("@created_by", p.CreatedBy ?? "");
                    cmd.Parameters.AddWithValue("@created_at", p.CreatedAt);
                    // No row count is checked; insert and update both complete silently.
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Matching on branch as well as id means an id that belongs to another branch returns
        /// null.
        /// </summary>
        public async Task<AptGatePass> GetGatePassByIdAsync(long branchId, string passId)
        {
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM apt_gate_passes WHERE branch_id = @b AND id = @id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@id", passId);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // Only the first row is read, and null comes back when nothing matches.
                        return await r.ReadAsync().ConfigureAwait(false) ? ReadGatePass(r) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns only rows whose status is exactly Active. Nothing here compares valid_until or
        /// used_count with max_uses, so a pass leaves this list only when its status is changed
        /// through UpsertGatePassAsync.
        /// </summary>
        public async Task<List<AptGatePass>> GetActiveGatePassesAsync(long branchId, long? headId = null)
        {
            var list = new List<AptGatePass>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // Two fixed SQL texts are used instead of one with an optional filter, and @h
                    // is bound only for the text that uses it. created_at values written by this
                    // class use the UTC round-trip format, which sorts as text in time order.
                    cmd.CommandText = headId.HasValue
                        ? "SELECT * FROM apt_gate_passes WHERE branch_id = @b AND head_id = @h AND status = 'Active' ORDER BY created_at DESC;"
                        : "SELECT * FROM apt_gate_passes WHERE branch_id = @b AND status = 'Active' ORDER BY created_at DESC;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    if (headId.HasValue) cmd.Parameters.AddWithValue("@h", headId.Value);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false)) list.Add(ReadGatePass(r));
                    }
                }
            }
            return list;
        }

        // ─── VISITOR LOGS ─────────────────────────────────────────────────────

        public async Task UpsertVisitorLogAsync(AptVisitorLog v)
        {
            // Unlike gate passes, no timestamp is filled in here; check_in_at stays whatever the
            // caller supplies, or empty when null.
            if (string.IsNullOrWhiteSpace(v.Id)) v.Id = Guid.NewGuid().ToString("N");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // On conflict, approval_status and approval_note are always replaced.
                    // check_in_at, check_out_at and approved_by keep the stored value when the new
                    // one is empty, because NULLIF turns '' into NULL and COALESCE falls back.
                    // Example: a check-out save with CheckInAt null and CheckOutAt set keeps the
                    // first check-in time.
                    cmd.CommandText = @"
INSERT INTO apt_visitor_logs
(id, branch_id, gate_location_id, head_id, pass_id, visitor_name, visitor_phone, purpose, company, vehicle_plate, photo_path, approval_status, approval_note, check_in_at, check_out_at, guard_user_id, approved_by, is_restored)
VALUES (@id, @branch_id, @gate_location_id, @head_id, @pass_id, @visitor_name, @visitor_phone, @purpose, @company, @vehicle_plate, @photo_path, @approval_status, @approval_note, @check_in_at, @check_out_at, @guard_user_id, @approved_by, @is_restored)
ON CONFLICT(id) DO UPDATE SET
  approval_status = excluded.approval_status,
  approval_note = excluded.approval_note,
  check_in_at = COALESCE(NULLIF(excluded.check_in_at,''), apt_visitor_logs.check_in_at),
  check_out_at = COALESCE(NULLIF(excluded.check_out_at,''), apt_visitor_logs.check_out_at),
  approved_by = COALESCE(NULLIF(excluded.approved_by,''), apt_visitor_logs.approved_by);";
                    cmd.Parameters.AddWithValue("@id", v.Id);
                    cmd.Parameters.AddWithValue("@branch_id", v.BranchId);
                    cmd.Parameters.AddWithValue("@gate_location_id", v.GateLocationId);
                    cmd.Parameters.AddWithValue("@head_id", v.HeadId);
                    // pass_id is the one field here stored as NULL rather than an empty string.
                    // ReadVisitorLog maps NULL back to null, so a visitor without a pass
                    // round-trips as null.
                    cmd.Parameters.AddWithValue("@pass_id", v.PassId ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@visitor_name", v.VisitorName ?? "");
                    cmd.Parameters.AddWithValue("@visitor_phone", v.VisitorPhone ?? "");
                    cmd.Parameters.AddWithValue("@purpose", v.Purpose ?? "");
                    cmd.Parameters.AddWithValue("@company", v.Company ?? "");
                    cmd.Parameters.AddWithValue("@vehicle_plate", v.VehiclePlate ?? "");
                    cmd.Parameters.AddWithValue("@photo_path", v.PhotoPath ?? "");
                    // A null ApprovalStatus is stored as PendingResident.
                    cmd.Parameters.AddWithValue("@approval_status", v.ApprovalStatus ?? "PendingResident");
                    cmd.Parameters.AddWithValue("@approval_note", v.ApprovalNote ?? "");
                    cmd.Parameters.AddWithValue("@check_in_at", v.CheckInAt ?? "");
                    cmd.Parameters.AddWithValue("@check_out_at", v.CheckOutAt ?? "");
                    cmd.Parameters.AddWithValue("@guard_user_id", v.GuardUserId ?? "");
                    cmd.Parameters.AddWithValue("@approved_by", v.ApprovedBy ?? "");
                    // is_restored is not in the update list, so an existing log keeps its first
                    // value.
                    cmd.Parameters.AddWithValue("@is_restored", v.IsRestored ? 1 : 0);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        public async Task<AptVisitorLog> GetVisitorLogByIdAsync(long branchId, string id)
        {
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // Lookup is scoped to the branch, so the same id under another branch yields
                    // null.
                    cmd.CommandText = "SELECT * FROM apt_visitor_logs WHERE branch_id = @b AND id = @id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        return await r.ReadAsync().ConfigureAwait(false) ? ReadVisitorLog(r) : null;
                    }
                }
            }
        }

        /// <summary>
        /// status must match exactly, letter case included, because SQLite's = on text is
        /// case-sensitive by default.
        /// </summary>
        public async Task<List<AptVisitorLog>> GetVisitorLogsByStatusAsync(long branchId, string status, long? headId = null)
        {
            var list = new List<AptVisitorLog>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // Results are ordered by check_in_at as text, which follows time order only
                    // when every caller writes the same timestamp format.
                    cmd.CommandText = headId.HasValue
                        ? "SELECT * FROM apt_visitor_logs WHERE branch_id = @b AND approval_status = @s AND head_id = @h ORDER BY check_in_at DESC;"
                        : "SELECT * FROM apt_visitor_logs WHERE branch_id = @b AND approval_status = @s ORDER BY check_in_at DESC;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@s", status);
                    if (headId.HasValue) cmd.Parameters.AddWithValue("@h", headId.Value);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false)) list.Add(ReadVisitorLog(r));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A visitor counts as inside when approved or pre-approved and lacking a check-out time.
        /// The query tests both NULL and '' because the upsert writes '' for a missing check-out
        /// while the column itself allows NULL.
        /// </summary>
        public async Task<List<AptVisitorLog>> GetInsideVisitorsAsync(long branchId, long? headId = null)
        {
            var list = new List<AptVisitorLog>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = headId.HasValue
                        ? "SELECT * FROM apt_visitor_logs WHERE branch_id = @b AND head_id = @h AND approval_status IN ('PreApproved','Approved') AND (check_out_at IS NULL OR check_out_at = '') ORDER BY check_in_at DESC;"
                        : "SELECT * FROM apt_visitor_logs WHERE branch_id = @b AND approval_status IN ('PreApproved','Approved') AND (check_out_at IS NULL OR check_out_at = '') ORDER BY check_in_at DESC;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    if (headId.HasValue) cmd.Parameters.AddWithValue("@h", headId.Value);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false)) list.Add(ReadVisitorLog(r));
                    }
                }
            }
            return list;
        }

        // ─── STAFF ────────────────────────────────────────────────────────────

        public async Task UpsertStaffAsync(AptStaff s)
        {
            // An Id is generated only when blank and is written back onto s.
            if (string.IsNullOrWhiteSpace(s.Id)) s.Id = Guid.NewGuid().ToString("N");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // An update rewrites name, phone, category, assigned heads, and the blacklist
                    // and delete flags. pass_code and the ID proof fields keep their
                    // first-inserted values, and deleting is a soft delete through IsDeleted.
                    cmd.CommandText = @"
INSERT INTO apt_staff (id, branch_id, full_name, phone, category, pass_code, id_proof_type, id_proof_last4, assigned_head_ids, is_blacklisted, blacklist_reason, is_deleted)
VALUES (@id, @b, @name, @phone, @cat, @code, @idtype, @id4, @heads, @blk, @reason, @del)
ON CONFLICT(id) DO UPDATE SET
  full_name = excluded.full_name,
  phone = excluded.phone,
  category = excluded.category,
  assigned_head_ids = excluded.assigned_head_ids,
  is_blacklisted = excluded.is_blacklisted,
  blacklist_reason = excluded.blacklist_reason,
  is_deleted = excluded.is_deleted;";
                    cmd.Parameters.AddWithValue("@id", s.Id);
                    cmd.Parameters.AddWithValue("@b", s.BranchId);
                    cmd.Parameters.AddWithValue("@name", s.FullName ?? "");
                    cmd.Parameters.AddWithValue("@phone", s.Phone ?? "");
                    // A null Category is stored as Maid.
                    cmd.Parameters.AddWithValue("@cat", s.Category ?? "Maid");
                    cmd.Parameters.AddWithValue("@code", s.PassCode ?? "");
                    cmd.Parameters.AddWithValue("@idtype", s.IdProofType ?? "");
                    cmd.Parameters.AddWithValue("@id4", s.IdProofLast4 ?? "");
                    // AssignedHeadIds is stored as one text value exactly as given; nothing in
                    // this class splits or checks it.
                    cmd.Parameters.AddWithValue("@heads", s.AssignedHeadIds ?? "");
                    cmd.Parameters.AddWithValue("@blk", s.IsBlacklisted ? 1 : 0);
                    cmd.Parameters.AddWithValue("@reason", s.BlacklistReason ?? "");
                    cmd.Parameters.AddWithValue("@del", s.IsDeleted ? 1 : 0);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Soft-deleted staff are left out. Blacklisted staff are still returned, with
        /// IsBlacklisted set, ordered by full_name.
        /// </summary>
        public async Task<List<AptStaff>> GetStaffAsync(long branchId)
        {
            var list = new List<AptStaff>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM apt_staff WHERE branch_id = @b AND is_deleted = 0 ORDER BY full_name;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // Columns are read by name with ToString, and DBNull.ToString gives an
                            // empty string, so this list never holds null text.
                            list.Add(new AptStaff
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                FullName = r["full_name"].ToString(),
                                Phone = r["phone"].ToString(),
                                Category = r["category"].ToString(),
                                PassCode = r["pass_code"].ToString(),
                                IdProofType = r["id_proof_type"].ToString(),
                                IdProofLast4 = r["id_proof_last4"].ToString(),
                                AssignedHeadIds = r["assigned_head_ids"].ToString(),
                                IsBlacklisted = Convert.ToInt32(r["is_blacklisted"]) == 1,
                                BlacklistReason = r["blacklist_reason"].ToString(),
                                IsDeleted = Convert.ToInt32(r["is_deleted"]) == 1
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Serves both check-in and check-out for the same Id. After the first insert only
        /// check_out_at can change, and an empty value keeps the stored one, so a later save cannot
        /// clear a recorded check-out.
        /// </summary>
        public async Task UpsertStaffAttendanceAsync(AptStaffAttendance a)
        {
            if (string.IsNullOrWhiteSpace(a.Id)) a.Id = Guid.NewGuid().ToString("N");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO apt_staff_attendance (id, branch_id, staff_id, gate_location_id, shift_date, check_in_at, check_out_at, guard_user_id)
VALUES (@id, @b, @sid, @gid, @sdate, @cin, @cout, @guard)
ON CONFLICT(id) DO UPDATE SET
  check_out_at = COALESCE(NULLIF(excluded.check_out_at,''), apt_staff_attendance.check_out_at);";
                    cmd.Parameters.AddWithValue("@id", a.Id);
                    cmd.Parameters.AddWithValue("@b", a.BranchId);
                    cmd.Parameters.AddWithValue("@sid", a.StaffId);
                    cmd.Parameters.AddWithValue("@gid", a.GateLocationId);
                    // shift_date and check_in_at are NOT NULL in the table, so a null is stored as
                    // an empty string instead of failing the insert.
                    cmd.Parameters.AddWithValue("@sdate", a.ShiftDate ?? "");
                    cmd.Parameters.AddWithValue("@cin", a.CheckInAt ?? "");
                    cmd.Parameters.AddWithValue("@cout", a.CheckOutAt ?? "");
                    cmd.Parameters.AddWithValue("@guard", a.GuardUserId ?? "");
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Without shiftDate it returns the 200 latest rows by check_in_at across all dates. With a
        /// shiftDate it returns every row whose shift_date equals that text exactly.
        /// </summary>
        public async Task<List<AptStaffAttendance>> GetStaffAttendanceAsync(long branchId, string shiftDate = null)
        {
            var list = new List<AptStaffAttendance>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = string.IsNullOrWhiteSpace(shiftDate)
                        ? "SELECT * FROM apt_staff_attendance WHERE branch_id = @b ORDER BY check_in_at DESC LIMIT 200;"
                        : "SELECT * FROM apt_staff_attendance WHERE branch_id = @b AND shift_date = @d ORDER BY check_in_at DESC;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    if (!string.IsNullOrWhiteSpace(shiftDate)) cmd.Parameters.AddWithValue("@d", shiftDate);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            list.Add(new AptStaffAttendance
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                StaffId = r["staff_id"].ToString(),
                                GateLocationId = Convert.ToInt64(r["gate_location_id"]),
                                ShiftDate = r["shift_date"].ToString(),
                                CheckInAt = r["check_in_at"].ToString(),
                                CheckOutAt = r["check_out_at"].ToString(),
                                GuardUserId = r["guard_user_id"].ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }

        // ─── VEHICLES + PARCELS ───────────────────────────────────────────────

        public async Task UpsertVehicleAsync(AptVehicle v)
        {
            if (string.IsNullOrWhiteSpace(v.Id)) v.Id = Guid.NewGuid().ToString("N");
            // Plates are normalized before every write: spaces removed, ends trimmed, upper-cased
            // invariantly, and the result is written back to v. Example: " mh 12 ab 1234 " becomes
            // MH12AB1234. A null plate becomes an empty string.
            v.PlateNumber = (v.PlateNumber ?? "").Replace(" ", "").Trim().ToUpperInvariant();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // Plate, type, sticker and the two flags can change on update. branch_id and
                    // head_id keep their first values, so this method cannot move a vehicle to
                    // another head.
                    cmd.CommandText = @"
INSERT INTO apt_vehicles (id, branch_id, head_id, plate_number, vehicle_type, sticker_no, is_active, is_deleted)
VALUES (@id, @b, @h, @plate, @type, @sticker, @act, @del)
ON CONFLICT(id) DO UPDATE SET
  plate_number = excluded.plate_number,
  vehicle_type = excluded.vehicle_type,
  sticker_no = excluded.sticker_no,
  is_active = excluded.is_active,
  is_deleted = excluded.is_deleted;";
                    cmd.Parameters.AddWithValue("@id", v.Id);
                    cmd.Parameters.AddWithValue("@b", v.BranchId);
                    cmd.Parameters.AddWithValue("@h", v.HeadId);
                    cmd.Parameters.AddWithValue("@plate", v.PlateNumber);
                    // A null VehicleType is stored as 4W.
                    cmd.Parameters.AddWithValue("@type", v.VehicleType ?? "4W");
                    cmd.Parameters.AddWithValue("@sticker", v.StickerNo ?? "");
                    cmd.Parameters.AddWithValue("@act", v.IsActive ? 1 : 0);
                    cmd.Parameters.AddWithValue("@del", v.IsDeleted ? 1 : 0);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Deleted vehicles are skipped, but inactive ones are returned with IsActive false. Rows
        /// come sorted by the normalized plate.
        /// </summary>
        public async Task<List<AptVehicle>> GetVehiclesAsync(long branchId, long? headId = null)
        {
            var list = new List<AptVehicle>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // Fixed texts choose between per-head and branch-wide listing; neither is
                    // limited in row count.
                    cmd.CommandText = headId.HasValue
                        ? "SELECT * FROM apt_vehicles WHERE branch_id = @b AND head_id = @h AND is_deleted = 0 ORDER BY plate_number;"
                        : "SELECT * FROM apt_vehicles WHERE branch_id = @b AND is_deleted = 0 ORDER BY plate_number;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    if (headId.HasValue) cmd.Parameters.AddWithValue("@h", headId.Value);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            list.Add(new AptVehicle
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                HeadId = Convert.ToInt64(r["head_id"]),
                                PlateNumber = r["plate_number"].ToString(),
                                VehicleType = r["vehicle_type"].ToString(),
                                StickerNo = r["sticker_no"].ToString(),
                                IsActive = Convert.ToInt32(r["is_active"]) == 1,
                                IsDeleted = Convert.ToInt32(r["is_deleted"]) == 1
                            });
                        }
                    }
                }
            }
            return list;
        }

        public async Task UpsertParcelAsync(AptParcel p)
        {
            // An Id is generated when blank and written back onto p.
            if (string.IsNullOrWhiteSpace(p.Id)) p.Id = Guid.NewGuid().ToString("N");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // After the first insert only status and collected_at change, and an empty
                    // collected_at keeps the stored one. Carrier, tracking reference and both OTP
                    // columns are fixed at insert.
                    cmd.CommandText = @"
INSERT INTO apt_parcels (id, branch_id, head_id, gate_location_id, carrier, tracking_ref, collection_otp_hash, collection_otp_enc, photo_path, status, received_at, collected_at)
VALUES (@id, @b, @h, @g, @car, @trk, @otp, @otpenc, @photo, @st, @rec, @col)
ON CONFLICT(id) DO UPDATE SET
  status = excluded.status,
  collected_at = COALESCE(NULLIF(excluded.collected_at,''), apt_parcels.collected_at);";
                    cmd.Parameters.AddWithValue("@id", p.Id);
                    cmd.Parameters.AddWithValue("@b", p.BranchId);
                    cmd.Parameters.AddWithValue("@h", p.HeadId);
                    cmd.Parameters.AddWithValue("@g", p.GateLocationId);
                    cmd.Parameters.AddWithValue("@car", p.Carrier ?? "");
                    cmd.Parameters.AddWithValue("@trk", p.TrackingRef ?? "");
                    cmd.Parameters.AddWithValue("@otp", p.CollectionOtpHash ?? "");
                    cmd.Parameters.AddWithValue("@otpenc", p.CollectionOtpEnc ?? "");
                    cmd.Parameters.AddWithValue("@photo", p.PhotoPath ?? "");
                    // A null Status is stored as AtGate.
                    cmd.Parameters.AddWithValue("@st", p.Status ?? "AtGate");
                    // received_at defaults to the current UTC time only when null; an empty string
                    // is stored as given.
                    cmd.Parameters.AddWithValue("@rec", p.ReceivedAt ?? DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@col", p.CollectedAt ?? "");
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// A per-head query returns all of that head's parcels. The branch-wide query is capped at
        /// the 200 most recently received.
        /// </summary>
        public async Task<List<AptParcel>> GetParcelsAsync(long branchId, long? headId = null)
        {
            var list = new List<AptParcel>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = headId.HasValue
                        ? "SELECT * FROM apt_parcels WHERE branch_id = @b AND head_id = @h ORDER BY received_at DESC;"
                        : "SELECT * FROM apt_parcels WHERE branch_id = @b ORDER BY received_at DESC LIMIT 200;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    if (headId.HasValue) cmd.Parameters.AddWithValue("@h", headId.Value);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            list.Add(new AptParcel
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                HeadId = Convert.ToInt64(r["head_id"]),
                                GateLocationId = Convert.ToInt64(r["gate_location_id"]),
                                Carrier = r["carrier"].ToString(),
                                TrackingRef = r["tracking_ref"].ToString(),
                                CollectionOtpHash = r["collection_otp_hash"].ToString(),
                                CollectionOtpEnc = r["collection_otp_enc"] == DBNull.Value ? string.Empty : r["collection_otp_enc"].ToString(),
                                PhotoPath = r["photo_path"].ToString(),
                                Status = r["status"].ToString(),
                                ReceivedAt = r["received_at"].ToString(),
                                CollectedAt = r["collected_at"].ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }

        // helper: does the reader contain a specific column name?
        private static bool HasColumn(System.Data.Common.DbDataReader reader, string columnName)
        {
            // Walks the result columns comparing names without regard to case, and returns false
            // for a reader with no columns. It lets a caller read a column by name only when the
            // SELECT actually returned it.
            for (int i = 0; i < reader.FieldCount; i++)
                if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // ─── COMPLAINTS + INCIDENTS ───────────────────────────────────────────

        public async Task UpsertComplaintAsync(AptComplaint c)
        {
            // CreatedAt and UpdatedAt are filled only when blank. A complaint read back and saved
            // again keeps its old updated_at unless the caller sets a new one.
            if (string.IsNullOrWhiteSpace(c.Id)) c.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(c.CreatedAt)) c.CreatedAt = DateTime.UtcNow.ToString("o");
            if (string.IsNullOrWhiteSpace(c.UpdatedAt)) c.UpdatedAt = DateTime.UtcNow.ToString("o");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // On update, status, assigned_to, resolution_comment, rating and updated_at
                    // are replaced outright. A null ResolutionComment clears it to empty and a
                    // null Rating clears it to NULL, while resolved_at keeps the stored value when
                    // the new one is empty.
                    cmd.CommandText = @"
INSERT INTO apt_complaints (id, branch_id, head_id, category, priority, description, photo_path, status, assigned_to, resolution_comment, sla_due_at, rating, created_at, updated_at, resolved_at)
VALUES (@id, @b, @h, @cat, @pri, @desc, @photo, @st, @asg, @res_cmt, @sla, @rat, @cat_at, @upd_at, @res_at)
ON CONFLICT(id) DO UPDATE SET
  status = excluded.status,
  assigned_to = excluded.assigned_to,
  resolution_comment = excluded.resolution_comment,
  rating = excluded.rating,
  updated_at = excluded.updated_at,
  resolved_at = COALESCE(NULLIF(excluded.resolved_at,''), apt_complaints.resolved_at);";
                    cmd.Parameters.AddWithValue("@id", c.Id);
                    cmd.Parameters.AddWithValue("@b", c.BranchId);
                    cmd.Parameters.AddWithValue("@h", c.HeadId);
                    // Null Category, Priority and Status become General, Medium and Open.
                    cmd.Parameters.AddWithValue("@cat", c.Category ?? "General");
                    cmd.Parameters.AddWithValue("@pri", c.Priority ?? "Medium");
                    cmd.Parameters.AddWithValue("@desc", c.Description ?? "");
                    cmd.Parameters.AddWithValue("@photo", c.PhotoPath ?? "");
                    cmd.Parameters.AddWithValue("@st", c.Status ?? "Open");
                    cmd.Parameters.AddWithValue("@asg", c.AssignedTo ?? "");
                    cmd.Parameters.AddWithValue("@res_cmt", c.ResolutionComment ?? "");
                    cmd.Parameters.AddWithValue("@sla", c.SlaDueAt ?? "");
                    // The cast boxes the nullable int, and a null Rating boxes to null. The ??
                    // then binds DBNull, so the column holds NULL rather than 0.
                    cmd.Parameters.AddWithValue("@rat", (object)c.Rating ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@cat_at", c.CreatedAt);
                    cmd.Parameters.AddWithValue("@upd_at", c.UpdatedAt);
                    cmd.Parameters.AddWithValue("@res_at", c.ResolvedAt ?? "");
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Per-head queries are unbounded; the branch-wide query returns the 200 newest by
        /// created_at.
        /// </summary>
        public async Task<List<AptComplaint>> GetComplaintsAsync(long branchId, long? headId = null)
        {
            var list = new List<AptComplaint>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = headId.HasValue
                        ? "SELECT * FROM apt_complaints WHERE branch_id = @b AND head_id = @h ORDER BY created_at DESC;"
                        : "SELECT * FROM apt_complaints WHERE branch_id = @b ORDER BY created_at DESC LIMIT 200;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    if (headId.HasValue) cmd.Parameters.AddWithValue("@h", headId.Value);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            list.Add(new AptComplaint
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                HeadId = Convert.ToInt64(r["head_id"]),
                                Category = r["category"].ToString(),
                                Priority = r["priority"].ToString(),
                                Description = r["description"].ToString(),
                                PhotoPath = r["photo_path"].ToString(),
                                Status = r["status"].ToString(),
                                AssignedTo = r["assigned_to"].ToString(),
                                // resolution_comment column may not exist in old rows; default to empty
                                ResolutionComment = HasColumn(r, "resolution_comment") ? r["resolution_comment"]?.ToString() : string.Empty,
                                SlaDueAt = r["sla_due_at"].ToString(),
                                Rating = r["rating"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["rating"]),
                                CreatedAt = r["created_at"].ToString(),
                                // updated_at may not exist in pre-migration rows
                                UpdatedAt = HasColumn(r, "updated_at") ? r["updated_at"]?.ToString() : string.Empty,
                                ResolvedAt = r["resolved_at"].ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Once an incident exists, only its status can change; every other field, ReportedAt
        /// included, is fixed at insert.
        /// </summary>
        public async Task UpsertIncidentAsync(AptIncident inc)
        {
            if (string.IsNullOrWhiteSpace(inc.Id)) inc.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(inc.ReportedAt)) inc.ReportedAt = DateTime.UtcNow.ToString("o");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO apt_incidents (id, branch_id, gate_location_id, head_id, severity, category, description, photo_path, status, reported_at, guard_user_id)
VALUES (@id, @b, @g, @h, @sev, @cat, @desc, @photo, @st, @rep, @guard)
ON CONFLICT(id) DO UPDATE SET status = excluded.status;";
                    cmd.Parameters.AddWithValue("@id", inc.Id);
                    cmd.Parameters.AddWithValue("@b", inc.BranchId);
                    cmd.Parameters.AddWithValue("@g", inc.GateLocationId);
                    // HeadId is optional for incidents not tied to a flat. It is stored as NULL
                    // and read back as a null long.
                    cmd.Parameters.AddWithValue("@h", (object)inc.HeadId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sev", inc.Severity ?? "Medium");
                    cmd.Parameters.AddWithValue("@cat", inc.Category ?? "Security");
                    cmd.Parameters.AddWithValue("@desc", inc.Description ?? "");
                    cmd.Parameters.AddWithValue("@photo", inc.PhotoPath ?? "");
                    cmd.Parameters.AddWithValue("@st", inc.Status ?? "Open");
                    cmd.Parameters.AddWithValue("@rep", inc.ReportedAt);
                    cmd.Parameters.AddWithValue("@guard", inc.GuardUserId ?? "");
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the 200 newest incidents of the branch, with no per-head or status filter.
        /// </summary>
        public async Task<List<AptIncident>> GetIncidentsAsync(long branchId)
        {
            var list = new List<AptIncident>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM apt_incidents WHERE branch_id = @b ORDER BY reported_at DESC LIMIT 200;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            list.Add(new AptIncident
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                GateLocationId = Convert.ToInt64(r["gate_location_id"]),
                                HeadId = r["head_id"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["head_id"]),
                                Severity = r["severity"].ToString(),
                                Category = r["category"].ToString(),
                                Description = r["description"].ToString(),
                                PhotoPath = r["photo_path"].ToString(),
                                Status = r["status"].ToString(),
                                ReportedAt = r["reported_at"].ToString(),
                                GuardUserId = r["guard_user_id"].ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }

        // ─── RESIDENTS + AUDIT ────────────────────────────────────────────────

        public async Task UpsertResidentAsync(AptResident res)
        {
            // Id and CreatedAt are filled when blank and written back onto res.
            if (string.IsNullOrWhiteSpace(res.Id)) res.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(res.CreatedAt)) res.CreatedAt = DateTime.UtcNow.ToString("o");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // An update rewrites name, phone, role, password hash and the flags. head_id,
                    // primary_resident_id and created_at keep their first values. password_hash is
                    // replaced outright, so a save that leaves PasswordHash null stores an empty
                    // hash, which VerifyPassword then always rejects.
                    cmd.CommandText = @"
INSERT INTO apt_residents (id, branch_id, head_id, full_name, phone, role, password_hash, must_change_password, primary_resident_id, is_active, is_deleted, created_at)
VALUES (@id, @b, @h, @name, @phone, @role, @hash, @mcp, @pri, @act, @del, @cat)
ON CONFLICT(id) DO UPDATE SET
  full_name = excluded.full_name,
  phone = excluded.phone,
  role = excluded.role,
  password_hash = excluded.password_hash,
  must_change_password = excluded.must_change_password,
  is_active = excluded.is_active,
  is_deleted = excluded.is_deleted;";
                    cmd.Parameters.AddWithValue("@id", res.Id);
                    cmd.Parameters.AddWithValue("@b", res.BranchId);
                    cmd.Parameters.AddWithValue("@h", res.HeadId);
                    cmd.Parameters.AddWithValue("@name", res.FullName ?? "");
                    cmd.Parameters.AddWithValue("@phone", res.Phone ?? "");
                    // A null Role is stored as Family.
                    cmd.Parameters.AddWithValue("@role", res.Role ?? "Family");
                    cmd.Parameters.AddWithValue("@hash", res.PasswordHash ?? "");
                    cmd.Parameters.AddWithValue("@mcp", res.MustChangePassword ? 1 : 0);
                    // PrimaryResidentId is stored as an empty string when null, not as NULL.
                    cmd.Parameters.AddWithValue("@pri", res.PrimaryResidentId ?? "");
                    cmd.Parameters.AddWithValue("@act", res.IsActive ? 1 : 0);
                    cmd.Parameters.AddWithValue("@del", res.IsDeleted ? 1 : 0);
                    cmd.Parameters.AddWithValue("@cat", res.CreatedAt);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns every active, undeleted resident with this phone in the branch, since one phone
        /// may be registered under several heads. PasswordHash comes back for use with
        /// VerifyPassword.
        /// </summary>
        public async Task<List<AptResident>> FindResidentsByPhoneAsync(long branchId, string phone)
        {
            var list = new List<AptResident>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // This lookup uses the branch_id and phone index.
                    cmd.CommandText = "SELECT * FROM apt_residents WHERE branch_id = @b AND phone = @p AND is_active = 1 AND is_deleted = 0;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    // The argument is trimmed, but stored phones are not trimmed by
                    // UpsertResidentAsync, so a phone saved with spaces will not match.
                    cmd.Parameters.AddWithValue("@p", (phone ?? "").Trim());
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            list.Add(new AptResident
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                HeadId = Convert.ToInt64(r["head_id"]),
                                FullName = r["full_name"].ToString(),
                                Phone = r["phone"].ToString(),
                                Role = r["role"].ToString(),
                                PasswordHash = r["password_hash"].ToString(),
                                MustChangePassword = Convert.ToInt32(r["must_change_password"]) == 1,
                                PrimaryResidentId = r["primary_resident_id"].ToString(),
                                IsActive = Convert.ToInt32(r["is_active"]) == 1,
                                IsDeleted = Convert.ToInt32(r["is_deleted"]) == 1,
                                CreatedAt = r["created_at"].ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A plain INSERT with no conflict clause, so entries are only ever added. Saving an entry
        /// whose Id already exists throws a primary key constraint error.
        /// </summary>
        public async Task AppendAuditAsync(AptAuditLog entry)
        {
            if (string.IsNullOrWhiteSpace(entry.Id)) entry.Id = Guid.NewGuid().ToString("N");
            // At defaults to the current time in UTC round-trip format when blank.
            if (string.IsNullOrWhiteSpace(entry.At)) entry.At = DateTime.UtcNow.ToString("o");
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO apt_audit_log (id, branch_id, actor_id, actor_role, device_id, action, entity, entity_id, at)
VALUES (@id, @b, @aid, @arole, @did, @act, @ent, @eid, @at);";
                    cmd.Parameters.AddWithValue("@id", entry.Id);
                    cmd.Parameters.AddWithValue("@b", entry.BranchId);
                    cmd.Parameters.AddWithValue("@aid", entry.ActorId ?? "");
                    cmd.Parameters.AddWithValue("@arole", entry.ActorRole ?? "");
                    cmd.Parameters.AddWithValue("@did", entry.DeviceId ?? "");
                    cmd.Parameters.AddWithValue("@act", entry.Action ?? "");
                    cmd.Parameters.AddWithValue("@ent", entry.Entity ?? "");
                    cmd.Parameters.AddWithValue("@eid", entry.EntityId ?? "");
                    cmd.Parameters.AddWithValue("@at", entry.At);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Shared by both gate-pass readers. Integers go through Convert, and text goes through
        /// ToString so that NULL becomes an empty string.
        /// </summary>
        private static AptGatePass ReadGatePass(System.Data.Common.DbDataReader r) => new AptGatePass
        {
            Id = r["id"].ToString(),
            BranchId = Convert.ToInt64(r["branch_id"]),
            HeadId = Convert.ToInt64(r["head_id"]),
            PassType = r["pass_type"].ToString(),
            VisitorName = r["visitor_name"].ToString(),
            VisitorPhone = r["visitor_phone"].ToString(),
            OtpHash = r["otp_hash"].ToString(),
            QrToken = r["qr_token"].ToString(),
            ValidFrom = r["valid_from"].ToString(),
            ValidUntil = r["valid_until"].ToString(),
            MaxUses = Convert.ToInt32(r["max_uses"]),
            UsedCount = Convert.ToInt32(r["used_count"]),
            Status = r["status"].ToString(),
            CreatedBy = r["created_by"].ToString(),
            CreatedAt = r["created_at"].ToString()
        };

        /// <summary>
        /// Same mapping style, except pass_id keeps NULL as null to match how UpsertVisitorLogAsync
        /// writes it.
        /// </summary>
        private static AptVisitorLog ReadVisitorLog(System.Data.Common.DbDataReader r) => new AptVisitorLog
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
        };

        /// <summary>
        /// Trims the key, then replaces every character that is not a letter, digit, underscore or
        /// hyphen with an underscore. The length is kept. char.IsLetterOrDigit is Unicode-wide, so
        /// letters of any script pass. Example: "  A/B c " becomes A_B_c.
        /// </summary>
        private static string SanitizeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "default";
            var arr = key.Trim().ToCharArray();
            for (int i = 0; i < arr.Length; i++)
                if (!(char.IsLetterOrDigit(arr[i]) || arr[i] == '_' || arr[i] == '-')) arr[i] = '_';
            return new string(arr);
        }

        // ─── PAYMENT CAPTURES ─────────────────────────────────────────────────
        public async Task<AptPaymentCapture> InsertPaymentCaptureAsync(AptPaymentCapture capture)
        {
            // FyYear is checked before the file is touched, since fy_year is NOT NULL and part of
            // the voucher index.
            if (capture == null) throw new ArgumentNullException(nameof(capture));
            if (string.IsNullOrWhiteSpace(capture.FyYear)) throw new ArgumentException("FyYear is required when storing apt_payment_captures.", nameof(capture));
            // Called on every insert so the capture table exists even when the host never ran
            // InitializeSchemaAsync.
            await InitializeSchemaAsync().ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(capture.Id)) capture.Id = Guid.NewGuid().ToString("N");
            // Without a CaptureUid the row's own Id stands in. A retry then matches the stored row
            // only if the caller resends the same Id.
            if (string.IsNullOrWhiteSpace(capture.CaptureUid)) capture.CaptureUid = capture.Id;
            if (string.IsNullOrWhiteSpace(capture.CapturedAtUtc)) capture.CapturedAtUtc = DateTime.UtcNow.ToString("O");
            // Rounded to two places with halves away from zero, and written back onto capture.
            // Example: 100.005 becomes 100.01, and -100.005 becomes -100.01.
            capture.Amount = Math.Round(capture.Amount, 2, MidpointRounding.AwayFromZero);

            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Idempotency check by capture_uid.
                using (var existingCmd = conn.CreateCommand())
                {
                    // This is the idempotency lookup. A retry with the same branch and capture_uid
                    // returns the stored row read from the database, and the fields on the passed
                    // object are ignored. The unique index on branch_id and capture_uid rejects a
                    // second insert with an exception.
                    existingCmd.CommandText = "SELECT * FROM apt_payment_captures WHERE branch_id = @b AND capture_uid = @u LIMIT 1;";
                    existingCmd.Parameters.AddWithValue("@b", capture.BranchId);
                    existingCmd.Parameters.AddWithValue("@u", capture.CaptureUid);
                    using (var r = await existingCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // Returning inside the reader's using block disposes the reader and the
                        // connection before the method returns.
                        if (await r.ReadAsync().ConfigureAwait(false)) return ReadPaymentCapture(r);
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO apt_payment_captures
(id, branch_id, capture_uid, fy_year, capture_type, head_id, head_name, period, amount, payment_mode, reference_no, notes, proof_photo_path, captured_by, captured_role, captured_at_utc, status, host_voucher_no, host_voucher_type, host_cash_bank_head_id, posted_at_utc, posted_by, rejection_reason)
VALUES
(@id, @b, @uid, @fy, @ctype, @hid, @hname, @period, @amt, @mode, @ref, @notes, @photo, @cby, @crole, @cat, @status, @vno, @vtype, @cbid, @pat, @pby, @rej);";
                    cmd.Parameters.AddWithValue("@id", capture.Id);
                    cmd.Parameters.AddWithValue("@b", capture.BranchId);
                    cmd.Parameters.AddWithValue("@uid", capture.CaptureUid);
                    cmd.Parameters.AddWithValue("@fy", capture.FyYear);
                    cmd.Parameters.AddWithValue("@ctype", capture.CaptureType ?? "Receipt");
                    cmd.Parameters.AddWithValue("@hid", capture.HeadId);
                    cmd.Parameters.AddWithValue("@hname", capture.HeadName ?? string.Empty);
                    cmd.Parameters.AddWithValue("@period", capture.Period ?? string.Empty);
                    // amount is REAL in the table, so the decimal becomes a double here.
                    // ReadPaymentCapture rounds it back to two places on the way out.
                    cmd.Parameters.AddWithValue("@amt", (double)capture.Amount);
                    cmd.Parameters.AddWithValue("@mode", capture.PaymentMode ?? "UPI");
                    cmd.Parameters.AddWithValue("@ref", capture.ReferenceNo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@notes", capture.Notes ?? string.Empty);
                    cmd.Parameters.AddWithValue("@photo", capture.ProofPhotoPath ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cby", capture.CapturedBy ?? string.Empty);
                    cmd.Parameters.AddWithValue("@crole", capture.CapturedRole ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cat", capture.CapturedAtUtc);
                    // New captures start Pending unless the caller sets another status. The claim
                    // and mark methods below act only on particular statuses.
                    cmd.Parameters.AddWithValue("@status", capture.Status ?? "Pending");
                    cmd.Parameters.AddWithValue("@vno", capture.HostVoucherNo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@vtype", capture.HostVoucherType ?? string.Empty);
                    // HostCashBankHeadId is a plain long, so it is 0 until
                    // MarkPaymentCapturePostedAsync fills it.
                    cmd.Parameters.AddWithValue("@cbid", capture.HostCashBankHeadId);
                    cmd.Parameters.AddWithValue("@pat", capture.PostedAtUtc ?? string.Empty);
                    cmd.Parameters.AddWithValue("@pby", capture.PostedBy ?? string.Empty);
                    cmd.Parameters.AddWithValue("@rej", capture.RejectionReason ?? string.Empty);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            // Returns the same object it was given, now carrying its Id, CaptureUid, CapturedAtUtc
            // and rounded Amount.
            return capture;
        }

        public async Task<List<AptPaymentCapture>> GetPaymentCapturesAsync(long branchId, string fyYear = null, string status = null, long? headId = null)
        {
            await InitializeSchemaAsync().ConfigureAwait(false);
            var list = new List<AptPaymentCapture>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT * FROM apt_payment_captures
WHERE branch_id = @b
  AND (@fy IS NULL OR fy_year = @fy)
  AND (@st IS NULL OR status = @st)
  AND (@hid IS NULL OR head_id = @hid)
ORDER BY captured_at_utc DESC
LIMIT 500;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    // Filter values are trimmed, and matching is exact and case-sensitive.
                    cmd.Parameters.AddWithValue("@fy", string.IsNullOrWhiteSpace(fyYear) ? (object)DBNull.Value : fyYear.Trim());
                    cmd.Parameters.AddWithValue("@st", string.IsNullOrWhiteSpace(status) ? (object)DBNull.Value : status.Trim());
                    cmd.Parameters.AddWithValue("@hid", headId.HasValue ? (object)headId.Value : DBNull.Value);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false)) list.Add(ReadPaymentCapture(r));
                    }
                }
            }
            return list;
        }

        public async Task<AptPaymentCapture> GetPaymentCaptureByIdAsync(long branchId, string id)
        {
            // A blank id returns null without touching the database.
            if (string.IsNullOrWhiteSpace(id)) return null;
            await InitializeSchemaAsync().ConfigureAwait(false);
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM apt_payment_captures WHERE branch_id = @b AND id = @id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        return await r.ReadAsync().ConfigureAwait(false) ? ReadPaymentCapture(r) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Tells whether another non-rejected capture in the same branch and financial year has the
        /// same reference number, ignoring case and surrounding spaces. Example: " UTR99 " matches
        /// a stored "utr99". A blank reference is never reported as a duplicate.
        /// </summary>
        public async Task<bool> HasDuplicateReferenceAsync(long branchId, string fyYear, string referenceNo)
        {
            if (string.IsNullOrWhiteSpace(referenceNo)) return false;
            await InitializeSchemaAsync().ConfigureAwait(false);
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // SQLite's LOWER folds only ASCII letters, so the case match covers only
                    // those. Rejected captures are left out, so a rejected reference can be
                    // captured again; Pending, Posting and Posted ones all count.
                    cmd.CommandText = @"
SELECT COUNT(*) FROM apt_payment_captures
WHERE branch_id = @b AND fy_year = @fy
  AND TRIM(LOWER(reference_no)) = TRIM(LOWER(@ref))
  AND status != 'Rejected';";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    // A null fyYear becomes an empty string and matches only rows with an empty
                    // fy_year, not every year.
                    cmd.Parameters.AddWithValue("@fy", (fyYear ?? string.Empty).Trim());
                    cmd.Parameters.AddWithValue("@ref", referenceNo.Trim());
                    // The COUNT result comes back as a long, and any count above zero means a
                    // duplicate.
                    return Convert.ToInt64(await cmd.ExecuteScalarAsync().ConfigureAwait(false)) > 0;
                }
            }
        }

        /// <summary>
        /// Moves one capture from Pending to Posting in a single UPDATE whose WHERE checks the
        /// status. When two callers race, only one gets true and the other sees zero rows changed.
        /// The result is also false for an unknown id or a capture already Posting, Posted or
        /// Rejected.
        /// </summary>
        public async Task<bool> TryClaimPaymentCaptureForPostingAsync(long branchId, string id)
        {
            await InitializeSchemaAsync().ConfigureAwait(false);
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE apt_payment_captures
SET status = 'Posting'
WHERE branch_id = @b AND id = @id AND status = 'Pending';";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@id", id);
                    return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
                }
            }
        }

        /// <summary>
        /// Returns a claimed capture from Posting to Pending so it can be claimed again. It is
        /// false when the row is not in Posting, so it never reopens a Posted or Rejected capture.
        /// </summary>
        public async Task<bool> ReleasePaymentCapturePostingClaimAsync(long branchId, string id)
        {
            await InitializeSchemaAsync().ConfigureAwait(false);
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE apt_payment_captures
SET status = 'Pending'
WHERE branch_id = @b AND id = @id AND status = 'Posting';";
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@id", id);
                    return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
                }
            }
        }

        /// <summary>
        /// Records the voucher for a capture and sets it Posted from either Pending or Posting, so
        /// a claim is not required first. fy_year is overwritten with the trimmed value given here,
        /// and any rejection reason is cleared. The result is false when the row is already Posted
        /// or Rejected, or does not exist.
        /// </summary>
        public async Task<bool> MarkPaymentCapturePostedAsync(long branchId, string id, string fyYear, string voucherNo, string voucherType, long cashBankHeadId, string postedBy)
        {
            // A blank fyYear throws before the schema call or any update.
            if (string.IsNullOrWhiteSpace(fyYear)) throw new ArgumentException("FyYear is required when marking capture posted.", nameof(fyYear));
            await InitializeSchemaAsync().ConfigureAwait(false);
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE apt_payment_captures
SET status = 'Posted',
    fy_year = @fy,
    host_voucher_no = @vno,
    host_voucher_type = @vtype,
    host_cash_bank_head_id = @cbid,
    posted_at_utc = @pat,
    posted_by = @pby,
    rejection_reason = ''
WHERE branch_id = @b AND id = @id AND status IN ('Pending', 'Posting');";
                    cmd.Parameters.AddWithValue("@fy", fyYear.Trim());
                    cmd.Parameters.AddWithValue("@vno", voucherNo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@vtype", voucherType ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cbid", cashBankHeadId);
                    // posted_at_utc is the time of this call in UTC round-trip format, never a
                    // value from the caller.
                    cmd.Parameters.AddWithValue("@pat", DateTime.UtcNow.ToString("O"));
                    cmd.Parameters.AddWithValue("@pby", postedBy ?? string.Empty);
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@id", id);
                    return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
                }
            }
        }

        /// <summary>
        /// Sets Rejected with a reason, but only from Pending. A capture currently in Posting must
        /// be released first, or this returns false. Rejection time and actor go into posted_at_utc
        /// and posted_by, so those columns mean posted or rejected depending on status.
        /// </summary>
        public async Task<bool> MarkPaymentCaptureRejectedAsync(long branchId, string id, string reason, string rejectedBy)
        {
            await InitializeSchemaAsync().ConfigureAwait(false);
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE apt_payment_captures
SET status = 'Rejected',
    rejection_reason = @rej,
    posted_at_utc = @pat,
    posted_by = @pby
WHERE branch_id = @b AND id = @id AND status = 'Pending';";
                    cmd.Parameters.AddWithValue("@rej", reason ?? string.Empty);
                    cmd.Parameters.AddWithValue("@pat", DateTime.UtcNow.ToString("O"));
                    cmd.Parameters.AddWithValue("@pby", rejectedBy ?? string.Empty);
                    cmd.Parameters.AddWithValue("@b", branchId);
                    cmd.Parameters.AddWithValue("@id", id);
                    return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
                }
            }
        }

        /// <summary>
        /// Reads by ordinal with typed getters, which throw on NULL. Columns read without an
        /// IsDBNull check are NOT NULL in the schema or are the key. Amount goes from double to
        /// decimal and is rounded to two places, so a stored 1234.569999 reads back as 1234.57.
        /// </summary>
        private static AptPaymentCapture ReadPaymentCapture(SqliteDataReader r)
        {
            return new AptPaymentCapture
            {
                Id = r.GetString(r.GetOrdinal("id")),
                BranchId = r.GetInt64(r.GetOrdinal("branch_id")),
                CaptureUid = r.GetString(r.GetOrdinal("capture_uid")),
                FyYear = r.GetString(r.GetOrdinal("fy_year")),
                CaptureType = r.GetString(r.GetOrdinal("capture_type")),
                HeadId = r.GetInt64(r.GetOrdinal("head_id")),
                HeadName = r.IsDBNull(r.GetOrdinal("head_name")) ? string.Empty : r.GetString(r.GetOrdinal("head_name")),
                Period = r.IsDBNull(r.GetOrdinal("period")) ? string.Empty : r.GetString(r.GetOrdinal("period")),
                Amount = Math.Round(Convert.ToDecimal(r.GetDouble(r.GetOrdinal("amount"))), 2, MidpointRounding.AwayFromZero),
                PaymentMode = r.GetString(r.GetOrdinal("payment_mode")),
                ReferenceNo = r.IsDBNull(r.GetOrdinal("reference_no")) ? string.Empty : r.GetString(r.GetOrdinal("reference_no")),
                Notes = r.IsDBNull(r.GetOrdinal("notes")) ? string.Empty : r.GetString(r.GetOrdinal("notes")),
                ProofPhotoPath = r.IsDBNull(r.GetOrdinal("proof_photo_path")) ? string.Empty : r.GetString(r.GetOrdinal("proof_photo_path")),
                CapturedBy = r.IsDBNull(r.GetOrdinal("captured_by")) ? string.Empty : r.GetString(r.GetOrdinal("captured_by")),
                CapturedRole = r.IsDBNull(r.GetOrdinal("captured_role")) ? string.Empty : r.GetString(r.GetOrdinal("captured_role")),
                CapturedAtUtc = r.GetString(r.GetOrdinal("captured_at_utc")),
                Status = r.GetString(r.GetOrdinal("status")),
                HostVoucherNo = r.IsDBNull(r.GetOrdinal("host_voucher_no")) ? string.Empty : r.GetString(r.GetOrdinal("host_voucher_no")),
                HostVoucherType = r.IsDBNull(r.GetOrdinal("host_voucher_type")) ? string.Empty : r.GetString(r.GetOrdinal("host_voucher_type")),
                HostCashBankHeadId = r.GetInt64(r.GetOrdinal("host_cash_bank_head_id")),
                PostedAtUtc = r.IsDBNull(r.GetOrdinal("posted_at_utc")) ? string.Empty : r.GetString(r.GetOrdinal("posted_at_utc")),
                PostedBy = r.IsDBNull(r.GetOrdinal("posted_by")) ? string.Empty : r.GetString(r.GetOrdinal("posted_by")),
                RejectionReason = r.IsDBNull(r.GetOrdinal("rejection_reason")) ? string.Empty : r.GetString(r.GetOrdinal("rejection_reason"))
            };
        }

        // ─── MAINTENANCE BILLS (per-flat-per-month ledger) ──────────────────────

        public async Task<bool> InsertMaintenanceBillIfNotExistsAsync(AptMaintenanceBill bill)
        {
            // Returns true when a row was inserted, and false when one already exists for the same
            // branch, head and period, or the same id. INSERT OR IGNORE skips the duplicate
            // instead of throwing and leaves the existing bill untouched.
            if (bill == null) throw new ArgumentNullException(nameof(bill));
            await InitializeSchemaAsync().ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(bill.Id)) bill.Id = Guid.NewGuid().ToString("N");
            // CreatedAtUtc is filled when blank and written back onto the bill.
            if (string.IsNullOrWhiteSpace(bill.CreatedAtUtc)) bill.CreatedAtUtc = DateTime.UtcNow.ToString("O");

            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // A null Period is stored as an empty string. All period-less bills for one
                    // head then collide on the unique index, and only the first is kept.
                    cmd.CommandText = @"
INSERT OR IGNORE INTO apt_maintenance_bills
(id, branch_id, head_id, head_name, period, fy_year, base_amount, sinking_fund, late_fee, gst_amount, total_amount, paid_amount, status, created_at_utc)
VALUES (@id, @b, @hid, @hname, @per, @fy, @base, @sink, @late, @gst, @tot, @paid, @st, @cat);";
                    cmd.Parameters.AddWithValue("@id", bill.Id);
                    cmd.Parameters.AddWithValue("@b", bill.BranchId);
                    cmd.Parameters.AddWithValue("@hid", bill.HeadId);
                    cmd.Parameters.AddWithValue("@hname", bill.HeadName ?? string.Empty);
                    cmd.Parameters.AddWithValue("@per", bill.Period ?? string.Empty);
                    cmd.Parameters.AddWithValue("@fy", bill.FyYear ?? string.Empty);
                    // Each amount is rounded to two places with halves away from zero.
                    // total_amount is stored as given and not recomputed from the parts here.
                    cmd.Parameters.AddWithValue("@base", Math.Round(bill.BaseAmount, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@sink", Math.Round(bill.SinkingFund, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@late", Math.Round(bill.LateFee, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@gst", Math.Round(bill.GstAmount, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@tot", Math.Round(bill.TotalAmount, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@paid", Math.Round(bill.PaidAmount, 2, MidpointRounding.AwayFromZero));
                    // A null Status is stored as Unpaid; ApplyReceiptToBillsAsync later moves
                    // bills to Partial or Paid.
                    cmd.Parameters.AddWithValue("@st", bill.Status ?? "Unpaid");
                    cmd.Parameters.AddWithValue("@cat", bill.CreatedAtUtc);
                    // The affected-row count is 0 when the insert was ignored, which gives the
                    // false result.
                    return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
                }
            }
        }

        // Apply a cleared receipt amount to a head's unpaid bills, the given period first, then oldest-first.
        // Updates paid_amount and Status (Unpaid → Partial when something is applied,
        // Partial / Unpaid → Paid when paid_amount >= total_amount).
        public async Task ApplyReceiptToBillsAsync(long branchId, long headId, string period, decimal amount)
        {
            // A zero or negative amount does nothing and touches no file.
            if (amount <= 0m) return;
            await InitializeSchemaAsync().ConfigureAwait(false);
            // All of the head's bills are loaded, subject to the 500-row limit in
            // GetMaintenanceBillsAsync, and then sorted in memory.
            var bills = await GetMaintenanceBillsAsync(branchId, headId: headId, period: null).ConfigureAwait(false);
            // Bills already Paid, in any letter case, are dropped. OrderByDescending on a bool
            // puts the bill whose period equals the given one first, because true sorts after
            // false. The rest follow in ascending period text order.
            var ordered = bills
                .Where(b => !string.Equals(b.Status, "Paid", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => string.Equals(b.Period, period, StringComparison.OrdinalIgnoreCase))
                .ThenBy(b => b.Period)
                .ToList();

            // The receipt is rounded to cents before use, so the running remainder stays at two
            // places.
            decimal remaining = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                foreach (var b in ordered)
                {
                    // The loop stops once the receipt is fully used.
                    if (remaining <= 0m) break;
                    // The outstanding amount for this bill is floored at zero, so an overpaid bill
                    // is skipped instead of taking a negative share.
                    decimal due = Math.Max(0m, b.TotalAmount - b.PaidAmount);
                    if (due <= 0m) continue;
                    // Worked example: amount 1200, a matching bill with total 1000 and paid 0, and
                    // an older bill with total 500 and paid 200. The first takes 1000 and becomes
                    // Paid, leaving 200. The second has 300 due, takes 200, reaches 400 paid and
                    // becomes Partial, leaving 0.
                    decimal apply = Math.Min(due, remaining);
                    decimal newPaid = Math.Round(b.PaidAmount + apply, 2, MidpointRounding.AwayFromZero);
                    // Status depends only on the new paid total. Because apply never exceeds due,
                    // newPaid can reach total_amount but not pass it.
                    string newStatus = newPaid >= b.TotalAmount
                        ? "Paid"
                        : "Partial";
                    remaining = Math.Round(remaining - apply, 2, MidpointRounding.AwayFromZero);

                    using (var cmd = conn.CreateCommand())
                    {
                        // Each bill gets its own UPDATE on the shared connection, with no
                        // transaction around the loop. Bills already updated stay updated if a
                        // later statement fails.
                        cmd.CommandText = @"UPDATE apt_maintenance_bills SET paid_amount = @paid, status = @st WHERE branch_id = @b AND id = @id;";
                        cmd.Parameters.AddWithValue("@paid", newPaid);
                        cmd.Parameters.AddWithValue("@st", newStatus);
                        cmd.Parameters.AddWithValue("@b", branchId);
                        cmd.Parameters.AddWithValue("@id", b.Id);
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the WHERE clause from fixed fragments and binds every value, adding head and
        /// period filters only when they are given.
        /// </summary>
        public async Task<List<AptMaintenanceBill>> GetMaintenanceBillsAsync(long branchId, long? headId = null, string period = null)
        {
            await InitializeSchemaAsync().ConfigureAwait(false);
            var list = new List<AptMaintenanceBill>();
            using (var conn = new SqliteConnection(BuildConnectionString()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = conn.CreateCommand())
                {
                    // Only constant SQL text is appended; values always go in through parameters.
                    var sql = new System.Text.StringBuilder("SELECT * FROM apt_maintenance_bills WHERE branch_id = @b");
                    cmd.Parameters.AddWithValue("@b", branchId);
                    if (headId.HasValue)
                    {
                        sql.Append(" AND head_id = @hid");
                        cmd.Parameters.AddWithValue("@hid", headId.Value);
                    }
                    if (!string.IsNullOrWhiteSpace(period))
                    {
                        sql.Append(" AND period = @per");
                        // The period filter is trimmed and must equal the stored text exactly.
                        cmd.Parameters.AddWithValue("@per", period.Trim());
                    }
                    // Results come newest period first by text order, then by head name, capped at
                    // 500 rows.
                    sql.Append(" ORDER BY period DESC, head_name ASC LIMIT 500;");
                    cmd.CommandText = sql.ToString();
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // The money columns are REAL, and Convert.ToDecimal turns each double
                            // into the decimal that ApplyReceiptToBillsAsync calculates with.
                            list.Add(new AptMaintenanceBill
                            {
                                Id = r["id"].ToString(),
                                BranchId = Convert.ToInt64(r["branch_id"]),
                                HeadId = Convert.ToInt64(r["head_id"]),
                                HeadName = r["head_name"].ToString(),
                                Period = r["period"].ToString(),
                                FyYear = r["fy_year"].ToString(),
                                BaseAmount = Convert.ToDecimal(r["base_amount"]),
                                SinkingFund = Convert.ToDecimal(r["sinking_fund"]),
                                LateFee = Convert.ToDecimal(r["late_fee"]),
                                GstAmount = Convert.ToDecimal(r["gst_amount"]),
                                TotalAmount = Convert.ToDecimal(r["total_amount"]),
                                PaidAmount = Convert.ToDecimal(r["paid_amount"]),
                                Status = r["status"].ToString(),
                                CreatedAtUtc = r["created_at_utc"].ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }
    }
}
