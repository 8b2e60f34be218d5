using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using VelreVan.I18n;
using Garvora.UI.Controls;
using VelreVan.UiModel;
using IO = System.IO;

namespace VelreVan.Ui;

/// <summary>
/// Renders the flag <em>image</em> for a language tag (<c>LanguageFlags.ImageFile</c>) from the bundled <c>Flags/</c> assets. Decoded once and cached (frozen).
/// </summary>
internal static class LanguageFlag
{
    // Keyed by the flag file: a null value is a remembered decode failure.
    private static readonly Dictionary<string, ImageSource?> Cache = new();

    // A 0-offset dark shadow (low opacity, soft edge) that outlines every flag so a light flag doesn't melt into the surface behind it.
    private static readonly Effect Hairline = Frozen(new DropShadowEffect { Color = Colors.Black, ShadowDepth = 0, BlurRadius = 2, Opacity = 0.45 });

    /// <summary>The flag element for <paramref name="languageTag"/> — an <see cref="Image"/> for a known language, an empty same-size placeholder otherwise. Its automation <c>AutomationProperties.Name</c> is set empty, since the text next to it carries the label.</summary>
    public static FrameworkElement Of(string languageTag, double width = 24, double height = 18)
    {
        var file = LanguageFlags.ImageFile(languageTag);
        // A tag without a flag file and a file that failed to decode both end in the placeholder.
        var source = file is null ? null : Load(file);
        if (source is null)
        {
            // The empty Border keeps the requested width and height, so rows with and without a
            // flag stay aligned.
            return new Border { Width = width, Height = height, VerticalAlignment = VerticalAlignment.Center };
        }

        var image = new Image { Source = source, Width = width, Height = height, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        image.SnapsToDevicePixels = true;
        // The shared effect is frozen, so one instance can serve every image.
        image.Effect = Hairline;
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        image.TestId(PhoneUiElements.Id(PhoneUiElement.LanguageFlag));
        AutomationProperties.SetName(image, "");
        return image;
    }

    /// <summary>The flag for <paramref name="languageTag"/> followed by <paramref name="text"/> in a horizontal panel.</summary>
    public static StackPanel WithText(string languageTag, UIElement text, double width = 16, double height = 12)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var flag = Of(languageTag, width, height);
        flag.Margin = new Thickness(0, 0, 6, 0);
        panel.Children.Add(flag);
        panel.Children.Add(text);
        return panel;
    }

    private static Effect Frozen(Effect effect)
    {
        effect.Freeze();
        return effect;
    }

    /// <summary>Decodes the bundled <c>Flags/{<paramref name="file"/>}</c> pack asset once, caches the result (a failure too) and freezes it.</summary>
    private static ImageSource? Load(string file)
    {
        // A cached null is returned as well, so a file that failed once is never decoded again.
        if (Cache.TryGetValue(file, out var cached))
        {
            return cached;
        }

        ImageSource? decoded = null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("pack://application:,,,/VelreVan;component/VelreVan/Flags/" + file, UriKind.Absolute);
            // OnLoad decodes everything during EndInit, so load errors are raised inside this try
            // and Freeze can follow.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            decoded = bitmap;
        }
        catch (Exception e) when (e is IO.IOException or UriFormatException or NotSupportedException)
        {
        }

        Cache[file] = decoded;
        return decoded;
    }
}
