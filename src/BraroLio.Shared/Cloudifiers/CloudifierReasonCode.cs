/*
 * Numbered reason codes for cloudifier connection outcomes, starting at 1.
 */
namespace BraroLio.Shared.Cloudifiers
{
    public enum CloudifierReasonCode
    {
        AlreadyConnected = 1,
        CouldNotBeAddedToCluster = 2,
        ConnectionCouldNotBeAdded = 3,
        ConnectionCouldNotBeRetrieved = 4
    }
}
