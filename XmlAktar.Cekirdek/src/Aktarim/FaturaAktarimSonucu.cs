/*
 * The outcome of transferring one invoice, keyed by its file path: status ("OK" when written),
 * check text and log text.
 */
namespace XmlAktar.Cekirdek.Aktarim;

public sealed record FaturaAktarimSonucu(string FaturaKimligi, string KayitDurumu, string? Kontrol, string? Log);
