/*
 * Carries one string that reports a device's registration status.
 */
namespace ZenroRex.Models;

public record DeviceRegistrationStatusResponse(
    string DeviceRegistrationStatus);
