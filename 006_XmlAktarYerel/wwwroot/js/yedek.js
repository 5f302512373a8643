/*
 * Backup page (/yedek): starts the backup job (POST /yedek/al) and polls /isler/{id} until it ends,
 * then shows its message and, on success, the backup file's path.
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    // Through the layout's XmlAktar.istek (token and X-Requested-With); rejects with the server's "hata".
    function istek(yontem, adres, govde) {
        return XmlAktar.istek(adres, { method: yontem, body: govde }).then(function (y) {
            if (y.status === 401) { location.href = '/giris'; throw new Error('Oturum kapandı, yeniden giriş yapın.'); }
            if (!y.ok) throw new Error((y.veri && y.veri.hata) || ('İstek yapılamadı (' + y.status + ').'));
            return y.veri;
        });
    }

    function goster(id, metin) { var el = $(id); el.textContent = metin || ''; el.hidden = !metin; }

    var dugme = $('yedek-al');
    function bitir() { dugme.disabled = false; $('yedek-izleme').hidden = true; }

    dugme.addEventListener('click', function () {
        goster('yedek-mesaj', ''); goster('yedek-hata', '');
        dugme.disabled = true;
        $('yedek-izleme').hidden = false;
        istek('POST', '/yedek/al').then(function (c) {
            (function bak() {
                istek('GET', '/isler/' + encodeURIComponent(c.isId)).then(function (d) {
                    if (d.durum === 'Suruyor') { setTimeout(bak, 1000); return; }
                    bitir();
                    var sonuc = d.sonuc || {};
                    if (d.durum === 'Bitti' && sonuc.basarili) goster('yedek-mesaj', d.mesaj + (sonuc.yol ? ' ' + sonuc.yol : ''));
                    else goster('yedek-hata', d.mesaj);
                }, function (h) { bitir(); goster('yedek-hata', h.message); });
            })();
        }, function (h) { bitir(); goster('yedek-hata', h.message); });
    });
})();
