using VelreVan.Offline;
using Garvora.Voip;
using Garvora.Core.Models;
using Garvora.Auth;
using VelreVan.Api;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Api;

/// <summary>Граница доверия данных: данные принадлежат сессии, владельцу и локации.
/// Profile — выбранная привязка. <see cref="Key"/> — составной ключ из сессии, владельца
/// и локации.</summary>
public sealed record PaDataScope(string Sub, string OwnerId, string LocationId, PaBinding Profile)
{
    /// <summary>
    /// Parts are joined with "|", and a null part adds nothing: Sub "s", OwnerId null and
    /// LocationId "l" give "s||l".
    /// </summary>
    public string Key => Sub + "|" + OwnerId + "|" + LocationId;
}
