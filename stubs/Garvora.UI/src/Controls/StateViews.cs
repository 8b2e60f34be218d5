// Stand-in for the maker's WPF kit (Garvora.UI.Controls): plain state views (loading, empty, error,
// a banner, a spinner) and a search field, built on stock WPF controls.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>An indeterminate progress bar with an optional line of text under it.</summary>
public class LoadingBox : ContentControl
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };

    public LoadingBox()
    {
        var p = new StackPanel { Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Stretch };
        p.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
        p.Children.Add(_text);
        Content = p;
        AutomationProperties.SetName(this, UiStrings.Loading);
    }

    public string? Text
    {
        get => _text.Text;
        set => _text.Text = value ?? "";
    }
}

/// <summary>The text shown where a list has nothing to show.</summary>
public class EmptyState : ContentControl
{
    private readonly TextBlock _title = new() { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };

    public EmptyState()
    {
        Margin = new Thickness(16, 24, 16, 24);
        Content = _title;
    }

    public string? Title
    {
        get => _title.Text;
        set => _title.Text = value ?? "";
    }
}

/// <summary>A message that something failed, in the danger brush.</summary>
public class ErrorBox : ContentControl
{
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };

    public ErrorBox()
    {
        _message.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        Content = _message;
    }

    public string? Message
    {
        get => _message.Text;
        set => _message.Text = value ?? "";
    }
}

/// <summary>A small busy indicator.</summary>
public class Spinner : ProgressBar
{
    public Spinner()
    {
        IsIndeterminate = true;
        AutomationProperties.SetName(this, UiStrings.Loading);
    }
}

/// <summary>A one-line notice across the top of a view; its brush follows its kind.</summary>
public class StateBanner : Border
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };
    private StateBannerKind _kind = StateBannerKind.Neutral;

    public StateBanner()
    {
        Padding = new Thickness(12, 6, 12, 6);
        Child = _text;
        Paint();
    }

    public StateBannerKind Kind
    {
        get => _kind;
        set { _kind = value; Paint(); }
    }

    public string? Text
    {
        get => _text.Text;
        set => _text.Text = value ?? "";
    }

    private void Paint() => SetResourceReference(BackgroundProperty, _kind switch
    {
        StateBannerKind.Error or StateBannerKind.Severe => "Garvora.Brand.Danger.Brush",
        StateBannerKind.Warning or StateBannerKind.Offline or StateBannerKind.Reconnecting => "Garvora.Brand.Warning.Brush",
        StateBannerKind.Success => "Garvora.Brand.Success.Brush",
        StateBannerKind.Information => "Garvora.Brand.Info.Brush",
        _ => "Garvora.Brand.SurfaceAlt.Brush",
    });
}

/// <summary>A search field: a text box whose placeholder is its accessible help text.</summary>
public class SearchBox : TextBox
{
    public SearchBox() => AutomationProperties.SetName(this, UiStrings.Search);

    public string? Placeholder
    {
        get => AutomationProperties.GetHelpText(this);
        set
        {
            AutomationProperties.SetHelpText(this, value ?? "");
            ToolTip = value;
        }
    }
}
