/*
 * Per-invoice view choice; an unset GorunumTuru selects Kendi rather than Gib.
 */
namespace XmlAktar.Cekirdek.Gorunum;

/// <summary>
/// Bir faturanın hangi görünüme göre ele alındığı: kendi kaydına göre ya da
/// GİB'e göre.
/// </summary>
public enum GorunumTuru
{
    Kendi,
    Gib,
}
