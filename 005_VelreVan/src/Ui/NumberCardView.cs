using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.NumberCard;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The number card page: who the number is in the phone book, the calls with it (each opens its
/// detail), and calling it back. The card is read from the server when the page loads and is
/// handed to the number card hub, so the name learned here shows everywhere.
/// </summary>
public sealed class NumberCardView : PhonePage
{
    private readonly string _number;
    private readonly string? _name;
    private readonly string? _line;
    private PhoneNumberCard? _card;
    private string? _error;
    private bool _loading;

    public NumberCardView(PhoneShell shell, string number, string? name, string? line)
        : base(shell, PhoneScreen.NumberCard, "number_card")
    {
        _number = number;
        _name = name;
        _line = line;
    }

    protected override void Attach()
    {
        if (_card is null && !_loading) _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (Host.Connector.Account is not PhoneDeviceAccount account) return;
        _loading = true;
        _error = null;
        try
        {
            _card = await Host.Api.NumberCardAsync(account.OwnerId, account.LocationId, _number);
            NumberCardHub.Of(Shell).Learned(_number, _card, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (PhoneApiException e)
        {
            _error = e.Offline ? PhoneStrings.AppErrOffline : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status);
        }
        finally { _loading = false; }
        if (IsLoaded) Render();
    }

    protected override void Render()
    {
        Body.Children.Clear();
        var book = _card?.Book;
        var title = book?.Name ?? _card?.ShownName?.Name ?? _name ?? _number;
        Body.Children.Add(Kit.Text(title, "Garvora.Text.Title").TestId("number_card_name"));
        if (title != _number) Body.Children.Add(Kit.Caption(_number, 2).TestId("number_card_number"));
        if (_line is { Length: > 0 }) Body.Children.Add(Kit.Caption(_line, 2));
        if (book is not null)
            foreach (var info in new[] { book.Company, book.Group, book.Description })
                if (!string.IsNullOrWhiteSpace(info)) Body.Children.Add(Kit.Caption(info, 2));

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var call = Kit.Button(PhoneStrings.Call, true, "number_card_call", () => Shell.Dial(_number, title == _number ? null : title));
        call.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(call);
        actions.Children.Add(Kit.Button(PhoneStrings.AllCallsWithNumber, false, "number_card_all_calls", () => CallsPages.AllCalls(Shell, _number)));
        Body.Children.Add(actions);

        if (_loading) Body.Children.Add(Kit.Caption(PhoneStrings.WorkLoading, 12));
        if (_error is { } error) Body.Children.Add(Kit.Colored(Kit.Caption(error, 12), "Garvora.Brand.Danger.Brush"));
        if (_card is null || NumberCardHistory.NoLog(_card)) return;
        Body.Children.Add(Kit.Label(PhoneStrings.CallsWithNumber(_number), 16));
        foreach (var e in _card.History.List)
        {
            var when = e.StartedAtMs is { } at
                ? DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "";
            var text = string.Join(" · ", new[] { when, e.Status }
                .Where(s => s.Length > 0));
            Body.Children.Add(Kit.TextButton(text, "number_card_call_" + e.CallId,
                () => CallsPages.Detail(Shell, new LogItem.Server(e), false, true)));
        }
    }
}
