/*
 * Backup page (/yedek): starts the backup job (POST /yedek/al) and polls /isler/{id} until it ends,
 * then shows its message and, on success, the backup file's path.
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    var istek = XmlAktar.cagir, goster = XmlAktar.goster;

    var dugme = $('yedek-al');
    function bitir() { dugme.disabled = false; $('yedek-izleme').hidden = true; }

    dugme.addEventListener('click', function () {
        goster('yedek-mesaj', ''); goster('yedek-hata', '');
        dugme.disabled = true;
        $('yedek-izleme').hidden = false;
        istek('POST', '/yedek/al').then(function (c) { return XmlAktar.isBekle(c.isId); }).then(function (d) {
            bitir();
            var sonuc = d.sonuc || {};
            if (d.durum === 'Bitti' && sonuc.basarili) goster('yedek-mesaj', d.mesaj + (sonuc.yol ? ' ' + sonuc.yol : ''));
            else goster('yedek-hata', d.mesaj);
        }, function (h) { bitir(); goster('yedek-hata', h.message); });
    });
})();
