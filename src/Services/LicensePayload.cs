/*
 * Immutable record of a machine hash byte array, an optional UTC expiry and an optional customer
 * name.
 */
using System;

namespace QuaneZa.Services
{
    public sealed record LicensePayload(byte[] MachineHash, DateTime? ExpiresUtc, string? Customer);
}
