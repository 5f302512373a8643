/*
 * Builds the prompt shown when an invoice is refused, asking whether to keep checking the
 * remaining files. Accepted results and unrecognized refusal reasons give null, so they produce no
 * prompt text.
 */
using XmlAktar.Cekirdek.Faturalar;

namespace XmlAktar.Yerel.Controllers;

public static class RedSorusu
{
    public const string Sonek = "Sonraki Xml dosyaları kontrol edilsin mi?";

    public static string? Metin(KabulSonucu k)
    {
        if (k.Kabul) return null;

        // Matching is exact text equality, so any change to a reason's wording falls through to
        // null.
        switch (k.RedNedeni)
        {
            case "Fatura giriş yapılan firmaya ait olmadığı için listeye alınmadı":
                return $"Fatura giriş yapılan firmaya ait olmadığı için listeye alınmayacaktır. {Sonek}" +
                    $"\n\nAlıcı Firma: {k.Fatura.Alici.Unvan}" +
                    $"\nSatıcı Firma: {k.Fatura.Satici.Unvan}";

            case "Fatura tarihi ile giriş yapılan firma yılı farklı olduğu için listeye alınmadı":
                return $"Fatura tarihi ile giriş yapılan firma yılı farklı. {Sonek}";

            case "Fatura para birimi 'TL' olmadığı için listeye alınmadı":
                return $"Fatura para birimi 'TL' olmadığı için listeye alınmayacaktır. {Sonek}";

            default:
                return null;
        }
    }
}
