/*
 * Backup page (/yedek): starts the backup job (POST /yedek/al) and polls /isler/{id} until it ends,
 * then shows its message and, on success, the backup file's path.
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    function belirtec() {
        var m = document.querySelector('meta[name="RequestVerificationToken"]') || document.querySelector('meta[name="csrf-token"]');
        if (m) return m.getAttribute('content');
        var g = document.querySelector('input[name="__RequestVerificationToken"]');
        return g ? g.value : '';
    }

    function istek(yontem, adres) {
        var ayar = { method: yontem, credentials: 'same-origin',
            headers: { 'X-Requested-With': 'XMLHttpRequest', 'RequestVerificationToken': belirtec() } };
        return fetch(adres, ayar).then(function (y) {
            if (y.status === 401) { location.href = '/giris'; throw new Error('Oturum kapandı, yeniden giriş yapın.'); }
            return y.text().then(function (metin) {
                var veri = null;
                try { veri = metin ? JSON.parse(metin) : null; } catch (e) { veri = null; }
                if (!y.ok) throw new Error((veri && veri.hata) || ('İstek yapılamadı (' + y.status + ').'));
                return veri;
            });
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
