// Stand-in for the maker's WPF kit: names of the kit's resource keys that the program reads
// through constants (the same keys it also spells out as strings).
namespace Garvora.UI.Controls
{
    public static class Theming
    {
        public static class Brand
        {
            public const string Danger = "Garvora.Brand.Danger.Brush";
        }
    }
}

namespace Garvora.UI.Resources
{
    public static class Cen
    {
        public static class Styles
        {
            public const string TextBody = "Garvora.Text.Body";
        }
    }
}
