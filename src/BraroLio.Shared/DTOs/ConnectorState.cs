/*
 * Lifecycle states a connector can be in, from New through Running to Stopped or Broken.
 */
namespace BraroLio.Shared.DTOs;

public enum ConnectorState
{
    Starting,
    Running,
    Stopping,
    Stopped,
    Restarting,
    Inactive,
    New,
    Broken
}
