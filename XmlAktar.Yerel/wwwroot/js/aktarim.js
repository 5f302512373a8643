/*
 * Transfer screen (/aktarim). Fills the empty containers of the compiled Aktarim view with
 * DevExtreme widgets: direction box, status filter, invoice grid, option boxes and the integrator
 * button. Uploads files one at a time to /aktarim/yukle, edits account codes in place, selects,
 * deletes, matches codes, starts vouchers and follows background jobs through /isler/{id}.
 * Requests go through the layout's XmlAktar.cagir; errors show the server's "hata".
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    // ---------- Messages ----------

    var istek = XmlAktar.cagir, goster = XmlAktar.goster, alan = XmlAktar.mesajAlani('hata-alani');
    var hataGoster = alan.hata, hataTemizle = alan.temizle;
    function onayla(metin) { return Promise.resolve(DevExpress.ui.dialog.confirm(metin, 'Onay')); }

    // ---------- State ----------

    var yon = localStorage.getItem('aktarim.yon') === 'Satis' ? 'Satis' : 'Alis';
    var tutarHane = 2;
    var satirlar = [];
    var izlenenIs = null;
    var izgara;
    var secenekKutulari = {};
    var secenekYukleniyor = false;

    // Field names of the grid that map to the body of PUT /aktarim/satir/{id}.
    var kodAlanlari = {
        cariKodu: 'cariKodu', kodMatrah20: 'matrah20', kodKdv20: 'kdv20', kodMatrah10: 'matrah10', kodKdv10: 'kdv10',
        kodMatrah1: 'matrah1', kodKdv1: 'kdv1', kodKdvsizMatrah: 'kdvsizMatrah', kodOiv: 'oiv',
        kodTevkifat: 'tevkifat', kodYuvarlama: 'yuvarlama'
    };

    // Row state, in the order of the legend: rejected, missing VAT data (the tax total disagrees
    // with its parts, the same ±1 rule as the core's check), missing codes, ready.
    function durumSinifi(s) {
        if (s.kayitDurumu && s.kayitDurumu.indexOf('RED') === 0) return 'is-red';
        if (s.kayitDurumu === 'OK') return '';
        if (!s.kontrol) return 'is-hazir';
        if (s.toplamVergi != null) {
            var fark = s.toplamVergi - (s.kdv20Tutar + s.kdv10Tutar + s.kdv1Tutar + s.oivTutar - (s.tevkifatTutar || 0));
            if (fark > 1 || fark < -1) return 'is-kdv';
        }
        return 'is-kod';
    }

    // ---------- Grid ----------

    function tutar(alan, baslik, gizli) {
        return { dataField: alan, caption: baslik, dataType: 'number', allowEditing: false, visible: !gizli,
            format: { type: 'fixedPoint', precision: tutarHane } };
    }
    function kod(alan, baslik) {
        return { dataField: alan, caption: baslik, dataType: 'string', width: 90 };
    }
    function karsi(s, alici, satici) { return s.yon === 'Satis' ? s[alici] : s[satici]; }

    var depo = new DevExpress.data.CustomStore({
        key: 'id',
        load: function () {
            return istek('GET', '/aktarim/liste?yon=' + yon).then(function (c) {
                listeyiAl(c);
                return c.satirlar;
            });
        },
        update: function (id, degerler) {
            hataTemizle();
            var isler = [];
            if ('sec' in degerler)
                isler.push(istek('POST', '/aktarim/sec', { yon: yon, tumu: !!degerler.sec, idler: [id] }));
            var govde = {}, kodVar = false;
            Object.keys(degerler).forEach(function (a) {
                if (kodAlanlari[a]) { govde[kodAlanlari[a]] = degerler[a] == null ? '' : String(degerler[a]); kodVar = true; }
            });
            if (kodVar) isler.push(istek('PUT', '/aktarim/satir/' + encodeURIComponent(id), govde));
            return Promise.all(isler).catch(function (h) { hataGoster(h); throw h; });
        }
    });

    function listeyiAl(c) {
        satirlar = c.satirlar || [];
        $('fatura-adedi').value = satirlar.length;
        $('fatura-adedi').textContent = satirlar.length;
        $('bos-liste').hidden = satirlar.length > 0;
        // The page's own hint speaks for an empty list; the grid's text only for an empty filter.
        if (izgara) izgara.option('noDataText', satirlar.length ? 'Süzgece uyan fatura yok.' : '');
        if (c.surenIsId && !izlenenIs) isIzle(c.surenIsId);
    }

    function yenile() { return izgara.refresh(); }

    function izgaraKur() {
        izgara = new DevExpress.ui.dxDataGrid($('fatura-izgarasi'), {
            dataSource: depo,
            height: '100%',
            showBorders: true,
            columnAutoWidth: true,
            allowColumnResizing: true,
            allowColumnReordering: true,
            columnResizingMode: 'widget',
            focusedRowEnabled: true,
            hoverStateEnabled: true,
            remoteOperations: false,
            paging: { enabled: false },
            scrolling: { mode: 'virtual' },
            filterRow: { visible: true },
            headerFilter: { visible: true },
            columnChooser: { enabled: true, mode: 'select' },
            searchPanel: { visible: false },
            toolbar: { visible: false },
            editing: { mode: 'cell', allowUpdating: true },
            noDataText: '',
            columns: [
                { dataField: 'sec', caption: 'Seç', dataType: 'boolean', width: 50 },
                { dataField: 'kayitDurumu', caption: 'Durum', allowEditing: false },
                { dataField: 'faturaTarihi', caption: 'Tarih', dataType: 'date', format: 'dd.MM.yyyy', allowEditing: false },
                { dataField: 'faturaNo', caption: 'Fatura No', allowEditing: false },
                { dataField: 'tur', caption: 'Tür', allowEditing: false },
                { caption: 'Cari Unvanı', allowEditing: false, calculateCellValue: function (s) { return karsi(s, 'aliciUnvan', 'saticiUnvan'); } },
                { caption: 'VKN/TCKN', allowEditing: false, calculateCellValue: function (s) { return karsi(s, 'aliciKimlik', 'saticiKimlik'); } },
                { dataField: 'saticiUnvan', caption: 'Satıcı', allowEditing: false, visible: false },
                { dataField: 'saticiKimlik', caption: 'Satıcı VKN', allowEditing: false, visible: false },
                { dataField: 'aliciUnvan', caption: 'Alıcı', allowEditing: false, visible: false },
                { dataField: 'aliciKimlik', caption: 'Alıcı VKN', allowEditing: false, visible: false },
                {
                    dataField: 'cariKodu', caption: 'Cari Kodu', width: 130,
                    cellTemplate: function (kap, o) {
                        var s = o.data, m = document.createElement('span');
                        if (o.value) m.textContent = o.value;
                        else if (s.cariOnizleme) { m.textContent = s.cariOnizleme + ' (açılacak)'; m.className = 'ikincil-metin'; }
                        (kap.get ? kap.get(0) : kap).appendChild(m);
                    }
                },
                { dataField: 'cariAdi', caption: 'Cari Adı', allowEditing: false, visible: false },
                { dataField: 'paraBirimi', caption: 'Para', allowEditing: false, visible: false },
                tutar('toplamTutar', 'Toplam'),
                tutar('toplamOdenecek', 'Ödenecek'),
                tutar('toplamVergi', 'Vergi'),
                tutar('kdv20Matrah', 'Matrah %20'), kod('kodMatrah20', 'Kod M%20'),
                tutar('kdv20Tutar', 'KDV %20'), kod('kodKdv20', 'Kod K%20'),
                tutar('kdv10Matrah', 'Matrah %10'), kod('kodMatrah10', 'Kod M%10'),
                tutar('kdv10Tutar', 'KDV %10'), kod('kodKdv10', 'Kod K%10'),
                tutar('kdv1Matrah', 'Matrah %1'), kod('kodMatrah1', 'Kod M%1'),
                tutar('kdv1Tutar', 'KDV %1'), kod('kodKdv1', 'Kod K%1'),
                tutar('kdvsizMatrah', 'KDV\'siz'), kod('kodKdvsizMatrah', 'Kod KDV\'siz'),
                tutar('oivTutar', 'ÖİV'), kod('kodOiv', 'Kod ÖİV'),
                tutar('oivMatrah', 'ÖİV Matrah', true),
                tutar('tevkifatTutar', 'Tevkifat'), kod('kodTevkifat', 'Kod Tevkifat'),
                tutar('yuvarlama', 'Yuvarlama'), kod('kodYuvarlama', 'Kod Yuvarlama'),
                tutar('iskonto', 'İskonto', true),
                { dataField: 'kodKapatilacak', caption: 'Kapatılacak', allowEditing: false },
                { dataField: 'kontrol', caption: 'Kontrol', allowEditing: false },
                { dataField: 'uyari', caption: 'Uyarı', allowEditing: false }
            ],
            onEditingStart: function (e) { if (e.data && e.data.kayitDurumu === 'OK') e.cancel = true; },
            onRowPrepared: function (e) {
                if (e.rowType !== 'data') return;
                var sinif = durumSinifi(e.data);
                if (sinif) (e.rowElement.get ? e.rowElement.get(0) : e.rowElement).classList.add(sinif);
            },
            errorRowEnabled: false,
            onDataErrorOccurred: function (e) { hataGoster(e.error); }
        });
    }

    function odaktaki() {
        var k = izgara.option('focusedRowKey');
        for (var i = 0; i < satirlar.length; i++) if (satirlar[i].id === k) return satirlar[i];
        return null;
    }

    // ---------- Toolbar widgets ----------

    function turKur() {
        new DevExpress.ui.dxSelectBox($('fatura-turu'), {
            items: [{ deger: 'Alis', ad: 'Alış Faturası' }, { deger: 'Satis', ad: 'Satış Faturası' }],
            valueExpr: 'deger', displayExpr: 'ad', value: yon, width: 150,
            inputAttr: { id: 'fatura-turu-girdi' },
            onValueChanged: function (e) {
                yon = e.value;
                localStorage.setItem('aktarim.yon', yon);
                hataTemizle();
                yenile();
            }
        });
    }

    var suzgecler = [
        { text: 'Tümü', deger: null },
        { text: 'Aktarılmayanlar', deger: ['kayitDurumu', '<>', 'OK'] },
        { text: 'Aktarılanlar', deger: ['kayitDurumu', '=', 'OK'] }
    ];
    var suzgec;
    function suzgecKur() {
        suzgec = new DevExpress.ui.dxButtonGroup($('aktarim-suzgeci'), {
            items: suzgecler, keyExpr: 'text', selectedItemKeys: ['Tümü'], selectionMode: 'single', stylingMode: 'outlined',
            onItemClick: function (e) { izgara.filter(e.itemData.deger); }
        });
    }

    // ---------- Options ----------

    var cariSecenekleri = [
        { deger: 'kapat', ad: 'Kapatma hesabına işle' },
        { deger: 'olustur', ad: 'Hesap planına aç' },
        { deger: 'bos', ad: 'Boş bırak' }
    ];
    function cariDegeri(s) { return s.kapatmaHesabiKullan ? 'kapat' : s.hesapPlaniOlustur ? 'olustur' : 'bos'; }

    function secenekleriGoster(s) {
        secenekYukleniyor = true;
        secenekKutulari.cari.option('value', cariDegeri(s));
        secenekKutulari.tekFis.option('value', !!s.tekFis);
        secenekKutulari.hesapAdi.option('value', !!s.hesapAdiAciklamaya);
        secenekYukleniyor = false;
    }

    function secenekKaydet() {
        if (secenekYukleniyor) return;
        var cari = secenekKutulari.cari.option('value');
        var govde = {
            kapatmaHesabiKullan: cari === 'kapat',
            hesapPlaniOlustur: cari === 'olustur',
            tekFis: !!secenekKutulari.tekFis.option('value'),
            hesapAdiAciklamaya: !!secenekKutulari.hesapAdi.option('value')
        };
        hataTemizle();
        istek('POST', '/aktarim/secenekler', govde).then(secenekleriGoster, hataGoster).then(yenile);
    }

    function seceneklerKur() {
        secenekKutulari.cari = new DevExpress.ui.dxSelectBox($('sec-cari'), {
            items: cariSecenekleri, valueExpr: 'deger', displayExpr: 'ad', width: 200,
            inputAttr: { id: 'sec-cari-girdi' }, onValueChanged: secenekKaydet
        });
        secenekKutulari.tekFis = new DevExpress.ui.dxCheckBox($('sec-tek-fis'), { text: 'Tek fiş', onValueChanged: secenekKaydet });
        secenekKutulari.hesapAdi = new DevExpress.ui.dxCheckBox($('sec-hesap-adi'), { text: 'Hesap adı açıklamaya', onValueChanged: secenekKaydet });
        istek('GET', '/aktarim/secenekler').then(secenekleriGoster, hataGoster);
    }

    // ---------- Upload ----------

    function yukle(dosyalar) {
        dosyalar = Array.prototype.slice.call(dosyalar || []);
        if (!dosyalar.length) return;
        hataTemizle();
        goster('yukleme-ozeti', '');
        $('yukleme-izleme').hidden = false;
        var eklenen = 0, reddedilen = 0, hatalar = [];
        var i = 0;
        function sonraki() {
            if (i >= dosyalar.length) return Promise.resolve();
            var d = dosyalar[i++];
            $('yukleme-durumu').textContent = i + ' / ' + dosyalar.length + ': ' + d.name;
            var fd = new FormData();
            fd.append('dosya', d, d.name);
            return istek('POST', '/aktarim/yukle', fd).then(function (c) {
                eklenen += c.eklenen || 0;
                reddedilen += c.reddedilen || 0;
                if (c.soru && i < dosyalar.length)
                    return onayla(c.soru).then(function (devam) { if (devam) return sonraki(); });
                return sonraki();
            }, function (h) {
                if (hatalar.indexOf(h.message) < 0) hatalar.push(h.message);
                return sonraki();
            });
        }
        sonraki().then(function () {
            $('yukleme-izleme').hidden = true;
            $('yukleme-durumu').textContent = '';
            if (eklenen || reddedilen)
                goster('yukleme-ozeti', eklenen + ' fatura listeye eklendi' + (reddedilen ? ', ' + reddedilen + ' fatura alınmadı (ayrıntı Log Kayıtları\'nda).' : '.'));
            if (hatalar.length) goster('hata-alani', hatalar.join(' '));
            return yenile();
        }).then(function () {
            // Files of the other direction land in the other list; show it when this one is empty.
            if (satirlar.length || !eklenen) return;
            var obur = yon === 'Alis' ? 'Satis' : 'Alis';
            return istek('GET', '/aktarim/liste?yon=' + obur).then(function (c) {
                if (c.satirlar && c.satirlar.length) DevExpress.ui.dxSelectBox.getInstance($('fatura-turu')).option('value', obur);
            });
        }).catch(hataGoster);
    }

    function yuklemeKur() {
        ['klasor-sec', 'dosya-yukleyici'].forEach(function (id) {
            $(id).addEventListener('change', function (e) {
                var dosyalar = Array.prototype.slice.call(e.target.files);
                e.target.value = '';
                yukle(dosyalar);
            });
        });
        var kap = $('izgara-kabi');
        kap.addEventListener('dragover', function (e) { e.preventDefault(); });
        kap.addEventListener('drop', function (e) {
            e.preventDefault();
            yukle(e.dataTransfer.files);
        });
    }

    // ---------- Background jobs ----------

    function isIzle(isId) {
        izlenenIs = isId;
        var kutu = $('aktarim-izleme'), cubuk = $('aktarim-ilerleme');
        kutu.hidden = false;
        cubuk.value = 0;
        XmlAktar.isBekle(isId, function (d) {
            $('aktarim-ilerleme-metni').textContent = (d.tur === 'EntegratorCek' ? 'İndiriliyor' : 'Aktarılıyor') + ' (' + d.islenen + ' / ' + d.toplam + ')';
            cubuk.value = d.toplam ? d.islenen / d.toplam : 0;
        }).then(function (d) {
            izlenenIs = null;
            kutu.hidden = true;
            if (d.durum === 'Hata') goster('hata-alani', d.mesaj);
            else goster('aktarim-ozeti', d.mesaj);
            yenile();
        }, function (h) {
            izlenenIs = null;
            kutu.hidden = true;
            hataGoster(h);
        });
    }

    function fisOlustur() {
        hataTemizle();
        goster('aktarim-ozeti', '');
        istek('POST', '/aktarim/aktar', { yon: yon }).then(function (c) { isIzle(c.isId); }, hataGoster);
    }

    function eslestir() {
        hataTemizle();
        istek('POST', '/aktarim/eslestir', { yon: yon }).then(yenile, hataGoster);
    }

    // ---------- Selection and deletion ----------

    function sec(tumu) {
        hataTemizle();
        istek('POST', '/aktarim/sec', { yon: yon, tumu: tumu, idler: null }).then(yenile, hataGoster);
    }

    function seciliSil() {
        var idler = satirlar.filter(function (s) { return s.sec; }).map(function (s) { return s.id; });
        if (!idler.length && odaktaki()) idler = [odaktaki().id];
        if (!idler.length) { goster('hata-alani', 'Silinecek satır seçilmedi.'); return; }
        onayla(idler.length + ' satır listeden silinsin mi?').then(function (evet) {
            if (!evet) return;
            hataTemizle();
            return istek('POST', '/aktarim/sil', { idler: idler }).then(yenile);
        }).catch(hataGoster);
    }

    function topluSil(adres, soru) {
        onayla(soru).then(function (evet) {
            if (!evet) return;
            hataTemizle();
            return istek('POST', adres).then(function (c) {
                goster('aktarim-ozeti', c.silinen + ' kayıt silindi.');
                return yenile();
            });
        }).catch(hataGoster);
    }

    // ---------- Other toolbar actions ----------

    function stokDetay() {
        hataTemizle();
        istek('POST', '/stok/hazirla', { yon: yon }).then(function () { location.href = '/stok'; }, hataGoster);
    }

    function goruntule() {
        var s = odaktaki();
        if (!s) { goster('hata-alani', 'Görüntülenecek faturayı listeden seçin.'); return; }
        window.open('/fatura/' + encodeURIComponent(s.id), '_blank');
    }

    function betikYukle(adres) {
        return new Promise(function (tamam, red) {
            var b = document.createElement('script');
            b.src = adres;
            b.onload = tamam;
            b.onerror = function () { red(new Error(adres + ' yüklenemedi.')); };
            document.head.appendChild(b);
        });
    }

    function excelAktar() {
        hataTemizle();
        (window.ExcelJS ? Promise.resolve() : betikYukle('/lib/exceljs/exceljs.min.js')).then(function () {
            var kitap = new ExcelJS.Workbook();
            var sayfa = kitap.addWorksheet('Faturalar');
            return DevExpress.excelExporter.exportDataGrid({ component: izgara, worksheet: sayfa, autoFilterEnabled: true })
                .then(function () { return kitap.xlsx.writeBuffer(); })
                .then(function (tampon) {
                    var a = document.createElement('a');
                    a.href = URL.createObjectURL(new Blob([tampon], { type: 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet' }));
                    a.download = (yon === 'Alis' ? 'AlisFaturalari' : 'SatisFaturalari') + '.xlsx';
                    document.body.appendChild(a);
                    a.click();
                    setTimeout(function () { URL.revokeObjectURL(a.href); a.remove(); }, 1000);
                });
        }).catch(hataGoster);
    }

    function filtreSatiri() {
        var d = $('filtre-satiri'), acik = !izgara.option('filterRow.visible');
        izgara.option('filterRow.visible', acik);
        d.setAttribute('aria-pressed', String(acik));
        d.title = acik ? 'Filtre satırını gizle' : 'Filtre satırını göster';
    }

    function filtreleriKaldir() {
        izgara.clearFilter();
        $('liste-ara').value = '';
        izgara.searchByText('');
        suzgec.option('selectedItemKeys', ['Tümü']);
    }

    function hesapPlani() {
        var s = odaktaki();
        if (!s) { goster('hata-alani', 'Önce listeden bir fatura seçin.'); return; }
        if (s.cariKodu) { goster('hata-alani', 'Bu satırın cari kodu dolu.'); return; }
        hataTemizle();
        window.HesapPlani.popupAc(s.id, yenile, hataGoster);
    }

    // ---------- Integrator ----------

    var entegratorPenceresi;
    function entegratorAc() {
        hataTemizle();
        istek('GET', '/aktarim/entegrator/hesaplar').then(function (hesaplar) {
            var tanimli = hesaplar.filter(function (h) { return h.tanimli; });
            if (!tanimli.length) throw new Error('Bu firma için tanımlı entegratör hesabı yok. Entegratör Hesapları ekranından ekleyin.');
            var bugun = new Date(), ayBasi = new Date(bugun.getFullYear(), bugun.getMonth(), 1);
            var kap = document.createElement('div');
            document.body.appendChild(kap);
            entegratorPenceresi = new DevExpress.ui.dxPopup(kap, {
                title: 'Entegratörden Fatura Çek', width: 420, height: 'auto', visible: true, showCloseButton: true,
                onHidden: function () { entegratorPenceresi.dispose(); kap.remove(); },
                contentTemplate: function () {
                    var f = document.createElement('div');
                    new DevExpress.ui.dxForm(f, {
                        formData: { tur: tanimli[0].tur, baslangic: ayBasi, bitis: bugun, yon: '' },
                        labelLocation: 'top',
                        items: [
                            { dataField: 'tur', label: { text: 'Entegratör' }, editorType: 'dxSelectBox',
                              editorOptions: { items: tanimli, valueExpr: 'tur', displayExpr: 'ad' } },
                            { dataField: 'baslangic', label: { text: 'Başlangıç' }, editorType: 'dxDateBox',
                              editorOptions: { displayFormat: 'dd.MM.yyyy', dateSerializationFormat: 'yyyy-MM-dd' } },
                            { dataField: 'bitis', label: { text: 'Bitiş' }, editorType: 'dxDateBox',
                              editorOptions: { displayFormat: 'dd.MM.yyyy', dateSerializationFormat: 'yyyy-MM-dd' } },
                            { dataField: 'yon', label: { text: 'Yön' }, editorType: 'dxSelectBox',
                              editorOptions: { items: [{ d: '', a: 'Gelen ve giden' }, { d: 'Gelen', a: 'Gelen' }, { d: 'Giden', a: 'Giden' }], valueExpr: 'd', displayExpr: 'a' } },
                            { itemType: 'button', buttonOptions: { text: 'Faturaları Çek', type: 'default', onClick: function () {
                                var v = DevExpress.ui.dxForm.getInstance(f).option('formData');
                                istek('POST', '/aktarim/entegrator/cek', { tur: v.tur, baslangic: tarih(v.baslangic), bitis: tarih(v.bitis), yon: v.yon || null })
                                    .then(function (c) {
                                        entegratorPenceresi.hide();
                                        if (c.isId) isIzle(c.isId);
                                        else goster('aktarim-ozeti', c.mesaj);
                                    }, function (h) { DevExpress.ui.notify(h.message, 'error', 5000); });
                            } } }
                        ]
                    });
                    return f;
                }
            });
        }).catch(hataGoster);
    }

    function tarih(d) {
        if (!d) return null;
        if (typeof d === 'string') return d.substring(0, 10);
        var iki = function (n) { return (n < 10 ? '0' : '') + n; };
        return d.getFullYear() + '-' + iki(d.getMonth() + 1) + '-' + iki(d.getDate());
    }

    // ---------- Start ----------

    function dugme(id, is_) { $(id).addEventListener('click', is_); }

    function baslat() {
        var hane = parseInt(document.body.getAttribute('data-fiyat-hane'), 10);
        if (!isNaN(hane)) tutarHane = hane;
        turKur();
        suzgecKur();
        izgaraKur();
        seceneklerKur();
        yuklemeKur();
        new DevExpress.ui.dxButton($('entegrator-dugmesi'), { text: 'Entegratör', icon: 'download', stylingMode: 'text', onClick: entegratorAc });
        dugme('stok-detay', stokDetay);
        dugme('excel-aktar', excelAktar);
        dugme('fatura-goruntule', goruntule);
        dugme('tumunu-sec', function () { sec(true); });
        dugme('secimi-kaldir', function () { sec(false); });
        dugme('filtreleri-kaldir', filtreleriKaldir);
        dugme('filtre-satiri', filtreSatiri);
        dugme('hesap-plani-ac', hesapPlani);
        dugme('secili-satiri-sil', seciliSil);
        dugme('aktarilanlari-sil', function () { topluSil('/aktarim/aktarilanlari-sil', 'Aktarılan kayıtlar listeden silinsin mi?'); });
        dugme('listeyi-temizle', function () { topluSil('/aktarim/temizle', 'Listedeki bütün faturalar silinsin mi?'); });
        dugme('sutun-sec', function () { izgara.showColumnChooser(); });
        dugme('eslestir', eslestir);
        dugme('fis-olustur', fisOlustur);
        $('liste-ara').addEventListener('input', function (e) { izgara.searchByText(e.target.value); });
        document.addEventListener('keydown', function (e) {
            if ((e.ctrlKey || e.metaKey) && (e.key === 'f' || e.key === 'F')) { e.preventDefault(); $('liste-ara').focus(); }
            else if (e.key === 'F1') { e.preventDefault(); hesapPlani(); }
        });
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', baslat);
    else baslat();
})();
