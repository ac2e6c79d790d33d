/*
 * Names three print agent pairing states: registering, ready for boarding and boarded.
 */
namespace ZenroRex.Services;

public enum PrintAgentPairingStatus
{
    Registering,
    ReadyForBoarding,
    Boarded,
}
