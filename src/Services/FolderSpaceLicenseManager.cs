namespace FolderSpaceDetective.Services;

public enum LicenseEdition
{
    Trial,
    Free,
    Pro
}

public sealed record LicenseStatus(LicenseEdition Edition, bool NeedsOnlineValidation, int TrialDaysLeft, string Message);

public sealed class FolderSpaceLicenseManager
{
    public FolderSpaceLicenseManager(string? directory = null) { }
    public LicenseStatus CurrentStatus => throw new NotImplementedException();
    public bool HasProFeatures => throw new NotImplementedException();
    public void RecordAppUse() => throw new NotImplementedException();
    public Task<LicenseStatus> ValidateOnlineAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
