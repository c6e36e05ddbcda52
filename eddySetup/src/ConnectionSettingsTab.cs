/*
 * Enumerations naming why a connection ended and the three tabs of the EvneRex view.
 */
namespace eddySetup;

public enum DisconnectReason
{
    ManualDisconnect,
    ConnectionLost
}

public enum EvneRexTab
{
    INFO,
    COMMANDS,
    SETTINGS
}
