/*
 * Encodes a string as a QR code with ZXing's encoder, using error correction level M and the UTF-8
 * character set. It flattens the module matrix into a row-major bool array returned with its side
 * length.
 */
using System;
using System.Collections.Generic;
using ZXing.QrCode.Internal;

namespace VelreVan.Intercom
{
    // a QR code as a square grid of modules — true is ink.
    public static class IntercomQr
    {
        public static (int Size, bool[] Modules)? Matrix(string value)
        {
            // Empty input, or any exception thrown while encoding, yields null.
            if (value.Length == 0)
            {
                return null;
            }
            try
            {
                IDictionary<ZXing.EncodeHintType, object> hints = new Dictionary<ZXing.EncodeHintType, object>
                {
                    [ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8",
                };
                ByteMatrix m = Encoder.encode(value, ErrorCorrectionLevel.M, hints).Matrix;
                int size = m.Width;
                bool[] modules = new bool[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Cell (x, y) goes to y * size + x, so for size 21, x=3 and y=2 is index
                        // 45. Only the value 1 counts as ink.
                        modules[y * size + x] = m[x, y] == 1;
                    }
                }
                return (size, modules);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
