/*
 * Builds a partial content edit for a phone callback task, keeping only fields whose trimmed text
 * differs and serializing it as an "edit_content" JSON operation with the expected revision.
 */
namespace VelreVan.Tasks;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;

/// <summary>Очередная правка задачи: только заполненные поля, ровно как шлётся
/// телефоном в том же окне.</summary>
public sealed record CallbackTaskEdit(int ExpectedRevision, string? Name = null, string? Comment = null)
{
    /// <summary>
    /// True when neither field changed, so there is nothing to send.
    /// </summary>
    public bool Empty => Name is null && Comment is null;

    public JsonObject Json()
    {
        var payload = new JsonObject
        {
            ["op"] = "edit_content",
            ["expectedRevision"] = ExpectedRevision,
        };
        // Unchanged fields are left out of the payload; present ones are trimmed and cut to the
        // draft length limits.
        if (Name is not null) payload["name"] = CallbackTaskDraft.Cut(Name.Trim(), CallbackTaskDraft.NameMax);
        if (Comment is not null) payload["comment"] = CallbackTaskDraft.Cut(Comment.Trim(), CallbackTaskDraft.CommentMax);
        return payload;
    }

    /// <summary>
    /// A null stored value counts as empty, so entering "  " over null yields no change.
    /// </summary>
    public static CallbackTaskEdit Of(PhoneCallback c, string name, string comment) => new(
        c.ContentRev,
        name.Trim() != (c.Name ?? "").Trim() ? name.Trim() : null,
        comment.Trim() != (c.Comment ?? "").Trim() ? comment.Trim() : null);
}
