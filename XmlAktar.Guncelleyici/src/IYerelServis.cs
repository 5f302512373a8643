/*
 * Abstracts querying, stopping and starting the local service for the updater.
 */
namespace XmlAktar.Guncelleyici;

public interface IYerelServis
{
    Task<YerelDurum?> DurumAsync(CancellationToken ct);

    Task<bool> DurdurAsync(CancellationToken ct);

    Task BaslatAsync(CancellationToken ct);

    int Port { get; }
}
