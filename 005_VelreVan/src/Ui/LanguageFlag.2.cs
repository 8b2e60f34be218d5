using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using VelreVan.I18n;
using VelreVan.UiModel;
using Garvora.UI.Controls;
namespace VelreVan.Ui;
internal static class LanguageFlag
{
    /// <summary>
    /// Keyed by image file name; a null value means the file was tried and could not be loaded.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new();

    // A faint drop shadow gives the flag a defined edge on surfaces that share its colours.
    private static readonly Effect Hairline = Frozen(new DropShadowEffect
    {
        Color = Colors.Black,
        ShadowDepth = 0,
        BlurRadius = 2.0,
        Opacity = 0.45,
    });

    /// <summary>
    /// The flag image for <paramref name="languageTag"/>, or an empty box of the same size
    /// when no image is available.
    /// </summary>
    public static FrameworkElement Of(string? languageTag, double width = 24.0, double height = 18.0)
    {
        var file = LanguageFlags.ImageFile(languageTag);
        // Load runs only when a file name exists for the tag.
        if (file is not null && Load(file) is { } source)
        {
            var image = new Image
            {
                Source = source,
                Width = width,
                Height = height,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true,
                Effect = Hairline,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            image.TestId(PhoneUiElements.Id(PhoneUiElement.LanguageBadge));
            // An empty automation name keeps screen readers from announcing the flag, since the
            // label beside it carries the meaning.
            AutomationProperties.SetName(image, "");
            return image;
        }
        // The empty box keeps the same size as a flag, so labels line up whether or not a picture
        // exists.
        return new Border { Width = width, Height = height, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// The same badge placed before a label.
    /// </summary>
    public static StackPanel WithText(string? languageTag, UIElement text, double width = 16.0, double height = 12.0)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var flag = Of(languageTag, width, height);
        // The right margin of 6 separates the badge from its label.
        flag.Margin = new Thickness(0, 0, 6, 0);
        panel.Children.Add(flag);
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>
    /// Freezes the effect so it can be shared by every badge.
    /// </summary>
    private static Effect Frozen(Effect effect)
    {
        effect.Freeze();
        return effect;
    }

    private static ImageSource? Load(string file)
    {
        // A missing image is remembered like a found one, so it is not looked up again.
        if (Cache.TryGetValue(file, out var cached))
        {
            return cached;
        }

        ImageSource? source = null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("pack://application:,,,/VelreVan;component/VelreVan/Flags/" + file,
                UriKind.Absolute);

            // OnLoad reads the image now and afterwards keeps only the decoded bitmap.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // A frozen bitmap can be shared by every Image that shows this flag and read from
            // other threads.
            bitmap.Freeze();
            source = bitmap;
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException)
        {
        }
        // Failed loads store null too, so a language whose image is absent or unreadable is tried
        // only once.
        Cache[file] = source;
        return source;
    }
}
