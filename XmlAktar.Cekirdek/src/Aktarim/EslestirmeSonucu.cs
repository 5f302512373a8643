/*
 * The outcome of matching one invoice: its accounts, the check text ("" when it may be
 * transferred), whether a customer account is to be opened, warnings and the matched account name.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Cekirdek.Aktarim;

public sealed record EslestirmeSonucu(
    Fatura Fatura,
    Yon Yon,
    HesapAtamasi Atama,
    string? Kontrol,
    bool AcilacakCari,
    string? Uyari,
    string? CariAdi);
