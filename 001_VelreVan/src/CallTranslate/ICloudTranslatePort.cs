using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.CallTranslate;

/// <summary>
/// The cloud translation runtime for a call, without any UI.
/// </summary>
public interface ICloudTranslatePort
{
    /// <summary>Starts translating the call with the given pair.</summary>
    Task<string?> StartAsync(string callId, string myLang, string peerLang);
    void Stop();
    /// <summary>
    /// setMy and setPeer choose which of the two languages take effect.
    /// </summary>
    void SetLang(string myLang, string peerLang, bool setMy, bool setPeer);

    /// <summary>(path, payload) of the most recent view push.</summary>
    event Action<string, JsonElement> ViewChanged;
    /// <summary>
    /// Set-only; the callback returns an HTTP-style status together with a JSON body.
    /// </summary>
    Func<string, string, string, CancellationToken, Task<(int Status, JsonObject Json)>>? Token { set; }
    Action<string, JsonObject>? Usage { set; }

    /// <summary>
    /// A default member; implementations that do not override it ignore the answer.
    /// </summary>
    public void AnswerOffer(string id, bool accept) { }
}
