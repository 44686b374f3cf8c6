/*
 * Turns one command name plus a JSON argument object into a status code and a response body for
 * the apartment security plugin. Every call first reads the shared caller fields (branch, actor,
 * role, resident flag, owned unit ids), loads the configuration, opens the SQLite store for the
 * chosen company key and makes sure its schema exists. Only then does it branch on the command.
 * Each branch reads its own arguments, applies rules from GatePassEngine, VisitorClearanceEngine,
 * StaffAttendanceEngine, MaintenanceBillingEngine or the archive service, and persists through the
 * store. Many writes are followed by an audit row. A caller flagged as a resident is limited to
 * records whose head id is in the unit list it supplied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ApartmentSecurityPlugin.Data;
using ApartmentSecurityPlugin.Engines;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApartmentSecurityPlugin
{
    /// <summary>
    /// Command router for the Apartment Security plugin. Each command name maps
    /// to one operation on the store and engines; the result is a status code
    /// together with the response body.
    /// </summary>
    internal static class ApartmentApiDispatcher
    {
        /// <summary>
        /// Returns a status and a body object. The statuses are 200 on success, 400 for bad input
        /// or an unknown command, 403 when a resident touches another unit, 404 for a missing
        /// record, and 409 for blacklisted staff or a duplicate payment reference. VerifyPass and
        /// AnprWebhook report refusals and duplicates inside a 200 body, so callers must read the
        /// body as well as the status.
        /// </summary>
        public static async Task<Tuple<int, object>> DispatchAsync(string command, JObject payload)
        {
            // A null payload is treated as an empty object, so every lookup below falls back to
            // its default instead of failing on a null reference.
            JObject args = payload ?? new JObject();
            // The branch defaults to 1 when it is absent or null; almost every store call below is
            // scoped to this value.
            long branchId = args.Value<long?>("branchId") ?? 1;
            // Actor id, role and username default to empty strings. They are written into audit
            // rows and ownership columns such as CreatedBy, GuardUserId and CapturedBy.
            string actorId = args.Value<string>("actorId") ?? string.Empty;
            string actorRole = args.Value<string>("actorRole") ?? string.Empty;
            string actorUsername = args.Value<string>("actorUsername") ?? string.Empty;
            // When this is true, the unit list below limits which records the caller may read or
            // change. When it is false, no unit filtering is applied at all.
            bool isResidentRole = args.Value<bool?>("isResidentRole") ?? false;
            // A missing unitIds key, or one that converts to null, gives an empty list; a resident
            // then owns no unit and every ownership check fails. Example: unitIds [12, 15] lets a
            // resident act on head 12 but not on head 13.
            var allowedUnitIds = args["unitIds"] != null ? args["unitIds"].ToObject<List<long>>() ?? new List<long>() : new List<long>();

            // Local ownership test used by several branches; the other branches call
            // allowedUnitIds.Contains directly, with the same result.
            bool IsUnitOwned(long headId) => allowedUnitIds.Contains(headId);

            ApartmentConfigService configService = new ApartmentConfigService();
            // The configuration object is mutated only by SaveConfig. Every other branch reads
            // from it: secrets, thresholds, URLs and defaults.
            ApartmentConfig cfg = configService.Load();
            
            string requestedCompanyKey = args.Value<string>("companyKey");
            // A non-blank companyKey in the payload selects that company's store for this call
            // only, and it is trimmed first; otherwise the configured key is used as is.
            // GetConfig, the SaveConfig audit entity and the RunBackup file name still use
            // cfg.CompanyKey, not this effective key.
            string effectiveCompanyKey = !string.IsNullOrWhiteSpace(requestedCompanyKey) ? requestedCompanyKey.Trim() : cfg.CompanyKey;
            
            ApartmentSqliteStore store = new ApartmentSqliteStore(effectiveCompanyKey);
            // Schema initialization is awaited before the switch, so it also runs for commands
            // that never touch the database, such as HashPassword.
            await store.InitializeSchemaAsync().ConfigureAwait(false);

            // Command names are matched exactly and case-sensitively. Anything unmatched reaches
            // the default branch and gets a 400.
            switch (command)
            {
                case "VerifyPrimaryPassword":
                {
                    // Compares a password with a hash that the caller supplies; nothing is read
                    // from the store. Missing values become empty strings before the comparison.
                    string password = args.Value<string>("password") ?? string.Empty;
                    string hash = args.Value<string>("hash") ?? string.Empty;
                    return Tuple.Create(200, (object)new { valid = ApartmentSqliteStore.VerifyPassword(password, hash) });
                }

                case "FindValidFamilyResidents":
                {
                    string phone = args.Value<string>("phone") ?? string.Empty;
                    string password = args.Value<string>("password") ?? string.Empty;
                    // Several residents can share a phone number, so this lookup may return any
                    // number of family rows for the branch.
                    var familyMatches = await store.FindResidentsByPhoneAsync(branchId, phone).ConfigureAwait(false);
                    // Each matched row is tested against its own stored hash. The result can hold
                    // zero, one or many entries, and an empty list still returns 200. The hash
                    // itself is left out of the projection.
                    var valid = familyMatches
                        .Where(f => ApartmentSqliteStore.VerifyPassword(password, f.PasswordHash))
                        .Select(f => new { id = f.Id, headId = f.HeadId, role = f.Role, fullName = f.FullName, mustChangePassword = f.MustChangePassword })
                        .ToList();
                    return Tuple.Create(200, (object)new { data = valid });
                }

                case "HashPassword":
                {
                    // A missing password is hashed as an empty string rather than rejected.
                    string newPassword = args.Value<string>("newPassword") ?? string.Empty;
                    return Tuple.Create(200, (object)new { hash = ApartmentSqliteStore.HashPassword(newPassword) });
                }

                case "UpdateFamilyPasswordAndAudit":
                {
                    string newHash = args.Value<string>("newHash") ?? string.Empty;
                    bool updateFamily = args.Value<bool?>("updateFamily") ?? false;
                    // When no entityId is given, the audit row names the caller's own actor id.
                    string entityId = args.Value<string>("entityId") ?? actorId;

                    // With updateFamily set, every resident whose phone equals actorUsername gets
                    // newHash written verbatim as PasswordHash and the must-change flag cleared,
                    // one upsert per row. Without the flag, no resident row changes, but the audit
                    // row below is still written.
                    if (updateFamily)
                    {
                        var familyMatches = await store.FindResidentsByPhoneAsync(branchId, actorUsername).ConfigureAwait(false);
                        foreach (var r in familyMatches)
                        {
                            r.PasswordHash = newHash;
                            r.MustChangePassword = false;
                            await store.UpsertResidentAsync(r).ConfigureAwait(false);
                        }
                    }
                    await store.AppendAuditAsync(new AptAuditLog { BranchId = branchId, ActorId = actorId, ActorRole = actorRole, Action = "CHANGE_PASSWORD", Entity = "Auth", EntityId = entityId }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { success = true });
                }

                case "GetConfig":
                    // The media root returned is the path resolved by ResolveMediaRoot, not the
                    // raw setting. The private signing key and the OTP secret, which other
                    // branches read from cfg, are not part of this response.
                    return Tuple.Create(200, (object)new
                    {
                        societyName = cfg.SocietyName,
                        companyKey = cfg.CompanyKey,
                        publicPortalBaseUrl = cfg.PublicPortalBaseUrl,
                        ecdsaPublicKeyBase64 = cfg.EcdsaPublicKeyBase64,
                        mediaStorageRoot = ApartmentConfigService.ResolveMediaRoot(cfg),
                        photoRetentionDays = cfg.PhotoRetentionDays,
                        backupPath = cfg.BackupPath,
                        walkInTimeoutSeconds = cfg.WalkInTimeoutSeconds,
                        overstayAlertHours = cfg.OverstayAlertHours,
                        enableWhatsAppAutoSend = cfg.EnableWhatsAppAutoSend,
                        gateLocationIds = cfg.GateLocationIds,
                        maintenanceCalcMode = cfg.MaintenanceCalcMode,
                        defaultMaintenanceRate = cfg.DefaultMaintenanceRate,
                        defaultSinkingFund = cfg.DefaultSinkingFund,
                        defaultLateFee = cfg.DefaultLateFee,
                        defaultGstPercent = cfg.DefaultGstPercent,
                        gstExemptionThreshold = cfg.GstExemptionThreshold,
                        defaultCashHeadId = cfg.DefaultCashHeadId,
                        defaultBankHeadId = cfg.DefaultBankHeadId,
                        defaultExpenseHeadId = cfg.DefaultExpenseHeadId,
                        allowedPaymentModes = cfg.AllowedPaymentModes,
                        requireReferenceForNonCash = cfg.RequireReferenceForNonCash,
                        autoPostReceiptsToHost = cfg.AutoPostReceiptsToHost
                    });

                case "SaveConfig":
                {
                    // Each field is read under its PascalCase name first and its camelCase name
                    // second, so PascalCase wins when both are present. A missing dto changes
                    // nothing, but the config is still saved and an audit row is written.
                    var dto = args["dto"] as JObject ?? new JObject();
                    string societyName = dto.Value<string>("SocietyName") ?? dto.Value<string>("societyName");
                    string portalUrl = dto.Value<string>("PublicPortalBaseUrl") ?? dto.Value<string>("publicPortalBaseUrl");
                    string mediaRoot = dto.Value<string>("MediaStorageRoot") ?? dto.Value<string>("mediaStorageRoot");
                    int? retention = dto.Value<int?>("PhotoRetentionDays") ?? dto.Value<int?>("photoRetentionDays");
                    string backupPath = dto.Value<string>("BackupPath") ?? dto.Value<string>("backupPath");
                    int? walkInTimeout = dto.Value<int?>("WalkInTimeoutSeconds") ?? dto.Value<int?>("walkInTimeoutSeconds");
                    int? overstayHours = dto.Value<int?>("OverstayAlertHours") ?? dto.Value<int?>("overstayAlertHours");
                    bool? autoWhatsApp = dto.Value<bool?>("EnableWhatsAppAutoSend") ?? dto.Value<bool?>("enableWhatsAppAutoSend");
                    if (!string.IsNullOrWhiteSpace(societyName)) cfg.SocietyName = societyName.Trim();
                    if (!string.IsNullOrWhiteSpace(portalUrl)) cfg.PublicPortalBaseUrl = portalUrl.Trim().TrimEnd('/');
                    // Media root and backup path are applied whenever the key is present, so an
                    // empty string clears them. This differs from the society name rule above.
                    if (mediaRoot != null) cfg.MediaStorageRoot = mediaRoot.Trim();
                    // Out-of-range values are dropped silently and the old value kept. Retention
                    // must be positive, the walk-in timeout at least 15 seconds (10 is ignored, 15
                    // accepted), and the overstay alert at least one hour.
                    if (retention.HasValue && retention.Value > 0) cfg.PhotoRetentionDays = retention.Value;
                    if (backupPath != null) cfg.BackupPath = backupPath.Trim();
                    if (walkInTimeout.HasValue && walkInTimeout.Value >= 15) cfg.WalkInTimeoutSeconds = walkInTimeout.Value;
                    if (overstayHours.HasValue && overstayHours.Value >= 1) cfg.OverstayAlertHours = overstayHours.Value;
                    if (autoWhatsApp.HasValue) cfg.EnableWhatsAppAutoSend = autoWhatsApp.Value;

                    string calcMode = dto.Value<string>("MaintenanceCalcMode") ?? dto.Value<string>("maintenanceCalcMode");
                    decimal? defRate = dto.Value<decimal?>("DefaultMaintenanceRate") ?? dto.Value<decimal?>("defaultMaintenanceRate");
                    decimal? defSink = dto.Value<decimal?>("DefaultSinkingFund") ?? dto.Value<decimal?>("defaultSinkingFund");
                    decimal? defLate = dto.Value<decimal?>("DefaultLateFee") ?? dto.Value<decimal?>("defaultLateFee");
                    decimal? defGst = dto.Value<decimal?>("DefaultGstPercent") ?? dto.Value<decimal?>("defaultGstPercent");
                    decimal? gstThresh = dto.Value<decimal?>("GstExemptionThreshold") ?? dto.Value<decimal?>("gstExemptionThreshold");
                    long? cashHead = dto.Value<long?>("DefaultCashHeadId") ?? dto.Value<long?>("defaultCashHeadId");
                    long? bankHead = dto.Value<long?>("DefaultBankHeadId") ?? dto.Value<long?>("defaultBankHeadId");
                    long? expHead = dto.Value<long?>("DefaultExpenseHeadId") ?? dto.Value<long?>("defaultExpenseHeadId");
                    bool? reqRef = dto.Value<bool?>("RequireReferenceForNonCash") ?? dto.Value<bool?>("requireReferenceForNonCash");
                    bool? autoPost = dto.Value<bool?>("AutoPostReceiptsToHost") ?? dto.Value<bool?>("autoPostReceiptsToHost");
                    var modesArr = (dto["AllowedPaymentModes"] ?? dto["allowedPaymentModes"]) as JArray;

                    // Only Fixed or PerSqFt, in any casing, changes the mode, and the value is
                    // stored in canonical casing: "persqft" becomes "PerSqFt". Any other text,
                    // such as "Monthly", leaves the current mode untouched.
                    if (!string.IsNullOrWhiteSpace(calcMode) &&
                        (string.Equals(calcMode, "Fixed", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(calcMode, "PerSqFt", StringComparison.OrdinalIgnoreCase)))
                    {
                        cfg.MaintenanceCalcMode = string.Equals(calcMode, "PerSqFt", StringComparison.OrdinalIgnoreCase) ? "PerSqFt" : "Fixed";
                    }
                    // Negative amounts and head ids are ignored; zero is accepted. A rate, fee,
                    // GST value or default head id can therefore be set to 0.
                    if (defRate.HasValue && defRate.Value >= 0) cfg.DefaultMaintenanceRate = defRate.Value;
                    if (defSink.HasValue && defSink.Value >= 0) cfg.DefaultSinkingFund = defSink.Value;
                    if (defLate.HasValue && defLate.Value >= 0) cfg.DefaultLateFee = defLate.Value;
                    if (defGst.HasValue && defGst.Value >= 0) cfg.DefaultGstPercent = defGst.Value;
                    if (gstThresh.HasValue && gstThresh.Value >= 0) cfg.GstExemptionThreshold = gstThresh.Value;
                    if (cashHead.HasValue && cashHead.Value >= 0) cfg.DefaultCashHeadId = cashHead.Value;
                    if (bankHead.HasValue && bankHead.Value >= 0) cfg.DefaultBankHeadId = bankHead.Value;
                    if (expHead.HasValue && expHead.Value >= 0) cfg.DefaultExpenseHeadId = expHead.Value;
                    // Boolean flags change only when the key is present and non-null, so omitting
                    // them keeps the saved value.
                    if (reqRef.HasValue) cfg.RequireReferenceForNonCash = reqRef.Value;
                    if (autoPost.HasValue) cfg.AutoPostReceiptsToHost = autoPost.Value;
                    // A non-empty array replaces the whole list. Entries are trimmed, blanks
                    // dropped and case-insensitive duplicates removed, keeping the first spelling,
                    // e.g. [" UPI", "upi", "", "Cash"] becomes [UPI, Cash]. An empty array leaves
                    // the existing list in place.
                    if (modesArr != null && modesArr.Count > 0)
                    {
                        cfg.AllowedPaymentModes = modesArr.Select(m => m?.ToString()?.Trim()).Where(m => !string.IsNullOrEmpty(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    }
                    // The config is saved before the audit row is appended, so a failing audit
                    // write still leaves the new settings persisted.
                    configService.Save(cfg);
                    await store.AppendAuditAsync(new AptAuditLog { BranchId = branchId, ActorId = actorId, ActorRole = actorRole, Action = "UPDATE_CONFIG", Entity = "Config", EntityId = cfg.CompanyKey }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { success = true });
                }

                case "GetBootstrapData":
                {
                    // Gives a gate device one payload with the society name, the public key for
                    // checking QR signatures, the two timing thresholds, active passes, staff and
                    // vehicles. Nothing here is filtered by resident units. The pass projection
                    // leaves out OTP hashes, QR tokens and visitor phones.
                    var passes = await store.GetActiveGatePassesAsync(branchId).ConfigureAwait(false);
                    var staff = await store.GetStaffAsync(branchId).ConfigureAwait(false);
                    var vehicles = await store.GetVehiclesAsync(branchId).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new
                    {
                        societyName = cfg.SocietyName,
                        ecdsaPublicKeyBase64 = cfg.EcdsaPublicKeyBase64,
                        walkInTimeoutSeconds = cfg.WalkInTimeoutSeconds,
                        overstayAlertHours = cfg.OverstayAlertHours,
                        passes = passes.Select(p => new { id = p.Id, headId = p.HeadId, passType = p.PassType, visitorName = p.VisitorName, validFrom = p.ValidFrom, validUntil = p.ValidUntil, maxUses = p.MaxUses, usedCount = p.UsedCount, status = p.Status }),
                        staff,
                        vehicles
                    });
                }

                case "PreApproveVisitor":
                {
                    // The target unit for the pass; residents may only use heads from their own
                    // unit list, checked below.
                    long headId = args.Value<long>("headId");
                    string passType = args.Value<string>("passType") ?? "SingleUse";
                    string visitorName = args.Value<string>("visitorName") ?? string.Empty;
                    string visitorPhone = args.Value<string>("visitorPhone") ?? string.Empty;
                    // An absent key or an explicit JSON null leaves the bound open; defaults are
                    // filled in after the ownership check.
                    DateTimeOffset? validFrom = args["validFrom"] != null && args["validFrom"].Type != JTokenType.Null ? args["validFrom"].ToObject<DateTimeOffset?>() : null;
                    DateTimeOffset? validUntil = args["validUntil"] != null && args["validUntil"].Type != JTokenType.Null ? args["validUntil"].ToObject<DateTimeOffset?>() : null;
                    // The use limit is clamped to at least one, so 0 or -3 become 1 and a pass can
                    // never start already exhausted.
                    int maxUses = Math.Max(1, args.Value<int?>("maxUses") ?? 1);
                    // The ownership check comes before any id, OTP or token is created, so a
                    // refused request writes nothing.
                    if (isResidentRole && !IsUnitOwned(headId)) return Tuple.Create(403, (object)new { error = true, message = "Cannot pre-approve a visitor for another unit." });

                    // The pass id is a 32-character hex GUID without dashes. It keys the record,
                    // feeds the OTP hash and is embedded in the signed token.
                    string passId = Guid.NewGuid().ToString("N");
                    // Default window: from five minutes before now, so the pass is already valid
                    // when checked right away, until twelve hours after now. Example: a pass
                    // created at 10:00 UTC with no bounds runs from 09:55 to 22:00 UTC.
                    DateTimeOffset from = validFrom ?? DateTimeOffset.UtcNow.AddMinutes(-5);
                    DateTimeOffset until = validUntil ?? DateTimeOffset.UtcNow.AddHours(12);

                    // Only the keyed hash of the OTP is stored on the pass; the plain code leaves
                    // this method solely in the response. The QR token is signed with the
                    // configured private key over the pass id, unit, window and use limit, and
                    // VerifyPass later checks it with the public key.
                    string otp = GatePassEngine.GenerateNumericOtp();
                    string otpHash = GatePassEngine.HashOtp(passId, otp, cfg.OtpHmacSecretBase64);
                    string qrToken = GatePassEngine.BuildSignedQrToken(passId, headId, from, until, maxUses, cfg.EcdsaPrivateKeyBase64, cfg.EcdsaPublicKeyBase64);

                    // Window times are stored as round-trip "o" strings, which the OTP path of
                    // VerifyPass parses back with DateTimeOffset.TryParse.
                    AptGatePass pass = new AptGatePass
                    {
                        Id = passId,
                        BranchId = branchId,
                        HeadId = headId,
                        PassType = passType,
                        VisitorName = visitorName,
                        VisitorPhone = visitorPhone,
                        OtpHash = otpHash,
                        QrToken = qrToken,
                        ValidFrom = from.ToString("o"),
                        ValidUntil = until.ToString("o"),
                        MaxUses = maxUses,
                        UsedCount = 0,
                        Status = "Active",
                        CreatedBy = actorId
                    };
                    // The pass is persisted before its audit row, and both are awaited before the
                    // response is built.
                    await store.UpsertGatePassAsync(pass).ConfigureAwait(false);
                    await store.AppendAuditAsync(new AptAuditLog { BranchId = branchId, ActorId = actorId, ActorRole = actorRole, Action = "PREAPPROVE_PASS", Entity = "GatePass", EntityId = passId }).ConfigureAwait(false);

                    // With no configured portal URL, a fixed fallback base is used. The token is
                    // URL-escaped because it is appended to the fragment of the share link.
                    string baseUrl = string.IsNullOrWhiteSpace(cfg.PublicPortalBaseUrl) ? "https://portal.example" : cfg.PublicPortalBaseUrl.Trim().TrimEnd('/');
                    return Tuple.Create(200, (object)new
                    {
                        passId = passId,
                        headId = headId,
                        otp = otp,
                        qrToken = qrToken,
                        shareUrl = baseUrl + "/#/apartmentsecurity/" + Uri.EscapeDataString(qrToken),
                        validFrom = pass.ValidFrom,
                        validUntil = pass.ValidUntil,
                        maxUses = maxUses
                    });
                }

                case "GetGatePasses":
                {
                    // Only active passes are read; residents then see only passes for their own
                    // units. The projection leaves out the OTP hash, the QR token and the visitor
                    // phone.
                    var passes = await store.GetActiveGatePassesAsync(branchId).ConfigureAwait(false);
                    var filtered = isResidentRole ? passes.Where(p => IsUnitOwned(p.HeadId)) : passes;
                    return Tuple.Create(200, (object)filtered.Select(p => new
                    {
                        id = p.Id,
                        headId = p.HeadId,
                        passType = p.PassType,
                        visitorName = p.VisitorName,
                        validFrom = p.ValidFrom,
                        validUntil = p.ValidUntil,
                        maxUses = p.MaxUses,
                        usedCount = p.UsedCount,
                        status = p.Status
                    }).ToList());
                }

                case "RevokeGatePass":
                {
                    // A missing id is looked up as an empty string, and a pass that is not found
                    // gives 404 with a null body.
                    string id = args.Value<string>("id") ?? string.Empty;
                    AptGatePass? pass = await store.GetGatePassByIdAsync(branchId, id).ConfigureAwait(false);
                    if (pass == null) return Tuple.Create(404, (object?)null);
                    // Residents may revoke only passes for their own units; callers without the
                    // resident flag may revoke any pass in the branch.
                    if (isResidentRole && !allowedUnitIds.Contains(pass.HeadId)) return Tuple.Create(403, (object)new { error = true, message = "Cannot revoke a pass belonging to another unit." });
                    // Revoking only changes the status; the record stays. VerifyPass then refuses
                    // it through the revoked flag it passes into VerifyQrToken.
                    pass.Status = "Revoked";
                    await store.UpsertGatePassAsync(pass).ConfigureAwait(false);
                    await store.AppendAuditAsync(new AptAuditLog { BranchId = branchId, ActorId = actorId, ActorRole = actorRole, Action = "REVOKE_PASS", Entity = "GatePass", EntityId = pass.Id }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { id = pass.Id, status = pass.Status });
                }

                case "VerifyPass":
                {
                    // A visitor is admitted in one of two ways: a scanned QR token, or a unit head
                    // id plus an OTP. A non-blank token takes precedence, and the OTP is then
                    // ignored.
                    string? qrToken = args.Value<string>("qrToken");
                    string? otp = args.Value<string>("otp");
                    long headIdLookup = args.Value<long?>("headId") ?? 0;
                    long gateLocationId = args.Value<long?>("gateLocationId") ?? 0;
                    string? vehiclePlate = args.Value<string>("vehiclePlate");
                    string? clientLogId = args.Value<string>("clientLogId");

                    AptGatePass? matched = null;
                    if (!string.IsNullOrWhiteSpace(qrToken))
                    {
                        // The first check passes a used count of 0 and not revoked, so it tests
                        // only the signature and the token's own content against the current time.
                        // It yields the pass id to look up.
                        var sigCheck = GatePassEngine.VerifyQrToken(qrToken!, cfg.EcdsaPublicKeyBase64, DateTimeOffset.UtcNow, 0, false);
                        if (!sigCheck.IsValid) return Tuple.Create(200, (object)new { allowed = false, reason = sigCheck.Reason });
                        // A correctly signed token whose pass is not in this branch leaves matched
                        // null and ends at "Pass not found." below.
                        matched = await store.GetGatePassByIdAsync(branchId, sigCheck.PassId).ConfigureAwait(false);
                        if (matched != null)
                        {
                            // The second check repeats verification with the stored used count and
                            // revoked status, so the same token can be refused once its pass is
                            // used up or revoked.
                            var stateCheck = GatePassEngine.VerifyQrToken(qrToken!, cfg.EcdsaPublicKeyBase64, DateTimeOffset.UtcNow, matched.UsedCount, string.Equals(matched.Status, "Revoked", StringComparison.OrdinalIgnoreCase));
                            if (!stateCheck.IsValid) return Tuple.Create(200, (object)new { allowed = false, reason = stateCheck.Reason });
                        }
                    }
                    else if (headIdLookup > 0)
                    {
                        // Only active passes for that unit are scanned. The first pass wins whose
                        // OTP hash matches, whose parsed window contains now, and whose used count
                        // is still below its limit. A pass whose stored dates fail to parse never
                        // matches.
                        var passes = await store.GetActiveGatePassesAsync(branchId, headIdLookup).ConfigureAwait(false);
                        matched = passes.FirstOrDefault(p =>
                        {
                            DateTimeOffset from, until;
                            return GatePassEngine.VerifyOtpHash(p.Id, otp!, p.OtpHash, cfg.OtpHmacSecretBase64)
                                && DateTimeOffset.TryParse(p.ValidFrom, out from)
                                && from <= DateTimeOffset.UtcNow
                                && DateTimeOffset.TryParse(p.ValidUntil, out until)
                                && until >= DateTimeOffset.UtcNow
                                && p.UsedCount < p.MaxUses;
                        });
                        // A failed OTP match asks the caller, through recordOtpFailure, to count
                        // the attempt; the QR path never sets this flag.
                        if (matched == null) return Tuple.Create(200, (object)new { allowed = false, reason = "Invalid or expired OTP.", recordOtpFailure = true });
                    }

                    // Reached when neither a token nor a positive head id was given, or when a
                    // signed token names a pass missing from the branch.
                    if (matched == null) return Tuple.Create(200, (object)new { allowed = false, reason = "Pass not found." });

                    // Each admission consumes one use, and reaching the limit marks the pass Used.
                    // Example: MaxUses 3 and UsedCount 2 before entry gives UsedCount 3 and status
                    // Used. The OTP scan then rejects the pass, since 3 is not below 3.
                    matched.UsedCount += 1;
                    if (matched.UsedCount >= matched.MaxUses) matched.Status = "Used";
                    await store.UpsertGatePassAsync(matched).ConfigureAwait(false);

                    // The visitor log copies identity from the pass, records the pass type as its
                    // purpose, and is created already PreApproved, so no resident response is
                    // needed. A client-supplied log id is kept as the row id, so repeating it
                    // targets the same row. The plate goes through the same normalization as
                    // walk-ins and ANPR reads.
                    AptVisitorLog log = new AptVisitorLog
                    {
                        Id = string.IsNullOrWhiteSpace(clientLogId) ? Guid.NewGuid().ToString("N") : clientLogId!,
                        BranchId = branchId,
                        GateLocationId = gateLocationId,
                        HeadId = matched.HeadId,
                        PassId = matched.Id,
                        VisitorName = matched.VisitorName,
                        VisitorPhone = matched.VisitorPhone,
                        Purpose = matched.PassType,
                        VehiclePlate = VisitorClearanceEngine.NormalizePlate(vehiclePlate),
                        ApprovalStatus = "PreApproved",
                        CheckInAt = DateTime.UtcNow.ToString("o"),
                        GuardUserId = actorId
                    };
                    await store.UpsertVisitorLogAsync(log).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { allowed = true, reason = "OK", log });
                }

                case "LogWalkIn":
                {
                    // Walk-ins start as PendingResident and wait for RespondWalkIn;
                    // GetPendingVisitors times them out after the configured seconds. A blank id
                    // gets a new GUID, while a supplied id is kept. The visitor name is trimmed
                    // and the purpose defaults to Guest.
                    AptVisitorLog log = new AptVisitorLog
                    {
                        Id = string.IsNullOrWhiteSpace(args.Value<string>("id")) ? Guid.NewGuid().ToString("N") : args.Value<string>("id"),
                        BranchId = branchId,
                        GateLocationId = args.Value<long?>("gateLocationId") ?? 0,
                        HeadId = args.Value<long>("headId"),
                        VisitorName = (args.Value<string>("visitorName") ?? string.Empty).Trim(),
                        VisitorPhone = args.Value<string>("visitorPhone") ?? string.Empty,
                        Purpose = args.Value<string>("purpose") ?? "Guest",
                        Company = args.Value<string>("company") ?? string.Empty,
                        VehiclePlate = VisitorClearanceEngine.NormalizePlate(args.Value<string>("vehiclePlate")),
                        PhotoPath = args.Value<string>("photoPath") ?? string.Empty,
                        ApprovalStatus = "PendingResident",
                        CheckInAt = DateTime.UtcNow.ToString("o"),
                        GuardUserId = actorId
                    };
                    await store.UpsertVisitorLogAsync(log).ConfigureAwait(false);
                    return Tuple.Create(200, (object)log);
                }

                case "GetPendingVisitors":
                {
                    // Reading pending visitors also expires them. Any entry that IsTimedOut judges
                    // past the walk-in timeout is rewritten as TimedOut and left out of the
                    // result. Expiry runs for every pending entry in the branch, even when a
                    // resident caller only sees its own units.
                    var pending = await store.GetVisitorLogsByStatusAsync(branchId, "PendingResident").ConfigureAwait(false);
                    DateTime utcNow = DateTime.UtcNow;
                    List<AptVisitorLog> activePending = new List<AptVisitorLog>();
                    foreach (var v in pending)
                    {
                        DateTime dt;
                        // Check-in text is parsed with RoundtripKind and converted to UTC before
                        // the comparison. An entry whose time does not parse is never timed out
                        // here and stays in the list for callers allowed to see it.
                        if (DateTime.TryParse(v.CheckInAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt) &&
                            VisitorClearanceEngine.IsTimedOut(v.ApprovalStatus, dt.ToUniversalTime(), utcNow, cfg.WalkInTimeoutSeconds))
                        {
                            v.ApprovalStatus = "TimedOut";
                            await store.UpsertVisitorLogAsync(v).ConfigureAwait(false);
                        }
                        else if (!isResidentRole || allowedUnitIds.Contains(v.HeadId))
                        {
                            activePending.Add(v);
                        }
                    }
                    return Tuple.Create(200, (object)activePending);
                }

                case "RespondWalkIn":
                {
                    string id = args.Value<string>("id") ?? string.Empty;
                    bool approve = args.Value<bool>("approve");
                    string? note = args.Value<string>("note");
                    AptVisitorLog? log = await store.GetVisitorLogByIdAsync(branchId, id).ConfigureAwait(false);
                    if (log == null) return Tuple.Create(404, (object?)null);
                    if (isResidentRole && !allowedUnitIds.Contains(log.HeadId)) return Tuple.Create(403, (object)new { error = true, message = "Cannot respond for another unit." });
                    string nextStatus;
                    // TryResolveResponse picks the next status from the current one and the
                    // approve flag. A false result means the entry can no longer be answered, and
                    // the 400 body is a plain string naming its current status.
                    if (!VisitorClearanceEngine.TryResolveResponse(log.ApprovalStatus, approve, out nextStatus))
                        return Tuple.Create(400, (object)("Visitor entry is already '" + log.ApprovalStatus + "'."));
                    log.ApprovalStatus = nextStatus;
                    log.ApprovedBy = actorId;
                    // When the actor role is Guard, in any casing, the note is prefixed to mark a
                    // phone approval, e.g. "spoke to owner" becomes "manual, by phone: spoke to
                    // owner", and no note gives "manual, by phone". Other roles store the note as
                    // given, or an empty string.
                    log.ApprovalNote = string.Equals(actorRole, "Guard", StringComparison.OrdinalIgnoreCase)
                        ? (string.IsNullOrWhiteSpace(note) ? "manual, by phone" : "manual, by phone: " + note)
                        : (note ?? string.Empty);
                    await store.UpsertVisitorLogAsync(log).ConfigureAwait(false);
                    // The audit action follows the approve flag, not the resolved status.
                    await store.AppendAuditAsync(new AptAuditLog { BranchId = branchId, ActorId = actorId, ActorRole = actorRole, Action = approve ? "APPROVE_VISITOR" : "REJECT_VISITOR", Entity = "VisitorLog", EntityId = log.Id }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)log);
                }

                case "GetActiveVisitors":
                {
                    // Lists visitors currently inside. Each entry carries an overstay flag from
                    // IsOverstay, using the configured hours and one shared current time for the
                    // whole list, so every row is judged against the same instant.
                    var visitors = await store.GetInsideVisitorsAsync(branchId).ConfigureAwait(false);
                    DateTime utcNow = DateTime.UtcNow;
                    var filtered = isResidentRole ? visitors.Where(v => IsUnitOwned(v.HeadId)) : visitors;
                    return Tuple.Create(200, (object)filtered.Select(v => new
                    {
                        log = v,
                        isOverstay = VisitorClearanceEngine.IsOverstay(v.CheckInAt, v.CheckOutAt, utcNow, cfg.OverstayAlertHours)
                    }).ToList());
                }

                case "CheckOutVisitor":
                {
                    string id = args.Value<string>("id") ?? string.Empty;
                    AptVisitorLog? log = await store.GetVisitorLogByIdAsync(branchId, id).ConfigureAwait(false);
                    if (log == null) return Tuple.Create(404, (object?)null);
                    // CanCheckOut decides from the approval status and any existing check-out
                    // time. An ineligible visitor gets a plain-string 400, and an eligible one is
                    // stamped with the current UTC time.
                    if (!VisitorClearanceEngine.CanCheckOut(log.ApprovalStatus, log.CheckOutAt))
                        return Tuple.Create(400, (object)"Visitor is not eligible for check-out.");
                    log.CheckOutAt = DateTime.UtcNow.ToString("o");
                    await store.UpsertVisitorLogAsync(log).ConfigureAwait(false);
                    return Tuple.Create(200, (object)log);
                }

                case "GetStaff":
                    // Returns every staff record of the branch with no role filter.
                    return Tuple.Create(200, (object)await store.GetStaffAsync(branchId).ConfigureAwait(false));

                case "SaveStaff":
                {
                    // The staff record is bound straight from the payload, and only FullName is
                    // required. The branch is overwritten with the dispatch branch.
                    AptStaff? staff = args["staff"]?.ToObject<AptStaff>();
                    if (staff == null || string.IsNullOrWhiteSpace(staff.FullName)) return Tuple.Create(400, (object)"FullName is required.");
                    staff.BranchId = branchId;
                    await store.UpsertStaffAsync(staff).ConfigureAwait(false);
                    // The audit action is BLACKLIST_STAFF whenever the saved record is
                    // blacklisted, even if it already was, and UPSERT_STAFF otherwise.
                    await store.AppendAuditAsync(new AptAuditLog { BranchId = branchId, ActorId = actorId, ActorRole = actorRole, Action = staff.IsBlacklisted ? "BLACKLIST_STAFF" : "UPSERT_STAFF", Entity = "Staff", EntityId = staff.Id }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)staff);
                }

                case "StaffCheckIn":
                {
                    string staffId = args.Value<string>("staffId") ?? string.Empty;
                    string? id = args.Value<string>("id");
                    long gateLocationId = args.Value<long?>("gateLocationId") ?? 0;

                    var allStaff = await store.GetStaffAsync(branchId).ConfigureAwait(false);
                    // The staff id is matched case-insensitively. When nothing matches,
                    // ValidateCheckIn receives null and decides the outcome.
                    var staff = allStaff.FirstOrDefault(s => string.Equals(s.Id, staffId, StringComparison.OrdinalIgnoreCase));
                    var check = StaffAttendanceEngine.ValidateCheckIn(staff);
                    // A blacklisted person gives 409; any other refusal gives 400. Both bodies
                    // carry allowed false and the engine's reason.
                    if (!check.Allowed)
                        return Tuple.Create(check.IsBlacklisted ? 409 : 400, (object)new { allowed = false, isBlacklisted = check.IsBlacklisted, reason = check.Reason });

                    // The null-forgiving staff! relies on an allowed result implying a matched
                    // record. ShiftDate is the UTC calendar date, not a local one.
                    AptStaffAttendance rec = new AptStaffAttendance
                    {
                        Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id!,
                        BranchId = branchId,
                        StaffId = staff!.Id,
                        GateLocationId = gateLocationId,
                        ShiftDate = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                        CheckInAt = DateTime.UtcNow.ToString("o"),
                        GuardUserId = actorId
                    };
                    await store.UpsertStaffAttendanceAsync(rec).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { allowed = true, attendance = rec });
                }

                case "StaffCheckOut":
                {
                    // The row written here carries CheckOutAt and no CheckInAt. The caller is
                    // expected to send the attendance id that StaffCheckIn returned, and what the
                    // upsert keeps of the earlier columns is decided by the store.
                    await store.UpsertStaffAttendanceAsync(new AptStaffAttendance
                    {
                        Id = args.Value<string>("id") ?? string.Empty,
                        BranchId = branchId,
                        StaffId = args.Value<string>("staffId") ?? string.Empty,
                        GateLocationId = args.Value<long?>("gateLocationId") ?? 0,
                        ShiftDate = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                        CheckOutAt = DateTime.UtcNow.ToString("o"),
                        GuardUserId = actorId
                    }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { success = true });
                }

                case "GetStaffAttendance":
                    // The date text is passed to the store unchanged and may be null.
                    return Tuple.Create(200, (object)await store.GetStaffAttendanceAsync(branchId, args.Value<string>("date")).ConfigureAwait(false));

                case "GetVehicles":
                {
                    var vehicles = await store.GetVehiclesAsync(branchId).ConfigureAwait(false);
                    // Residents get a filtered list of their own units' vehicles; other callers
                    // get the store's list as is.
                    return Tuple.Create(200, (object)(isResidentRole ? vehicles.Where(v => IsUnitOwned(v.HeadId)).ToList() : vehicles));
                }

                case "SaveVehicle":
                {
                    var vehicle = args["vehicle"]?.ToObject<AptVehicle>();
                    // A vehicle needs a positive head id and a non-blank plate. The plate is
                    // stored as sent, not passed through NormalizePlate.
                    if (vehicle == null || vehicle.HeadId <= 0 || string.IsNullOrWhiteSpace(vehicle.PlateNumber)) return Tuple.Create(400, (object)"headId and plateNumber are required.");
                    if (isResidentRole && !allowedUnitIds.Contains(vehicle.HeadId)) return Tuple.Create(403, (object)new { error = true, message = "Forbidden." });
                    vehicle.BranchId = branchId;
                    await store.UpsertVehicleAsync(vehicle).ConfigureAwait(false);
                    return Tuple.Create(200, (object)vehicle);
                }

                case "AnprWebhook":
                {
                    string? cameraId = args.Value<string>("cameraId");
                    string? plateNumber = args.Value<string>("plateNumber");
                    // Repeated camera reads are judged by IsAnprDuplicate from camera, plate and
                    // current time, and are answered before any store read.
                    if (VisitorClearanceEngine.IsAnprDuplicate(cameraId, plateNumber, DateTime.UtcNow)) return Tuple.Create(200, (object)new { duplicate = true });
                    string norm = VisitorClearanceEngine.NormalizePlate(plateNumber);
                    var vehicles = await store.GetVehiclesAsync(branchId).ConfigureAwait(false);
                    // The normalized plate is matched case-insensitively against active vehicles
                    // of the branch. No match still returns 200, with isResidentVehicle false and
                    // head id 0. This branch writes nothing.
                    var match = vehicles.FirstOrDefault(x => x.IsActive && string.Equals(x.PlateNumber, norm, StringComparison.OrdinalIgnoreCase));
                    return Tuple.Create(200, (object)new { deduplicated = false, plateNumber = norm, isResidentVehicle = match != null, headId = match?.HeadId ?? 0, stickerNo = match?.StickerNo });
                }

                case "GetParcels":
                {
                    var parcels = await store.GetParcelsAsync(branchId).ConfigureAwait(false);
                    var filtered = isResidentRole ? parcels.Where(p => IsUnitOwned(p.HeadId)) : parcels;
                    // The collection OTP is decrypted only for Admin, ResidentOwner or
                    // ResidentTenant roles in any casing, and only while the parcel is AtGate.
                    // Every other case returns null in that field.
                    bool canViewOtp = string.Equals(actorRole, "Admin", StringComparison.OrdinalIgnoreCase) || string.Equals(actorRole, "ResidentOwner", StringComparison.OrdinalIgnoreCase) || string.Equals(actorRole, "ResidentTenant", StringComparison.OrdinalIgnoreCase);
                    return Tuple.Create(200, (object)filtered.Select(p => new
                    {
                        id = p.Id,
                        branchId = p.BranchId,
                        headId = p.HeadId,
                        gateLocationId = p.GateLocationId,
                        carrier = p.Carrier,
                        trackingRef = p.TrackingRef,
                        photoPath = p.PhotoPath,
                        status = p.Status,
                        receivedAt = p.ReceivedAt,
                        collectedAt = p.CollectedAt,
                        collectionOtp = canViewOtp && string.Equals(p.Status, "AtGate", StringComparison.OrdinalIgnoreCase)
                            ? GatePassEngine.DecryptOtp(p.CollectionOtpEnc, cfg.OtpHmacSecretBase64)
                            : null
                    }).ToList());
                }

                case "LogParcel":
                {
                    AptParcel? parcel = args["parcel"]?.ToObject<AptParcel>();
                    // A parcel needs a positive head id; a blank id gets a new GUID. Branch,
                    // status AtGate and received time are then forced, whatever the payload said.
                    if (parcel == null || parcel.HeadId <= 0) return Tuple.Create(400, (object)"headId is required.");
                    if (string.IsNullOrWhiteSpace(parcel.Id)) parcel.Id = Guid.NewGuid().ToString("N");
                    parcel.BranchId = branchId;
                    parcel.Status = "AtGate";
                    parcel.ReceivedAt = DateTime.UtcNow.ToString("o");

                    // The OTP is stored twice: as a keyed hash tied to the parcel id, which
                    // CollectParcel checks, and encrypted, so GetParcels can show it again. The
                    // plain code is also returned to the caller in this response.
                    string otp = GatePassEngine.GenerateNumericOtp();
                    parcel.CollectionOtpHash = GatePassEngine.HashOtp(parcel.Id, otp, cfg.OtpHmacSecretBase64);
                    parcel.CollectionOtpEnc = GatePassEngine.EncryptOtp(otp, cfg.OtpHmacSecretBase64);

                    await store.UpsertParcelAsync(parcel).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { parcel, collectionOtp = otp });
                }

                case "CollectParcel":
                {
                    string id = args.Value<string>("id") ?? string.Empty;
                    string? otp = args.Value<string>("otp");
                    var parcels = await store.GetParcelsAsync(branchId).ConfigureAwait(false);
                    // The lookup scans all parcels of the branch with a case-insensitive id match.
                    AptParcel? parcel = parcels.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                    if (parcel == null) return Tuple.Create(404, (object?)null);
                    // The hash was made with this parcel's id, so a code issued for one parcel
                    // does not verify for another. A mismatch is a plain-string 400.
                    if (!GatePassEngine.VerifyOtpHash(parcel.Id, otp!, parcel.CollectionOtpHash, cfg.OtpHmacSecretBase64)) return Tuple.Create(400, (object)"Invalid collection OTP.");
                    parcel.Status = "Collected";
                    parcel.CollectedAt = DateTime.UtcNow.ToString("o");
                    await store.UpsertParcelAsync(parcel).ConfigureAwait(false);
                    return Tuple.Create(200, (object)parcel);
                }

                case "GetComplaints":
                {
                    var list = await store.GetComplaintsAsync(branchId).ConfigureAwait(false);
                    // Residents see only complaints for their own units; other callers see all
                    // complaints in the branch.
                    return Tuple.Create(200, (object)(isResidentRole ? list.Where(c => IsUnitOwned(c.HeadId)).ToList() : list));
                }

                case "CreateComplaint":
                {
                    AptComplaint? complaint = args["complaint"]?.ToObject<AptComplaint>();
                    // A complaint needs a positive head id and a description. A resident may file
                    // only for its own units, and the status is forced to Open.
                    if (complaint == null || complaint.HeadId <= 0 || string.IsNullOrWhiteSpace(complaint.Description)) return Tuple.Create(400, (object)"headId and description are required.");
                    if (isResidentRole && !allowedUnitIds.Contains(complaint.HeadId)) return Tuple.Create(403, (object)new { error = true, message = "Forbidden." });
                    complaint.BranchId = branchId;
                    complaint.Status = "Open";
                    await store.UpsertComplaintAsync(complaint).ConfigureAwait(false);
                    return Tuple.Create(200, (object)complaint);
                }

                case "GetIncidents":
                    // Returns all incidents of the branch with no unit filter.
                    return Tuple.Create(200, (object)await store.GetIncidentsAsync(branchId).ConfigureAwait(false));

                case "CreateIncident":
                {
                    AptIncident? inc = args["incident"]?.ToObject<AptIncident>();
                    // Only a description is required. The actor becomes the guard on record and
                    // the status is forced to Open.
                    if (inc == null || string.IsNullOrWhiteSpace(inc.Description)) return Tuple.Create(400, (object)"description is required.");
                    inc.BranchId = branchId;
                    inc.GuardUserId = actorId;
                    inc.Status = "Open";
                    await store.UpsertIncidentAsync(inc).ConfigureAwait(false);
                    return Tuple.Create(200, (object)inc);
                }

                case "ResolveIncident":
                {
                    string id = args.Value<string>("id") ?? string.Empty;
                    // The id is matched case-insensitively against the branch's incidents, and a
                    // miss gives 404.
                    var incidents = await store.GetIncidentsAsync(branchId).ConfigureAwait(false);
                    AptIncident? inc = incidents.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                    if (inc == null) return Tuple.Create(404, (object?)null);
                    inc.Status = "Resolved";
                    await store.UpsertIncidentAsync(inc).ConfigureAwait(false);
                    return Tuple.Create(200, (object)inc);
                }

                case "GenerateMaintenanceDues":
                {
                    // Computes dues from the request alone: rates come from the arguments, not
                    // from the saved config defaults, and perSqFt false means Fixed mode. Missing
                    // amounts default to 0.
                    string period = args.Value<string>("period") ?? string.Empty;
                    bool perSqFt = args.Value<bool?>("perSqFt") ?? false;
                    decimal rate = args.Value<decimal?>("rate") ?? 0;
                    decimal sinkingFund = args.Value<decimal?>("sinkingFund") ?? 0;
                    decimal lateFee = args.Value<decimal?>("lateFee") ?? 0;
                    decimal gstPercent = args.Value<decimal?>("gstPercent") ?? 0;
                    JArray heads = args["heads"] as JArray ?? new JArray();
                    List<object> results = new List<object>();
                    // Each head is calculated with the same shared rate set. Nothing here reads or
                    // writes bills; the only write is an audit row keyed by period.
                    foreach (JToken h in heads)
                    {
                        long headId = h.Value<long>("headId");
                        string? flatNo = h.Value<string>("flatNo");
                        decimal area;
                        // Area text is parsed with NumberStyles.Any under the invariant culture,
                        // so "1,050.50" becomes 1050.50. If parsing fails, TryParse leaves area at
                        // 0.
                        decimal.TryParse(h.Value<string>("areaSqFt"), NumberStyles.Any, CultureInfo.InvariantCulture, out area);
                        MaintenanceChargeInput input = new MaintenanceChargeInput
                        {
                            Mode = perSqFt ? MaintenanceCalcMode.PerSqFt : MaintenanceCalcMode.Fixed,
                            AreaSqFt = area,
                            Rate = rate,
                            SinkingFund = sinkingFund,
                            LateFee = lateFee,
                            GstPercent = gstPercent
                        };
                        MaintenanceChargeResult calc = MaintenanceBillingEngine.Calculate(input);
                        results.Add(new { headId, flatNo, calc });
                    }
                    await store.AppendAuditAsync(new AptAuditLog { BranchId = branchId, ActorId = actorId, ActorRole = actorRole, Action = "GENERATE_DUES", Entity = "Maintenance", EntityId = period }).ConfigureAwait(false);
                    // The count equals the number of heads sent, since every head yields one
                    // result.
                    return Tuple.Create(200, (object)new { period = period, count = results.Count, dues = results });
                }

                case "GetArchiveYears":
                {
                    var svc = new ApartmentArchiveService(store);
                    // Lists archived years with a synchronous call on the archive service built
                    // over this store.
                    return Tuple.Create(200, (object)svc.ListArchivedYears());
                }

                case "SearchArchive":
                {
                    int year = args.Value<int>("year");
                    string? q = args.Value<string>("q");
                    var svc = new ApartmentArchiveService(store);
                    // A missing year reads as 0 through Value<int>. The optional query text is
                    // passed on unchanged, and the search is scoped to the branch.
                    var rows = await svc.SearchArchivedVisitorsAsync(year, branchId, q).ConfigureAwait(false);
                    return Tuple.Create(200, (object)rows);
                }

                case "RunArchive":
                {
                    int year = args.Value<int>("year");
                    var svc = new ApartmentArchiveService(store);
                    // Archiving uses the resolved media root and the configured photo retention
                    // days. The audit row is written only after the archive call returns.
                    var summary = await svc.ArchiveYearAsync(year, ApartmentConfigService.ResolveMediaRoot(cfg), cfg.PhotoRetentionDays).ConfigureAwait(false);
                    await store.AppendAuditAsync(new AptAuditLog
                    {
                        BranchId = branchId,
                        ActorId = actorId,
                        ActorRole = actorRole,
                        Action = "ARCHIVE_YEAR",
                        Entity = "Archive",
                        EntityId = year.ToString(CultureInfo.InvariantCulture)
                    }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)summary);
                }

                case "RestoreArchive":
                {
                    int year = args.Value<int>("year");
                    var svc = new ApartmentArchiveService(store);
                    // Returns how many entries the service reports as restored. The audit entity
                    // id is the year written in invariant digits.
                    int restored = await svc.RestoreYearAsync(year).ConfigureAwait(false);
                    await store.AppendAuditAsync(new AptAuditLog
                    {
                        BranchId = branchId,
                        ActorId = actorId,
                        ActorRole = actorRole,
                        Action = "RESTORE_YEAR",
                        Entity = "Archive",
                        EntityId = year.ToString(CultureInfo.InvariantCulture)
                    }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { year, restored });
                }

                case "GetPaymentCaptures":
                {
                    string? fyYear = args.Value<string>("fyYear");
                    string? status = args.Value<string>("status");
                    long? headId = args.Value<long?>("headId");
                    // The optional year, status and head filters go to the store. Residents are
                    // then cut down to their own units.
                    var rows = await store.GetPaymentCapturesAsync(branchId, fyYear, status, headId).ConfigureAwait(false);
                    if (isResidentRole)
                    {
                        rows = rows.Where(r => allowedUnitIds.Contains(r.HeadId)).ToList();
                    }
                    return Tuple.Create(200, (object)rows);
                }

                case "CreatePaymentCapture":
                {
                    // Validation runs in this order: fyYear, capture type, head, resident
                    // ownership, amount, reference requirement, then duplicate reference. Each
                    // check fails with its own message.
                    string fyYear = (args.Value<string>("fyYear") ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(fyYear)) return Tuple.Create(400, (object)new { error = true, message = "fyYear is required for payment capture." });
                    string captureType = (args.Value<string>("captureType") ?? "Receipt").Trim();
                    if (!string.Equals(captureType, "Receipt", StringComparison.OrdinalIgnoreCase) && !string.Equals(captureType, "Payment", StringComparison.OrdinalIgnoreCase))
                    {
                        return Tuple.Create(400, (object)new { error = true, message = "captureType must be Receipt or Payment." });
                    }
                    // Normalizes the type to canonical casing, e.g. "payment" becomes "Payment",
                    // so the resident check below can compare exactly.
                    captureType = string.Equals(captureType, "Payment", StringComparison.OrdinalIgnoreCase) ? "Payment" : "Receipt";
                    long headId = args.Value<long>("headId");
                    if (headId <= 0) return Tuple.Create(400, (object)new { error = true, message = "headId is required." });
                    // Residents may record only receipts, and only for units in their own list;
                    // payments need a non-resident caller.
                    if (isResidentRole && (!allowedUnitIds.Contains(headId) || captureType != "Receipt"))
                    {
                        return Tuple.Create(403, (object)new { error = true, message = "Residents can only capture receipts for their own unit." });
                    }
                    // A missing amount becomes 0 and is refused; only strictly positive amounts
                    // continue.
                    decimal amount = args.Value<decimal?>("amount") ?? 0;
                    if (amount <= 0) return Tuple.Create(400, (object)new { error = true, message = "amount must be greater than zero." });
                    string paymentMode = (args.Value<string>("paymentMode") ?? "UPI").Trim();
                    string referenceNo = (args.Value<string>("referenceNo") ?? string.Empty).Trim();
                    // With RequireReferenceForNonCash on, any mode other than Cash, in any casing,
                    // needs a reference. For example, UPI with a blank reference gives 400, while
                    // Cash with a blank reference passes. The mode itself defaults to UPI.
                    if (cfg.RequireReferenceForNonCash && !string.Equals(paymentMode, "Cash", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(referenceNo))
                    {
                        return Tuple.Create(400, (object)new { error = true, message = "Reference / UTR number is required for " + paymentMode + "." });
                    }
                    // Any supplied reference must be unique within the branch and financial year,
                    // even when it was not required; a clash gives 409.
                    if (!string.IsNullOrEmpty(referenceNo))
                    {
                        bool dupRef = await store.HasDuplicateReferenceAsync(branchId, fyYear, referenceNo).ConfigureAwait(false);
                        if (dupRef) return Tuple.Create(409, (object)new { error = true, message = "Duplicate UTR / reference '" + referenceNo + "' already exists in FY " + fyYear + "." });
                    }
                    // Captures start as Pending and wait for a claim and then posting or
                    // rejection. The amount is rounded to two places away from zero, e.g. 12.345
                    // becomes 12.35. The capture time uses the round-trip format.
                    AptPaymentCapture capture = new AptPaymentCapture
                    {
                        BranchId = branchId,
                        CaptureUid = (args.Value<string>("captureUid") ?? string.Empty).Trim(),
                        FyYear = fyYear,
                        CaptureType = captureType,
                        HeadId = headId,
                        HeadName = (args.Value<string>("headName") ?? string.Empty).Trim(),
                        Period = (args.Value<string>("period") ?? string.Empty).Trim(),
                        Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
                        PaymentMode = paymentMode,
                        ReferenceNo = referenceNo,
                        Notes = (args.Value<string>("notes") ?? string.Empty).Trim(),
                        ProofPhotoPath = (args.Value<string>("proofPhotoPath") ?? string.Empty).Trim(),
                        CapturedBy = actorId,
                        CapturedRole = actorRole,
                        CapturedAtUtc = DateTime.UtcNow.ToString("O"),
                        Status = "Pending"
                    };
                    // The audit row uses the id on the record the store returns from the insert.
                    var saved = await store.InsertPaymentCaptureAsync(capture).ConfigureAwait(false);
                    await store.AppendAuditAsync(new AptAuditLog
                    {
                        BranchId = branchId,
                        ActorId = actorId,
                        ActorRole = actorRole,
                        Action = "CAPTURE_PAYMENT",
                        Entity = "PaymentCapture",
                        EntityId = saved.Id
                    }).ConfigureAwait(false);
                    return Tuple.Create(200, (object)saved);
                }

                case "GetPaymentCaptureById":
                {
                    string? id = args.Value<string>("id");
                    var row = await store.GetPaymentCaptureByIdAsync(branchId, id).ConfigureAwait(false);
                    // This 404 carries a plain-string body, unlike the null bodies of other
                    // lookups.
                    if (row == null) return Tuple.Create(404, (object)"Payment capture not found.");
                    if (isResidentRole && !allowedUnitIds.Contains(row.HeadId)) return Tuple.Create(403, (object)new { error = true, message = "Forbidden" });
                    return Tuple.Create(200, (object)row);
                }

                case "ClaimPaymentCaptureForPosting":
                {
                    string? id = args.Value<string>("id");
                    // A false claim result is reported as the capture already being posted or
                    // processed.
                    bool claimed = await store.TryClaimPaymentCaptureForPostingAsync(branchId, id).ConfigureAwait(false);
                    if (!claimed) return Tuple.Create(400, (object)new { error = true, message = "Capture is already being posted or processed." });
                    return Tuple.Create(200, (object)new { claimed = true });
                }

                case "ReleasePaymentCaptureClaim":
                {
                    string? id = args.Value<string>("id");
                    // The response reports released regardless of what the store found, so
                    // releasing twice still returns 200.
                    await store.ReleasePaymentCapturePostingClaimAsync(branchId, id).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { released = true });
                }

                case "MarkPaymentCapturePosted":
                {
                    string? id = args.Value<string>("id");
                    string fyYear = (args.Value<string>("fyYear") ?? string.Empty).Trim();
                    string voucherNo = (args.Value<string>("voucherNo") ?? string.Empty).Trim();
                    string voucherType = (args.Value<string>("voucherType") ?? string.Empty).Trim();
                    long cashBankHeadId = args.Value<long>("cashBankHeadId");
                    // The store records the voucher number, type, cash or bank head and poster. A
                    // false result means the capture was not found or was already processed.
                    bool ok = await store.MarkPaymentCapturePostedAsync(branchId, id, fyYear, voucherNo, voucherType, cashBankHeadId, actorId).ConfigureAwait(false);
                    if (!ok) return Tuple.Create(400, (object)new { error = true, message = "Capture not found or already processed." });
                    // The audit entity joins year, voucher type and number with colons, e.g. F1,
                    // Receipt and 105 give "F1:Receipt:105".
                    await store.AppendAuditAsync(new AptAuditLog
                    {
                        BranchId = branchId,
                        ActorId = actorId,
                        ActorRole = actorRole,
                        Action = "POST_PAYMENT_VOUCHER",
                        Entity = "PaymentCapture",
                        EntityId = fyYear + ":" + voucherType + ":" + voucherNo
                    }).ConfigureAwait(false);
                    // The capture is read again after posting. Only a Receipt is applied to the
                    // unit's maintenance bills for its period and amount; Payments are not. The
                    // response is this re-read record, which is null if the row is gone.
                    var updated = await store.GetPaymentCaptureByIdAsync(branchId, id).ConfigureAwait(false);
                    if (updated != null && string.Equals(updated.CaptureType, "Receipt", StringComparison.OrdinalIgnoreCase))
                    {
                        await store.ApplyReceiptToBillsAsync(branchId, updated.HeadId, updated.Period, updated.Amount).ConfigureAwait(false);
                    }
                    return Tuple.Create(200, (object)updated);
                }

                case "GetMaintenanceBills":
                {
                    long? headId = args.Value<long?>("headId");
                    string? period = args.Value<string>("period");
                    // Optional head and period filters go to the store, and residents are then
                    // limited to their own units.
                    var bills = await store.GetMaintenanceBillsAsync(branchId, headId, period).ConfigureAwait(false);
                    if (isResidentRole)
                    {
                        bills = bills.Where(b => allowedUnitIds.Contains(b.HeadId)).ToList();
                    }
                    return Tuple.Create(200, (object)bills);
                }

                case "MarkPaymentCaptureRejected":
                {
                    string? id = args.Value<string>("id");
                    string reason = (args.Value<string>("reason") ?? string.Empty).Trim();
                    // The reason is trimmed and may be empty. A false result means the capture was
                    // not found or was already processed; on success, an audit row and the re-read
                    // capture follow.
                    bool ok = await store.MarkPaymentCaptureRejectedAsync(branchId, id, reason, actorId).ConfigureAwait(false);
                    if (!ok) return Tuple.Create(400, (object)new { error = true, message = "Capture not found or already processed." });
                    await store.AppendAuditAsync(new AptAuditLog
                    {
                        BranchId = branchId,
                        ActorId = actorId,
                        ActorRole = actorRole,
                        Action = "REJECT_PAYMENT_CAPTURE",
                        Entity = "PaymentCapture",
                        EntityId = id
                    }).ConfigureAwait(false);
                    var updated = await store.GetPaymentCaptureByIdAsync(branchId, id).ConfigureAwait(false);
                    return Tuple.Create(200, (object)updated);
                }

                case "RunBackup":
                {
                    // The backup goes to the configured folder when one is set, otherwise to
                    // Backup/ApartmentSecurity under the application base directory.
                    string dir = !string.IsNullOrWhiteSpace(cfg.BackupPath)
                        ? cfg.BackupPath.Trim()
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup", "ApartmentSecurity");
                    // The file name carries the configured company key and a UTC timestamp, e.g.
                    // key ABC at 14:05:09 gives a name ending in _140509.db. Each run therefore
                    // writes a new file, and the full path is returned.
                    string dest = Path.Combine(dir, string.Format("apartment_{0}_{1:yyyyMMdd_HHmmss}.db", cfg.CompanyKey, DateTime.UtcNow));
                    await store.BackupToAsync(dest).ConfigureAwait(false);
                    return Tuple.Create(200, (object)new { success = true, backupPath = dest });
                }

                default:
                    // Any unrecognized command, including a null one, gets a 400 that echoes the
                    // command name.
                    return Tuple.Create(400, (object)new { error = true, message = "Unknown Apartment API command: " + command });
            }
        }
    }
}
