/*
 * Voucher list page (/fisler): lists the vouchers of the chosen month (/fisler/liste?ay=1..12 or
 * tumu) and deletes the selected ones by refno (POST /fisler/sil) after a confirmation.
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    var istek = XmlAktar.cagir, goster = XmlAktar.goster, alan = XmlAktar.mesajAlani('fis-hata', 'fis-mesaj');
    var hataGoster = alan.hata, temizle = alan.temizle;

    var para = { type: 'fixedPoint', precision: 2 };
    var izgara = XmlAktar.listeIzgarasi($('fis-izgarasi'), hataGoster, {
        dataSource: new DevExpress.data.CustomStore({
            key: 'refno',
            load: function () { return istek('GET', '/fisler/liste?ay=' + encodeURIComponent($('fis-ay').value)); }
        }),
        selection: { mode: 'multiple', showCheckBoxesMode: 'always' },
        noDataText: 'Bu ayda fiş yok.',
        columns: [
            { dataField: 'refno', caption: 'Refno', dataType: 'number', width: 80 },
            { dataField: 'tarih', caption: 'Tarih', dataType: 'date', format: 'dd.MM.yyyy' },
            { dataField: 'fisNo', caption: 'Fiş No' },
            { dataField: 'aciklama', caption: 'Açıklama' },
            { dataField: 'borc', caption: 'Borç', dataType: 'number', format: para },
            { dataField: 'alacak', caption: 'Alacak', dataType: 'number', format: para },
            { dataField: 'kullanici', caption: 'Kullanıcı' },
            { dataField: 'kayitTarihi', caption: 'Kayıt Tarihi', dataType: 'datetime', format: 'dd.MM.yyyy HH:mm' }
        ]
    });

    function listele() { temizle(); izgara.clearSelection(); return izgara.refresh(); }

    $('fis-ay').addEventListener('change', listele);
    $('fis-listele').addEventListener('click', listele);
    $('fis-sil').addEventListener('click', function () {
        var refnolar = izgara.getSelectedRowKeys();
        temizle();
        if (!refnolar.length) { goster('fis-hata', 'Silinecek fiş seçilmedi.'); return; }
        Promise.resolve(DevExpress.ui.dialog.confirm(refnolar.length + ' fiş Zirve\'den silinsin mi? Bu işlem geri alınamaz.', 'Onay')).then(function (evet) {
            if (!evet) return;
            return istek('POST', '/fisler/sil', { refnolar: refnolar }).then(function (c) {
                return listele().then(function () { goster('fis-mesaj', c.silinen + ' fiş silindi.'); });
            });
        }).catch(hataGoster);
    });
})();
