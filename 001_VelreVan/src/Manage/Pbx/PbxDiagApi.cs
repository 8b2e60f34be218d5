using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx
{
    /// <summary>Diagnose-API-Adapter: scope-basierte, lesende Abrufe («readOnly»).
    /// Parsen ausschliesslich in <see cref="PbxDiag"/>.</summary>
    public static class PbxDiagApi
    {
        /// <summary>selftest.run → Urteil.</summary>
        public static async Task<PbxStOutcome> SelftestAsync(this PbxManageApi api, PbxScope scope, CancellationToken ct = default) =>
            PbxDiag.ParseOutcome(await api.SendAsync("selftest.run", scope, ct: ct).ConfigureAwait(false));

        /// <summary>VM-Gesundheit (vm.status).</summary>
        public static Task<JsonElement> VmStatusAsync(this PbxManageApi api, PbxScope scope, CancellationToken ct = default) =>
            api.SendAsync("vm.status", scope, ct: ct);

        /// <summary>VM-Zähler (vm.stats).</summary>
        public static Task<JsonElement> VmStatsAsync(this PbxManageApi api, PbxScope scope, CancellationToken ct = default) =>
            api.SendAsync("vm.stats", scope, ct: ct);

        /// <summary>Log-Zeilen der Stunde vor <paramref name="now"/> (vm.logs).</summary>
        public static async Task<IReadOnlyList<PbxDiagLogLine>> ErrorsHourAsync(this PbxManageApi api, PbxScope scope, DateTimeOffset now, CancellationToken ct = default) =>
            PbxDiag.LogLinesOf(await api.SendAsync("vm.logs", scope, query: PbxDiag.LogsQuery(now), ct: ct).ConfigureAwait(false));

        /// <summary>Audit-Seite (audit.get), begrenzt durch <paramref name="before"/>.</summary>
        public static async Task<PbxAuditPage> AuditAsync(this PbxManageApi api, PbxScope scope, string? before, CancellationToken ct = default) =>
            PbxDiag.AuditPage(await api.SendAsync("audit.get", scope, query: PbxDiag.AuditQuery(before), ct: ct).ConfigureAwait(false));
    }
}
