/*
 * Stock mapping page (/stok-eslesmeleri): lists the firm's learned mappings with their status,
 * edits a mapping's account or stock code in place (PUT /stok-eslesmeleri/{id}) and deletes the
 * selected ones (POST /stok-eslesmeleri/sil).
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    var istek = XmlAktar.cagir, goster = XmlAktar.goster, alan = XmlAktar.mesajAlani('eslesme-hata', 'eslesme-mesaj');
    var hataGoster = alan.hata, temizle = alan.temizle;

    var izgara = XmlAktar.listeIzgarasi($('eslesme-izgarasi'), hataGoster, {
        dataSource: new DevExpress.data.CustomStore({
            key: 'id',
            load: function () { return istek('GET', '/stok-eslesmeleri/liste'); },
            update: function (id, d) {
                temizle();
                var govde = {};
                if ('hesapKodu' in d) govde.hesapKodu = d.hesapKodu || '';
                if ('stokKodu' in d) govde.stokKodu = d.stokKodu || '';
                return istek('PUT', '/stok-eslesmeleri/' + id, govde).catch(function (h) { hataGoster(h); throw h; });
            }
        }),
        selection: { mode: 'multiple', showCheckBoxesMode: 'always' },
        editing: { mode: 'cell', allowUpdating: true },
        noDataText: 'Kayıtlı eşleştirme yok.',
        columns: [
            { dataField: 'durum', caption: 'Durum', allowEditing: false },
            { dataField: 'stokDurumu', caption: 'Stok Durumu', allowEditing: false },
            { dataField: 'yon', caption: 'Yön', allowEditing: false },
            { dataField: 'kapsam', caption: 'Kapsam', allowEditing: false },
            { dataField: 'karsiVkn', caption: 'Karşı VKN', allowEditing: false },
            { dataField: 'anahtarTuru', caption: 'Anahtar Türü', allowEditing: false },
            { dataField: 'anahtar', caption: 'Anahtar', allowEditing: false },
            { dataField: 'orijinalAd', caption: 'Faturadaki Ad', allowEditing: false },
            { dataField: 'hesapKodu', caption: 'Hesap Kodu' },
            { dataField: 'stokKodu', caption: 'Stok Kodu' },
            { dataField: 'stokAdi', caption: 'Stok Adı', allowEditing: false },
            { dataField: 'kullanimSayisi', caption: 'Kullanım', dataType: 'number', allowEditing: false },
            { dataField: 'sonKullanim', caption: 'Son Kullanım', allowEditing: false },
            { dataField: 'kaydeden', caption: 'Kaydeden', allowEditing: false }
        ]
    });

    $('eslesme-yenile').addEventListener('click', function () { temizle(); izgara.refresh(); });
    $('eslesme-sil').addEventListener('click', function () {
        var idler = izgara.getSelectedRowKeys();
        temizle();
        if (!idler.length) { goster('eslesme-hata', 'Silinecek kayıt seçilmedi.'); return; }
        Promise.resolve(DevExpress.ui.dialog.confirm(idler.length + ' eşleştirme silinsin mi?', 'Onay')).then(function (evet) {
            if (!evet) return;
            return istek('POST', '/stok-eslesmeleri/sil', { idler: idler }).then(function (c) {
                goster('eslesme-mesaj', c.silinen + ' eşleştirme silindi.');
                izgara.clearSelection();
                return izgara.refresh();
            });
        }).catch(hataGoster);
    });
})();
