/*
 * Log page (/log): lists the user's operation history for the chosen firm (/log/liste) and clears
 * it after a confirmation (POST /log/temizle).
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    var istek = XmlAktar.cagir, goster = XmlAktar.goster, alan = XmlAktar.mesajAlani('log-hata', 'log-mesaj');
    var hataGoster = alan.hata, temizle = alan.temizle;

    var izgara = XmlAktar.listeIzgarasi($('log-izgarasi'), hataGoster, {
        dataSource: new DevExpress.data.CustomStore({ key: 'id', load: function () { return istek('GET', '/log/liste'); } }),
        noDataText: 'Log kaydı yok.',
        columns: [
            { dataField: 'tarih', caption: 'Tarih' },
            { dataField: 'fatura', caption: 'Fatura' },
            { dataField: 'aciklama', caption: 'Açıklama' },
            { dataField: 'faturaTuru', caption: 'Fatura Türü' },
            { dataField: 'dosyaAdi', caption: 'Dosya' }
        ]
    });

    $('log-yenile').addEventListener('click', function () { temizle(); izgara.refresh(); });
    $('log-temizle').addEventListener('click', function () {
        temizle();
        Promise.resolve(DevExpress.ui.dialog.confirm('Bu firmanın log kayıtları silinsin mi?', 'Onay')).then(function (evet) {
            if (!evet) return;
            return istek('POST', '/log/temizle').then(function () {
                goster('log-mesaj', 'Log kayıtları temizlendi.');
                return izgara.refresh();
            });
        }).catch(hataGoster);
    });
})();
