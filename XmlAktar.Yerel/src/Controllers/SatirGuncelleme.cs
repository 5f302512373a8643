/*
 * Carries one edited invoice row, with a nullable selection flag and every amount held as text.
 */
namespace XmlAktar.Yerel.Controllers;

public sealed record SatirGuncelleme(
    bool? Sec,
    string CariKodu,
    string Matrah20,
    string Kdv20,
    string Matrah10,
    string Kdv10,
    string Matrah1,
    string Kdv1,
    string KdvsizMatrah,
    string Oiv,
    string Tevkifat,
    string Yuvarlama);
