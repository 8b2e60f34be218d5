/*
 * Shows a send-to-support button with a status area beneath it. A click runs SendAsync, which
 * sends the report through DeviceReports.Support(host) with the source and the lines from the
 * callback. On success it shows the send time and, if there is one, the support code. On failure
 * it logs the exception type and offers retry and save-to-file links; the save renders the same
 * report to text and writes it to a file the user picks. _sending blocks overlapping sends, and
 * the finally block always restores the button.
 */
using Garvora.Core.Diagnostics;
using Garvora.Core.Support;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Отчёт в поддержку: кнопка под заметкой об ошибке, строки —
/// колбэк, вычисляемый по нажатию. Снимок делает ядро: оно знает, где
/// лог и дамп, и умеет маскировать номера. Под кнопкой честный итог:
/// «отправлено, код» или «отправка не удалась: повторить / сохранить»
/// </summary>
public sealed class SupportButton : StackPanel
{
    private readonly PhoneShell _shell;
    private readonly string _source;
    /// <summary>
    /// Called on each send or save, not at construction, so the lines reflect the moment of the
    /// click; a null callback becomes an empty list.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _lines;
    private readonly Button _send;
    /// <summary>
    /// Cleared at the start of each send; save results are appended below what is already there.
    /// </summary>
    private readonly StackPanel _state = new();
    private bool _sending;

    public SupportButton(PhoneShell shell, string source,
        Func<IReadOnlyList<string>>? lines = null, bool showContents = false)
    {
        _shell = shell;
        _source = source;
        _lines = lines ?? (() => Array.Empty<string>());

        Margin = new Thickness(0, 12, 0, 0);
        // состав отчёта раскрыт тут же: пользователь видит,
        // какой лог, снимок и строки уйдут в поддержку
        if (showContents)
        {
            Children.Add(Kit.Caption(PhoneStrings.ReportContents)
                .TestId("support_report_contents"));
        }

        _send = Kit.Button(PhoneStrings.SendToSupport, false, "send_to_support",
            () => _ = SendAsync());
        _send.HorizontalAlignment = HorizontalAlignment.Left;
        _send.Margin = new Thickness(0, 6, 0, 0);
        Children.Add(_send);
        Children.Add(_state);
    }

    private async Task SendAsync()
    {
        // A second click, or Retry pressed while a send is still running, is ignored.
        if (_sending)
        {
            return;
        }

        _sending = true;
        _send.IsEnabled = false;
        _send.Content = PhoneStrings.WorkSending;
        // Removes the previous outcome, including old retry and save links.
        _state.Children.Clear();

        var host = _shell.Host;
        try
        {
            await DeviceReports.Support(host).SendAsync(_source, _lines(),
                CancellationToken.None);
            _state.Children.Add(Kit.Caption(PhoneStrings.SentAt(
                DateTime.Now.ToString("HH:mm")), 4).TestId("support_sent"));
            // The code is read from DeviceReports.For(host) after the send and shown only when it
            // is non-null.
            var code = DeviceReports.For(host).SupportCode;
            if (code is not null)
            {
                _state.Children.Add(Kit.Caption(PhoneStrings.RptSupportCode(code), 2)
                    .TestId("support_code"));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // письмо в поддержку не должно рушить приложение: ошибка уходит
            // в диагностику, пользователю — повторить или сохранить в файл
            host.Log.Warn("support", "отчёт в поддержку не отправлен: " + ex.GetType().Name);
            // The red caption and the retry/save links replace the success lines that a successful
            // send would show.
            var not = Kit.Caption(PhoneStrings.NotSent, 4).TestId("support_not_sent");
            not.Foreground = Kit.Red;
            _state.Children.Add(not);
            var retry = new WrapPanel();
            retry.Children.Add(Kit.TextButton(PhoneStrings.Retry, "support_retry",
                () => _ = SendAsync()));
            retry.Children.Add(Kit.TextButton(PhoneStrings.SaveReport, "support_save_report",
                () => _ = SaveAsync()));
            _state.Children.Add(retry);
        }
        finally
        {
            // Runs on success and on caught failure alike, so the button never stays disabled or
            // stuck on the sending text.
            _sending = false;
            _send.IsEnabled = true;
            _send.Content = PhoneStrings.SendToSupport;
        }
    }

    private async Task SaveAsync()
    {
        // The file name uses Unix seconds in UTC so repeated saves get distinct names.
        var dlg = new SaveFileDialog
        {
            FileName = $"velrevan-report-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.txt",
            Filter = "Text (*.txt)|*.txt",
            DefaultExt = ".txt",
        };
        // ShowDialog returns bool?; cancel or null returns without rendering or writing anything.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        bool saved;
        // Only IO, access and invalid-operation errors are caught here and shown as not saved;
        // other exceptions are not caught.
        try
        {
            var text = await DeviceReports.Support(_shell.Host)
                .RenderTextAsync(_source, _lines(), CancellationToken.None);
            await File.WriteAllTextAsync(dlg.FileName, text, CancellationToken.None);
            saved = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            _shell.Host.Log.Warn("support", "отчёт не сохранён: " + ex.Message);
            saved = false;
        }

        // Appended without clearing, so repeated saves stack their results.
        var line = Kit.Caption(saved ? PhoneStrings.ReportSaved : PhoneStrings.ReportNotSaved, 4);
        if (!saved)
        {
            line.Foreground = Kit.Red;
        }

        _state.Children.Add(line);
    }
}
