/*
 * Holds a license record that is read from and written to JSON under fixed camelCase property
 * names, and derives display labels, an expiry time and a revalidation time from its string
 * fields. CanonicalMessage joins the fields with "|" in a fixed order, so changing that order or
 * any field's formatting changes the resulting string.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

#nullable enable
namespace DiskClaimerExplorer
{
    internal sealed class LicenseInfo
    {
        [JsonPropertyName("app")]
        public string App { get; set; } = "";

        [JsonPropertyName("key")]
        public string Key { get; set; } = "";

        [JsonPropertyName("machineId")]
        public string MachineId { get; set; } = "";

        [JsonPropertyName("tier")]
        public string Tier { get; set; } = "";

        [JsonPropertyName("seats")]
        public int Seats { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; } = "";

        [JsonPropertyName("company")]
        public string Company { get; set; } = "";

        [JsonPropertyName("issuedAt")]
        public string IssuedAt { get; set; } = "";

        [JsonPropertyName("updatesUntil")]
        public string UpdatesUntil { get; set; } = "";

        [JsonPropertyName("expiresAt")]
        public string ExpiresAt { get; set; } = "never";

        public string SeatsLabel => Seats == 1 ? "1 seat" : $"{Seats} seats";

        public string TierLabel
        {
            get
            {
                // Tier is trimmed and lowercased so " Small " matches "small"; a null Tier
                // switches on null and falls to default, which returns "Organization".
                switch (Tier?.Trim().ToLowerInvariant())
                {
                    case "small":
                        return "Small Organization (1–10 seats)";
                    case "medium":
                        return "Medium-sized Organization (11–50 seats)";
                    case "volume":
                    case "enterprise":
                    case "large":
                        return "Large Organization (over 50 seats)";
                    case "personal":
                        return "Personal";
                    default:
                        return string.IsNullOrEmpty(Tier) ? "Organization" : Tier;
                }
            }
        }

        public string KeyTail
        {
            get
            {
                if (string.IsNullOrEmpty(Key)) return "";
                int lastDash = Key.LastIndexOf('-');
                // Returns the text after the last dash, e.g. "AB-CD-1234" gives "1234"; with no
                // dash, or a trailing dash as in "AB-", the whole key is returned.
                return lastDash < 0 || lastDash >= Key.Length - 1 ? Key : Key.Substring(lastDash + 1);
            }
        }

        /// <summary>
        /// An empty ExpiresAt counts as never expiring, the same as "never" in any letter case.
        /// </summary>
        public bool IsPerpetual =>
            string.IsNullOrEmpty(ExpiresAt) ||
            ExpiresAt.Equals("never", StringComparison.OrdinalIgnoreCase);

        public DateTime ExpiresAtUtc
        {
            get
            {
                if (IsPerpetual) return DateTime.MaxValue;
                // An unparseable date is treated like no expiry and yields DateTime.MaxValue; a
                // parsed time without an offset is read as UTC.
                if (!DateTime.TryParse(ExpiresAt, null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out DateTime parsed))
                    return DateTime.MaxValue;

                return parsed;
            }
        }

        public DateTime RevalidateByUtc
        {
            get
            {
                // Revalidation is due 30 days after issue; if IssuedAt does not parse, the
                // deadline is 30 days from the current time, so it moves forward on each read.
                if (DateTime.TryParse(IssuedAt, null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out DateTime issuedAt))
                    return issuedAt.AddDays(30);

                return DateTime.UtcNow.AddDays(30);
            }
        }

        public string CanonicalMessage()
        {
            // An empty ExpiresAt is written as "never", so empty and "never" give the same
            // message; Seats is formatted with the invariant culture so the text does not vary
            // with locale.
            string expires = IsPerpetual ? "never" : ExpiresAt;
            return string.Join("|",
                App,
                Key,
                MachineId,
                Tier,
                Seats.ToString(CultureInfo.InvariantCulture),
                Email,
                Company,
                IssuedAt,
                UpdatesUntil,
                expires);
        }
    }
}
