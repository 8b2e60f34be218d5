namespace VelreVan.Ui.SelfServe;

// The place of a PbxHub that has no shell (PbxHub.ForPlace): owner, location and its name.
// Declared nowhere in the tree; written from PbxHub, its only caller.
internal sealed record PbxPlace(string OwnerId, string LocationId, string Name);
