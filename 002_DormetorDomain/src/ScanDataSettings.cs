/*
 * Stores one store's Scan Data setup as an immutable record: identifiers, address block, provider
 * name, SFTP host and user, an AOT reporting switch and an optional loyalty promotion code. The
 * explicit constructor copies each argument into an init-only property. A with-expression can
 * later replace single fields, while equality stays value-based over all thirteen properties.
 */
namespace Dormetor.Domain
{
    /// <summary>
    /// Per-store Scan Data setup record (RetailControlNumber plus the store address
    /// block, provider name, SFTP delivery settings).
    /// </summary>
    public sealed record ScanDataSettings
    {
        /// <summary>
        /// Arguments are stored as given, with no null or blank checks. Only LoyaltyPromotionCode
        /// may be omitted.
        /// </summary>
        public ScanDataSettings(
            string RetailControlNumber,
            string StoreNumber,
            string StoreName,
            string StoreAddress,
            string StoreCity,
            string StoreState,
            string StoreZip4,
            string StoreTelephone,
            string ProviderName,
            string SftpHost,
            string SftpUsername,
            bool ReportAotScanData,
            string? LoyaltyPromotionCode = null)
        {
            // The this. prefix is required because each parameter has the same name as its
            // property.
            this.RetailControlNumber = RetailControlNumber;
            this.StoreNumber = StoreNumber;
            this.StoreName = StoreName;
            this.StoreAddress = StoreAddress;
            this.StoreCity = StoreCity;
            this.StoreState = StoreState;
            this.StoreZip4 = StoreZip4;
            this.StoreTelephone = StoreTelephone;
            this.ProviderName = ProviderName;
            this.SftpHost = SftpHost;
            this.SftpUsername = SftpUsername;
            this.ReportAotScanData = ReportAotScanData;
            this.LoyaltyPromotionCode = LoyaltyPromotionCode;
        }

        public string RetailControlNumber { get; init; }

        public string StoreNumber { get; init; }

        public string StoreName { get; init; }

        public string StoreAddress { get; init; }

        public string StoreCity { get; init; }

        public string StoreState { get; init; }

        public string StoreZip4 { get; init; }

        public string StoreTelephone { get; init; }

        public string ProviderName { get; init; }

        public string SftpHost { get; init; }

        public string SftpUsername { get; init; }

        public bool ReportAotScanData { get; init; }

        /// <summary>
        /// Null when omitted; the only member declared nullable.
        /// </summary>
        public string? LoyaltyPromotionCode { get; init; }
    }
}
