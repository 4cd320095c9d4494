/*
 * Holds the counts, byte total, stamp and job folder of one USB backup run, plus an Italian
 * summary line.
 */
namespace Torvizo.Phone;

public sealed record UsbBackupResult(
	int Copied, int Versioned, int Unchanged, int MissingOnPhone, int Failed,
	long BytesCopied, string Stamp, string JobFolder) {
	/// <summary>
	/// Missing and failed counts appear only when above zero; Versioned and BytesCopied never
	/// appear.
	/// </summary>
	public string Summary =>
		$"{Copied} nuovi/modificati, {Unchanged} invariati" +
		(MissingOnPhone > 0 ? $", {MissingOnPhone} non più sul telefono" : "") +
		(Failed > 0 ? $", {Failed} non copiati" : "");
}
