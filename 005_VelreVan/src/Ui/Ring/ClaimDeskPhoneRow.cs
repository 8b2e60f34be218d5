using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.DeskPhones;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Ring;

/// <summary>
/// The "claim that desk phone" button and the note that answers it — the screen's own action
/// strip, and the matching item for the list's context menu, each driven off the claim state the
/// call wears.
/// </summary>
internal sealed class ClaimDeskPhoneRow : StackPanel
{
	private readonly FreePhoneClaims _claims;
	private readonly PhoneCallView _call;
	private readonly Button _button;
	private readonly TextBlock _note = Kit.Caption("");

	private ClaimDeskPhoneRow(FreePhoneClaims claims, PhoneCallView call)
	{
		_claims = claims;
		_call = call;
		Margin = new Thickness(4, 8, 4, 0);
		_button = Kit.Button(PhoneStrings.DphClaimButton, false, "call.claimDeskPhone", () =>
		{
			_ = _claims.ClaimAsync(_call);
		});
		_button.HorizontalAlignment = HorizontalAlignment.Stretch;
		_note.TextWrapping = TextWrapping.Wrap;
		_note.TextAlignment = TextAlignment.Center;
		_note.Margin = new Thickness(0, 4, 0, 0);
		_note.TestId("call.claimDeskPhone.note");
		Children.Add(_button);
		Children.Add(_note);
		Loaded += (_, _) =>
		{
			_claims.Changed -= OnChanged;   // a popup opens again and again off the same post
			_claims.Changed += OnChanged;
			Render();
		};
		Unloaded += (_, _) => _claims.Changed -= OnChanged;
		Render();
	}

	/// <summary>Null when the call has no line bound to a phone range, so there is nothing to claim.</summary>
	public static FrameworkElement? For(PhoneHost host, PhoneCallView call)
		=> host.Claims.StateOf(call) == null ? null : new ClaimDeskPhoneRow(host.Claims, call);

	/// <summary>The note under the button, in full — the toast names exactly what the button shows.</summary>
	public static string? Message(FreePhoneClaimState s) => s.MessageKey == null ? null
		: PhoneStrings.Table.Format(s.MessageKey, ("label", s.Label ?? ""));

	/// <summary>
	/// The same action for a call's context menu; the result is shown as a toast.
	/// </summary>
	public static MenuItem? MenuItem(PhoneHost host, FrameworkElement anchor, PhoneCallView call)
	{
		if (host.Claims.StateOf(call) is not { ShowsButton: true } s) return null;
		var mi = new MenuItem { Header = PhoneStrings.DphClaimButton, IsEnabled = s.CanPress }.TestId("call.claimDeskPhone");
		mi.Click += async (_, _) =>
		{
			if (await host.Claims.ClaimAsync(call) is { } shown && Message(shown) is { } msg)
				GarvoraToasts.Show(anchor, msg);
		};
		return mi;
	}

	private void OnChanged(string callId)
	{
		if (callId == _call.Id) Render();
	}

	/// <summary>No row at all when the call has no line bound to a phone range, so nothing to claim.</summary>
	private void Render()
	{
		if (_claims.StateOf(_call) is not { } s)
		{
			Visibility = Visibility.Collapsed;
			return;
		}
		Visibility = Visibility.Visible;
		_button.Visibility = s.ShowsButton ? Visibility.Visible : Visibility.Collapsed;
		_button.IsEnabled = s.CanPress;
		_button.Content = s.Stage == FreePhoneClaimStage.Busy ? PhoneStrings.DphClaimButton + "…" : PhoneStrings.DphClaimButton;
		var msg = s.Stage is FreePhoneClaimStage.Ready or FreePhoneClaimStage.Busy
			? null : Message(s);
		_note.Text = msg ?? "";
		_note.Visibility = msg == null ? Visibility.Collapsed : Visibility.Visible;
		Kit.Colored(_note, s.Stage is FreePhoneClaimStage.Done or FreePhoneClaimStage.Already ? "Garvora.Brand.Brand.Brush"
			: "Garvora.Brand.Danger.Brush");
		AutomationProperties.SetName(_button, PhoneStrings.DphClaimButton);
		if (msg != null)
			AutomationProperties.SetLiveSetting(_note, AutomationLiveSetting.Polite);
	}
}
