/*
 * Log page (/log): lists the user's operation history for the chosen firm (/log/liste) and clears
 * it after a confirmation (POST /log/temizle).
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    var istek = XmlAktar.cagir, goster = XmlAktar.goster, alan = XmlAktar.mesajAlani('log-hata', 'log-mesaj');
    var hataGoster = alan.hata, temizle = alan.temizle;

    var izgara = new DevExpress.ui.dxDataGrid($('log-izgarasi'), {
        dataSource: new DevExpress.data.CustomStore({ key: 'id', load: function () { return istek('GET', '/log/liste'); } }),
        showBorders: true,
        columnAutoWidth: true,
        allowColumnResizing: true,
        paging: { pageSize: 50 },
        filterRow: { visible: true },
        searchPanel: { visible: true, placeholder: 'Ara' },
        noDataText: 'Log kaydı yok.',
        columns: [
            { dataField: 'tarih', caption: 'Tarih' },
            { dataField: 'fatura', caption: 'Fatura' },
            { dataField: 'aciklama', caption: 'Açıklama' },
            { dataField: 'faturaTuru', caption: 'Fatura Türü' },
            { dataField: 'dosyaAdi', caption: 'Dosya' }
        ],
        errorRowEnabled: false,
        onDataErrorOccurred: function (e) { hataGoster(e.error); }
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
