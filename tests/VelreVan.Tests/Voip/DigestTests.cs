using Garvora.Voip;

namespace VelreVan.Tests.Voip;

public class DigestTests
{
    [Fact]
    public void AnswersA401ChallengeWithTheRfc2617Response()
    {
        var challenge = Digest.ParseChallenge(
            "Digest realm=\"testrealm@host.com\", qop=\"auth,auth-int\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"");

        // A fixed nc and cnonce make the response deterministic, so it can be compared with a
        // known value.
        var header = Digest.Authorization(challenge, "GET", "/dir/index.html", "Mufasa", "Circle Of Life", nc: 1, cnonce: "0a4f113b");

        Assert.Contains("response=\"6629fae49393a05397450978507c4ef1\"", header);
        // The challenge offers both auth and auth-int. The answer must choose auth, with nc
        // written as eight hex digits.
        Assert.Contains("qop=auth, nc=00000001, cnonce=\"0a4f113b\"", header);
        Assert.Contains("opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"", header);
    }

    [Theory]
    [InlineData("algorithm=SHA-512-256")]
    [InlineData("qop=\"auth-int\"")]
    public void RefusesAChallengeItCannotAnswer(string param)
    {
        // An unsupported algorithm, or a qop offering only auth-int, must throw rather than
        // produce an answer.
        var challenge = Digest.ParseChallenge("Digest realm=\"r\", nonce=\"n\", " + param);
        Assert.Throws<Digest.UnsupportedDigestException>(() => Digest.Authorization(challenge, "REGISTER", "sip:pbx", "u", "p"));
    }

    [Fact]
    public void AnswersTheStrongestOfferedChallenge()
    {
        // The challenge naming SHA-256 must win over the one with no algorithm, even though it is
        // listed second.
        var best = Digest.Strongest(["Digest realm=\"r\", nonce=\"a\"", "Digest realm=\"r\", nonce=\"b\", algorithm=SHA-256"]);
        Assert.Equal("b", best!["nonce"]);
        Assert.Contains("algorithm=SHA-256", Digest.Authorization(best, "REGISTER", "sip:pbx", "u", "p"));
    }
}
