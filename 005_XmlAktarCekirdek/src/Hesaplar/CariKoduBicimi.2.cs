/*
 * Ten code formats: a Nokta or Bosluk prefix, an optional Grup, then Vkn or a numbered Sira
 * variant; an unset value is NoktaVkn.
 */
namespace XmlAktar.Cekirdek.Hesaplar;

/// <summary>
/// Hedef hesap programının otomatik hesap kodu üretme biçimi.
/// </summary>
public enum CariKoduBicimi
{
    NoktaVkn,

    NoktaGrupVkn,

    NoktaSira3,

    NoktaSira4,

    NoktaSira5,

    NoktaGrupSira3,

    NoktaGrupSira4,

    BoslukVkn,

    BoslukGrupVkn,

    BoslukGrupSira4,
}
