/*
 * One party of an invoice: its tax or identity number and its title, either of which may be absent.
 */
namespace XmlAktar.Cekirdek.Faturalar;

public sealed record Taraf(string? KimlikNo, string? Unvan);
