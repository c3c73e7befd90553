/*
 * Describes an IceLib-fed item: its id, display name, longest waiting time and date per key, and a
 * free-form value dictionary.
 */
namespace BraroLio.Connectors.GenesysPureConnect.Models.Interfaces
{
    public interface IIceLibData
    {
        string Id { get; set; }
        string DisplayName { get; set; }
        Dictionary<string, TimeSpan> CurrentLongestWaitingTime { get; set; }
        Dictionary<string, DateTime> CurrentLongestWaitingDate { get; set; }
        Dictionary<string, object> IceLibData { get; set; }
    }
}
