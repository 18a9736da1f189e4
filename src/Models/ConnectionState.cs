/*
 * Holds the display labels for connected, connecting and disconnected states.
 */
namespace VelvaRix.App.Models;

public static class ConnectionState
{
    public const string Connect = "متصل";
    public const string Connecting = "درحال اتصال";
    public const string Disconnect = "نامتصل";
}
