/*
 * Header name as a constant, copied into each caller when compiled.
 */
namespace XmlAktar.Sozlesme.Api;

public static class ApiBasliklari
{
    public const string CihazAnahtari = "X-Cihaz-Anahtari";
}
