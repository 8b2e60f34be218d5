using System.Text.Json;

namespace VelreVan.Api;

/// <summary>
/// An HTTP or transport error that the typed client turns into something
/// diagnosable instead of a bare status line. Carries the server error code and
/// message when the api spoke its envelope ("no silent failure").
/// </summary>
public sealed class PhoneApiException : IOException
{
    public PhoneApiException(int status, string code, string message,
        JsonElement? body = null) : base(message)
    {
        Status = status;
        Code = code;
        Body = body;
    }

    public int Status { get; }
    public string Code { get; }
    public JsonElement? Body { get; }

    // Status 0 is the client's own constant for "no parseable HTTP status" — the transport never reached the server at all. A 404 is distinguished from that routing miss in the two checks below.
    public bool Offline => Status == 0;
    /// <summary>
    /// The pattern applies to Code only. A 404 with some other code means the route exists but
    /// refused, so it does not count as not deployed.
    /// </summary>
    public bool NotDeployed => Status == 404 && Code is "" or "not_found";

    // A route resolved, so this is not a routing miss: HTTP 409 + `executor_feature_required`
    // means the PBX is older than this client and lacks a feature the core needs. Distinct from `NotDeployed`
    // on purpose: that means the endpoint itself is absent; this means it ran and refused.
    public bool PbxFeatureMissing => Status == 409 && Code == "executor_feature_required";

    /// <summary>
    /// Builds the diagnosable form of one failed request: prefers the server's
    /// <c>{ "error": { "code", "message" } }</c> envelope, then a top-level
    /// message, and finally <c>HTTP {status}</c> when the body was empty.
    ///
    /// A non-JSON error body (an HTML page from a proxy or load balancer, a
    /// plain-text 5xx) is parsed inside its own guard and falls back to "not a JSON
    /// envelope" the same way a structurally empty one does, so the caller still
    /// gets a diagnosable IOException.
    /// </summary>
    public static PhoneApiException From(int status, string text)
    {
        JsonElement? root = null;
        try
        {
            // Blank or whitespace text skips parsing and leaves root null. Clone gives an element
            // that does not depend on the parsed document staying alive.
            if (!string.IsNullOrWhiteSpace(text)) root = JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException) { /* not a JSON envelope: diagnose from the HTTP status alone, below */ }
        // A JSON array, string or number root is not an envelope. default has ValueKind Undefined,
        // so it takes the same path as unparseable text.
        var doc = root is { ValueKind: JsonValueKind.Object } o ? o : default;
        var code = "";
        if (doc.ValueKind == JsonValueKind.Object)
        {
            var err = PhoneJson.Obj(doc, "error");
            // Lookup order is error.code, then error as a plain string, then a top-level code. A
            // missing code ends up as "".
            code = (err is { } e ? PhoneJson.Str(e, "code") : null)
                ?? PhoneJson.Str(doc, "error") ?? PhoneJson.Str(doc, "code") ?? "";
        }
        var message = doc.ValueKind == JsonValueKind.Object
            ? ((PhoneJson.Obj(doc, "error") is { } em ? PhoneJson.Str(em, "message") : null) ?? PhoneJson.Str(doc, "message"))
            : null;
        // Example: a 502 with an empty body gives the message "HTTP 502", and {"error":"busy"}
        // gives "busy". Body keeps any parsed root, including a non-object one.
        return new PhoneApiException(status, code, message ?? (code.Length > 0 ? code : $"HTTP {status}"), root);
    }
}
