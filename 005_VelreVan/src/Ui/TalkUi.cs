using VelreVan.CallTranslate;
using VelreVan.Intercom;
using VelreVan.Strings;
using Garvora.UI.Localization;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>What the talk pages share: starting a talk with a colleague or a group and opening its screen,
/// and the words for a talk's error, microphone and language.</summary>
internal static class TalkUi
{
    /// <summary>The language tag the language names are given in: the app's language.</summary>
    public static string UiTag => GarvoraLanguage.Current;

    /// <summary>Starts a talk with <paramref name="extension"/> (or with <paramref name="group"/>) and opens its
    /// screen. A refusal goes to <paramref name="error"/> when given, else to a toast.</summary>
    public static async Task Start(PhoneShell shell, string? extension, string? group = null, Action<string>? error = null)
    {
        if (shell.Host.Talk is not { } talk) return;
        var started = await talk.StartAsync(extension ?? "", group);
        if (started.Session is { } session) TalkScreenPage.Open(shell, session);
        else if (started.ErrorKey is { } key)
        {
            if (error is not null) error(Error(key));
            else GarvoraToasts.Show(shell, Error(key));
        }
    }

    /// <summary>The text of an error key (<see cref="TalkKeys.ErrorKey"/>).</summary>
    public static string Error(string key) => PhoneStrings.Table.Get(key);

    /// <summary>The language's name in the app's language; the code itself when it is not a known one.</summary>
    public static string LangName(string code) =>
        CallTranslateLanguages.ByCode(code) is { } lang ? CallTranslateLogic.DisplayName(lang, UiTag) : code;

    /// <summary>The microphone line: who holds the floor when another speaks, else the state's own words.</summary>
    public static string MicText(TalkView v) => v.Mic == TalkMicState.MutedPeerTalking
        ? PhoneStrings.CtrTkMicPeer(v.FloorName ?? "")
        : PhoneStrings.Table.Get(v.Mic.LabelKey());
}
