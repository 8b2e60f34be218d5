// Stand-in for the maker's sign-in screens (Garvora.Auth.Screens): a plain form over SignInFlow, an
// e-mail field, a password field and a button, with the last error under them.
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Auth.UI;
using Garvora.UI.Controls;

namespace Garvora.Auth.Screens;

public class SignInView : UserControl
{
    private readonly SignInFlow _flow;
    private readonly TextBlock _emailLabel = new(), _passwordLabel = new();
    private readonly TextBox _email = new() { Margin = new Thickness(0, 4, 0, 12) };
    private readonly PasswordBox _password = new() { Margin = new Thickness(0, 4, 0, 12) };
    private readonly Button _signIn = new() { IsDefault = true, Padding = new Thickness(12, 6, 12, 6) };
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };

    public SignInView(SignInFlow flow, string title)
    {
        _flow = flow;
        var heading = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        heading.SetResourceReference(StyleProperty, "Garvora.Text.Title");
        _error.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        _signIn.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        var form = new StackPanel { MaxWidth = 360, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
        form.Children.Add(heading);
        form.Children.Add(_emailLabel);
        form.Children.Add(_email.TestId("signin_email"));
        form.Children.Add(_passwordLabel);
        form.Children.Add(_password.TestId("signin_password"));
        form.Children.Add(_signIn.TestId("signin_submit"));
        form.Children.Add(_error.TestId("signin_error"));
        Content = form;

        _email.Text = flow.Email;
        _email.TextChanged += (_, _) => flow.Email = _email.Text;
        _password.PasswordChanged += (_, _) => flow.Password = _password.Password;
        _signIn.Click += (_, _) => _ = flow.SignInAsync();
        _password.KeyDown += (_, e) => { if (e.Key == Key.Enter && flow.CanSignIn) _ = flow.SignInAsync(); };
        flow.PropertyChanged += OnFlowChanged;
        Unloaded += (_, _) => flow.PropertyChanged -= OnFlowChanged;
        Loaded += (_, _) => { flow.PropertyChanged -= OnFlowChanged; flow.PropertyChanged += OnFlowChanged; Paint(); };
        Paint();
    }

    private void OnFlowChanged(object? sender, PropertyChangedEventArgs e) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (e.PropertyName == nameof(SignInFlow.Password) && _flow.Password.Length == 0) _password.Clear();
            Paint();
        });

    private void Paint()
    {
        _emailLabel.Text = _flow.Text("Email");
        _passwordLabel.Text = _flow.Text("Password");
        _signIn.Content = _flow.Text("SignIn");
        AutomationProperties.SetName(_email, _emailLabel.Text);
        AutomationProperties.SetName(_password, _passwordLabel.Text);
        _signIn.IsEnabled = _flow.CanSignIn;
        _email.IsEnabled = _password.IsEnabled = !_flow.Busy;
        _error.Text = _flow.Error ?? "";
        _error.Visibility = string.IsNullOrEmpty(_flow.Error) ? Visibility.Collapsed : Visibility.Visible;
    }
}
