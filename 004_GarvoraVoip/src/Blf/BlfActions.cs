/*
 * Works out which actions a busy-lamp entry offers, why some are withheld, and which numbers each
 * action dials. Of starts from a plain call, then adds pickup actions for an incoming ringing
 * lamp, transfer actions when the user's own call is on the lamp's line, and edit/remove for "sip"
 * entries. It records a reason code for each withheld feature, sorts the actions by Order, and
 * picks the swipe-left action.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Voip.Blf;

public static class BlfActions
{
    /// <summary>
    /// Of sorts its actions by their index here, so the order in which they are added does not
    /// matter.
    /// </summary>
    public static readonly IReadOnlyList<string> Order = ["call", "pickupReplaces", "pickupPrefix", "pickupGroup", "transferBlind", "transferAttended", "edit", "remove"];

    public sealed record Pickup(string Mode = "off", string Prefix = "", string GroupCode = "");
    public sealed record OwnCall(string State, string LineId);
    public sealed record ReplacesDial(string RequestUri, string Replaces);
    public sealed record Dial(string Call, ReplacesDial? PickupReplaces = null, string? PickupPrefix = null, string? PickupGroup = null);
    public sealed record Result(
        IReadOnlyList<string> Actions,
        IReadOnlyDictionary<string, string> Disabled,
        string SwipeRight,
        string? SwipeLeft,
        Dial? Dial);

    public static Result Of(BlfLamp.View lamp, string source, string target, string domain, string lampLineId, OwnCall? call, Pickup? pickup)
    {
        var actions = new List<string> { "call" };
        var disabled = new Dictionary<string, string>();
        ReplacesDial? pickupReplaces = null;
        string? pickupPrefix = null;
        string? pickupGroup = null;

        // Pickup is considered only for a lamp ringing toward the watched party. Any other state
        // adds neither pickup actions nor a pickup reason.
        var incomingCall = lamp.State == BlfLamp.State.RINGING && lamp.Direction == "recipient";
        var pickupMode = pickup?.Mode ?? "off";
        if (incomingCall && pickupMode != "off")
        {
            if (pickupMode == "replaces")
            {
                // The Replaces value joins the ringing dialog's call id and tags with early-only,
                // so the pickup can replace that dialog only while it is still unanswered.
                if (lamp.Ringing is { } dialog && dialog.Replaceable)
                {
                    actions.Add("pickupReplaces");
                    pickupReplaces = new ReplacesDial(
                        $"sip:{target}@{domain}",
                        $"{dialog.CallId};to-tag={dialog.RemoteTag};from-tag={dialog.LocalTag};early-only");
                }
                else
                {
                    disabled["pickupReplaces"] = "noDialogIds";
                }
            }

            // Prefix and group pickup apply in every mode except off, so they can appear beside
            // pickupReplaces. For example, prefix "*8" with target "201" dials "*8201".
            if (!string.IsNullOrEmpty(pickup?.Prefix))
            {
                actions.Add("pickupPrefix");
                pickupPrefix = pickup.Prefix + target;
            }

            if (!string.IsNullOrEmpty(pickup?.GroupCode))
            {
                actions.Add("pickupGroup");
                pickupGroup = pickup.GroupCode;
            }
        }
        else if (incomingCall)
        {
            disabled["pickup"] = "pickupOff";
        }

        if (call is not null)
        {
            // A call on a different line records otherLine instead of offering transfer.
            if (call.LineId != lampLineId)
            {
                disabled["transfer"] = "otherLine";
            }
            else
            {
                actions.AddRange(["transferBlind", "transferAttended"]);
            }
        }

        if (source == "sip")
        {
            actions.AddRange(["edit", "remove"]);
        }

        var ordered = actions.OrderBy(a => Order.ToList().IndexOf(a)).ToList();
        // Swipe left takes the first present action from this list, so a result holding only call
        // gets null.
        var swipeLeft = new[] { "pickupReplaces", "pickupPrefix", "pickupGroup", "transferBlind", "edit" }.FirstOrDefault(ordered.Contains);

        // Dial is always built, and its pickup fields stay null for pickups not offered.
        return new Result(ordered, disabled, "call", swipeLeft, new Dial(target, pickupReplaces, pickupPrefix, pickupGroup));
    }
}
