namespace VelreVan.Ui;

/// <summary>What the save-contact dialog was closed with instead of a plain save.</summary>
public enum SaveAction
{
    /// <summary>Add a note to the contact already in the base.</summary>
    AddNote,

    /// <summary>Save as a new contact anyway.</summary>
    AsNew,

    /// <summary>Save only into my own contacts.</summary>
    OnlyMine,
}
