using System.Security.Cryptography;
using System.Text.Encodings.Web;

namespace ZenroRex.Services;

public enum PrintAgentPairingStatus
{
    Registering,
    ReadyForBoarding,
    Boarded,
}
