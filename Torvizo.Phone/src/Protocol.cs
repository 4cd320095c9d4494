/*
 * Immutable positional records for pairing and backup messages; BackupStartRequest wraps a list of
 * PhoneFileInfo entries, and BackupStartResponse returns a session id, needed paths and totals.
 */
namespace Torvizo.Phone;

public sealed record PairCompleteResponse(string DeviceId, string Token, string PcName);

public sealed record PhoneFileInfo(string Path, long Size, long MtimeMs);

public sealed record BackupStartRequest(List<PhoneFileInfo> Files);

public sealed record BackupStartResponse(string SessionId, List<string> Needed, int TotalFiles, long NeededBytes);

public sealed record UploadResponse(string Sha256, long Size);

/// <summary>
/// Being records, two responses with equal counts and Stamp compare equal.
/// </summary>
public sealed record BackupFinishResponse(int Uploaded, int Versioned, int Unchanged, int MissingOnPhone, int Failed, string Stamp);
