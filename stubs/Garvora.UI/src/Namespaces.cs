// Stand-in for the maker's WPF kit: namespaces of the kit that the program imports but takes no
// type from. Each holds an internal marker so that the imports resolve.
namespace Garvora.UI.App { internal static class NamespaceMarker { } }
namespace Garvora.UI.Automation { internal static class NamespaceMarker { } }
namespace Garvora.UI.Brand { internal static class NamespaceMarker { } }
namespace Garvora.UI.Color { internal static class NamespaceMarker { } }
namespace Garvora.UI.Contracts { internal static class NamespaceMarker { } }
namespace Garvora.UI.Controls.Icons { internal static class NamespaceMarker { } }
namespace Garvora.UI.Controls.Layouts { internal static class NamespaceMarker { } }
namespace Garvora.UI.Controls.Svg { internal static class NamespaceMarker { } }
namespace Garvora.UI.Controls.Wpf { internal static class NamespaceMarker { } }
namespace Garvora.UI.Layout { internal static class NamespaceMarker { } }
namespace Garvora.UI.Notifications { internal static class NamespaceMarker { } }
namespace Garvora.UI.Paging { internal static class NamespaceMarker { } }
namespace Garvora.UI.Primitives { internal static class NamespaceMarker { } }
namespace Garvora.UI.Recipes { internal static class NamespaceMarker { } }
namespace Garvora.UI.Settings { internal static class NamespaceMarker { } }
namespace Garvora.UI.Theming { internal static class NamespaceMarker { } }
namespace Garvora.UI.Themes { internal static class NamespaceMarker { } }
namespace Garvora.UI.Widgets { internal static class NamespaceMarker { } }
