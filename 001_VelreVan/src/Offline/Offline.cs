/*
 * Enums for outbox item kinds, cloud health, availability kind and banner tone.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Offline;

/// <summary>
/// Ten kinds, numbered 0 (Change) to 9 (BookName), and inserting a member shifts the numbers of
/// every member after it.
/// </summary>
public enum OutboxWhat
{
    Change,
    Callback,
    Task,
    Connection,
    Hours,
    Plan,
    Contact,
    Note,
    CrmLink,
    BookName,
}

public enum PaCloudState { Ok, Degraded, Down }

public enum AvailabilityKind { Pause, Dnd }

public enum PaBannerTone { Info, Waiting, Error }

