/*
 * Turns the counts of imported and failed invoices into one summary sentence, with separate
 * wording for nothing found, all imported, all failed and a mix. A count of one uses singular
 * wording, and any case with failures adds Ayrinti.
 */
namespace XmlAktar.Yerel.Calisma;

public static class AktarimOzeti
{
    public const string Ayrinti = "Ayrıntılar listede ve Log Kayıtları'nda.";

    public static string Metin(int aktarilan, int aktarilmayan)
    {
        if (aktarilan == 0 && aktarilmayan == 0) return "Aktarılacak fatura bulunamadı.";
        if (aktarilmayan == 0) return aktarilan == 1 ? "Fatura hatasız aktarıldı." : $"{aktarilan} faturanın tamamı hatasız aktarıldı.";
        if (aktarilan == 0) return (aktarilmayan == 1 ? "Aktarım yapılamadı: faturada hata alındı. "
                                                      : $"Aktarım yapılamadı: {aktarilmayan} faturanın hiçbiri aktarılamadı, hepsinde hata alındı. ") + Ayrinti;
        return $"{aktarilan} fatura aktarıldı. {aktarilmayan} faturada hata alındı, " +
               (aktarilmayan == 1 ? "o fatura" : "bu faturalar") + " aktarılamadı. " + Ayrinti;
    }
}
