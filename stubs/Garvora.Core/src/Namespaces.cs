// Stand-in for the maker's Garvora.Core library (not in the tree): namespaces that VelreVan imports but takes no
// member from. A namespace exists for a referencing project only when it holds a type, so each gets one empty marker.
namespace Garvora.Core.Json
{
    /// <summary>Named by the alias <c>CoreJ</c> in VelreVan.Manage.Pbx, which no line uses: nothing is called on it.</summary>
    public static class GarvoraJson { }
}

namespace Garvora.Core.Http { internal static class NamespaceMarker { } }

namespace Garvora.Core.Models { internal static class NamespaceMarker { } }

namespace Garvora.Core.Api { internal static class NamespaceMarker { } }

namespace Garvora.Core.Audio { internal static class NamespaceMarker { } }

namespace Garvora.Core.Interop { internal static class NamespaceMarker { } }

namespace Garvora.Core.I18n { internal static class NamespaceMarker { } }

namespace Garvora.Core.Diagnostics { internal static class NamespaceMarker { } }
