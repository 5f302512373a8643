/*
 * Defines an exception that carries a message and, optionally, the exception that caused it.
 */
namespace XmlAktar.Cekirdek.Faturalar;

public sealed class FaturaOkumaHatasi : Exception
{
	public FaturaOkumaHatasi(string message) : base(message) { }
	public FaturaOkumaHatasi(string message, Exception innerException) : base(message, innerException) { }
}
