using System.Text;

namespace VelreVan.Push
{
    /// <summary>Bildirim yüzeyinin saf kısmı: kimlikler, arg
    /// denetimi, UTF-8 çözümleme ve soğuk push kararı.</summary>
    public static class PhoneEntraPush
    {
        /// <summary>Push etkinleştirme kimliği.</summary>
        public static readonly Guid AppId =
            new("00000000-0000-0000-0000-000000000000");

        public static readonly Guid ObjectId =
            new("00000000-0000-0000-0000-000000000001");

        /// <summary>Windows runtime'ın push-server ile başlatmada
        /// eklediği argüman.</summary>
        public const string PushServerArgument = "----WindowsAppRuntimePushServer:";

        /// <summary>
        /// Matches the marker anywhere in any argument, ignoring case.
        /// </summary>
        public static bool IsPushServerLaunch(IEnumerable<string> args) =>
            args.Any(a => a.Contains(PushServerArgument, StringComparison.OrdinalIgnoreCase));

        /// <summary>Yükü UTF-8 olarak çözer, baştaki BOM'u atar; boş yükte
        /// null.</summary>
        public static string? DecodePayload(byte[]? payload)
        {
            if (payload is null || payload.Length == 0) return null;
            var s = Encoding.UTF8.GetString(payload);
            // Only a single leading U+FEFF is removed.
            return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
        }

        /// <summary>Soğuk başlatmada ham push: yalnız CANCEL çağrı toast'ını
        /// düşürür, gerisi yok sayılır.</summary>
        public static ColdPush OnColdRaw(string? json)
        {
            // Only call CANCEL pushes matter before the app is running. Other payloads, including
            // unparseable ones, are ignored.
            var e = PhoneWakeFlow.FromRaw(json);
            return e is { Type: CallPushType.Cancel }
                ? new ColdPush(ColdPushKind.DropCallToast, e.CallId)
                : new ColdPush(ColdPushKind.Ignore, null);
        }
    }

    public sealed record ColdPush(ColdPushKind Kind, string? CallId);
}
