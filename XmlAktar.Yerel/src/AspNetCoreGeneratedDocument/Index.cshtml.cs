/*
 * Renders the invoice transfer page in three stages: it sets two ViewData values, writes fixed
 * markup, and then registers a "Scripts" section that emits two script tags. The fixed markup
 * covers the toolbar, the progress indicators, the message strip, an empty grid container and the
 * bottom action strip. None of it carries invoice data: the grid, the counters, the filter group
 * and the option boxes are empty elements known only by their ids, so renaming an id changes what
 * any script looking it up will find. Each script tag goes through the same sequence on one shared
 * execution context: Begin, attach helpers, set attributes, run, write, End.
 */
#pragma warning disable 1591
// Registers the class below as the compiled view /Views/Aktarim/Index.cshtml, so the view engine finds it.
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Aktarim_Index), @"mvc.1.0.view", @"/Views/Aktarim/Index.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;

    #line default
    #line hidden

    /// <summary>
    /// The Identifier metadata binds this class to the view path /Views/Aktarim/Index.cshtml, which
    /// is how the Razor runtime resolves it when that view is requested; the page model is dynamic
    /// and is never read here.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Aktarim/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Aktarim_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// These attributes are static and immutable, so every render shares them; the "~/" prefix
        /// is resolved against the application's path base by the URL resolution and script tag
        /// helpers.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/hesap-plani.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/aktarim.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Points at the context of the tag being processed; each Begin replaces it and each End
        /// restores the outer one, so it is only meaningful between a Begin/End pair.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper added to the current execution context, in order, for each script
        /// element.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is built on first use and reused for both script tags; it wires
        /// StartTagHelperWritingScope and EndTagHelperWritingScope so a tag's child content is
        /// buffered instead of going straight to the page output.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Both helper fields are reassigned for each script tag through CreateTagHelper, so the
        /// second tag gets fresh instances and inherits no Src or AppendVersion from the first.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the body markup into the page buffer at once; the await calls sit only inside the
        /// section delegate, which is why warning 1998 is suppressed around this method.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Both values are stored before any markup is written, so they are present when the
            // layout, which runs after the view body, reads ViewData.
            ViewData["Baslik"] = "Fatura Aktarım";
            ViewData["Sikisik"] = true;
