/*
 * Firm page: when a firm is chosen, asks /firma/yillar for its years and offers them in the year
 * box, within the range the answer gives; an empty year box gets the latest year.
 */
(function () {
    "use strict";
    var firma = document.getElementById("firma-secimi");
    var yil = document.getElementById("yil-secimi");
    var liste = document.getElementById("firma-yillari");
    var hata = document.getElementById("yil-hata");
    if (!firma) return;

    function yillariGetir() {
        liste.innerHTML = "";
        hata.hidden = true;
        if (!firma.value) return;
        XmlAktar.istek("/firma/yillar?firma=" + encodeURIComponent(firma.value)).then(function (y) {
            if (!y.ok || !y.veri) {
                hata.textContent = (y.veri && y.veri.hata) || "Firmanın yılları okunamadı.";
                hata.hidden = false;
                return;
            }
            yil.min = y.veri.enAz;
            yil.max = y.veri.enCok;
            (y.veri.yillar || []).forEach(function (v) {
                var o = document.createElement("option");
                o.value = v;
                liste.appendChild(o);
            });
            if (!yil.value && y.veri.yillar && y.veri.yillar.length) yil.value = Math.max.apply(null, y.veri.yillar);
        });
    }

    firma.addEventListener("change", yillariGetir);
    yillariGetir();
})();
