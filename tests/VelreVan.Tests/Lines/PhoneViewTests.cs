using VelreVan.Settings;
using VelreVan.UiModel;

namespace VelreVan.Tests.Lines;

/// <summary>What the app shows, as PhoneHost keeps it: PhoneUiPrefs from the role, changed on the view page and saved per
/// person in the PC's PhonePrefs file.</summary>
public sealed class PhoneViewTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-view-").FullName;

    private string PrefsFile => Path.Combine(_dir, PhonePrefs.FileName);

    /// <summary>A shown element switched off is hidden and kept across a restart; another preset sets it aside, and
    /// restoring brings it back.</summary>
    [Fact]
    public void AHiddenElementIsKeptAndAPresetSwitchCanBeUndone()
    {
        var view = PhoneUiPrefs.Initial(PhoneUiRole.SharedDevice);
        Assert.Equal((PhoneUiPreset.Simple, PhoneTab.Dial), (view.Preset, view.StartTab));
        var el = Enum.GetValues<PhoneUiElement>().First(e => PhoneUiElements.Control(e) == PhoneUiControl.Toggle && view.Visible(e));

        var hidden = view.SetToggle(el, false);
        Assert.False(hidden.Visible(el));
        Assert.True(hidden.IsCustomized);
        Assert.False(hidden.SetToggle(el, true).IsCustomized);
        Assert.False(view.Visible(el, allowed: false));

        new PhonePrefs(PrefsFile).SaveView("u1", hidden);
        var again = new PhonePrefs(PrefsFile);
        Assert.Equal(hidden, again.View("u1", PhoneUiRole.SharedDevice));
        Assert.Equal(PhoneUiPrefs.Initial(PhoneUiRole.Owner), again.View("u2", PhoneUiRole.Owner));

        var all = hidden.SelectPreset(PhoneUiPreset.All);
        Assert.Equal((PhoneUiPreset.All, false, PhoneTab.Dial), (all.Preset, all.IsCustomized, all.StartTab));
        var back = all.RestoreSaved();
        Assert.Equal(PhoneUiPreset.Simple, back.Preset);
        Assert.False(back.Visible(el));
    }

    /// <summary>A stored view with an unknown preset falls back to the Simple preset; unknown element values are dropped.</summary>
    [Fact]
    public void AStoredViewThatDoesNotReadFallsBack()
    {
        Assert.Equal(PhoneUiPrefs.Fallback(), PhoneUiPrefs.Decode(new Dictionary<string, string> { ["v"] = "1", ["preset"] = "huge" }));
        var el = Enum.GetValues<PhoneUiElement>().First(e => PhoneUiElements.Control(e) == PhoneUiControl.Toggle);
        var read = PhoneUiPrefs.Decode(new Dictionary<string, string>
        {
            ["preset"] = PhoneUiPresets.Id(PhoneUiPreset.Normal), [PhoneUiPrefs.PEl + PhoneUiElements.Id(el)] = "maybe",
        })!;
        Assert.Equal((PhoneUiPreset.Normal, false), (read.Preset, read.IsCustomized));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
