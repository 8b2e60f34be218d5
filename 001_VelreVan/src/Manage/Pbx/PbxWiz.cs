
/*
 * Wizard enums for greeting source, off choice, and a check state running from Missing to
 * Verified, Failed or Unknown.
 */
namespace VelreVan.Manage.Pbx;

public enum PbxWizGreeting
{
    DefaultTts,

    CustomUpload,
}

public enum PbxWizOff
{
    Voicemail,

    Hangup,

    Keep,
}

public enum PbxWizCheck
{
    Missing,

    Saved,

    Applied,

    Verified,

    Failed,

    Unknown,
}