// The two file inputs are hidden and opened through labels whose "for" points at them. The folder
// input uses webkitdirectory, so the browser returns every file under the chosen directory with no
// extension filter, unlike the single-file input, which has accept=".xml". The fatura-adedi output
// starts at 0 and is aria-live polite, so later changes to it are announced. The filter-row button
// starts with aria-pressed="true", matching a title that offers to hide the row. The F1 button's
// title limits it to the focused row whose cari code is empty.
WriteLiteral("<div class=\"fx-arac fx-aktarim-arac\" id=\"aktarim-araclari\" role=\"toolbar\" aria-label=\"Fatura aktarım araçları\">\n    <label for=\"klasor-sec\" class=\"fx-arac-dugme\" id=\"klasor-dugmesi\"><i class=\"dx-icon dx-icon-folder\" aria-hidden=\"true\"></i><span>Klasör seç</span></label>\n    <input type=\"file\" id=\"klasor-sec\" class=\"gizli-etiket\" data-dx=\"yok\" webkitdirectory multiple />\n    <label for=\"dosya-yukleyici\" class=\"fx-arac-dugme\" id=\"dosya-dugmesi\"><i class=\"dx-icon dx-icon-doc\" aria-hidden=\"true\"></i><span>Dosya seç</span></label>\n    <input type=\"file\" id=\"dosya-yukleyici\" class=\"gizli-etiket\" data-dx=\"yok\" accept=\".xml\" multiple />\n    <div id=\"entegrator-dugmesi\" class=\"fx-entegrator-dugmesi\"></div>\n    <span class=\"fx-arac-alan\">\n        <label for=\"fatura-adedi\">Fatura adedi</label>\n        <output id=\"fatura-adedi\" class=\"fx-arac-sayi\" title=\"Fatura adedi\" aria-live=\"polite\">0</output>\n    </span>\n    <span class=\"fx-arac-alan\">\n        <label for=\"fatura-turu-girdi\">Fatura Türü</label>\n        <div id=\"fatura-turu\" class=\"fx-arac-tur\" title=\"Fatura Türü\"></div>\n    </span>\n    <div id=\"aktarim-suzgeci\" class=\"fx-arac-grup\" role=\"group\" aria-label=\"Aktarım durumu süzgeci\"></div>\n    <span class=\"fx-arac-ayrac\" aria-hidden=\"true\"></span>\n    <button type=\"button\" class=\"fx-arac-dugme fx-arac-dugme--ikon\" id=\"stok-detay\" title=\"Stok Detay\"><i class=\"dx-icon dx-icon-tableproperties\" aria-hidden=\"true\"></i><span>Stok Detay</span></button>\n    <button type=\"button\" class=\"fx-arac-dugme fx-arac-dugme--ikon\" id=\"excel-aktar\" title=\"Excel Aktar\"><i class=\"dx-icon dx-icon-exportxlsx\" aria-hidden=\"true\"></i><span aria-hidden=\"true\">Excel</span><span class=\"fx-sr-only\">Excel Aktar</span></button>\n    <button type=\"button\" class=\"fx-arac-dugme fx-arac-dugme--ikon\" id=\"fatura-goruntule\" title=\"Fatura Görüntüle\"><i class=\"dx-icon dx-icon-print\" aria-hidden=\"true\"></i><span aria-hidden=\"true\">Görüntüle</span><span class=\"fx-sr-only\">Fatura Görüntüle</span></button>\n    <a class=\"fx-arac-dugme fx-arac-dugme--ikon\" id=\"log-kayitlari\" href=\"/log\" title=\"Log Kayıtları\"><i class=\"dx-icon dx-icon-textdocument\" aria-hidden=\"true\"></i><span aria-hidden=\"true\">Log</span><span class=\"fx-sr-only\">Log Kayıtları</span></a>\n    <span class=\"fx-arac-ayrac\" aria-hidden=\"true\"></span>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"tumunu-sec\" title=\"Tümünü Seç\" aria-label=\"Tümünü Seç\"><i class=\"dx-icon dx-icon-selectall\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Tümünü Seç</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"secimi-kaldir\" title=\"Seçimi Kaldır\" aria-label=\"Seçimi Kaldır\"><i class=\"dx-icon dx-icon-unselectall\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Seçimi Kaldır</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"filtreleri-kaldir\" title=\"Filtreleri Kaldır\" aria-label=\"Filtreleri Kaldır\"><i class=\"dx-icon dx-icon-clear\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Filtreleri Kaldır</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"filtre-satiri\" title=\"Filtre satırını gizle\" aria-label=\"Filtre satırı\" aria-pressed=\"true\"><i class=\"dx-icon dx-icon-filter\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Filtre satırı</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"hesap-plani-ac\" title=\"Hesap Planı (F1): cari kodu boş olan odaktaki satır için\" aria-label=\"Hesap Planı (F1)\"><span class=\"fx-ikon-metin\" aria-hidden=\"true\">F1</span><span class=\"fx-sr-only\">Hesap Planı (F1)</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"secili-satiri-sil\" title=\"Seçili Satırı Sil\" aria-label=\"Seçili Satırı Sil\"><i class=\"dx-icon dx-icon-close\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Seçili Satırı Sil</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"aktarilanlari-sil\" title=\"Aktarılan Kayıtları Sil\" aria-label=\"Aktarılan Kayıtları Sil\"><i class=\"dx-icon dx-icon-deletetable\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Aktarılan Kayıtları Sil</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme fx-tehlike\" id=\"listeyi-temizle\" title=\"Ekranı Temizle\" aria-label=\"Ekranı Temizle\"><i class=\"dx-icon dx-icon-trash\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Ekranı Temizle</span></button>\n    <button type=\"button\" class=\"fx-ikon-dugme\" id=\"sutun-sec\" title=\"Sütunları seç\" aria-label=\"Sütunları seç\"><i class=\"dx-icon dx-icon-columnchooser\" aria-hidden=\"true\"></i><span class=\"fx-sr-only\">Sütunları seç</span></button>\n    <span class=\"fx-arac-bosluk\"></span>\n    <span class=\"fx-arac-ara\">\n        <i class=\"dx-icon dx-icon-search\" aria-hidden=\"true\"></i>\n        <input type=\"search\" id=\"liste-ara\" ");
// The search box is marked with data-izgara-ara and has autocomplete off, so browser suggestions
// do not cover the grid; its placeholder advertises Ctrl+F.
WriteLiteral("data-dx=\"yok\" data-izgara-ara placeholder=\"Ara (Ctrl+F)\" aria-label=\"Listede ara\" autocomplete=\"off\" />\n    </span>\n");

