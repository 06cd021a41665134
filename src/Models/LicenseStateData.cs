/*
 * Mutable holder for trial and license timestamps, key, instance and store identifiers. The
 * nullable fields stay null until they are set.
 */
namespace FolderSpaceDetective.Models
{
    public sealed class LicenseStateData
    {
        public DateTime TrialStartedUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string? LicenseKey { get; set; }
        public string? InstanceId { get; set; }
        public DateTime? LastValidatedUtc { get; set; }
        public string? CustomerEmail { get; set; }
        public long? LicenseStoreId { get; set; }
        public long? LicenseProductId { get; set; }
        public long? LicenseVariantId { get; set; }
    }
}
