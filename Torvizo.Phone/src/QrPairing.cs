namespace Torvizo.Phone;

/// <summary>The one-shot QR-code pairing payload shown by the PC.</summary>
public sealed record QrPairing(string Host, int Port, string Fingerprint, string PairingId, string Code, string PcName)
{
    /// <summary>URI encoded into the QR code: torvizo://pair?h=&p=&fp=&pid=&c=&n=</summary>
    public string ToUri() => $"torvizo://pair?h={Uri.EscapeDataString(Host)}&p={Port}&fp={Uri.EscapeDataString(Fingerprint)}&pid={PairingId}&c={Code}&n={Uri.EscapeDataString(PcName)}";
}

// ---- DTOs -------------------------------------------------------------------------------
public sealed record PairQrRequest(string PairingId, string Code, string DeviceName, string DeviceModel);
/// <summary>
/// Sent in reply to discovery so a phone can find the PC's port and certificate fingerprint.
/// </summary>
public sealed record DiscoveryReply(string Service, int Version, string PcName, int Port, string Fingerprint, string ServerId);
public sealed record PairBeginRequest(string DeviceName, string DeviceModel);
/// <summary>
/// Pairing starts with a time-limited id; completion then sends that id together with the code.
/// </summary>
public sealed record PairBeginResponse(string PairingId, int ExpiresInSeconds);
public sealed record PairCompleteRequest(string PairingId, string Code);
