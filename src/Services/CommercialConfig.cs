namespace FolderSpaceDetective.Services;

/// <summary>
/// Compile-time commercial identity for the Pro rollout.
/// All commercial edits for a byte-identical release belong in this file.
/// </summary>
public static class CommercialConfig
{
    public const long StoreId = 0L;

    public const long ProductId = 0L;
    public const long VariantId = 0L;

    public const string CheckoutUrl =
        "https://shop.example/checkout/buy/00000000-0000-0000-0000-000000000000";

    // Base address of the licence server's validate call. The environment variable
    // FSD_LICENSE_SERVER_URL points it elsewhere, e.g. at the stand-in in stubs/LicenseServer.
    public const string LicenseServerUrl = "https://shop.example";

    // Flip before rebuilding+re-signing the pinned Production binary.
    // Bundles are not interchangeable between test and live payment modes.
    public const bool IsTestMode = false;

    /// <summary>
    /// All three periods are counted in whole days.
    /// </summary>
    public const int TrialLengthDays = 14;
    public const int ValidationIntervalDays = 7;
    public const int OfflineGraceDays = 30;

    /// <summary>
    /// This is a property rather than a const, and the shown getter always returns false.
    /// </summary>
    public static bool IsInternalBuild
    {
        get => false;
    }
}
