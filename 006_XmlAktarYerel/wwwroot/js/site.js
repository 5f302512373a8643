/*
 * Shared by every page: XmlAktar.istek sends a request with the antiforgery token from the layout's
 * meta tag and the X-Requested-With header (without it 401/403/409 come back as redirects), and
 * reads the JSON answer. It also runs the display-preferences dialog (GET/POST /gorunum).
 */
(function () {
    "use strict";

    function belirtec() {
        var m = document.querySelector('meta[name="RequestVerificationToken"]');
        return m ? m.content : "";
    }

    // Resolves to { ok, status, veri }; veri is the parsed JSON body or null.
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
                    return { ok: yanit.ok, status: yanit.status, veri: veri };
                });
            });
    }

    window.XmlAktar = { belirtec: belirtec, istek: istek };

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
