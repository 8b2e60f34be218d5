namespace Garvora.Voip;

/// <summary>Колбэки живого <see cref="IPbxSocket"/>: открытие, текстовый и бинарный кадр, конец линка.</summary>
public sealed record PbxSocketEvents(
    Action OnOpen,
    Action<string> OnText,
    Action<byte[]> OnBinary,
    Action<PbxSocketEnd> OnEnd);
