/*
 * Carries connection status flags, connected and connecting, for state changes.
 */
namespace VelvaRix.App.Models
{
    public class ConnectionStateChangedEventArgs
    {
        public bool IsConnect { get; set; }

        public bool IsConnecting { get; set; }
    }
}
