using Garvora.Voip;

namespace VelreVan.Tests.Voip;

public class DigestTests
{
    [Fact]
    public void AnswersA401ChallengeWithTheRfc2617Response()
    {
        var challenge = Digest.ParseChallenge(
            "Digest realm=\"testrealm@host.com\", qop=\"auth,auth-int\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"");

        var header = Digest.Authorization(challenge, "GET", "/dir/index.html", "Mufasa", "Circle Of Life", nc: 1, cnonce: "0a4f113b");

        Assert.Contains("response=\"6629fae49393a05397450978507c4ef1\"", header);
        Assert.Contains("qop=auth, nc=00000001, cnonce=\"0a4f113b\"", header);
        Assert.Contains("opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"", header);
    }

    [Fact]
    public void RefusesAnAlgorithmOtherThanMd5()
    {
        var challenge = Digest.ParseChallenge("Digest realm=\"r\", nonce=\"n\", algorithm=SHA-256");
        Assert.Throws<NotSupportedException>(() => Digest.Authorization(challenge, "REGISTER", "sip:pbx", "u", "p"));
    }
}
