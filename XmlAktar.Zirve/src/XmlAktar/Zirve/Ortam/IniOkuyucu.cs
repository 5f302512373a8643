/*
 * Reads one value from a Windows INI file through the Win32 profile API, growing the buffer until
 * the value fits; it throws on any other operating system.
 */
using System.Runtime.InteropServices;
using App.Strings;

namespace XmlAktar.Zirve.Ortam;

public static class IniOkuyucu
{
    [DllImport("kernel32", EntryPoint = "GetPrivateProfileStringW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int ProfilDizesiAl(string bolum, string anahtar, string varsayilan, [Out] char[] alici, int boyut, string dosya);

    public static string Oku(string dosya, string bolum, string anahtar)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(StringTable.GetString45());
        }

        var yol = Path.GetFullPath(dosya);

        var boyut = 4096;
        for (; ; )
        {
            var tampon = new char[boyut];
            var uzunluk = ProfilDizesiAl(bolum, anahtar, StringTable.GetString0(), tampon, boyut, yol);

            // The API returns buffer size minus one when the value was cut off, so each retry
            // quadruples the buffer: 4096, 16384, 65536, 262144, then 1048576, where the result is
            // returned at whatever length it has.
            if (uzunluk < boyut - 1 || boyut >= 1 << 20)
            {
                return new string(tampon, 0, uzunluk);
            }
            boyut *= 4;
        }
    }
}
