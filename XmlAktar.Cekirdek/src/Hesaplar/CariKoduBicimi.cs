/*
 * Ten code formats: a Nokta or Bosluk prefix, an optional Grup, then Vkn or a numbered Sira
 * variant; an unset value is NoktaVkn.
 */
namespace XmlAktar.Cekirdek.Hesaplar;

/// <summary>
/// Cari kodunun nasıl kurulduğu.
/// </summary>
public enum CariKoduBicimi
{
    /// <summary>
    /// <c>&lt;üst&gt;.&lt;vkn&gt;</c>.
    /// </summary>
    NoktaVkn,

    /// <summary>
    /// <c>&lt;üst&gt;.&lt;grup&gt;.&lt;vkn&gt;</c>.
    /// </summary>
    NoktaGrupVkn,

    /// <summary>
    /// <c>&lt;üst&gt;.&lt;sıra, 3 hane&gt;</c>.
    /// </summary>
    NoktaSira3,

    /// <summary>
    /// <c>&lt;üst&gt;.&lt;sıra, 4 hane&gt;</c>.
    /// </summary>
    NoktaSira4,

    /// <summary>
    /// <c>&lt;üst&gt;.&lt;sıra, 5 hane&gt;</c>.
    /// </summary>
    NoktaSira5,

    /// <summary>
    /// <c>&lt;üst&gt;.&lt;grup&gt;.&lt;sıra, 3 hane&gt;</c>.
    /// </summary>
    NoktaGrupSira3,

    /// <summary>
    /// <c>&lt;üst&gt;.&lt;grup&gt;.&lt;sıra, 4 hane&gt;</c>.
    /// </summary>
    NoktaGrupSira4,

    /// <summary>
    /// <c>&lt;üst&gt; &lt;vkn&gt;</c>: nokta yerine boşluk.
    /// </summary>
    BoslukVkn,

    /// <summary>
    /// <c>&lt;üst&gt; &lt;grup&gt; &lt;vkn&gt;</c>.
    /// </summary>
    BoslukGrupVkn,

    /// <summary>
    /// <c>&lt;üst&gt; &lt;grup&gt; &lt;sıra, 4 hane&gt;</c>.
    /// </summary>
    BoslukGrupSira4,
}
