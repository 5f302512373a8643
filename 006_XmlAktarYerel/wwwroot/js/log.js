/*
 * Log page (/log): lists the user's operation history for the chosen firm (/log/liste) and clears
 * it after a confirmation (POST /log/temizle).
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

    function istek(yontem, adres, govde) {
        var basliklar = { 'X-Requested-With': 'XMLHttpRequest', 'RequestVerificationToken': belirtec() };
        var ayar = { method: yontem, headers: basliklar, credentials: 'same-origin' };
        if (govde !== undefined) { basliklar['Content-Type'] = 'application/json'; ayar.body = JSON.stringify(govde); }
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
    function hataGoster(h) { goster('log-hata', h && h.message ? h.message : String(h)); }
    function temizle() { goster('log-hata', ''); goster('log-mesaj', ''); }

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
