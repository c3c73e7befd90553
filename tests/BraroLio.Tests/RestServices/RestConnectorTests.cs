/*
 * Probe subclasses RestConnector so the tests can see whether a request made with GetRequest
 * connects first. Each test calls Get and then checks Connects: none for authentication type
 * "none", one for a missing token even across two requests, and one for an expired token. The
 * helper tests build property dictionaries from comma-separated key=value strings and check the
 * checks' answers.
 */
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Connectors.Rest;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BraroLio.Tests.RestServices;

/// <summary>
/// The token rules RestConnector applies before each request, and RestConnectorHelper's checks of
/// the connector properties.
/// </summary>
public class RestConnectorTests
{
    /// <summary>
    /// Counts the Connect calls the token check makes; each gives a token valid for an hour. Its
    /// requests go to a closed port on this machine, since only the token check matters here.
    /// </summary>
    private class Probe : RestConnector
    {
        public int Connects;

        public Probe(string authenticationType) : base(new ConnectorDTO { Id = 1, Type = "Probe", Properties = new() { ["authenticationType"] = authenticationType } },
            NullLogger<BaseConnector>.Instance, null, null)
        {
        }

        protected override Task<ConnectResult> Connect(Dictionary<string, object> properties)
        {
            Connects++;
            // The token stays valid for an hour, so a second request in the same test finds it and
            // does not connect again.
            SetApiToken("access", null, DateTime.UtcNow.AddHours(1));
            return Task.FromResult(new ConnectResult { Connected = true });
        }

        /// <summary>
        /// Not used by these tests, which only go through Get.
        /// </summary>
        public override Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO> queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string> orderBy = null)
            => throw new NotSupportedException();

        public Task<string> Get() => GetRequest("http://127.0.0.1:9/");

        /// <summary>
        /// Sets a token with a chosen expiry without counting a Connect.
        /// </summary>
        public void SetToken(DateTime expireDate) => SetApiToken("access", null, expireDate);
    }

    [Fact]
    public async Task AuthenticationTypeNone_SendsWithoutConnecting()
    {
        var probe = new Probe("none");

        await probe.Get();

        Assert.Equal(0, probe.Connects);
    }

    [Fact]
    public async Task MissingToken_ConnectsOnce_ThenKeepsTheToken()
    {
        var probe = new Probe("oauth2");

        await probe.Get();
        await probe.Get();

        // Two requests made only one Connect: the first stored a token and the second reused it.
        Assert.Equal(1, probe.Connects);
    }

    [Fact]
    public async Task ExpiredToken_Reconnects()
    {
        var probe = new Probe("oauth2");
        // The token expired one second ago, so the next request must connect.
        probe.SetToken(DateTime.UtcNow.AddSeconds(-1));

        await probe.Get();

        Assert.Equal(1, probe.Connects);
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("grantType=password,username=u", false)]
    [InlineData("grantType=password,username=u,password=p", true)]
    [InlineData("grantType=client_credentials,clientId=c", false)]
    [InlineData("grantType=client_credentials,clientId=c,clientSecret=s", true)]
    [InlineData("grantType=other", true)]
    public void ContainsAllNeededOAuth2Properties_WantsTheGrantTypeAndItsCredentials(string properties, bool expected)
    {
        // "" with RemoveEmptyEntries gives an empty dictionary. "grantType=password,username=u"
        // gives {grantType: password, username: u}, which lacks password, so the answer is false.
        var dictionary = properties.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('='))
            .ToDictionary(x => x[0], x => (object)x[1]);

        Assert.Equal(expected, new RestConnectorHelper(null).ContainsAllNeededOAuth2Properties(dictionary));
    }

    [Fact]
    public void ContainsAllAdditionalProperties_WantsEveryOne()
    {
        var helper = new RestConnectorHelper(null);
        var properties = new Dictionary<string, object> { ["host"] = "h", ["token"] = "t" };

        Assert.True(helper.ContainsAllAdditionalProperties(properties, new List<string> { "host", "token" }));
        // One missing key, domain, is enough to answer false.
        Assert.False(helper.ContainsAllAdditionalProperties(properties, new List<string> { "host", "domain" }));
    }
}
