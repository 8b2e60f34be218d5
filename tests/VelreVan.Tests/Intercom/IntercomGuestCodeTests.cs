/*
 * Tests how an intercom reply becomes a guest code and when that code's ticket is renewed. Also
 * checks that the pairing QR matrix decodes back to its payload, that dictated codes are
 * normalized or refused, and how many spoken words a text counts as.
 */
using System.Text.Json;
using VelreVan.Intercom;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace VelreVan.Tests.Intercom;

public class IntercomGuestCodeTests
{
    private static IntercomDevice Reply(string json) => IntercomDevice.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void AMintedTicketBecomesTheCodeAndIsRenewedJustBeforeItExpires()
    {
        var minting = new IntercomGuestCode("gq-0000000000000000");
        var code = IntercomGuest.CodeOf(Reply("""
            {"deviceId":"gq-1111111111111111","state":"pairing",
             "guest":{"url":"https://door.example/g/abc","ticketExpiresAt":100000,"until":900000}}
            """), minting);

        Assert.Equal("gq-1111111111111111", code.DeviceId);
        Assert.Equal("https://door.example/g/abc", code.Url);
        Assert.False(code.Busy);
        // With ticketExpiresAt at 100000, renewal is due from 98,000 on, 2,000 before expiry.
        Assert.False(IntercomGuest.NeedsRenew(code, 97_999));
        Assert.True(IntercomGuest.NeedsRenew(code, 98_000));

        // A renewal reply without a ticket keeps the one on hand.
        var renewed = IntercomGuest.CodeOf(Reply("""{"deviceId":"","state":"pairing"}"""), code with { Busy = true });
        Assert.Equal(code, renewed);
    }

    [Fact]
    public void ThePairingQrDecodesBackToTheCodeItCarries()
    {
        var payload = IntercomCode.QrPrefix + "ABCD2345";
        var (size, dark) = IntercomQr.Matrix(payload)!.Value;

        // The matrix comes back row-major, so module (x, y) sits at y * size + x, while BitMatrix
        // indexes column first.
        var bits = new BitMatrix(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (dark[y * size + x]) bits[x, y] = true;
        // Decoder reads the module grid directly, with no image detection, so the matrix alone
        // must carry the payload.
        var text = new Decoder().decode(bits, null)?.Text;

        Assert.Equal(payload, text);
        Assert.Equal("ABCD2345", IntercomCode.Normalize(text!));
        Assert.Null(IntercomQr.Matrix(""));
    }

    [Fact]
    public void ADictatedCodeOutsideTheAlphabetIsRefused()
    {
        Assert.Equal("ABCD2345", IntercomCode.Normalize(" abcd-2345 "));
        // One 0 is enough to refuse the whole code.
        Assert.Null(IntercomCode.Normalize("ABCD0345"));
        Assert.Null(IntercomCode.Normalize("ABCD234"));
    }

    [Fact]
    public void SpokenWordsCountOncePerLatinWordAndPerTwoHanOrKanaSigns()
    {
        Assert.Equal(2, LangLock.SpeechWords("hello world"));
        // Five kana count as three: every two signs make a word, and the leftover one counts too.
        Assert.Equal(3, LangLock.SpeechWords("こんにちは"));
        Assert.Equal(2, LangLock.SpeechWords("你好世界"));
    }
}
