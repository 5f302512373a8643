/*
 * Transfers invoices into the target program in three steps. EslestirAsync matches each invoice's
 * counterparty and account codes and reports its check status. AnaAktarAsync posts accounting
 * vouchers for the selected invoices, and StokAktarAsync posts stock vouchers from stock rows
 * grouped by invoice. Both posting methods reject invoices already in the target or earlier in the
 * same batch, can open a missing customer account, and write each voucher inside its own
 * TransactionScope that completes only after a successful write. In single-voucher mode (TekFis),
 * accepted invoices are collected during the loop and handed to separate combining steps
 * afterwards; per-invoice errors become result entries, and only cancellation escapes.
 */
using System.Transactions;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Fisler;
using XmlAktar.Cekirdek.Hedef;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Cekirdek.Kontroller;
using XmlAktar.Cekirdek.Stok;
namespace XmlAktar.Cekirdek.Aktarim;
public sealed partial class AktarimServisi
{
    /// <summary>
    /// Status text for an accounting voucher rejected as a duplicate; the stock variant differs
    /// only by its trailing period, so callers comparing statuses must use the matching one.
    /// </summary>
    public const string MukerrerAna = "RED-Fiş kaydı var";
    public const string MukerrerStok = "RED-Fiş kaydı var.";
    public const string BosKimlikHatasi = "TC/Vergi no boş olduğu için hesap planı oluşturulamadı";
    public const string DisTransactionHatasi = "Aktarım bir dış transaction içinde çağrılamaz.";

    /// <summary>
    /// Exact write error text that YazmaHatasiSonucu treats as a duplicate rather than a failure;
    /// any other text, including an empty one, counts as a failed write.
    /// </summary>
    private const string KayitVarYazmaHatasi = "kayıt zaten var";

    private readonly IHedefProgram _hedef;

    /// <summary>
    /// Year passed to FaturaKontrolu.Kontrol on every check.
    /// </summary>
    private readonly int _yil;

    public AktarimServisi(IHedefProgram hedef, int yil)
    {
        _hedef = hedef ?? throw new ArgumentNullException(nameof(hedef));
        _yil = yil;
    }

