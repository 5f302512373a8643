/*
 * Update progress page: polls /guncelleme/ilerleme/durum?hedef=... every two seconds and shows the
 * stage. While the updater swaps the program, the server may be down or answer with its
 * maintenance page (503, HTML): such answers only say "restarting" and polling goes on.
 */
(function () {
    "use strict";
    var kutu = document.getElementById("guncelleme-ilerlemesi");
    if (!kutu) return;
    var hedef = kutu.dataset.hedef;
    var cubuk = document.getElementById("guncelleme-cubugu");
    var mesaj = document.getElementById("guncelleme-mesaji");
    var metinler = {
        "indiriliyor": "Paket indiriliyor.",
        "dogrulaniyor": "İndirme tamamlandı. Paket doğrulanıyor.",
        "kuruluyor": "Yeni sürüm kuruluyor.",
        "kurulum-bekliyor": "Kurulum adımına geçiliyor.",
        "tamam": "Program güncellendi.",
        "basarisiz": "Güncelleme kurulamadı; önceki sürüm çalışmaya devam ediyor.",
        "hata": "Paket indirilemedi.",
        "yok": "Bu sürüm için başlatılmış bir güncelleme yok."
    };

    function goster(v) {
        mesaj.textContent = v.mesaj || metinler[v.asama] || v.asama;
        if (v.asama === "indiriliyor" && v.toplam > 0) cubuk.value = v.inen / v.toplam;
        else if (v.asama === "tamam") cubuk.value = 1;
        else cubuk.removeAttribute("value");
        var bitti = v.asama === "tamam";
        var kaldi = v.asama === "basarisiz" || v.asama === "hata";
        document.getElementById("guncelleme-bitti").hidden = !bitti;
        // "yok" may be brief (between download and approval), so polling goes on with a way back.
        document.getElementById("guncelleme-geri").hidden = !(kaldi || v.asama === "yok");
        return bitti || kaldi;
    }

    function sor() {
        fetch("/guncelleme/ilerleme/durum?hedef=" + encodeURIComponent(hedef), {
            headers: { "Accept": "application/json", "X-Requested-With": "XMLHttpRequest" },
            cache: "no-store"
        })
            .then(function (y) { return y.ok ? y.json() : Promise.reject(y.status); })
            .then(function (v) {
                // The maintenance page answers "{}" before its first progress note.
                if (!v || !v.asama) return false;
                return goster(v);
            })
            .catch(function () {
                mesaj.textContent = "XmlAktar yeniden başlatılıyor; bekleyin…";
                cubuk.removeAttribute("value");
                return false;
            })
            .then(function (bitti) { if (!bitti) setTimeout(sor, 2000); });
    }

    sor();
})();
