using System.Globalization;
using System.Text.Json;
using VelreVan.Api;
using Garvora.Voip;

namespace VelreVan.Device;

/// <summary>
/// The guided-call relay grant source: obtains a short-lived SSAW grant for
/// the signed-in device account.
/// A grant is only ever built WSS with a known cloud — any response without
/// that shape is "no grant", never a silent ws:// fallback.
/// </summary>
public sealed class DeviceRelayGrants : IRelayGrantSource
{
    private readonly PhoneApi _api;
    private readonly Func<PhoneDeviceAccount?> _account;
    private readonly Action<string>? _log;

    public DeviceRelayGrants(PhoneApi api, Func<PhoneDeviceAccount?> account, Action<string>? log = null)
    {
        _api = api;
        _account = account;
        _log = log;
    }

    public async Task<RelayGrantResult> RelayGrantAsync(CancellationToken ct = default)
    {
        var acc = _account();
        if (acc == null) return RelayGrantResult.Fail(RelayGrantFailure.Unauthorized());

        try
        {
            var resp = await _api.RelayGrantAsync(acc.OwnerId, acc.LocationId, acc.DeviceId, ct).ConfigureAwait(false);
            // Any response that Grant rejects, including a successful one, becomes "bad_response"
            // rather than an exception.
            if (Grant(resp) is { } grant) return RelayGrantResult.Ok(grant);
            // A success response without a usable grant is logged so the
            // drift stays observable.
            _log?.Invoke($"релей: непонятный ответ relay-grant {resp}");
            return RelayGrantResult.Fail(RelayGrantFailure.Unavailable("bad_response"));
        }
        catch (PhoneApiException e)
        {
            var failure = Failure(e);
            _log?.Invoke($"релей: допуск не выдан — {failure}");
            return RelayGrantResult.Fail(failure);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return RelayGrantResult.Fail(RelayGrantFailure.Unavailable("cancelled"));
        }
    }

    public static RelayGrant? Grant(PhoneRelayGrant? r)
    {
        if (r == null || string.IsNullOrWhiteSpace(r.Grant)) return null;
        if (r.Url is not { } url || !url.StartsWith("wss://", StringComparison.Ordinal) || !Uri.TryCreate(url, UriKind.Absolute, out _)) return null;
        // Only these two cloud names are accepted; any other value, including null, means no
        // grant.
        if (r.Cloud is not ("aws" or "yc")) return null;
        if (!DateTimeOffset.TryParse(r.ExpiresAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expires)) return null;
        return new RelayGrant(r.Grant, url, expires, r.Cloud);
    }

    public static RelayGrantFailure Failure(PhoneApiException e)
    {
        // An offline failure is checked before the status, so it is reported as unavailable
        // whatever status the exception carries.
        if (e.Offline) return RelayGrantFailure.Unavailable("offline");
        return e.Status switch
        {
            401 => RelayGrantFailure.Unauthorized(),
            // A backend predating the endpoint answers 404 with no body: the
            // capability is missing, not the client.
            404 when e.NotDeployed => RelayGrantFailure.Refused("feature_missing"),
            404 => RelayGrantFailure.Unauthorized(),
            403 or 409 => RelayGrantFailure.Refused(Reason(e)),
            _ => RelayGrantFailure.Unavailable(e.Code is { Length: > 0 } code ? code : $"http_{e.Status}"),
        };
    }

    static string Reason(PhoneApiException e)
    {
        // The body's reason is preferred only when it is a non-empty string; otherwise the error
        // code or "http_<status>" is used, so the reason is never empty.
        if (e.Body is { ValueKind: JsonValueKind.Object } b
            && b.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
            && r.GetString() is { Length: > 0 } reason)
            return reason;
        return e.Code is { Length: > 0 } code ? code : $"http_{e.Status}";
    }
}