    /// <summary>
    /// Returns one result per input, in input order, without writing anything; account code
    /// settings are read at most once per direction for the whole call.
    /// </summary>
    public async Task<IReadOnlyList<EslestirmeSonucu>> EslestirAsync(IReadOnlyList<(Fatura Fatura, Yon Yon)> faturalar, AktarimSecenekleri s)
    {
        s.Dogrula();
        var sonuclar = new List<EslestirmeSonucu>(faturalar.Count);
        var onbellek = new Dictionary<Yon, (HesapKoduAyari Ayar, string Hata)>();
        foreach (var (fatura, yon) in faturalar)
        {
            // A failed settings read does not stop matching: the invoice continues with
            // HesapKoduAyari.Bos and the error is carried as a warning.
            var ayarSonucu = await AyarOkuAsync(yon).ConfigureAwait(false);
            var ayarlar = ayarSonucu.Ayar;
            var ayarUyarilari = new List<string>();
            if (ayarSonucu.Hata != null)
            {
                ayarUyarilari.Add(ayarSonucu.Hata);
            }

            var yuvarlamaHesabi = ayarlar.Yuvarlama;
            // A negative rounding amount takes the rounding account of the opposite direction,
            // e.g. a sales invoice with Yuvarlama -0.02 uses the purchase settings' Yuvarlama
            // account.
            if (fatura.Yuvarlama is < 0)
            {
                var kusurAyar = await AyarOkuAsync(yon == Yon.Satis ? Yon.Alis : Yon.Satis).ConfigureAwait(false);
                // Skips the warning only when the same text is already listed, so one failed read
                // is not reported twice for a single invoice.
                if (kusurAyar.Hata != null && !ayarUyarilari.Contains(kusurAyar.Hata))
                {
                    ayarUyarilari.Add(kusurAyar.Hata);
                }

                yuvarlamaHesabi = kusurAyar.Ayar.Yuvarlama;
            }

            var taraf = TarafSec(fatura, yon);
            var kimlik = taraf.KimlikNo;
            var kimlikVar = !string.IsNullOrWhiteSpace(kimlik);
            var cariKodu = "";
            string cariAdi = null;
            var acilacakCari = false;
            // Without an identity number no lookup is made and the invoice falls through to the
            // closing account or stays without a counterparty code.
            if (kimlikVar)
            {
                try
                {
                    var eslenen = await _hedef.CariBulAsync(yon, kimlik).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(eslenen.Kod))
                    {
                        cariKodu = eslenen.Kod;
                        cariAdi = eslenen.Ad;
                        // With several matches the returned code is still used, and only a warning
                        // is added.
                        if (eslenen.BirdenFazla)
                        {
                            ayarUyarilari.Add(CariKodu.BirdenFazlaUyarisi(cariKodu));
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ayarUyarilari.Add("cari aranamadı: " + Ozetler(ex));
                }
            }

            if (cariKodu == "")
            {
                if (s.KapatmaHesabiKullan)
                {
                    cariKodu = ayarlar.Kapatilacak;
                }
                else if (s.HesapPlaniOlustur & kimlikVar)
                {
                    acilacakCari = true;
                }
            }

            var hesap = new HesapAtamasi(KullanilanHesaplar(fatura, ayarlar, yuvarlamaHesabi), cariKodu);
            var durum = FaturaKontrolu.Kontrol(fatura, yon, hesap, _yil, s.HesapPlaniOlustur);
            sonuclar.Add(
                new EslestirmeSonucu(
                    fatura,
                    yon,
                    hesap,
                    durum,
                    acilacakCari,
                    ayarUyarilari.Count == 0 ? null : string.Join(
                        " | ",
                        ayarUyarilari),
                    cariAdi));
        }

        return sonuclar;

        // Caches failures as well as successes, so a direction whose read failed is not retried
        // and every later invoice gets the same warning text.
        async Task<(HesapKoduAyari Ayar, string Hata)> AyarOkuAsync(Yon hangi)
        {
            if (onbellek.TryGetValue(hangi, out var kayitli))
            {
                return kayitli;
            }

            (HesapKoduAyari Ayar, string Hata) okunan;
            try
            {
                var ayar = await _hedef.HesapKodlariniOkuAsync(hangi).ConfigureAwait(false);
                okunan = (ayar, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                okunan = (HesapKoduAyari.Bos, "hesap kodları okunamadı: " + Ozetler(ex));
            }

            onbellek[hangi] = okunan;
            return okunan;
        }
    }

    /// <summary>
    /// Keeps only the account codes whose amount on this invoice is positive and blanks the rest,
    /// so the check and the voucher see just the accounts in use. For example, Kdv20Tutar 36 with
    /// Kdv10Tutar 0 keeps Matrah20 and Kdv20 but blanks Matrah10 and Kdv10. Rounding is kept for
    /// any non-zero amount, positive or negative, using the account chosen by the caller.
    /// </summary>
    private static HesapKoduAyari KullanilanHesaplar(Fatura fatura, HesapKoduAyari ayar, string yuvarlamaHesabi)
    {
        return new HesapKoduAyari
        {
            Matrah20 = fatura.Kdv20Tutar > 0 ? ayar.Matrah20 : "",
            Kdv20 = fatura.Kdv20Tutar > 0 ? ayar.Kdv20 : "",
            Matrah10 = fatura.Kdv10Tutar > 0 ? ayar.Matrah10 : "",
            Kdv10 = fatura.Kdv10Tutar > 0 ? ayar.Kdv10 : "",
            Matrah1 = fatura.Kdv1Tutar > 0 ? ayar.Matrah1 : "",
            Kdv1 = fatura.Kdv1Tutar > 0 ? ayar.Kdv1 : "",
            KdvsizMatrah = fatura.KdvsizMatrah > 0 ? ayar.KdvsizMatrah : "",
            Oiv = fatura.OivTutar > 0 ? ayar.Oiv : "",
            Tevkifat = fatura.TevkifatTutar.GetValueOrDefault() > 0 ? ayar.Tevkifat : "",
            Yuvarlama = fatura.Yuvarlama.GetValueOrDefault() != 0 ? yuvarlamaHesabi : ""
        };
    }

    /// <summary>
    /// Results are placed at the same index as their input, so callers can pair them back; every
    /// slot is filled here or by the single-voucher step.
    /// </summary>
    public async Task<IReadOnlyList<FaturaAktarimSonucu>> AnaAktarAsync(
        IReadOnlyList<(Fatura Fatura, Yon Yon, HesapAtamasi Hesap)> secilenler,
        AktarimSecenekleri s,
        IProgress<int> ilerleme = null)
    {
        Dogrula(s);
        var sonuclar = new FaturaAktarimSonucu[secilenler.Count];
        var tekFisIcin = new List<int>();
        var tekKurulacak = new HashSet<(string FaturaNo, string KimlikNo)>();
        var tamam = 0;
        for (var i = 0; i < secilenler.Count; i++)
        {
            var (fatura, yon, hesap) = secilenler[i];
            var tasindi = false;
            try
            {
                var taraf = TarafSec(fatura, yon);
                // The check is repeated because the account assignment may have been changed since
                // matching.
                var ret = FaturaKontrolu.Kontrol(fatura, yon, hesap, _yil, s.HesapPlaniOlustur);
                if (ret != "")
                {
                    sonuclar[i] = new FaturaAktarimSonucu(fatura.DosyaYolu, "", ret, null);
                    continue;
                }

                // In TekFis mode the same invoice number and identity pair seen earlier in this
                // batch counts as a duplicate before the target is asked; a missing identity is
                // keyed as an empty string in both places.
                var mukerrerMi = s.TekFis && tekKurulacak.Contains((fatura.FaturaNo, taraf.KimlikNo is not null ? taraf.KimlikNo : ""));
                if (!mukerrerMi && await _hedef.MukerrerMiAsync(fatura.FaturaNo, taraf.KimlikNo is not null ? taraf.KimlikNo : "").ConfigureAwait(false))
                {
                    mukerrerMi = true;
                }

                if (mukerrerMi)
                {
                    sonuclar[i] = new FaturaAktarimSonucu(fatura.DosyaYolu, MukerrerAna, null, null);
                    continue;
                }

                // An unbalanced voucher is rejected before any account is opened or anything is
                // written; this trial voucher is built with the counterparty code as it currently
                // stands.
                if (!AnaFisOlusturucu.DengeliMi(AnaFisOlusturucu.Olustur(fatura, yon, hesap)))
                {
                    sonuclar[i] = new FaturaAktarimSonucu(fatura.DosyaYolu, "", "tutarsız fatura", null);
                    continue;
                }

                if (s.TekFis)
                {
                    tekKurulacak.Add((fatura.FaturaNo, taraf.KimlikNo is not null ? taraf.KimlikNo : ""));
                    tekFisIcin.Add(i);
                    // Deferred invoices report no progress here; their progress is reported in one
                    // step after the combined voucher is handled.
                    tasindi = true;
                    continue;
                }

                sonuclar[i] = await AnaFisiKaydetAsync(fatura, yon, hesap, s).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sonuclar[i] = HataSonucu(fatura.DosyaYolu, Ozetler(ex));
            }
            finally
            {
                if (!tasindi)
                {
                    // Runs for rejected and failed invoices too, because continue still passes
                    // through finally.
                    ilerleme?.Report(++tamam);
                }
            }
        }

        if (tekFisIcin.Count > 0)
        {
            // The deferred indices are handed over together with the results array, whose slots
            // for those indices are still empty at this point.
            await TekAnaFisKaydetAsync(secilenler, tekFisIcin, sonuclar, s).ConfigureAwait(false);
            ilerleme?.Report(tamam + tekFisIcin.Count);
        }

        return sonuclar;
    }

    private async Task<FaturaAktarimSonucu> AnaFisiKaydetAsync(Fatura fatura, Yon yon, HesapAtamasi hesap, AktarimSecenekleri s)
    {
        // Returning without Complete disposes the scope uncompleted, so an account opened in
        // AnaFisiUretAsync is not committed when the voucher write fails.
        using (var islem = Islem())
        {
            var (fis, cariBildirimi, uretimHata) = await AnaFisiUretAsync(fatura, yon, hesap, s).ConfigureAwait(false);
            if (fis == null)
            {
                return HataSonucu(fatura.DosyaYolu, uretimHata);
            }

            var yaz = await _hedef.FisYazAsync(fis).ConfigureAwait(false);
            if (!yaz.Basarili)
            {
                return YazmaHatasiSonucu(fatura.DosyaYolu, YazmaHatasiNotu(yaz));
            }

            // Completed only after a successful write; the result reports any newly opened account
            // through its last field.
            islem.Complete();
            return new FaturaAktarimSonucu(fatura.DosyaYolu, "OK", null, cariBildirimi);
        }
    }

    private async Task<(FisTaslagi Fis, string CariBildirimi, string Hata)> AnaFisiUretAsync(Fatura fatura, Yon yon, HesapAtamasi hesap, AktarimSecenekleri s)
    {
        string cariBildirimi = null;
        // Opens an account only when none was assigned and the option allows it; the record is
        // copied with the new code, leaving the caller's assignment unchanged.
        if (string.IsNullOrEmpty(hesap.CariKodu) && s.HesapPlaniOlustur)
        {
            var ek = await CariOlusturAsync(yon, TarafSec(fatura, yon)).ConfigureAwait(false);
            if (ek.Kod == null)
            {
                return (null, null, ek.Hata);
            }

            hesap = hesap with { CariKodu = ek.Kod };
            cariBildirimi = ek.Kod + " cari hesabı açıldı";
        }

        return (AnaFisOlusturucu.Olustur(fatura, yon, hesap), cariBildirimi, null);
    }

    /// <summary>
    /// A null Kod always means failure; on success the error part is an empty string. A missing
    /// identity is refused before the target is called.
    /// </summary>
    private async Task<(string Kod, string Hata)> CariOlusturAsync(Yon yon, Taraf taraf)
    {
        if (string.IsNullOrWhiteSpace(taraf.KimlikNo))
        {
            return (null, "cari olarak yazılacak kimlik numarası (TC/vergi) yok");
        }

        var acilan = await _hedef.CariAcAsync(yon, taraf.KimlikNo, CariKodu.Ad(taraf.Unvan)).ConfigureAwait(false);
        // Success needs both the success flag and a non-empty code; a failure without an error
        // message yields an empty error text.
        return acilan.Basarili && !string.IsNullOrEmpty(acilan.Kod) ? (acilan.Kod, "") : (null, acilan.Hata ?? "");
    }

    public async Task<IReadOnlyList<FaturaAktarimSonucu>> StokAktarAsync(IReadOnlyList<StokSatiri> satirlar, IReadOnlyDictionary<string, (Fatura Fatura, Yon Yon)> faturalar, AktarimSecenekleri s, IProgress<int> ilerleme = null)
    {
        Dogrula(s);
        // Only rows with an empty Sonuc are taken, so rows already marked by an earlier run are
        // skipped, and the remaining rows are grouped by invoice identifier.
        var gruplar = StokFisOlusturucu.FaturayaGoreGrupla(satirlar.Where(k => string.IsNullOrEmpty(k.Sonuc))).Select(
            k => (
                FaturaKimligi: k.Key,
                Satirlar: k.ToList())).ToList();
        // Every group must have its invoice data; the check runs before any voucher is written, so
        // a missing entry fails the whole call with nothing posted.
        foreach (var (kimlik, _) in gruplar)
        {
            if (!faturalar.ContainsKey(kimlik))
            {
                throw new ArgumentException(kimlik + " için süzülmüş fatura verisi bulunamadı.", nameof(faturalar));
            }
        }

        var sonuclar = new List<FaturaAktarimSonucu>();
        var tekFis = new List<StokFisBaglami>();
        var tekKurulacak = new HashSet<(string FaturaNo, string KimlikNo)>();
        var tamam = 0;
        for (var i = 0; i < gruplar.Count; i++)
        {
            var (kimlik, grupSatirlari) = gruplar[i];
            var (fatura, yon) = faturalar[kimlik];
            var tasindi = false;
            FaturaAktarimSonucu sonuc;
            try
            {
                var taraf = TarafSec(fatura, yon);
                var mukerrerMi = s.TekFis && tekKurulacak.Contains((fatura.FaturaNo, taraf.KimlikNo is not null ? taraf.KimlikNo : ""));
                if (!mukerrerMi && await _hedef.MukerrerMiAsync(fatura.FaturaNo, taraf.KimlikNo is not null ? taraf.KimlikNo : "").ConfigureAwait(false))
                {
                    mukerrerMi = true;
                }

                if (mukerrerMi)
                {
                    sonuc = SonucuSatirlaraYaz(grupSatirlari, kimlik, MukerrerStok, null);
                }
                else
                {
                    var satirSepeti = StokFisOlusturucu.Birlestir(grupSatirlari);
                    // Indeks is sonuclar.Count before this iteration adds its result, so it equals
                    // the position where this invoice's result will sit.
                    var baglam = new StokFisBaglami(sonuclar.Count, kimlik, grupSatirlari, satirSepeti, fatura, yon);
                    if (!StokFisOlusturucu.KaydedilebilirMi(satirSepeti))
                    {
                        // Unsaveable rows get an empty result in normal mode and are left
                        // unmarked; in TekFis mode they are marked with the conflict message.
                        sonuc = StokSatirlariniReddet(grupSatirlari, kimlik, s);
                    }
                    else if (s.TekFis)
                    {
                        tekKurulacak.Add((fatura.FaturaNo, taraf.KimlikNo is not null ? taraf.KimlikNo : ""));
                        tekFis.Add(baglam);
                        tasindi = true;
                        // Placeholder result with an empty status kept at the Indeks position
                        // while the invoice is deferred.
                        sonuc = new FaturaAktarimSonucu(kimlik, "", null, null);
                    }
                    else
                    {
                        sonuc = await StokFisiKaydetAsync(baglam).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sonuc = SonucuSatirlaraYaz(grupSatirlari, kimlik, "Fiş kaydı başarısız: " + Ozetler(ex), Ozetler(ex));
            }

            sonuclar.Add(sonuc);
            if (!tasindi)
            {
                ilerleme?.Report(++tamam);
            }
        }

        // Built from all rows, marked ones included, so only invoices without any stock row at all
        // get a result here.
        var bilinen = new HashSet<string>(satirlar.Select(k => k.FaturaKimligi));
        foreach (var kimlik in faturalar.Keys.Where(k => !bilinen.Contains(k)))
        {
            sonuclar.Add(StokSatirlariniReddet([], kimlik, s));
            ilerleme?.Report(++tamam);
        }

        if (tekFis.Count > 0)
        {
            await TekStokFisiKaydetAsync(tekFis, sonuclar).ConfigureAwait(false);
            // Reports the final total, which covers every result including deferred ones.
            ilerleme?.Report(sonuclar.Count);
        }

        return sonuclar;
    }

    private async Task<FaturaAktarimSonucu> StokFisiKaydetAsync(StokFisBaglami baglam)
    {
        using (var islem = Islem())
        {
            var (fis, carikodu, bildirim, hata) = await StokFisiUretAsync(baglam).ConfigureAwait(false);
            if (fis == null)
            {
                return SonucuSatirlaraYaz(baglam.Ham, baglam.FaturaKimligi, "Fiş kaydı başarısız: " + hata, hata);
            }

            var yaz = await _hedef.FisYazAsync(fis).ConfigureAwait(false);
            if (!yaz.Basarili)
            {
                return YazmaHatasiSonucu(baglam, YazmaHatasiNotu(yaz));
            }

            islem.Complete();
            // Account codes are copied onto the original rows only after the transaction
            // completes, so a rolled-back account is never recorded on them and the rows stop
            // asking for a new account.
            CariKodlariniYaz(baglam.Ham, carikodu);
            return SonucuSatirlaraYaz(baglam.Ham, baglam.FaturaKimligi, "OK", bildirim);
        }
    }

    private async Task<(FisTaslagi Fis, string Carikodu, string Bildirim, string Hata)> StokFisiUretAsync(StokFisBaglami baglam)
    {
        var taraf = TarafSec(baglam.Fatura, baglam.Yon);
        string carikodu = null;
        string bildirim = null;
        // One account is opened per invoice and its code written onto every merged row that asked
        // for it, before the voucher is built from those rows.
        if (baglam.Satirlar.Any(k => k.AcilacakCari))
        {
            var ek = await CariOlusturAsync(baglam.Yon, taraf).ConfigureAwait(false);
            if (ek.Kod == null)
            {
                return (null, null, null, ek.Hata);
            }

            carikodu = ek.Kod;
            foreach (var satir in baglam.Satirlar.Where(k => k.AcilacakCari))
            {
                satir.HesapKodu = carikodu;
            }

            bildirim = carikodu + " cari hesabı açıldı";
        }

        // An unnamed party is passed as an empty string, and the voucher takes the invoice date.
        var fis = StokFisOlusturucu.Olustur(baglam.Satirlar, taraf.Unvan ?? "", baglam.Fatura.Tarih);
        return (fis, carikodu, bildirim, null);
    }

    private static FaturaAktarimSonucu StokSatirlariniReddet(List<StokSatiri> satirlar, string kimlik, AktarimSecenekleri s)
    {
        return !s.TekFis
            ? new FaturaAktarimSonucu(kimlik, "", null, null)
            : SonucuSatirlaraYaz(satirlar, kimlik, "Fiş stok ana fişiyle çakıştığı için aktarılmadı", null);
    }

    /// <summary>
    /// Writes the same status onto every row, which also keeps those rows out of later runs; it is
    /// used for successful transfers too, with "OK".
    /// </summary>
    private static FaturaAktarimSonucu SonucuSatirlaraYaz(List<StokSatiri> satirlar, string kimlik, string sonuc, string log)
    {
        foreach (var k in satirlar)
        {
            k.Sonuc = sonuc;
        }

        return new FaturaAktarimSonucu(kimlik, sonuc, null, log);
    }

    private static void CariKodlariniYaz(List<StokSatiri> satirlar, string kod)
    {
        if (kod == null)
        {
            return;
        }

        foreach (var k in satirlar.Where(k => k.AcilacakCari))
        {
            k.HesapKodu = kod;
            k.AcilacakCari = false;
        }
    }

    private static void Dogrula(AktarimSecenekleri s)
    {
        s.Dogrula();
        // Each voucher's scope uses Required, which would join an outer transaction, so its
        // Complete would no longer commit that voucher on its own; such calls are therefore
        // refused.
        if (Transaction.Current != null)
        {
            throw new InvalidOperationException(DisTransactionHatasi);
        }
    }

    private static FaturaAktarimSonucu HataSonucu(string dosya, string hata)
    {
        // Status carries the prefixed message for display while the raw error goes into the log
        // field.
        return new FaturaAktarimSonucu(dosya, "Fiş kaydı başarısız: " + hata, null, hata);
    }

    private static FaturaAktarimSonucu YazmaHatasiSonucu(string dosya, string hata)
    {
        // Only an exact match turns a write error into a duplicate result; for example a null
        // write error becomes "" here and is reported as "Fiş kaydı başarısız: ".
        if (hata != KayitVarYazmaHatasi)
        {
            return HataSonucu(dosya, hata);
        }

        return new FaturaAktarimSonucu(dosya, MukerrerAna, null, null);
    }

    private static FaturaAktarimSonucu YazmaHatasiSonucu(StokFisBaglami baglam, string hata)
    {
        if (hata != KayitVarYazmaHatasi)
        {
            return SonucuSatirlaraYaz(baglam.Ham, baglam.FaturaKimligi, "Fiş kaydı başarısız: " + hata, hata);
        }

        return SonucuSatirlaraYaz(baglam.Ham, baglam.FaturaKimligi, MukerrerStok, null);
    }

    private static string Ozetler(Exception ex)
    {
        // Falls back to the exception type name when the message is empty or blank.
        return !string.IsNullOrWhiteSpace(ex.Message) ? ex.Message : ex.GetType().Name;
    }

    private static TransactionScope Islem()
    {
        // Async flow is enabled because the scope spans awaits, and the ambient transaction must
        // follow the continuation; each voucher gets five minutes at read-committed isolation.
        return new TransactionScope(
            TransactionScopeOption.Required,
            new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromMinutes(5)
            },
            TransactionScopeAsyncFlowOption.Enabled);
    }

    private static string YazmaHatasiNotu(FisYazmaSonucu yazma)
    {
        return yazma.Hata ?? "";
    }

    private static Taraf TarafSec(Fatura fatura, Yon yon)
    {
        // Counterparty is the buyer for every direction except Alis, where it is the seller.
        return yon != Yon.Alis ? fatura.Alici : fatura.Satici;
    }

    /// <summary>
    /// Ham holds the grouped original rows that receive statuses and account codes, while Satirlar
    /// holds the merged rows the voucher is built from.
    /// </summary>
    private sealed record StokFisBaglami(int Indeks, string FaturaKimligi, List<StokSatiri> Ham, IReadOnlyList<StokSatiri> Satirlar, Fatura Fatura, Yon Yon);
}
