using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>A staff operator's one endpoint. kind = "account" (on the
/// business number), "mobile" or "callback" (a DIFFERENT number — where the
/// link outbound leg dials out).</summary>
public sealed record PbxStaffConn(string Id, string Kind, bool Enabled, string Label, string? Platform, string? Number)
{
    /// <summary>
    /// This is an exact, case-sensitive match, so any other spelling of the kind does not count as
    /// a seat when PaidOnly is worked out.
    /// </summary>
    public bool IsAccount => Kind == "account";
}

/// <summary>
/// One operator as the business admin sees it. MIGRATED operators have
/// <see cref="Connections"/> — account/mobile/callback, any count. The rest
/// are LEGACY PBX rows (kind account/external, fixed per operator).
/// </summary>
public sealed record PbxStaffOp(
    string Id,
    string? Extension,
    string? Name,
    string? StaffSub,
    bool Enabled,
    string Kind,
    string? ExternalNumber,
    string? CallTranslate  = null,
    string? TranslateLang  = null,
    IReadOnlyList<PbxStaffConn>? Connections = null,
    bool Migrated = false)
{
    /// <summary>
    /// A name that is empty or only whitespace counts as missing, so the extension is shown
    /// instead.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Extension! : Name!;

    /// <summary>Where incoming legs are delivered: the enabled connections of
    /// a migrated operator, otherwise the legacy row's single seat or external
    /// number.</summary>
    public int Phones => Migrated
        ? Connections.Count(c => c.Enabled)
        : Kind == "external" ? (string.IsNullOrEmpty(ExternalNumber) ? 0 : 1) : 1;

    /// <summary>Tarrif-priced service: no full SIP seat exists or may be
    /// invented for it — staff are the destination numbers themselves. Any
    /// account connection means there IS a seat worth removing.</summary>
    public bool PaidOnly => Migrated
        ? Connections.Where(c => c.Enabled).All(c => !c.IsAccount) && Phones > 0
        : Kind == "external";
}

/// <summary>Staff operations over the MANAGE lane.</summary>
public static class PbxStaffApi
{
    /// <summary>connected + the device's own encrypted heartbeat, per operator
    /// (operators.deviceHealth).</summary>
    public static async Task<IReadOnlyList<PbxDeviceHealth>> DeviceHealthAsync(
        this PbxManageApi api, PbxScope scope, CancellationToken ct = default)
        => PbxStaffModel.Health(await api
            .SendAsync("operators.deviceHealth", scope, null, null, null,
                ct: ct).ConfigureAwait(false));

    /// <summary>Every device's registration history + current leg
    /// (operators.regStability) — "registered at what points in time".</summary>
    public static async Task<IReadOnlyList<PbxRegDevice>> RegistrationsAsync(
        this PbxManageApi api, PbxScope scope, CancellationToken ct = default)
        => PbxStaffModel.Registrations(await api
            .SendAsync("operators.regStability", scope, null, null, null,
                ct: ct).ConfigureAwait(false));

    /// <summary>Is this staff sub registered for translate mode? Decides
    /// whether the app should register at all — a plain staff seat must NOT be
    /// silently promoted to a translate listener just by logging in. The server
    /// reads the flag from its own user record, so this is not client trust.</summary>
    public static Task<System.Text.Json.JsonElement> TranslateAccessAsync(
        this PbxManageApi api, PbxScope scope, string staffSub, CancellationToken ct = default)
        => api.SendAsync("translateAccess.get", scope, null,
            new Dictionary<string, string> { ["sub"] = staffSub },
            null, ct: ct);

    /// <summary>Create; the provisioning payload (with the initial password and
    /// the ENDPOINT coordinates) comes back exactly once, and the password is
    /// pulled out so it doesn't survive in the element.</summary>
    public static async Task<PbxAddedOperator> AddOperatorAsync(
        this PbxManageApi api, PbxScope scope, JsonObject body, CancellationToken ct = default)
    {
        var env = await api.SendAsync("operators.add", scope, body, ct: ct)
            .ConfigureAwait(false);
        // The provisioning fields below are read from otp.Rest, not from env; only otp.Password
        // carries the initial password.
        var otp = api.TakeOneTime(env)!;
        var rest = otp.Rest;
        // The operator object is optional in the reply. Without it the result carries a null
        // operator, and callers must handle that.
        var op = PhoneJson.Obj(rest, "operator") is { } o ? PbxStaffModel.ParseOp(o) : null;
        // When the payload has no registrarHost, both the registrar host and the SIP domain take
        // sipDomain's value. Port and transport pass through as read, so they may be absent.
        return new PbxAddedOperator(op, otp.Password,
            PhoneJson.Str(rest, "sipUsername"),
            PhoneJson.Str(rest, "registrarHost") ?? PhoneJson.Str(rest, "sipDomain"),
            PhoneJson.Str(rest, "sipDomain"),
            PhoneJson.Int(rest, "port"),
            PhoneJson.Str(rest, "transport"));
    }

