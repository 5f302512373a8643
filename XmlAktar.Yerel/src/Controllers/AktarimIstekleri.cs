/*
 * Request bodies naming the direction, a selection of ids or all, and ids to delete.
 */
using System.Text.Json.Serialization;

namespace XmlAktar.Yerel.Controllers;

public sealed record YonIstegi([property: JsonPropertyName("yon")] string YonAdi);

public sealed record SecIstegi(
    [property: JsonPropertyName("yon")] string YonAdi,
    bool Tumu,
    string[] Idler);

public sealed record SilIstegi(string[] Idler);
