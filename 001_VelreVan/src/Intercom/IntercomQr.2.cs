using ZXing;
using ZXing.QrCode.Internal;

namespace VelreVan.Intercom;

/// <summary>
/// Матрица QR для экрана вызова на ZXing.Net. Encoder вызывается напрямую,
/// чтобы получить матрицу модулей.
/// </summary>
public static class IntercomQr
{
    /// Сторона матрицы модулей и модули построчно: true — тёмный модуль.
    public static (int Size, bool[] Dark)? Matrix(string value)
    {
        // Empty input gives no matrix.
        if (value.Length == 0) return null;
        try
        {
            // UTF-8 so non-ASCII text encodes into bytes the scanner can read back.
            var hints = new Dictionary<EncodeHintType, object?>
                { [EncodeHintType.CHARACTER_SET] = "UTF-8" };
            // Уровень коррекции ошибок M.
            ByteMatrix m = Encoder.encode(value, ErrorCorrectionLevel.M, hints).Matrix;
            int size = m.Width;
            var dark = new bool[size * size];
            // Row-major: cell (x, y) sits at y*size+x, e.g. size 21, x 3, y 2 → 45.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    dark[y * size + x] = m[x, y] == 1;
            return (size, dark);
        }
        catch (Exception)
        {
            // Длиннее лимита версии 40 для M — экран покажет только код.
            return null;
        }
    }
}