// Kapat leaves for /firma. The progress bar starts at value 0 with max 1, so a fraction from 0 to
// 1 fills it, and the whole block starts hidden. Status areas use role status, and the error area
// uses role alert so screen readers announce it at once. The grid region holds the empty-list hint
// next to the grid element, and its aria-label tells the user files can be dropped there. The
// option containers sec-cari, sec-tek-fis and sec-hesap-adi are left empty. The legend classes
// is-kdv, is-kod, is-hazir and is-red name four row states: missing VAT data, missing account
// codes, ready for vouchers and rejected transfer.
WriteLiteral("    <span class=\"fx-arac-sag\"><a class=\"dugme ikincil\" id=\"aktarim-kapat\" href=\"/firma\" title=\"Firma seçimine dön\">Kapat</a></span>\n</div>\n<div id=\"aktarim-izleme\" class=\"fx-izleme\" role=\"status\" hidden>\n    <label for=\"aktarim-ilerleme\" id=\"aktarim-ilerleme-metni\">Aktarılıyor</label>\n    <progress id=\"aktarim-ilerleme\" value=\"0\" max=\"1\"></progress>\n</div>\n<div id=\"yukleme-izleme\" class=\"fx-ilerleme-cizgi\" hidden><i></i></div>\n<div class=\"fx-mesaj-seridi\">\n    <div id=\"yukleme-durumu\" class=\"ikincil-metin\" role=\"status\"></div>\n    <div id=\"yukleme-ozeti\" class=\"mesaj\" role=\"status\" hidden></div>\n    <div id=\"aktarim-ozeti\" class=\"mesaj\" role=\"status\" hidden></div>\n    <div id=\"hata-alani\" class=\"hata\" role=\"alert\" hidden></div>\n</div>\n<div class=\"fx-sikisik-izgara fx-birak-kabi\" id=\"izgara-kabi\" role=\"region\" aria-label=\"Fatura listesi. XML dosyalarını buraya bırakabilirsiniz.\">\n    <p id=\"bos-liste\" class=\"fx-bos-ipucu\">Henüz fatura yok. XML dosyalarını tabloya bırakın ya da Klasör seç / Dosya seç düğmelerini kullanın.</p>\n    <div id=\"fatura-izgarasi\"></div>\n</div>\n<div class=\"fx-islem-seridi\" id=\"islem-seridi\">\n    <button type=\"button\" class=\"dugme ikincil\" id=\"eslestir\"><i class=\"dx-icon dx-icon-refresh\" aria-hidden=\"true\"></i><span>Hesap Kodlarını Eşleştir</span></button>\n    <button type=\"button\" class=\"dugme\" id=\"fis-olustur\"><i class=\"dx-icon dx-icon-upload\" aria-hidden=\"true\"></i><span>Fiş Oluştur</span></button>\n    <div class=\"fx-secenekler\" role=\"group\" aria-label=\"Seçenekler\">\n        <span class=\"fx-arac-alan fx-cari-secimi\" title=\"Fatura kesilen ya da alınan firmanın cari hesabı hesap planında bulunamazsa ne yapılacağı\">\n            <label for=\"sec-cari-girdi\">Cari bulunamazsa</label>\n            <div id=\"sec-cari\"></div>\n        </span>\n        <div class=\"fx-secenek-kutulari\">\n            <div id=\"sec-tek-fis\"></div>\n            <div id=\"sec-hesap-adi\"></div>\n        </div>\n    </div>\n    <ul class=\"fx-renk-aciklama\" aria-label=\"Satır renkleri\">\n        <li><span class=\"fx-renk-kutu is-kdv\" aria-hidden=\"true\"></span>KDV bilgileri eksik</li>\n        <li><span class=\"fx-renk-kutu is-kod\" aria-hidden=\"true\"></span>Hesap kodları eksik</li>\n        <li><span class=\"fx-renk-kutu is-hazir\" aria-hidden=\"true\"></span>Fiş işlemeye hazır</li>\n        <li><span class=\"fx-renk-kutu is-red\" aria-hidden=\"true\"></span>Aktarım reddedildi</li>\n    </ul>\n</div>\n");
            // The section body runs only when the layout renders "Scripts", so these tags land
            // wherever the layout places that call; a layout that never renders a defined section
            // makes the page fail with an InvalidOperationException.
            DefineSection("Scripts", async() => {
WriteLiteral("\n    ");
    // Opens a scope for a script element written with both start and end tags; the body delegate
    // is empty, so the element never has inline content.
    __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8c2da0cea97c589d8f019d5d6f43108376c841a17e62a172627916c65900b4e412285", async() => {
    }
    );
    // The URL resolution helper and the script helper are both attached to the same context, and
    // the runner executes them together.
    __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
    __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
    // Setting Src drives the script helper, while AddTagHelperAttribute records the attribute on
    // the context so it also appears in the rendered tag.
    __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_0.Value;
    __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
    // With AppendVersion on, the script helper adds a version query string computed from the
    // file's content, so browsers fetch a fresh copy whenever hesap-plani.js changes.
    __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
    __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
    // If no helper has set the content, the empty body delegate runs to supply it, which leaves
    // the script element empty.
    if (!__tagHelperExecutionContext.Output.IsContentModified)
    {
        await __tagHelperExecutionContext.SetOutputContentAsync();
    }
    // Writing the output emits the finished tag, with the resolved src and the version string,
    // into the section buffer.
    Write(__tagHelperExecutionContext.Output);
    // End closes this tag's scope and returns the outer context, which must happen before the next
    // Begin reuses the field.
    __tagHelperExecutionContext = __tagHelperScopeManager.End();
WriteLiteral("\n    ");
    // The second tag repeats the same steps for aktarim.js and is written after hesap-plani.js.
    // Script tags without async or defer run in document order, so aktarim.js only starts once
    // hesap-plani.js has run.
    __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8c2da0cea97c589d8f019d5d6f43108376c841a17e62a172627916c65900b4e414312", async() => {
    }
    );
    __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
    __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
    // Src now comes from the second static attribute, so this element points at aktarim.js.
    __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_1.Value;
    __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
    __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
    __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    // Runs the freshly created helpers for aktarim.js; the instances used for the first tag are no
    // longer referenced.
    await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
    if (!__tagHelperExecutionContext.Output.IsContentModified)
    {
        await __tagHelperExecutionContext.SetOutputContentAsync();
    }
    Write(__tagHelperExecutionContext.Output);
    __tagHelperExecutionContext = __tagHelperScopeManager.End();
// A closing newline is written after the second tag, still inside the section, so it appears
// wherever the layout renders "Scripts".
WriteLiteral("\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills these injected properties before ExecuteAsync runs; the
        /// default! initialisers only silence nullable warnings and are never the values seen at
        /// render time.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
