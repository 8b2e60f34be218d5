namespace VelreVan.Home;

/// <summary>Presentation model slices that the renderer for each action button (title/state translation key, icon ID, tone ID, progress show flag + screen reader description) can look to without change. Translation itself occurs in the app.</summary>
public sealed record PresentationButton(string Id, PresenceButton Button, PresenceCurrent Current, string TitleKey, string StateKey, bool StateUnknown, bool Arrow, string ActionKey, PresenceIcon Icon, bool Progress, PresenceTone Tone, PresenceInteraction Interaction, string ExplainKey, bool? Checked, PresenceA11y A11y);
