/*
 * The single-voucher half of AktarimServisi. The invoices deferred by AnaAktarAsync or
 * StokAktarAsync get their vouchers built (opening customer accounts as needed), the vouchers are
 * joined into one, and that one is written inside a single TransactionScope. An invoice whose
 * voucher can't be built gets its own error result; when the joined voucher is unbalanced or its
 * write fails, every joined invoice gets that result and nothing is committed.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Fisler;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Cekirdek.Kontroller;
using XmlAktar.Cekirdek.Stok;

namespace XmlAktar.Cekirdek.Aktarim;

public sealed partial class AktarimServisi
{
    /// <summary>
    /// Builds a voucher for each index listed in indeksler, joins the built ones and writes them
    /// once. Results are stored in place in sonuclar at the same indices, so indices not listed
    /// keep their earlier value.
    /// </summary>
    private async Task TekAnaFisKaydetAsync(
        IReadOnlyList<(Fatura Fatura, Yon Yon, HesapAtamasi Hesap)> secilenler,
        List<int> indeksler,
        FaturaAktarimSonucu[] sonuclar,
        AktarimSecenekleri s)
    {
        // Complete is called only after a successful write. Every other way out of the method
        // disposes the scope without committing the work done inside it.
        using var islem = Islem();
        var fisler = new List<FisTaslagi>();
        // Holds only the invoices whose voucher was built, with their notes, because only these
        // share the joined voucher's outcome.
        var alinanlar = new List<(int Indeks, string Bildirim)>();
        foreach (var i in indeksler)
        {
            var (fatura, yon, hesap) = secilenler[i];
            try
            {
                var (fis, bildirim, hata) = await AnaFisiUretAsync(fatura, yon, hesap, s).ConfigureAwait(false);
                if (fis == null)
                {
                    sonuclar[i] = HataSonucu(fatura.DosyaYolu, hata);
                    continue;
                }

                fisler.Add(fis);
                alinanlar.Add((i, bildirim));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other exception fails this invoice alone, and the loop moves on.
                // Cancellation is not caught and ends the whole method.
                sonuclar[i] = HataSonucu(fatura.DosyaYolu, Ozetler(ex));
            }
        }

        // No voucher was built, so nothing is written and the scope ends uncommitted.
        if (alinanlar.Count == 0) return;
        var tek = AnaFisOlusturucu.TekFis(fisler);
        var dengeli = AnaFisOlusturucu.DengeliMi(tek);
        // An unbalanced voucher is never written. yaz stays null here, which the loop below reads
        // as the unbalanced case.
        var yaz = dengeli ? await YazAsync(tek).ConfigureAwait(false) : null;
        if (yaz is { Basarili: true }) islem.Complete();
        foreach (var (i, bildirim) in alinanlar)
        {
            var dosya = secilenler[i].Fatura.DosyaYolu;
            // Each joined invoice gets one of three results: null gives the unbalanced message, a
            // successful write gives "OK" with its note, and anything else gives the write error.
            sonuclar[i] = yaz is null ? new FaturaAktarimSonucu(dosya, "", FaturaKontrolu.DengesizFisMesaji, null)
                : yaz.Basarili ? new FaturaAktarimSonucu(dosya, "OK", null, bildirim)
                : YazmaHatasiSonucu(dosya, YazmaHatasiNotu(yaz));
        }
    }

    /// <summary>
    /// Same flow as the main version, but results go to the list position b.Indeks, and the row
    /// results are filled through SonucuSatirlaraYaz.
    /// </summary>
    private async Task TekStokFisiKaydetAsync(List<StokFisBaglami> baglamlar, List<FaturaAktarimSonucu> sonuclar)
    {
        using var islem = Islem();
        var fisler = new List<FisTaslagi>();
        var alinanlar = new List<(StokFisBaglami Baglam, string Carikodu, string Bildirim)>();
        foreach (var b in baglamlar)
        {
            try
            {
                var (fis, carikodu, bildirim, hata) = await StokFisiUretAsync(b).ConfigureAwait(false);
                if (fis == null)
                {
                    sonuclar[b.Indeks] = SonucuSatirlaraYaz(b.Ham, b.FaturaKimligi, StokFisOlusturucu.TekFiseAlinmadi, hata);
                    continue;
                }

                fisler.Add(fis);
                alinanlar.Add((b, carikodu, bildirim));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sonuclar[b.Indeks] = SonucuSatirlaraYaz(b.Ham, b.FaturaKimligi, "Fiş kaydı başarısız: " + Ozetler(ex), Ozetler(ex));
            }
        }

        if (alinanlar.Count == 0) return;
        var tek = StokFisOlusturucu.TekFis(fisler);
        // The joined stock voucher is checked with the main builder's DengeliMi. If it fails,
        // every joined context is marked as not taken into the single voucher, and nothing is
        // written.
        if (!AnaFisOlusturucu.DengeliMi(tek))
        {
            foreach (var (b, _, _) in alinanlar)
                sonuclar[b.Indeks] = SonucuSatirlaraYaz(b.Ham, b.FaturaKimligi, StokFisOlusturucu.TekFiseAlinmadi, FaturaKontrolu.DengesizFisMesaji);
            return;
        }

        var yaz = await YazAsync(tek).ConfigureAwait(false);
        if (yaz.Basarili) islem.Complete();
        foreach (var (b, carikodu, bildirim) in alinanlar)
        {
            if (!yaz.Basarili)
            {
                sonuclar[b.Indeks] = YazmaHatasiSonucu(b, YazmaHatasiNotu(yaz));
                continue;
            }

            // Customer codes are put on the rows only after the write succeeded.
            CariKodlariniYaz(b.Ham, carikodu);
            sonuclar[b.Indeks] = SonucuSatirlaraYaz(b.Ham, b.FaturaKimligi, "OK", bildirim);
        }
    }

    /// <summary>A write that throws counts as a failed write carrying the exception's message.</summary>
    private async Task<Hedef.FisYazmaSonucu> YazAsync(FisTaslagi fis)
    {
        try
        {
            // OperationCanceledException is not caught, so cancellation reaches both callers and
            // their scopes stay uncommitted.
            return await _hedef.FisYazAsync(fis).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Hedef.FisYazmaSonucu(false, null, "", Ozetler(ex));
        }
    }
}
