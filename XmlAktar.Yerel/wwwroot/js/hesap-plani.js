/*
 * Chart of accounts, on its own page (/hesap-plani) and as the F1 popup of the transfer screen.
 * Both use the markup of the _Popup partial: a grid of one level of /hesap-plani/liste?ust=, where
 * a double click on a group account opens its children, and a form that opens a new account
 * through /hesap-plani/ac. In the popup, choosing a detail account or opening a new one puts that
 * code on the invoice row (PUT /aktarim/satir/{id} with cariKodu). Exposes window.HesapPlani.
 */
(function () {
    'use strict';

    var istek = XmlAktar.cagir;

    // The popup's HTML; an error answer is JSON with "hata".
    function html(adres) {
        return XmlAktar.istek(adres, { headers: { 'Accept': 'text/html' } }).then(function (y) {
            if (y.ok) return y.metin;
            throw new Error((y.veri && y.veri.hata) || ('İstek yapılamadı (' + y.status + ').'));
        });
    }

    // "120.01.005" -> "120.01"; "120" -> "" (the top level).
    function ustKodu(kod) {
        var i = Math.max(kod.lastIndexOf('.'), kod.lastIndexOf(' '));
        return i > 0 ? kod.substring(0, i) : '';
    }

    // Wires one rendered _Popup. sec(kod) is given in the popup and receives the chosen code.
    function bagla(kok, sec) {
        function parca(ad) { return kok.querySelector('[data-hp="' + ad + '"]'); }
        function yaz(ad, metin) { var el = parca(ad); el.textContent = metin || ''; el.hidden = !metin; }
        var ust = kok.getAttribute('data-ust') || '';
        var form = parca('form');

        var izgara = new DevExpress.ui.dxDataGrid(parca('liste'), {
            dataSource: [],
            keyExpr: 'kod',
            height: sec ? 300 : 420,
            showBorders: true,
            focusedRowEnabled: true,
            paging: { enabled: false },
            scrolling: { mode: 'virtual' },
            searchPanel: { visible: true, placeholder: 'Ara' },
            noDataText: 'Bu düzeyde hesap yok.',
            errorRowEnabled: false,
            columns: [
                { dataField: 'kod', caption: 'Hesap Kodu', width: 150 },
                { dataField: 'ad', caption: 'Hesap Adı' },
                { dataField: 'vergiNo', caption: 'Vergi/TC No', width: 130 },
                { dataField: 'detay', caption: 'Detay', width: 70, calculateCellValue: function (s) { return s.detay === 'E' ? 'Evet' : 'Hayır'; } }
            ],
            onRowDblClick: function (e) {
                if (e.data.detay !== 'E') { yukle(e.data.kod); return; }
                if (sec) sec(e.data.kod);
            }
        });

        function yukle(yeni) {
            ust = yeni || '';
            parca('konum').textContent = ust ? 'Üst hesap: ' + ust : 'Ana hesaplar';
            parca('yukari').disabled = !ust;
            yaz('hata', '');
            return istek('GET', '/hesap-plani/liste?ust=' + encodeURIComponent(ust)).then(function (satirlar) {
                izgara.option('dataSource', satirlar);
            }, function (h) { izgara.option('dataSource', []); yaz('hata', h.message); });
        }

        parca('yukari').addEventListener('click', function () { yukle(ustKodu(ust)); });
        if (sec) {
            parca('sec').hidden = false;
            parca('sec').addEventListener('click', function () {
                var k = izgara.option('focusedRowKey'), s = k && izgara.getVisibleRows().filter(function (r) { return r.key === k; })[0];
                if (!s || s.data.detay !== 'E') { yaz('hata', 'Listeden bir detay hesap seçin.'); return; }
                sec(s.data.kod);
            });
        }
        form.addEventListener('submit', function (e) {
            e.preventDefault();
            yaz('hata', ''); yaz('mesaj', '');
            var govde = { kod: form.elements.kod.value, ad: form.elements.ad.value, vergiNo: form.elements.vergiNo.value };
            istek('POST', '/hesap-plani/ac', govde).then(function (c) {
                yaz('mesaj', c.mesaj + (c.kod ? ' (' + c.kod + ')' : ''));
                if (sec) return sec(c.kod);
                return yukle(ust);
            }).catch(function (h) { yaz('hata', h.message); });
        });
        return yukle(ust);
    }

    // F1 popup for one invoice row without a customer code.
    function popupAc(satirId, bitince, hataGoster) {
        html('/hesap-plani/popup?id=' + encodeURIComponent(satirId)).then(function (html) {
            var kap = document.createElement('div'), icerik = document.createElement('div');
            icerik.innerHTML = html;
            document.body.appendChild(kap);
            var pencere = new DevExpress.ui.dxPopup(kap, {
                title: 'Hesap Planı', width: 760, height: 'auto', maxHeight: '90%', visible: true, showCloseButton: true,
                contentTemplate: function () { return icerik; },
                onShown: function () {
                    var kok = icerik.querySelector('.hesap-plani');
                    bagla(kok, function (kod) {
                        return istek('PUT', '/aktarim/satir/' + encodeURIComponent(satirId), { cariKodu: kod }).then(function () {
                            pencere.hide();
                            if (bitince) bitince();
                        }, function (h) {
                            var el = kok.querySelector('[data-hp="hata"]');
                            el.textContent = h.message; el.hidden = false;
                        });
                    });
                },
                onHidden: function () { pencere.dispose(); kap.remove(); }
            });
        }).catch(function (h) { if (hataGoster) hataGoster(h); });
    }

    window.HesapPlani = { popupAc: popupAc };

    function baslat() {
        var kok = document.querySelector('#hesap-plani-sayfasi .hesap-plani');
        if (kok) bagla(kok, null);
    }
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', baslat);
    else baslat();
})();
