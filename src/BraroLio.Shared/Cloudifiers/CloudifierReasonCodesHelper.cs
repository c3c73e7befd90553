/*
 * Turns Cloudifier reason codes into fixed English descriptions.
 */
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using RestSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace BraroLio.Shared.Cloudifiers;

public static class CloudifierReasonCodesHelper
{
    public static string GetReasonCodeDescription(CloudifierReasonCode reasonCode)
    {
        // Four codes have their own text. Any other value, including one cast from an undefined
        // integer, yields "Unknown reason code.", so a new enum member needs an arm here to get a
        // description.
        return reasonCode switch
        {
            CloudifierReasonCode.AlreadyConnected => "The Cloudifier with the given API key is already connected.",
            CloudifierReasonCode.CouldNotBeAddedToCluster => "The Cloudifier could not be added to or updated in the cluster.",
            CloudifierReasonCode.ConnectionCouldNotBeAdded => "The connection to the Cloudifier could not be added.",
            CloudifierReasonCode.ConnectionCouldNotBeRetrieved => "The connection to the Cloudifier could not be retrieved.",
            _ => "Unknown reason code."
        };
    }
}
