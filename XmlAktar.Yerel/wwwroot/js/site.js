/*
 * Shared by every page: XmlAktar.istek sends a request with the antiforgery token from the layout's
 * meta tag and the X-Requested-With header (without it 401/403/409 come back as redirects), and
 * reads the JSON answer. XmlAktar.cagir, goster, mesajAlani, isBekle and listeIzgarasi are the page
 * scripts' shorthands on top of it. It also runs the display-preferences dialog (GET/POST /gorunum).
 */
(function () {
    "use strict";

    function belirtec() {
        var m = document.querySelector('meta[name="RequestVerificationToken"]');
        return m ? m.content : "";
    }

    // Resolves to { ok, status, veri, metin }; veri is the parsed JSON body or null, metin the raw body.
    function istek(adres, secenek) {
        secenek = secenek || {};
        var basliklar = Object.assign({
            "RequestVerificationToken": belirtec(),
            "X-Requested-With": "XMLHttpRequest",
            "Accept": "application/json"
        }, secenek.headers || {});
        var govde = secenek.body;
        if (govde !== undefined && !(govde instanceof FormData) && !(govde instanceof URLSearchParams) && typeof govde !== "string") {
            govde = JSON.stringify(govde);
            basliklar["Content-Type"] = "application/json";
        }
        return fetch(adres, { method: secenek.method || "GET", headers: basliklar, body: govde, credentials: "same-origin" })
            .then(function (yanit) {
                return yanit.text().then(function (metin) {
                    var veri = null;
                    try { veri = metin ? JSON.parse(metin) : null; } catch (e) { veri = null; }
                    return { ok: yanit.ok, status: yanit.status, veri: veri, metin: metin };
                });
            });
    }

    // Resolves to the JSON answer; a 401 goes to /giris, another error rejects with an Error
    // carrying the server's "hata" and, when given, the refused field "alan".
    function cagir(yontem, adres, govde) {
        return istek(adres, { method: yontem, body: govde }).then(function (y) {
            if (y.status === 401) { location.href = "/giris"; throw new Error("Oturum kapandı, yeniden giriş yapın."); }
            if (!y.ok) {
                var h = new Error((y.veri && y.veri.hata) || ("İstek yapılamadı (" + y.status + ")."));
                h.alan = y.veri && y.veri.alan;
                throw h;
            }
            return y.veri;
        });
    }

    // Shows the text in the element (hidden when the text is empty).
    function goster(id, metin) { var el = document.getElementById(id); el.textContent = metin || ""; el.hidden = !metin; }

    // A page's error box and, if given, its message box: hata(h) shows an error, temizle() empties both.
    function mesajAlani(hataId, mesajId) {
        return {
            hata: function (h) { goster(hataId, h && h.message ? h.message : String(h)); },
            temizle: function () { goster(hataId, ""); if (mesajId) goster(mesajId, ""); }
        };
    }

    // Follows a background job: asks /isler/{id} every second while it runs, hands each answer to
    // adim (if given) and resolves with the last one.
    function isBekle(isId, adim) {
        return new Promise(function (tamam, red) {
            (function bak() {
                cagir("GET", "/isler/" + encodeURIComponent(isId)).then(function (d) {
                    if (adim) adim(d);
                    if (d.durum === "Suruyor") setTimeout(bak, 1000); else tamam(d);
                }, red);
            })();
        });
    }

    // The list pages' grid: borders, resizable auto-width columns, 50 rows a page, a filter row and a
    // search panel; load errors go to hataGoster instead of the grid's error row.
    function listeIzgarasi(kutu, hataGoster, ayarlar) {
        return new DevExpress.ui.dxDataGrid(kutu, Object.assign({
            showBorders: true,
            columnAutoWidth: true,
            allowColumnResizing: true,
            paging: { pageSize: 50 },
            filterRow: { visible: true },
            searchPanel: { visible: true, placeholder: "Ara" },
            errorRowEnabled: false,
            onDataErrorOccurred: function (e) { hataGoster(e.error); }
        }, ayarlar));
    }

    window.XmlAktar = { belirtec: belirtec, istek: istek, cagir: cagir, goster: goster, mesajAlani: mesajAlani, isBekle: isBekle, listeIzgarasi: listeIzgarasi };

    var pencere = document.getElementById("gorunum-penceresi");
    var ac = document.getElementById("gorunum-ac");
    if (!pencere || !ac) return;
    var form = document.getElementById("gorunum-formu");
    var hata = document.getElementById("gorunum-hata");

    ac.addEventListener("click", function () {
        hata.hidden = true;
        istek("/gorunum").then(function (y) {
            if (!y.ok || !y.veri) return;
            form.tema.value = y.veri.tema;
            form.yogunluk.value = y.veri.yogunluk;
            form.miktarHane.value = y.veri.miktarHane;
            form.fiyatHane.value = y.veri.fiyatHane;
            form.tekGrupAcik.checked = !!y.veri.tekGrupAcik;
            pencere.showModal();
        });
    });

    form.addEventListener("submit", function (olay) {
        if (olay.submitter && olay.submitter.value !== "kaydet") return;
        olay.preventDefault();
        var veri = new URLSearchParams({
            tema: form.tema.value,
            yogunluk: form.yogunluk.value,
            miktarHane: form.miktarHane.value,
            fiyatHane: form.fiyatHane.value,
            tekGrupAcik: form.tekGrupAcik.checked ? "true" : "false"
        });
        istek("/gorunum", { method: "POST", body: veri }).then(function (y) {
            if (y.ok) { pencere.close(); location.reload(); return; }
            hata.textContent = (y.veri && y.veri.hata) || "Görünüm ayarı kaydedilemedi.";
            hata.hidden = false;
        });
    });
})();
