/*
 * Account codes page (/hesap-kodlari): the default purchase and sales accounts read from
 * /hesap-kodlari/veri, each chosen from the firm's detail accounts and saved per direction
 * (POST /hesap-kodlari; a refused code is marked on its field), and the customer-code format
 * (GET/POST /hesap-kodlari/cari), whose group codes are asked only for grouped formats.
 */
(function () {
    'use strict';

    function $(id) { return document.getElementById(id); }

    var istek = XmlAktar.cagir, goster = XmlAktar.goster;

    var alanlar = [
        ['matrah20', '%20 Matrah'], ['kdv20', '%20 KDV'], ['matrah10', '%10 Matrah'], ['kdv10', '%10 KDV'],
        ['matrah1', '%1 Matrah'], ['kdv1', '%1 KDV'], ['kdvsizMatrah', 'KDV\'siz Matrah'], ['oiv', 'ÖİV'],
        ['tevkifat', 'Tevkifat'], ['yuvarlama', 'Yuvarlama'], ['kapatilacak', 'Kapatılacak Hesap']
    ];
    var hesaplar = [];
    var formlar = {};

    function kodFormu(yon, kap) {
        formlar[yon] = new DevExpress.ui.dxForm($(kap), {
            formData: {},
            colCount: 3,
            labelLocation: 'top',
            items: alanlar.map(function (a) {
                return {
                    dataField: a[0], label: { text: a[1] }, editorType: 'dxSelectBox',
                    editorOptions: {
                        items: hesaplar, valueExpr: 'kod', searchEnabled: true, searchExpr: ['kod', 'ad'], showClearButton: true,
                        displayExpr: function (h) { return h ? h.kod + (h.ad ? ' - ' + h.ad : '') : ''; }
                    }
                };
            })
        });
    }

    function kodKaydet(yon, mesajId) {
        var form = formlar[yon], veri = form.option('formData'), ayar = {};
        goster('kod-hata', ''); goster(mesajId, '');
        alanlar.forEach(function (a) { ayar[a[0]] = veri[a[0]] || ''; form.getEditor(a[0]).option('isValid', true); });
        istek('POST', '/hesap-kodlari', { yon: yon, ayar: ayar }).then(function () {
            goster(mesajId, 'Hesap kodları kaydedildi.');
        }, function (h) {
            goster('kod-hata', h.message);
            var e = h.alan && form.getEditor(h.alan);
            if (e) e.option({ isValid: false, validationError: { message: h.message } });
        });
    }

    var cariFormu, bicimler = [];
    function grupluMu(deger) { return bicimler.some(function (b) { return b.deger === deger && b.gruplu; }); }

    function cariKur(c) {
        bicimler = c.secenekler || [];
        cariFormu = new DevExpress.ui.dxForm($('cari-bicimi'), {
            formData: { bicim: c.bicim, alisGrup: c.alisGrup, satisGrup: c.satisGrup },
            colCount: 3,
            labelLocation: 'top',
            items: [
                { dataField: 'bicim', label: { text: 'Biçim' }, editorType: 'dxSelectBox',
                  editorOptions: { items: bicimler, valueExpr: 'deger', displayExpr: 'ad',
                      onValueChanged: function (e) { gruplariGoster(e.value); } } },
                { dataField: 'alisGrup', label: { text: 'Alış grup kodu' }, editorOptions: { maxLength: 4 } },
                { dataField: 'satisGrup', label: { text: 'Satış grup kodu' }, editorOptions: { maxLength: 4 } }
            ]
        });
        gruplariGoster(c.bicim);
    }

    function gruplariGoster(bicim) {
        var acik = grupluMu(bicim);
        cariFormu.itemOption('alisGrup', 'visible', acik);
        cariFormu.itemOption('satisGrup', 'visible', acik);
    }

    function cariKaydet() {
        var v = cariFormu.option('formData');
        goster('cari-hata', ''); goster('cari-mesaj', '');
        istek('POST', '/hesap-kodlari/cari', { bicim: v.bicim, alisGrup: v.alisGrup || '', satisGrup: v.satisGrup || '' }).then(function (c) {
            goster('cari-mesaj', 'Kaydedildi. Örnek alış cari kodu: ' + c.alis + ', satış: ' + c.satis);
        }, function (h) { goster('cari-hata', h.message); });
    }

    istek('GET', '/hesap-kodlari/veri').then(function (v) { hesaplar = v.hesaplar || []; return v; }, function (h) {
        goster('kod-hata', h.message);
        return null;
    }).then(function (v) {
        kodFormu('Alis', 'kod-alis');
        kodFormu('Satis', 'kod-satis');
        if (v) { formlar.Alis.option('formData', v.alis); formlar.Satis.option('formData', v.satis); }
    });
    $('kod-alis-kaydet').addEventListener('click', function () { kodKaydet('Alis', 'kod-alis-mesaj'); });
    $('kod-satis-kaydet').addEventListener('click', function () { kodKaydet('Satis', 'kod-satis-mesaj'); });

    istek('GET', '/hesap-kodlari/cari').then(cariKur, function (h) { goster('cari-hata', h.message); });
    $('cari-kaydet').addEventListener('click', cariKaydet);
})();
