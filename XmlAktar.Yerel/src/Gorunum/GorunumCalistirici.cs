/*
 * Turns invoice XML into a view result, either directly in the tax authority's format or by piping
 * the XML to a child process and parsing what it writes back. OlusturAsync throttles child runs
 * through a static semaphore shared by every instance and calls KendiAsync. Any failure, non-zero
 * exit, timeout, oversized output or unparsable reply makes KendiAsync yield null, which is turned
 * into the fallback view with a banner. Only cancellation by the caller's token propagates as an
 * exception.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using XmlAktar.Cekirdek.Gorunum;

namespace XmlAktar.Yerel.Gorunum;

/// <summary>Kendi görünüm sürecini çalıştırır; zaman aşımı ve çökmede GİB yolu.</summary>
public sealed class GorunumCalistirici
{
    /// <summary>Görünüm süreci uygulama dizinindeki bu dosyadır; ayarlarda yol verilirse o kullanılır.</summary>
    public const string SurecAdi = "XmlAktar.GorunumSureci.exe";
    /// <summary>
    /// Output ceiling of 20,971,520 bytes; output of exactly this size is still accepted.
    /// </summary>
    public const int CiktiSiniri = 20 * 1024 * 1024;
    public const string KendiUyarisi = "Faturanın kendi tasarımı gösterilemedi. GİB görünümü gösteriliyor.";
    /// <summary>
    /// Static, so at most two child processes run at once across all instances; extra callers wait
    /// here.
    /// </summary>
    private static readonly SemaphoreSlim EsZamanli = new(2, 2);
    private IOptions<YerelAyarlari> _ayarlar;

    public GorunumCalistirici(IOptions<YerelAyarlari> ayarlar)
    {
        _ayarlar = ayarlar;
    }

    /// <summary>
    /// Id of the most recently started child, set right after start and kept after it exits.
    /// </summary>
    public int? SonSurecKimligi { get; private set; }

    public async Task<GorunumSonucu> OlusturAsync(byte[] xml, GorunumTuru tercih, CancellationToken ct)
    {
        // The fallback view needs no child process and no semaphore slot.
        if (tercih == GorunumTuru.Gib)
        {
            return GibUret(xml);
        }

        GorunumSonucu? sonuc = null;
        await EsZamanli.WaitAsync(ct);
        try
        {
            sonuc = await KendiAsync(xml, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
        }
        finally
        {
            EsZamanli.Release();
        }

        // A null result at this point always means the custom render failed, so the warning is
        // added.
        return sonuc ?? GibUyariyla(xml);
    }

    private static GorunumSonucu GibUret(byte[] xml)
    {
        using MemoryStream akim = new(xml);
        return FaturaGorunumu.Olustur(akim, GorunumTuru.Gib);
    }

    private static GorunumSonucu GibUyariyla(byte[] xml)
    {
        var gib = GibUret(xml);
        // The warning is both shown in the HTML and returned as the result's note.
        return new GorunumSonucu(NotEkle(gib.Html, KendiUyarisi), GorunumTuru.Gib, KendiUyarisi);
    }

    private string SurecYolu()
    {
        // A blank or whitespace setting falls back to the file in the application directory.
        if (!string.IsNullOrWhiteSpace(_ayarlar.Value.GorunumSureciYolu))
        {
            return _ayarlar.Value.GorunumSureciYolu;
        }

        return Path.Combine(AppContext.BaseDirectory, SurecAdi);
    }

    private async Task<GorunumSonucu?> KendiAsync(byte[] xml, CancellationToken ct)
    {
        using Process surec = new Process
        {
            StartInfo = new ProcessStartInfo(SurecYolu())
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        surec.Start();
        SonSurecKimligi = surec.Id;
        using CancellationTokenSource zaman = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Math.Max keeps the timeout at least one second even when the setting is zero or
        // negative.
        zaman.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _ayarlar.Value.GorunumZamanAsimiSn)));
        var iptal = zaman.Token;
        var sinirAsildi = false;
        // Killing the child on timeout or cancellation breaks pending pipe reads and writes, so
        // the awaits below can finish.
        using var kayit = iptal.Register(() => SurecOldur(surec));
        try
        {
            // Input is written while output is read, so neither side blocks on a full pipe buffer.
            var gonder = Task.Run(async () =>
            {
                try
                {
                    await surec.StandardInput.BaseStream.WriteAsync(xml, iptal);
                    await surec.StandardInput.BaseStream.FlushAsync(iptal);
                }
                catch (IOException)
                {
                }
                finally
                {
                    try
                    {
                        // Closing stdin gives the child end-of-input; IOException is ignored
                        // because the child may already have closed its end.
                        surec.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            // Stderr is drained and discarded so a chatty child cannot stall on a full stderr
            // pipe.
            var hata = surec.StandardError.BaseStream.CopyToAsync(Stream.Null, iptal);
            var cikti = new MemoryStream();
            var oku = Task.Run(async () =>
            {
                var tampon = new byte[81920];
                int n;
                while ((n = await surec.StandardOutput.BaseStream.ReadAsync(tampon, iptal)) > 0)
                {
                    // The check runs before writing. For example, with 20,971,500 bytes held, a
                    // 100-byte read stops the run and nothing from that chunk is kept.
                    if (cikti.Length + n > CiktiSiniri)
                    {
                        sinirAsildi = true;
                        // Cancelling the shared token makes the other tasks throw; sinirAsildi
                        // lets the catch treat this as a failure rather than a caller cancel.
                        zaman.Cancel();
                        SurecOldur(surec);
                        break;
                    }

                    cikti.Write(tampon, 0, n);
                }
            });
            await Task.WhenAll(gonder, oku, hata);
            // Waiting uses the same token, so a hung child that never exits still hits the
            // timeout.
            await surec.WaitForExitAsync(iptal);
            if (surec.ExitCode != 0)
            {
                return null;
            }

            return Ayristir(cikti.ToArray());
        }
        catch (OperationCanceledException)
        {
            // Only a caller cancel without an output overflow is rethrown; a timeout or overflow
            // returns null.
            if (ct.IsCancellationRequested && !sinirAsildi)
            {
                throw;
            }

            return null;
        }
        finally
        {
            try
            {
                // Runs on every exit path so no child outlives the call; WaitForExit is bounded at
                // three seconds.
                if (!surec.HasExited)
                {
                    surec.Kill(true);
                }

                surec.WaitForExit(3000);
            }
            catch (Exception)
            {
            }
        }
    }

    private static void SurecOldur(Process surec)
    {
        try
        {
            surec.Kill(true);
        }
        catch (Exception)
        {
        }
    }

    private static GorunumSonucu? Ayristir(byte[] veri)
    {
        // The reply layout is: first line the view type name, second line an optional note, and
        // the rest the HTML body.
        string yazi = new UTF8Encoding(false).GetString(veri);
        var ilkSatirSonu = yazi.IndexOf('\n');
        if (ilkSatirSonu < 0)
        {
            return null;
        }

        var ikinciSatirSonu = yazi.IndexOf('\n', ilkSatirSonu + 1);
        if (ikinciSatirSonu < 0)
        {
            return null;
        }

        string turYazi = yazi[..ilkSatirSonu].Trim();
        // IsDefined rejects numeric text such as "7" that TryParse would accept but that names no
        // member.
        if (!Enum.TryParse(turYazi, out GorunumTuru tur) || !Enum.IsDefined(tur))
        {
            return null;
        }

        // For example, "Gib\n\nabc" gives type Gib, an empty note stored as null, and body "abc".
        string nota = yazi.Substring(ilkSatirSonu + 1, ikinciSatirSonu - ilkSatirSonu - 1).Trim();
        string govde = yazi[(ikinciSatirSonu + 1)..];
        return new GorunumSonucu(govde, tur, nota.Length == 0 ? null : nota);
    }

    private static string NotEkle(string html, string not)
    {
        var serit = "<div style=\"background:#FFF3CD;border:1px solid #E0B84C;padding:6px;margin:4px;font-family:Tahoma;font-size:12px;\">"
            + WebUtility.HtmlEncode(not) + "</div>";
        // The banner goes right after the '>' of the opening body tag, so "<body class=x>" keeps
        // its attributes.
        var govdeBasi = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        var kapanis = govdeBasi >= 0 ? html.IndexOf('>', govdeBasi) : -1;
        if (kapanis < 0)
        {
            // Without a body tag, the HTML is wrapped whole in a new document with the banner
            // first.
            return "<html><head><meta charset=\"utf-8\"></head><body>" + serit + html + "</body></html>";
        }

        return html.Insert(kapanis + 1, serit);
    }
}
