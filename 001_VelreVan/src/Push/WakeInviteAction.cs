namespace VelreVan.Push;

/// What to do with a wake link for an invite.
public enum WakeInviteAction { Show, Answer, RejectBusy, RejectDecline }
