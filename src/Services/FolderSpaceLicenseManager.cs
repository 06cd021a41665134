using System.Net.Http;
using System.Text.Json;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public enum LicenseEdition
{
    Trial,
    Free,
    Pro
}

public sealed record LicenseStatus(LicenseEdition Edition, bool NeedsOnlineValidation, int TrialDaysLeft, string Message);

/// <summary>
/// Keeps the trial and licence state in license.json beside the other data files. The trial
/// starts on first use; a stored key gives Pro only while the licence server last confirmed it
/// within ValidationIntervalDays, or within OfflineGraceDays when the server cannot be reached.
/// </summary>
public sealed class FolderSpaceLicenseManager
{
    public const string ServerUrlVariable = "FSD_LICENSE_SERVER_URL";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly object _gate = new();
    private readonly string _path;
    private readonly string _serverUrl;
    private readonly LicenseStateData _state;

    /// <summary>
    /// serverUrl defaults to FSD_LICENSE_SERVER_URL, then CommercialConfig.LicenseServerUrl.
    /// </summary>
    public FolderSpaceLicenseManager(string? directory = null, string? serverUrl = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderSpaceDetective");
        _path = Path.Combine(directory, "license.json");
        _serverUrl = (serverUrl is { Length: > 0 } ? serverUrl
            : Environment.GetEnvironmentVariable(ServerUrlVariable) is { Length: > 0 } configured ? configured
            : CommercialConfig.LicenseServerUrl).TrimEnd('/');
        if (File.Exists(_path))
        {
            // An unreadable file counts as a trial that began long ago, never as a new one.
            try { _state = JsonSerializer.Deserialize<LicenseStateData>(File.ReadAllText(_path)) ?? new(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _state = new(); }
        }
        else
        {
            var now = DateTime.UtcNow;
            _state = new LicenseStateData { TrialStartedUtc = now, LastSeenUtc = now };
            Save();
        }
    }

    public LicenseStatus CurrentStatus
    {
        get { lock (_gate) return Evaluate(null); }
    }

    public bool HasProFeatures => CurrentStatus.Edition != LicenseEdition.Free;

    public void RecordAppUse()
    {
        lock (_gate)
        {
            _state.LastSeenUtc = EffectiveNow();
            Save();
        }
    }

    /// <summary>
    /// Asks the licence server about the stored key. A refusal ends Pro; an unreachable server
    /// leaves the state as it is, so the offline grace period applies.
    /// </summary>
    public async Task<LicenseStatus> ValidateOnlineAsync(CancellationToken cancellationToken = default)
    {
        string? key, instance;
        lock (_gate) { key = _state.LicenseKey; instance = _state.InstanceId; }
        if (string.IsNullOrWhiteSpace(key))
            return CurrentStatus;

        var form = new Dictionary<string, string> { ["license_key"] = key };
        if (!string.IsNullOrWhiteSpace(instance)) form["instance_id"] = instance;
        JsonElement answer;
        try
        {
            using var response = await Http.PostAsync(_serverUrl + "/v1/licenses/validate", new FormUrlEncodedContent(form), cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);
            answer = document.RootElement.Clone();
            if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("valid", out _))
                throw new JsonException($"Unexpected answer (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or UriFormatException or InvalidOperationException or TaskCanceledException &&
                                   !cancellationToken.IsCancellationRequested)
        {
            lock (_gate) return Evaluate("The licence server could not be reached: " + ex.Message);
        }

        lock (_gate)
        {
            if (!IsAcceptedForThisProduct(answer, out var refusal))
            {
                _state.LastValidatedUtc = null;
                _state.LicenseStoreId = _state.LicenseProductId = _state.LicenseVariantId = null;
                Save();
                return Evaluate("The licence server refused the stored key: " + refusal);
            }
            var meta = answer.GetProperty("meta");
            var now = EffectiveNow();
            _state.LastSeenUtc = now;
            _state.LastValidatedUtc = now;
            _state.LicenseStoreId = CommercialConfig.StoreId;
            _state.LicenseProductId = CommercialConfig.ProductId;
            _state.LicenseVariantId = CommercialConfig.VariantId;
            if (meta.TryGetProperty("customer_email", out var email) && email.ValueKind == JsonValueKind.String)
                _state.CustomerEmail = email.GetString();
            Save();
            return Evaluate(null);
        }
    }

    /// <summary>
    /// A key counts only when the server says it is valid for this store, product and variant.
    /// </summary>
    private static bool IsAcceptedForThisProduct(JsonElement answer, out string refusal)
    {
        refusal = answer.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String ? error.GetString() ?? "" : "the key is not valid.";
        if (answer.GetProperty("valid").ValueKind != JsonValueKind.True)
            return false;
        refusal = "the key belongs to another product.";
        return answer.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object &&
               IdEquals(meta, "store_id", CommercialConfig.StoreId) &&
               IdEquals(meta, "product_id", CommercialConfig.ProductId) &&
               IdEquals(meta, "variant_id", CommercialConfig.VariantId);
    }

    private static bool IdEquals(JsonElement meta, string name, long expected) =>
        meta.TryGetProperty(name, out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var value) && value == expected;

    /// <summary>
    /// Time never runs backwards below the last recorded use, so turning the clock back does not
    /// lengthen the trial or the validation periods.
    /// </summary>
    private DateTime EffectiveNow() => DateTime.UtcNow > _state.LastSeenUtc ? DateTime.UtcNow : _state.LastSeenUtc;

    /// <summary>
    /// Periods are counted in whole elapsed days. A stamp later than now only comes from an edited
    /// file and counts as expired; a trial start more than a day ahead of the real clock too.
    /// </summary>
    private LicenseStatus Evaluate(string? message)
    {
        var now = EffectiveNow();
        var latest = DateTime.UtcNow.AddDays(1) < now ? DateTime.UtcNow.AddDays(1) : now;
        int trialDaysLeft = _state.TrialStartedUtc > latest ? 0
            : Math.Clamp(CommercialConfig.TrialLengthDays - (int)(now - _state.TrialStartedUtc).TotalDays, 0, CommercialConfig.TrialLengthDays);
        bool hasKey = !string.IsNullOrWhiteSpace(_state.LicenseKey);
        int? validatedDaysAgo = _state.LastValidatedUtc is { } validated && validated <= now &&
            _state.LicenseStoreId == CommercialConfig.StoreId && _state.LicenseProductId == CommercialConfig.ProductId &&
            _state.LicenseVariantId == CommercialConfig.VariantId
            ? (int)(now - validated).TotalDays : null;
        bool needsValidation = hasKey && (validatedDaysAgo is null || validatedDaysAgo >= CommercialConfig.ValidationIntervalDays);

        if (hasKey && validatedDaysAgo < CommercialConfig.OfflineGraceDays)
            return new(LicenseEdition.Pro, needsValidation, trialDaysLeft, message ??
                (needsValidation ? "Pro licence; an online check of the licence is due." : "Pro licence" + (_state.CustomerEmail is { Length: > 0 } mail ? " for " + mail + "." : ".")));
        if (trialDaysLeft > 0)
            return new(LicenseEdition.Trial, needsValidation, trialDaysLeft, message ??
                $"Trial: {trialDaysLeft} day{(trialDaysLeft == 1 ? "" : "s")} of Pro features left.");
        return new(LicenseEdition.Free, needsValidation, 0, message ??
            "The trial has ended. Pro features need a licence key.");
    }

    private void Save()
    {
        try
        {
            JsonFile.Write(_path, _state, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The state stays in memory for this run.
        }
    }
}
