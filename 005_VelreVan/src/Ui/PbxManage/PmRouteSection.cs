/*
 * Drives the routes section of a management desk. It keeps one immutable state record, replaces it
 * with `with` copies on each change, and renders a list pane plus whichever of four cards the
 * state selects: inbound line, outbound, ring groups or route check. UI events reach the section
 * through one actions bundle shared by all five panes, and most of them start async work that is
 * never awaited. Reads go through LoadAsync and CheckAsync, which drop stale results by comparing
 * a generation counter. Writes go through RunAsync, which lets only one write per key run at a
 * time and drops results that arrive after a wipe, and a CloseForm failure revokes the whole
 * section.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// The Routes slice, owned by the desk. Drafts wipe on back and on a
/// new object.
/// </summary>
internal sealed class PmRouteSection
{
    private readonly PbxHub _hub;
    private readonly Func<VelreVan.SelfServe.PhoneSsContext> _ctx;
    private readonly Func<VelreVan.Manage.Pbx.PbxOverview> _overview;
    private readonly PmRouteHost _host;
    private readonly RoutesScreenPane _list;
    private readonly RouteInboundScreenPane _inbound;
    private readonly RouteOutboundScreenPane _outbound;
    private readonly RingGroupsScreenPane _groups;
    private readonly RouteCheckScreenPane _check;
    /// <summary>
    /// The whole view state; it is only ever replaced, never changed in place, and every pane
    /// renders from it.
    /// </summary>
    private PmRoutesState _s;
    private PmDeskPage? _page;
    /// <summary>
    /// The card element last handed to the host, so Render calls the host only when the card
    /// changes.
    /// </summary>
    private UIElement? _shown;

    /// <summary>Bumped on every wipe.</summary>
    private int _gen;

    /// <summary>Bumped on every wipe, but not by loads.</summary>
    private int _wipes;

    /// <summary>
    /// Keys of writes in flight, such as "save" or "toggle:" plus a rule id. The same set instance
    /// is given to the state at construction, and it is cleared on page, wipe and revoke.
    /// </summary>
    private readonly HashSet<string> _busy =
        new(StringComparer.Ordinal);

    public PmRouteSection(PbxHub hub,
        Func<VelreVan.SelfServe.PhoneSsContext> ctx,
        Func<VelreVan.Manage.Pbx.PbxOverview> overview,
        PmRouteHost host)
    {
        _hub = hub;
        _ctx = ctx;
        _overview = overview;
        _host = host;
        // Starts in Loading with no data and no card; the panes render this until the first load
        // lands.
        _s = new PmRoutesState(
            PbxHubLoad.Loading, null, null, null, null, null,
            false, PmRouteCard.None, null, null, null, null,
            null, null, false, _busy, null, false, null);
        // One callback bundle shared by all five panes, and async handlers are started without
        // awaiting, so each reports back only by changing state and rendering. Choosing the
        // outbound tab also opens the outbound card, while leaving it only re-renders with the
        // card unchanged.
        var actions = new PmRouteActions(
            on => _ = SetClosedAsync(on),
            outbound => Set(_s with
            {
                OutboundTab = outbound
            },
                outbound
                    ? PmRouteCard.Outbound
                    : null),
            OpenLine,
            (id, on) => _ = ToggleAsync(id, on),
            () => Show(PmRouteCard.Outbound),
            () => Show(PmRouteCard.Groups),
            line => OpenCheck(line),
            n => _ = BlockAsync(n, true),
            n => _ = BlockAsync(n, false),
            d => _s = _s with
            {
                Draft = d
            },
            check => _ = SaveRouteAsync(check),
            host.Open,
            () => host.OpenAdmin("/telephony"),
            on => _ = OutboundAsync(
                PbxOutbound.EnabledBody(on)),
            via => _ = OutboundAsync(
                PbxOutbound.FallbackBody(via)),
            (mode, list) => _ = CountriesAsync(mode, list),
            SelectGroup,
            d => _s = _s with
            {
                GroupDraft = d
            },
            () => _ = SaveGroupAsync(),
            () => _ = DeleteGroupAsync(),
            line => _ = CheckAsync(line),
            host.Why,
            () => _ = LoadAsync());
        _list = new RoutesScreenPane(actions);
        _inbound = new RouteInboundScreenPane(actions);
        _outbound = new RouteOutboundScreenPane(actions);
        _groups = new RingGroupsScreenPane(actions);
        _check = new RouteCheckScreenPane(actions);
    }

    public PmDeskPage Page(string? objectId = null,
        bool check = false)
    {
        // Both counters move, so any load, check or write still running from an earlier visit
        // discards its result.
        _gen++;
        _wipes++;
        _busy.Clear();
        _s = _s with
        {
            TrunkFilter = null,
            OutboundTab = false,
            Card = PmRouteCard.None,
            LineId = null,
            Draft = null,
            GroupId = null,
            GroupDraft = null,
            CheckLineId = null,
            Check = null,
            Error = null,
            ErrorWeb = false,
            Shadow = null
        };
        // Renders the reset state at once, and the load started next fills in the data.
        Render();
        // The continuation runs only after a load that succeeded and was not superseded.
        _ = LoadAsync(() =>
        {
            if (check)
            {
                // For a check, the given id is kept only if it names a known line; otherwise
                // OpenCheck falls back to the last checked line or the first line.
                OpenCheck(objectId is not null && _s.Canon?.Line(
                    objectId) is not null
                    ? objectId
                    : null);
                return;
            }

            if (objectId is null ||
                _s.Canon is not { } canon)
            {
                return;
            }

            // An id that names a line opens its inbound card, and one that names a trunk filters
            // the list; any other id is ignored.
            if (canon.Line(objectId) is not null)
            {
                OpenLine(objectId);
            }
            else if (canon.Trunk(objectId) is not null)
            {
                Set(_s with
                {
                    TrunkFilter = objectId
                });
            }
        });
        // Reset after Render so the card for the new page is pushed again, even when it is the
        // same element the previous page showed.
        _shown = null;
        _page = new PmDeskPage(
            SsText.T("pmRoutesTitle"), _list.Root);
        return _page;
    }

    public void OnBack(PmDeskPage page)
    {
        // Only a back from the page this section last built wipes; a back from an older page is
        // ignored.
        if (ReferenceEquals(page, _page))
        {
            Wipe();
        }
    }

    /// <summary>
    /// Drops drafts and the open card but keeps the loaded data. Bumping both counters makes
    /// in-flight loads, checks and writes discard their results, and clearing the busy set lets
    /// writes be retried at once.
    /// </summary>
    public void Wipe()
    {
        _gen++;
        _wipes++;
        _busy.Clear();
        _s = _s with
        {
            Draft = null,
            GroupDraft = null,
            Card = PmRouteCard.None
        };
    }

    private VelreVan.Api.PbxManageApi Api => _hub.Host.PbxManage;

    /// <summary>
    /// Null when the hub has no location, and every load, write and check then returns without
    /// doing anything.
    /// </summary>
    private PbxScope? Scope()
    {
        return _hub.LocationId is not { } loc
            ? null
            : PbxHubModel.Scope(
                _hub.OwnerId, loc, _hub.Host.Sub);
    }

    private async Task LoadAsync(Action? then = null)
    {
        if (Scope() is not { } scope)
        {
            return;
        }

        // Each load takes a new generation, so only the latest one started may write state, and
        // only if no wipe came after it.
        var gen = ++_gen;
        // Loading is shown only before the first data arrives, so a reload keeps the current data
        // on screen.
        if (_s.Canon is null)
        {
            Set(_s with
            {
                Load = PbxHubLoad.Loading
            });
        }

        try
        {
            // The routing-now request starts before status is awaited so the two run side by side.
            var rnT = TryRn(scope);
            var canon = await Api.StatusAsync(scope);
            var rn = await rnT;
            if (gen != _gen)
            {
                return;
            }

            _s = _s with
            {
                Load = PbxHubLoad.Ready,
                Canon = PbxRouteCanon.Parse(canon.Raw),
                RoutingNow = rn
            };
        }
        catch (Exception ex) when (
            ex is not OperationCanceledException)
        {
            if (gen != _gen)
            {
                return;
            }

            // The exception is mapped to a load state; data and the open card are cleared, the
            // section renders, and a revoked state is also reported to the host.
            var load = PbxHubModel.LoadOf(ex);
            _s = _s with
            {
                Load = load,
                Canon = null,
                Card = PmRouteCard.None
            };
            Render();
            if (load == PbxHubLoad.Revoked)
            {
                _host.Revoked();
            }

            return;
        }

        // A reload may remove the line the inbound card shows, and the card and its draft are then
        // closed.
        if (_s.Card == PmRouteCard.Inbound &&
            _s.Canon.Line(_s.LineId) is null)
        {
            _s = _s with
            {
                Card = PmRouteCard.None,
                LineId = null,
                Draft = null
            };
        }

        // Likewise, a selected ring group that no longer exists is deselected and its draft
        // dropped.
        if (_s.GroupId is { } gid &&
            PbxRingGroups.Groups(_s.Canon)
                .All(g => g.Id != gid))
        {
            _s = _s with
            {
                GroupId = null,
                GroupDraft = null
            };
        }

        Render();
        // `then` runs only here, after a current and successful load has rendered.
        then?.Invoke();
    }

    /// <summary>
    /// Routing-now data is optional. Any failure except a CloseForm one or a cancellation yields
    /// null and lets the load succeed, while CloseForm is rethrown and fails the load. Clone gives
    /// an element that does not depend on the document it was read from.
    /// </summary>
    private async Task<JsonElement?> TryRn(PbxScope scope)
    {
        try
        {
            return PbxRouteChecks.RoutingNow(
                await PbxRoutesApi.RoutingNowAsync(Api,
                    scope))?.Clone();
        }
        catch (PbxManageException ex) when (
            ex.Action == PbxErrorAction.CloseForm)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private void Set(PmRoutesState s,
        PmRouteCard? card = null)
    {
        // Passing a card goes through Show, which also clears errors; without one, the state
        // renders as given.
        _s = s;
        if (card is { } c)
        {
            Show(c);
        }
        else
        {
            Render();
        }
    }

    /// <summary>
    /// Open a card.
    /// </summary>
    private void Show(PmRouteCard card)
    {
        // The shadow warning survives only on the inbound card, and opening any other card drops
        // it.
        _s = _s with
        {
            Card = card,
            Error = null,
            ErrorWeb = false,
            Shadow = card == PmRouteCard.Inbound
                ? _s.Shadow
                : null
        };
        // Opening groups with no draft starts a new-group draft through SelectGroup, which
        // renders.
        if (card == PmRouteCard.Groups &&
            _s.GroupDraft is null)
        {
            SelectGroup(null);
        }
        else
        {
            Render();
        }
    }

    private void Render()
    {
        // Context and overview are read again on every render so the panes see current values.
        _s = _s with
        {
            Ctx = _ctx(),
            Overview = _overview()
        };
        // The list renders in every load state, even while loading or after a failure.
        _list.Render(_s);
        UIElement? show = null;
        // Cards appear only when data is ready, and the inbound card also needs a line id;
        // otherwise show stays null.
        if (_s.Load == PbxHubLoad.Ready && _s.Canon is not null)
        {
            switch (_s.Card)
            {
                case PmRouteCard.Inbound when _s.LineId is not null:
                    _inbound.Render(_s);
                    show = _inbound.Root;
                    break;
                case PmRouteCard.Outbound:
                    _outbound.Render(_s);
                    show = _outbound.Root;
                    break;
                case PmRouteCard.Groups:
                    _groups.Render(_s);
                    show = _groups.Root;
                    break;
                case PmRouteCard.Check:
                    _check.Render(_s);
                    show = _check.Root;
                    break;
            }
        }

        // The host is called only when the card element changed and this section's list is the top
        // page. If another page is on top, _shown stays as is so a later render still pushes the
        // card.
        if (ReferenceEquals(show, _shown)
            || !ReferenceEquals(_host.Top()?.List, _list.Root))
        {
            return;
        }

        _shown = show;
        _host.ShowCard(show);
    }

    private void OpenLine(string lineId)
    {
        // Ids of unknown lines are ignored.
        if (_s.Canon is not { } canon ||
            canon.Line(lineId) is null)
        {
            return;
        }

        // Reopening the same line while its inbound card is open keeps the unsaved draft and
        // shadow. Otherwise the draft is rebuilt from the line's current route, or from the
        // default when its shape is not Simple.
        var same = _s.LineId == lineId &&
                   _s.Card == PmRouteCard.Inbound;
        var route = same && _s.Draft is not null
            ? _s.Draft
            : PbxRoutes.Shape(canon, lineId) is
              PbxRouteShape.Simple s
                ? s.Route
                : PbxSimpleRoute.Default;
        _s = _s with
        {
            LineId = lineId,
            Draft = route,
            Shadow = same ? _s.Shadow : null
        };
        Show(PmRouteCard.Inbound);
    }

    private void OpenCheck(string? lineId)
    {
        // The line falls back from the argument, to the last checked line, to the first loaded
        // line; with none, the card opens empty and no check runs.
        var id = lineId ?? _s.CheckLineId ??
                 _s.Canon?.Lines.FirstOrDefault()?.Id;
        _s = _s with
        {
            CheckLineId = id,
            Check = null
        };
        Show(PmRouteCard.Check);
        if (id is not null)
        {
            _ = CheckAsync(id);
        }
    }

    private void SelectGroup(string? groupId)
    {
        // A null or unknown id, or no data, gives a new-group draft with no selected group.
        var g = groupId is null || _s.Canon is null
            ? null
            : PbxRingGroups.Groups(_s.Canon)
                .FirstOrDefault(x => x.Id == groupId);
        _s = _s with
        {
            GroupId = g?.Id,
            GroupDraft = g is null
                ? PbxRingGroupDraft.New
                : PbxRingGroupDraft.Of(g),
            Error = null,
            ErrorWeb = false
        };
        Render();
    }

    /// <summary>
    /// One write at a time per key.
    /// </summary>
    private async Task<bool> RunAsync(string key,
        Func<PbxScope, Task> act, bool reload = true)
    {
        // A write whose key is already in flight is refused with false, and so is any write made
        // without a scope.
        if (_busy.Contains(key) ||
            Scope() is not { } scope)
        {
            return false;
        }

        // The wipe count is captured so results arriving after a wipe or revoke are dropped
        // instead of being written into a reset state.
        var wipes = _wipes;
        _busy.Add(key);
        _s = _s with
        {
            Error = null,
            ErrorWeb = false
        };
        // Rendering here lets the panes show the key as busy and the error as cleared.
        Render();
        var ok = false;
        var reloadNow = reload;
        try
        {
            await act(scope);
            ok = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation frees the key and propagates to the caller.
            _busy.Remove(key);
            throw;
        }
        catch (PbxManageException ex)
        {
            _busy.Remove(key);
            // A CloseForm failure revokes the section even if a wipe happened meanwhile.
            if (ex.Action == PbxErrorAction.CloseForm)
            {
                Revoke();
                return false;
            }

            if (wipes != _wipes)
            {
                return false;
            }

            // A known failure sets an error key and whether it points to the web admin, and the
            // exception decides whether data is reloaded.
            _s = _s with
            {
                Error = PbxRoutes.ErrorKey(ex),
                ErrorWeb = PbxRoutes.OpensWeb(ex)
            };
            reloadNow = PbxRoutes.Reloads(ex);
        }
        catch (Exception ex) when (
            ex is not OperationCanceledException)
        {
            _busy.Remove(key);
            if (wipes != _wipes)
            {
                return false;
            }

            // Any other failure shows a generic error and skips the reload.
            _s = _s with
            {
                Error = "pmErrGeneric"
            };
            reloadNow = false;
        }

        _busy.Remove(key);
        // Even a successful write reports false after a wipe, so callers skip their toast and any
        // follow-up.
        if (wipes != _wipes)
        {
            return false;
        }

        // A reload renders through LoadAsync; otherwise rendering here shows the error or the
        // freed key.
        if (reloadNow)
        {
            await LoadAsync();
        }
        else
        {
            Render();
        }

        // True only when the action completed, since every error path leaves ok false.
        return ok;
    }

    /// <summary>
    /// Works like Wipe, but also marks the load revoked, drops the data, renders and notifies the
    /// host.
    /// </summary>
    private void Revoke()
    {
        _gen++;
        _wipes++;
        _busy.Clear();
        _s = _s with
        {
            Load = PbxHubLoad.Revoked,
            Canon = null,
            Card = PmRouteCard.None,
            Draft = null,
            GroupDraft = null
        };
        Render();
        _host.Revoked();
    }

    private async Task SetClosedAsync(bool closed)
    {
        if (await RunAsync("daynight",
                s => PbxRoutesApi.DaynightSetAsync(Api, s,
                    closed)))
        {
            _host.Toast(SsText.T("pmSaved"));
        }
    }

    private async Task ToggleAsync(string ruleId,
        bool on)
    {
        // Keyed per rule, so different rules can toggle side by side but one rule cannot be
        // toggled twice at once.
        if (await RunAsync("toggle:" + ruleId,
                s => PbxRoutesApi.RoutingUpsertAsync(Api, s,
                    PbxRoutes.Toggle(ruleId, on))))
        {
            _host.Toast(SsText.T("pmSaved"));
        }
    }

    /// <summary>One inbound rule. thenCheck then runs it.</summary>
    private async Task SaveRouteAsync(bool thenCheck)
    {
        if (_s.Canon is not { } canon ||
            _s.LineId is not { } line ||
            _s.Draft is not { } d)
        {
            return;
        }

        // Validation depends on whether business hours exist, and a problem is shown as an error
        // without sending anything.
        if (d.Problem(_s.Hours.Count > 0) is { } ke)
        {
            Set(_s with
            {
                Error = ke
            });
            return;
        }

        // Null means the draft cannot be written as simple rules, so the error offers the web
        // admin instead.
        if (PbxRoutes.Upsert(canon, line, d, _s.Hours,
                SsText.T("pmRtQAfterHours")) is not { } items)
        {
            Set(_s with
            {
                Error = "pmWhyComplexRule",
                ErrorWeb = true
            });
            return;
        }

        if (!await RunAsync("save",
                s => PbxRoutesApi.RoutingUpsertAsync(Api, s,
                    items)))
        {
            return;
        }

        // This runs after RunAsync has reloaded, so the shadow test sees the saved rule. The
        // winning rule's name, or its id when it has no name, is kept for the inbound card and the
        // toast.
        var shadow = _s.Canon is { } now
            ? PbxRoutes.ShadowedBy(now, line)
            : null;
        _s = _s with
        {
            Shadow = shadow is null
                ? null
                : shadow.Name ?? shadow.Id
        };
        _host.Toast((_s.Shadow is { } wins
            ? SsText.F("pmRtShadowed",
                ("name", wins))
            : SsText.T("pmSaved")));
        // Opening the check card drops the shadow from state, after the toast has already used it.
        if (thenCheck)
        {
            OpenCheck(line);
        }
        else
        {
            Render();
        }
    }

    private async Task OutboundAsync(
        System.Text.Json.Nodes.JsonObject body)
    {
        if (await RunAsync("outbound",
                s => PbxRoutesApi.OutboundSetAsync(Api, s,
                    body)))
        {
            _host.Toast(SsText.T("pmSaved"));
        }
    }

    private async Task CountriesAsync(string mode,
        IReadOnlyList<string> allow)
    {
        // Nothing is sent when there is no data or no body can be built for the mode and list.
        if (_s.Canon is not { } canon ||
            PbxOutbound.CountriesBody(canon, mode, allow) is not
                { } body)
        {
            return;
        }

        await OutboundAsync(body);
    }

    private async Task SaveGroupAsync()
    {
        if (_s.GroupDraft is not { } d)
        {
            return;
        }

        // An invalid draft shows an error and sends nothing.
        if (!d.Valid)
        {
            Set(_s with
            {
                Error = "pmErrInvalidField"
            });
            return;
        }

        string? savedId = null;
        // Save and delete share the "group" key, so neither can start while the other is running.
        if (!await RunAsync("group", async scope =>
            {
                savedId = PbxRingGroups.SavedId(
                    await PbxRoutesApi.RingGroupSaveAsync(Api,
                        scope, d));
            }))
        {
            return;
        }

        _host.Toast(SsText.T("pmSaved"));
        // Reselects the saved group by the id from the response, falling back to the draft's own
        // id; the reload inside RunAsync has already refreshed the group list.
        SelectGroup(savedId ?? d.Id);
    }

    private async Task DeleteGroupAsync()
    {
        if (_s.GroupId is not { } id)
        {
            return;
        }

        if (!await RunAsync("group",
                s => PbxRoutesApi.RingGroupDeleteAsync(Api, s,
                    id)))
        {
            return;
        }

        _host.Toast(SsText.T("pmSaved"));
        // After a delete, a new-group draft is shown.
        SelectGroup(null);
    }

    private async Task BlockAsync(string raw, bool add)
    {
        // Only numbers being added are normalised, while a removal sends the value as given; a
        // number that fails to normalise is shown as an invalid field.
        var num = add ? PbxBlocklist.Normalize(raw) : raw;
        if (num is null)
        {
            Set(_s with
            {
                Error = "pmErrInvalidField"
            });
            return;
        }

        if (!await RunAsync("block",
                s => add
                    ? PbxRoutesApi.BlocklistAddAsync(Api, s,
                        num)
                    : PbxRoutesApi.BlocklistRemoveAsync(Api,
                        s,
                        num)))
        {
            return;
        }

        if (add)
        {
            // The entry field is cleared only after a successful add.
            _list.ClearBlock();
        }

        _host.Toast(SsText.T("pmSaved"));
    }

    private async Task CheckAsync(string lineId)
    {
        if (Scope() is not { } scope ||
            _s.Canon is not { } canon)
        {
            return;
        }

        // The generation is read, not bumped, so any later load or wipe makes this check drop its
        // result.
        var gen = _gen;
        _s = _s with
        {
            CheckLineId = lineId,
            Check = null,
            CheckLoading = true,
            Error = null
        };
        Render();
        try
        {
            var doc = await PbxRoutesApi.RoutingNowAsync(Api,
                scope);
            if (gen != _gen)
            {
                return;
            }

            // A routing-now that cannot be read keeps the cached one. The check uses the current
            // data, and a null result is shown as an unknown reason.
            _s = _s with
            {
                RoutingNow = PbxRouteChecks.RoutingNow(
                        doc)?.Clone() ??
                    _s.RoutingNow,
                CheckLoading = false,
                Check = PbxRouteChecks.Check(doc,
                    _s.Canon, lineId, PmKit.T)
            };
            if (_s.Check is null)
            {
                _s = _s with
                {
                    Error = "pmWhyUnknown"
                };
            }
        }
        catch (PbxManageException ex) when (
            ex.Action == PbxErrorAction.CloseForm)
        {
            // CloseForm revokes without the generation test.
            Revoke();
            return;
        }
        catch (Exception ex) when (
            ex is not OperationCanceledException)
        {
            if (gen != _gen)
            {
                return;
            }

            // Any other failure ends the loading state and shows an error key derived from the
            // exception.
            _s = _s with
            {
                CheckLoading = false,
                Error = PbxRoutes.ErrorKey(ex)
            };
        }

        Render();
    }
}
