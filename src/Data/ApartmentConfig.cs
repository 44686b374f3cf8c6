/*
 * Keeps the society's settings as one JSON file and loads or saves it under a lock. Loading never
 * fails on a missing or unreadable file: it falls back to defaults. Loading and saving both make
 * sure an ECDSA P-256 key pair and an OTP HMAC secret exist, generating them when blank, and Load
 * writes the file back whenever that happened or the file was missing. Also resolves the media
 * folder, with a default under local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ApartmentSecurityPlugin.Data
{
    /// <summary>
    /// Serialized and deserialized whole; any property absent from the JSON keeps the default set
    /// here.
    /// </summary>
    public class ApartmentConfig
    {
        // Business
        public string SocietyName { get; set; } = "Apartment Society";
        public string CompanyKey { get; set; } = "default";
        public decimal DefaultMaintenanceRate { get; set; } = 0m;
        public decimal DefaultSinkingFund { get; set; } = 0m;
        public decimal DefaultLateFee { get; set; } = 0m;
        public decimal DefaultGstPercent { get; set; } = 0m;
        public decimal GstExemptionThreshold { get; set; } = 7500m;
        public long DefaultCashHeadId { get; set; } = 0;
        public long DefaultBankHeadId { get; set; } = 0;
        public long DefaultExpenseHeadId { get; set; } = 0;

        // Security
        public string PublicPortalBaseUrl { get; set; } = "https://pos.portal.example";
        /// <summary>
        /// Base64 key material, left blank here so that EnsureKeys fills it on the first Load or
        /// Save.
        /// </summary>
        public string EcdsaPrivateKeyBase64 { get; set; } = string.Empty;
        public string EcdsaPublicKeyBase64 { get; set; } = string.Empty;
        public string OtpHmacSecretBase64 { get; set; } = string.Empty;

        // Media retention
        public string MediaStorageRoot { get; set; } = string.Empty;
        public int PhotoRetentionDays { get; set; } = 90;

        // Backup
        public string BackupPath { get; set; } = string.Empty;

        // Workflow
        public int WalkInTimeoutSeconds { get; set; } = 120;
        public int OverstayAlertHours { get; set; } = 12;
        public bool EnableWhatsAppAutoSend { get; set; } = false;
        public Dictionary<string, string> UserRoles { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<long> GateLocationIds { get; set; } = new List<long>();

        // Maintenance & Accounting
        public string MaintenanceCalcMode { get; set; } = "Fixed";
        // Replace, or Json.NET adds the saved modes to this default list and the list grows with
        // every save and load.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> AllowedPaymentModes { get; set; } = new List<string> { "Cash", "UPI", "Bank Transfer", "Cheque" };
        public bool RequireReferenceForNonCash { get; set; } = true;
        public bool AutoPostReceiptsToHost { get; set; } = false;
    }

    public class ApartmentConfigService
    {
        private readonly string _configPath;
        /// <summary>
        /// The lock only serializes calls on this instance; it does not coordinate with other
        /// instances or processes that use the same file.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// A blank or null path falls back to a fixed file under the local application data folder.
        /// </summary>
        public ApartmentConfigService(string configPath = null)
        {
            if (!string.IsNullOrWhiteSpace(configPath))
            {
                _configPath = configPath;
            }
            else
            {
                string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                _configPath = Path.Combine(basePath, "InventoryPlus", "ApartmentSecurity", "apartment_config.json");
            }
        }

        /// <summary>
        /// A corrupt or unreadable file is treated like a missing one: defaults are used, and
        /// because fresh defaults have blank keys they are written back, replacing the unreadable
        /// file.
        /// </summary>
        public ApartmentConfig Load()
        {
            lock (_sync)
            {
                ApartmentConfig cfg = null;
                if (File.Exists(_configPath))
                {
                    try
                    {
                        string raw = File.ReadAllText(_configPath);
                        cfg = JsonConvert.DeserializeObject<ApartmentConfig>(raw);
                    }
                    catch
                    {
                        cfg = null;
                    }
                }
                if (cfg == null)
                {
                    cfg = new ApartmentConfig();
                }
                // EnsureKeys is evaluated first, so keys are generated even when the file already
                // exists; the save then follows if keys changed or there was no file.
                if (EnsureKeys(cfg) || !File.Exists(_configPath))
                {
                    SaveInternal(cfg);
                }
                return cfg;
            }
        }

        /// <summary>
        /// Fills in missing keys before writing, so a saved file never lacks them.
        /// </summary>
        public void Save(ApartmentConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            lock (_sync)
            {
                EnsureKeys(cfg);
                SaveInternal(cfg);
            }
        }

        /// <summary>
        /// A null config or blank MediaStorageRoot gives a fixed "media" folder under local
        /// application data; a set value is only trimmed.
        /// </summary>
        public static string ResolveMediaRoot(ApartmentConfig cfg)
        {
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.MediaStorageRoot))
            {
                return cfg.MediaStorageRoot.Trim();
            }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InventoryPlus", "ApartmentSecurity", "media");
        }

        /// <summary>
        /// Creates the folder when needed and overwrites the whole file with indented JSON.
        /// </summary>
        private void SaveInternal(ApartmentConfig cfg)
        {
            string dir = Path.GetDirectoryName(_configPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_configPath, JsonConvert.SerializeObject(cfg, Formatting.Indented));
        }

        /// <summary>
        /// If either half of the key pair is blank, both are regenerated so the private and public
        /// keys always belong together. Returns true when anything was generated, which callers use
        /// to decide on saving.
        /// </summary>
        private static bool EnsureKeys(ApartmentConfig cfg)
        {
            bool changed = false;
            if (string.IsNullOrWhiteSpace(cfg.EcdsaPrivateKeyBase64) || string.IsNullOrWhiteSpace(cfg.EcdsaPublicKeyBase64))
            {
                // Generate P-256 key pair via ECDsa
                using (var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    // Passing true includes the private scalar D, which is needed for the private
                    // key string.
                    var p = ec.ExportParameters(true);
                    // The public key is stored as a 65-byte uncompressed point: a 0x04 prefix,
                    // then 32-byte X, then 32-byte Y.
                    byte[] publicPoint = new byte[65];
                    publicPoint[0] = 0x04;
                    Buffer.BlockCopy(Pad32(p.Q.X), 0, publicPoint, 1, 32);
                    Buffer.BlockCopy(Pad32(p.Q.Y), 0, publicPoint, 33, 32);
                    cfg.EcdsaPublicKeyBase64 = Convert.ToBase64String(publicPoint);
                    cfg.EcdsaPrivateKeyBase64 = Convert.ToBase64String(Pad32(p.D));
                    changed = true;
                }
            }
            if (string.IsNullOrWhiteSpace(cfg.OtpHmacSecretBase64))
            {
                // 32 random bytes from the cryptographic generator become the OTP secret.
                byte[] secret = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(secret);
                }
                cfg.OtpHmacSecretBase64 = Convert.ToBase64String(secret);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Forces a value to exactly 32 bytes: shorter input is left-padded with zeros (a 31-byte X
        /// gains one leading zero byte), null gives 32 zero bytes, and longer input keeps only its
        /// last 32 bytes.
        /// </summary>
        private static byte[] Pad32(byte[] src)
        {
            if (src != null && src.Length == 32) return src;
            byte[] dst = new byte[32];
            if (src == null) return dst;
            int offset = Math.Max(0, 32 - src.Length);
            int copy = Math.Min(32, src.Length);
            Buffer.BlockCopy(src, src.Length - copy, dst, offset, copy);
            return dst;
        }
    }
}
