using VelreVan.Handoff;

namespace VelreVan.Tests.Calls;

public class CallRequestTests
{
    [Fact]
    public void TelAndCalltoLinksGiveACleanNumber()
    {
        // Spaces, parentheses and hyphens are stripped from a tel number.
        Assert.Equal(new CallRequest("+49301234567", CallOrigin.Tel), CallRequestParser.Parse("tel:+49 (30) 1234-567"));
        // callto is percent-decoded and a leading "00" becomes "+": "0049%2030123" gives "0049
        // 30123", then "+4930123".
        Assert.Equal("+4930123", CallRequestParser.Parse("callto:0049%2030123")!.Number);
        // The scheme is matched without regard to case, and parameters after ';' are dropped.
        Assert.Equal("+123", CallRequestParser.Parse("TEL:+123;phone-context=example.com")!.Number);
        // A tel link with letters gives null, not an empty number.
        Assert.Null(CallRequestParser.Parse("tel:call-me-maybe"));
        Assert.True(CallRequestParser.IsLinkWithoutNumber("tel:"));
    }

    [Fact]
    public void SipLinksKeepTheAddressOrFallBackToTheNumber()
    {
        // The sips scheme, user, host and port are kept, while URI parameters and headers are
        // dropped.
        Assert.Equal(new CallRequest("sips:alice@pbx.example:5061", CallOrigin.Sip),
            CallRequestParser.Parse("sips:alice@pbx.example:5061;transport=tls?subject=hi"));
        // A sip link with only digits and no host still parses, with the digits as the target.
        Assert.Equal(new CallRequest("204", CallOrigin.Sip), CallRequestParser.Parse("sip:204"));
        // Angle brackets in the user part make the link invalid.
        Assert.Null(CallRequestParser.Parse("sip:<script>@pbx"));
        Assert.Null(CallRequestParser.Parse("mailto:alice@pbx.example"));
    }

    [Fact]
    public void TheAppsOwnCallLinkCarriesItsContext()
    {
        // %2B decodes to "+", and the trailing newline (%0A) is cut from the name.
        var r = CallRequestParser.Parse("garvora-phone://call/?number=%2B4930555&name=Ann%0A&ref=crm-7");

        Assert.Equal(new CallRequest("+4930555", CallOrigin.Protocol, "Ann", null, "crm-7"), r);
        Assert.False(r!.IsLink);
        // Only the "call" host of the app's scheme is a call link.
        Assert.Null(CallRequestParser.Parse("garvora-phone://open?number=123"));
    }

    [Fact]
    public void EmergencyNumbersRouteAwayFromSip()
    {
        var gb = new[] { "GB" };

        Assert.Equal(new CallRoute(CallRouteKind.Emergency, "112"), CallRoutes.Of(CallRequestParser.Parse("tel:112")!, gb));
        // Only the user part of a sip address is checked against emergency numbers.
        Assert.Equal(new CallRoute(CallRouteKind.Emergency, "999"), CallRoutes.Of(CallRequestParser.Parse("sip:999@pbx.example")!, gb));
        // 911 is routed as an emergency with no region at all, after its spaces are removed.
        Assert.Equal(new CallRoute(CallRouteKind.Emergency, "911"), CallRoutes.Of(new CallRequest("9 1 1", CallOrigin.Protocol), []));
        Assert.Equal(new CallRoute(CallRouteKind.Emergency, "110"), CallRoutes.Of(CallRequestParser.Parse("tel:110")!, ["DE"]));
        // Emergency numbers must match exactly; "1120" has 112 as a prefix but stays direct.
        Assert.Equal(new CallRoute(CallRouteKind.Direct, "1120"), CallRoutes.Of(CallRequestParser.Parse("tel:1120")!, gb));
        // A leading '*' makes it a service code, not an emergency call.
        Assert.Equal(CallRouteKind.Direct, CallRoutes.Of(CallRequestParser.Parse("tel:*112")!, gb).Kind);
    }
}
