/*
 * Shares one frozen JSON options instance using web defaults.
 */
using System.Text.Json;

namespace XmlAktar.Sozlesme.Api
{
    public static class SozlesmeJson
    {
        public static readonly JsonSerializerOptions Ayar = Olustur();

        static JsonSerializerOptions Olustur()
        {
            var ayar = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            // True adds the default resolver; later setters then throw.
            ayar.MakeReadOnly(true);
            return ayar;
        }
    }
}
