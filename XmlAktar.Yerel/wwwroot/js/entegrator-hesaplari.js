/*
 * Integrator accounts page: the grid of /entegrator-hesaplari/liste, saving (kaydet), deleting
 * (sil/{id}) and the connection test (dene). Each answer's mesaj or hata is shown above the grid.
 */
(function () {
    "use strict";
    var form = document.getElementById("entegrator-formu");
    var sonuc = document.getElementById("entegrator-sonuc");
    if (!form) return;

    function yaz(y, yedek) {
        var iyi = y.ok && y.veri && y.veri.mesaj;
        sonuc.className = iyi ? "mesaj" : "hata";
        sonuc.textContent = (y.veri && (y.veri.mesaj || y.veri.hata)) || yedek + " (HTTP " + y.status + ")";
        sonuc.hidden = false;
    }

    var izgara = new DevExpress.ui.dxDataGrid(document.getElementById("entegrator-izgarasi"), {
        dataSource: [],
        keyExpr: "id",
        showBorders: true,
        noDataText: "Kayıtlı hesap yok.",
        columns: [
            { dataField: "firma", caption: "Firma" },
            { dataField: "turAdi", caption: "Entegratör" },
            { dataField: "kullaniciAdi", caption: "Kullanıcı adı" },
            { dataField: "sifreVar", caption: "Şifre", dataType: "boolean" },
            { dataField: "postaKutusu", caption: "Posta kutusu" },
            { dataField: "ortam", caption: "Ortam" },
            { dataField: "guncelleme", caption: "Güncelleme" },
            {
                type: "buttons", buttons: [
                    { hint: "Forma al", icon: "edit", onClick: function (e) { formaAl(e.row.data); } },
                    { hint: "Sil", icon: "trash", onClick: function (e) { sil(e.row.data); } }
                ]
            }
        ]
    });

    function yukle() {
        XmlAktar.istek("/entegrator-hesaplari/liste").then(function (y) {
            if (y.ok) izgara.option("dataSource", y.veri || []);
            else yaz(y, "Hesaplar okunamadı.");
        });
    }

    function formaAl(h) {
        form.firma.value = h.firma;
        form.tur.value = h.tur;
        form.kullaniciAdi.value = h.kullaniciAdi || "";
        form.sifre.value = "";
        form.postaKutusu.value = h.postaKutusu || "";
        form.testOrtami.checked = h.ortam === "Test";
    }

    function sil(h) {
        DevExpress.ui.dialog.confirm(h.firma + " / " + h.turAdi + " hesabı silinsin mi?", "Hesap sil").then(function (evet) {
            if (!evet) return;
            XmlAktar.istek("/entegrator-hesaplari/sil/" + h.id, { method: "POST" }).then(function (y) {
                yaz(y, "Hesap silinemedi.");
                yukle();
            });
        });
    }

    form.addEventListener("submit", function (olay) {
        olay.preventDefault();
        XmlAktar.istek("/entegrator-hesaplari/kaydet", {
            method: "POST",
            body: {
                firma: form.firma.value, tur: form.tur.value, kullaniciAdi: form.kullaniciAdi.value,
                sifre: form.sifre.value, postaKutusu: form.postaKutusu.value, testOrtami: form.testOrtami.checked
            }
        }).then(function (y) {
            yaz(y, "Hesap kaydedilemedi.");
            if (y.ok) { form.sifre.value = ""; yukle(); }
        });
    });

    document.getElementById("entegrator-dene").addEventListener("click", function () {
        sonuc.className = "ikincil-metin";
        sonuc.textContent = "Bağlantı deneniyor…";
        sonuc.hidden = false;
        XmlAktar.istek("/entegrator-hesaplari/dene", { method: "POST", body: { firma: form.firma.value, tur: form.tur.value } })
            .then(function (y) { yaz(y, "Bağlantı denenemedi."); });
    });

    yukle();
})();
