/*
 * Stock voucher screen (/stok). Shows the lines that Stok Detay prepared (/stok/liste), lets the
 * user pick the account and stock card of a line from /stok/hesaplar and /stok/stoklar or change
 * its quantity (PUT /stok/satir/{satirId}), re-match the codes (/stok/eslestir) and start the
 * transfer of all lines or of the focused line's invoice, following the job through /isler/{id}.
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    var istek = XmlAktar.cagir, goster = XmlAktar.goster, alan = XmlAktar.mesajAlani('stok-hata', 'stok-mesaj');
    var hataGoster = alan.hata, temizle = alan.temizle;

    var izgara, satirlar = [], miktarHane = 2, fiyatHane = 2, izlenenIs = null;

    // Account and stock-card lists are read once, on the first edit that needs them.
    var listeler = {};
    function liste(adres) {
        if (!listeler[adres]) listeler[adres] = istek('GET', adres).catch(function (h) { delete listeler[adres]; hataGoster(h); return []; });
        return listeler[adres];
    }

    var depo = new DevExpress.data.CustomStore({
        key: 'id',
        load: function () {
            return istek('GET', '/stok/liste').then(function (c) {
                satirlar = c.satirlar || [];
                $('stok-yon').textContent = c.yon === 'Satis' ? 'Satış' : c.yon === 'Alis' ? 'Alış' : '-';
                $('stok-adedi').textContent = satirlar.length;
                if (c.surenIsId && !izlenenIs) isIzle(c.surenIsId);
                return satirlar;
            });
        },
        update: function (id, d) {
            temizle();
            var govde = {};
            if ('hesapKodu' in d) govde.hesapKodu = d.hesapKodu || '';
            if ('stokKodu' in d) govde.stokKodu = d.stokKodu || '';
            if ('stokAdi' in d) govde.stokAdi = d.stokAdi || '';
            if ('miktar' in d && d.miktar != null) govde.miktar = d.miktar;
            return istek('PUT', '/stok/satir/' + encodeURIComponent(id), govde).catch(function (h) { hataGoster(h); throw h; });
        }
    });

    function sayi(alan, baslik, hane, duzenlenir) {
        return { dataField: alan, caption: baslik, dataType: 'number', allowEditing: !!duzenlenir,
            format: { type: 'fixedPoint', precision: hane } };
    }

    function durumSinifi(s) {
        if (s.sonuc && s.sonuc.indexOf('RED') === 0) return 'is-red';
        if (s.sonuc === 'OK') return '';
        return s.kontrol ? 'is-kod' : 'is-hazir';
    }

    function izgaraKur() {
        izgara = new DevExpress.ui.dxDataGrid($('stok-izgarasi'), {
            dataSource: depo,
            height: '100%',
            showBorders: true,
            columnAutoWidth: true,
            allowColumnResizing: true,
            focusedRowEnabled: true,
            paging: { enabled: false },
            scrolling: { mode: 'virtual' },
            filterRow: { visible: true },
            searchPanel: { visible: true, placeholder: 'Ara' },
            columnChooser: { enabled: true, mode: 'select' },
            editing: { mode: 'cell', allowUpdating: true },
            noDataText: 'Stok satırı yok. Fatura Aktarım ekranında faturaları seçip Stok Detay düğmesine basın.',
            columns: [
                { dataField: 'faturaNo', caption: 'Fatura No', allowEditing: false },
                { dataField: 'faturaTarihi', caption: 'Tarih', dataType: 'date', format: 'dd.MM.yyyy', allowEditing: false },
                { dataField: 'karsiTc', caption: 'VKN/TCKN', allowEditing: false },
                { dataField: 'faturaAciklama', caption: 'Açıklama', allowEditing: false, visible: false },
                { dataField: 'siraNo', caption: 'Sıra', allowEditing: false, width: 50 },
                { dataField: 'malHizmet', caption: 'Mal/Hizmet', allowEditing: false },
                { dataField: 'urunKodu', caption: 'Ürün Kodu', allowEditing: false },
                sayi('miktar', 'Miktar', miktarHane, true),
                sayi('borc', 'Borç', fiyatHane),
                sayi('alacak', 'Alacak', fiyatHane),
                { dataField: 'kdvKodu', caption: 'Vergi Kodu', allowEditing: false },
                sayi('kdvYuzde', 'KDV %', 0),
                { dataField: 'hesapKodu', caption: 'Hesap Kodu', width: 140 },
                { dataField: 'stokKodu', caption: 'Stok Kodu', width: 140 },
                { dataField: 'stokAdi', caption: 'Stok Adı', allowEditing: false },
                { dataField: 'ogrenildi', caption: 'Öğrenildi', dataType: 'boolean', allowEditing: false, visible: false },
                { dataField: 'kontrol', caption: 'Kontrol', allowEditing: false },
                { dataField: 'uyari', caption: 'Uyarı', allowEditing: false },
                { dataField: 'sonuc', caption: 'Sonuç', allowEditing: false }
            ],
            onEditingStart: function (e) { if (e.data && e.data.sonuc === 'OK') e.cancel = true; },
            onEditorPreparing: function (e) {
                if (e.parentType !== 'dataRow' || (e.dataField !== 'hesapKodu' && e.dataField !== 'stokKodu')) return;
                var adres = e.dataField === 'hesapKodu' ? '/stok/hesaplar' : '/stok/stoklar';
                e.editorName = 'dxSelectBox';
                e.editorOptions.dataSource = new DevExpress.data.DataSource({
                    store: new DevExpress.data.CustomStore({ key: 'kod', loadMode: 'raw', load: function () { return liste(adres); } }),
                    paginate: true, pageSize: 100
                });
                e.editorOptions.valueExpr = 'kod';
                e.editorOptions.displayExpr = function (k) { return k ? k.kod + (k.ad ? ' - ' + k.ad : '') : ''; };
                e.editorOptions.searchEnabled = true;
                e.editorOptions.searchExpr = ['kod', 'ad'];
                e.editorOptions.showClearButton = true;
                e.editorOptions.dropDownOptions = { width: 360 };
            },
            onRowPrepared: function (e) {
                if (e.rowType !== 'data') return;
                var sinif = durumSinifi(e.data);
                if (sinif) (e.rowElement.get ? e.rowElement.get(0) : e.rowElement).classList.add(sinif);
            },
            errorRowEnabled: false,
            onDataErrorOccurred: function (e) { hataGoster(e.error); }
        });
    }

    function isIzle(isId) {
        izlenenIs = isId;
        var kutu = $('stok-izleme'), cubuk = $('stok-ilerleme');
        kutu.hidden = false;
        XmlAktar.isBekle(isId, function (d) { cubuk.value = d.toplam ? d.islenen / d.toplam : 0; }).then(function (d) {
            izlenenIs = null;
            kutu.hidden = true;
            if (d.durum === 'Hata') goster('stok-hata', d.mesaj); else goster('stok-mesaj', d.mesaj);
            izgara.refresh();
        }, function (h) { izlenenIs = null; kutu.hidden = true; hataGoster(h); });
    }

    function kaydet(tek) {
        temizle();
        var govde;
        if (tek) {
            var k = izgara.option('focusedRowKey');
            var s = satirlar.filter(function (x) { return x.id === k; })[0];
            if (!s) { goster('stok-hata', 'Önce listeden faturanın bir satırını seçin.'); return; }
            govde = { faturaKimligi: s.faturaKimligi };
        }
        istek('POST', tek ? '/stok/kaydet-tek' : '/stok/kaydet', govde).then(function (c) { isIzle(c.isId); }, hataGoster);
    }

    function baslat() {
        var m = parseInt(document.body.getAttribute('data-miktar-hane'), 10), f = parseInt(document.body.getAttribute('data-fiyat-hane'), 10);
        if (!isNaN(m)) miktarHane = m;
        if (!isNaN(f)) fiyatHane = f;
        izgaraKur();
        $('stok-eslestir').addEventListener('click', function () {
            temizle();
            istek('POST', '/stok/eslestir').then(function () { return izgara.refresh(); }, hataGoster);
        });
        $('stok-kaydet').addEventListener('click', function () { kaydet(false); });
        $('stok-kaydet-tek').addEventListener('click', function () { kaydet(true); });
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', baslat);
    else baslat();
})();