    /// <summary>Rotate this operator's password. The OTP is cloned out by
    /// <see cref="PbxManageApi.ResetOperatorAsync"/> BEFORE the envelope
    /// leaves them, so nothing downstream holds the live secret.</summary>
    public static async Task<PbxAddedOperator> ResetCredentialsAsync(
        this PbxManageApi api, PbxScope scope, string operatorId, CancellationToken ct = default)
    {
        var otp = await api.ResetOperatorAsync(scope, operatorId, ct).ConfigureAwait(false);
        var rest = otp.Rest;
        // This is the same optional-operator rule as in AddOperatorAsync: no "operator" object
        // means a null operator in the result.
        var op = PhoneJson.Obj(rest, "operator") is { } o ? PbxStaffModel.ParseOp(o) : null;
        // Provisioning coordinates the SAME way operators.add reads them.
        return new PbxAddedOperator(op, otp.Password,
            PhoneJson.Str(rest, "sipUsername"),
            PhoneJson.Str(rest, "registrarHost") ?? PhoneJson.Str(rest, "sipDomain"),
            PhoneJson.Str(rest, "sipDomain"),
            PhoneJson.Int(rest, "port"),
            PhoneJson.Str(rest, "transport"));
    }

    /// <summary>`fields` carries the changeset (displayName, email,
    /// phonePbxAccess, phonePbxUserAccess, avatarUrl); the operator id is
    /// added to it before sending.</summary>
    public static Task<System.Text.Json.JsonElement> UpdateOperatorAsync(
        this PbxManageApi api, PbxScope scope, string operatorId, JsonObject fields,
        CancellationToken ct = default)
    {
        // This writes into the caller's object, so the caller's fields keep operatorId afterwards,
        // and any operatorId already in there is overwritten. Build a fresh changeset per call
        // when updating several operators.
        fields["operatorId"] = operatorId;
        return api.SendAsync("operators.update", scope, fields, ct: ct);
    }

    /// <summary>Rename the extension in one server call (operators.rename).</summary>
    public static Task<System.Text.Json.JsonElement> RenameOperatorAsync(
        this PbxManageApi api, PbxScope scope, string operatorId, string extension,
        CancellationToken ct = default)
        => api.SendAsync("operators.rename", scope, new JsonObject
        {
            ["operatorId"] = operatorId,
            ["extension"] = extension,
        }, ct: ct);

    /// <summary>Retire an operator PERMANENTLY — the operator row leaves the
    /// roster (a one-way door, unlike disable).</summary>
    public static Task<System.Text.Json.JsonElement> RevokeOperatorAsync(
        this PbxManageApi api, PbxScope scope, string operatorId,
        CancellationToken ct = default)
        => api.SendAsync("operators.revoke", scope, new JsonObject
        {
            ["operatorId"] = operatorId,
        }, ct: ct);

    /// <summary>Per-operator ringing toggle: connectionId selects WHICH of the
    /// operator's connections to switch (account, mobile, or one of N callback
    /// numbers).</summary>
    public static Task<System.Text.Json.JsonElement> SetPhoneRingsAsync(
        this PbxManageApi api, PbxScope scope, string operatorId, string connectionId,
        bool enabled, CancellationToken ct = default)
        => api.SendAsync("operators.connectionsApply", scope,
            PbxStaffModel.RingToggleBody(operatorId, connectionId, enabled),
            ct: ct);

    /// <summary>Email invite (setup.invitations). `operatorId` attaches the
    /// invitation to an EXISTING operator (the roster invite flow) instead of
    /// letting the server mint a new user.</summary>
    public static Task<System.Text.Json.JsonElement> InviteAsync(
        this PbxManageApi api, PbxScope scope, string email, string displayName,
        string? operatorId, string? idempotencyKey, CancellationToken ct = default)
    {
        // Both values are trimmed so stray input whitespace never reaches the server. A null email
        // or display name throws here, before any call is sent.
        var body = new JsonObject { ["email"] = email.Trim(), ["displayName"] = displayName.Trim() };
        // An empty string is treated like null and the key is left out, so the server mints a new
        // user instead of attaching the invite to an existing operator.
        if (!string.IsNullOrEmpty(operatorId)) body["operatorId"] = operatorId;
        return api.SendAsync("setup.invitations", scope, body,
            idempotencyKey: idempotencyKey, ct: ct);
    }
}
