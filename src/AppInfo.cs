/*
 * Holds the application's fixed identity text (name, version, tagline and contact lines) and its
 * release history as VersionEntry records. Every member is static, either a compile-time constant
 * or a list built once when the type is first used, so any code can read them without setup or
 * ordering concerns. History is exposed as IReadOnlyList, so callers read entries through it but
 * get no Add or Remove members. The Version constant and the first History entry are separate
 * literals that agree only because both say 1.4.0, so a release edit must change both together.
 */
using System.Collections.Generic;

namespace MarkdownPreview;

/// <summary>
/// Tek bir sürüm girişi: sürüm numarası, tarih ve kısa değişim açıklaması.
/// </summary>
public sealed record VersionEntry(string Version, string Date, string Description);

/// <summary>
/// Uygulama adı, marka/şirket bilgisi ve sürüm geçmişi.
/// Sürüm geçmişi bu tek dosyadan yönetilir; sürüm güncellerken yalnız
/// <see cref="Version"/> sabiti ve <see cref="History"/> listesi düzenlenir.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Because this is a const, its value is copied into any other assembly that reads it at
    /// compile time, so such assemblies show the old name until they are rebuilt.
    /// </summary>
    public const string Name = "ValteFen Editör";
    /// <summary>
    /// Kept as a plain dotted string rather than a System.Version, so it is only displayed and is
    /// never parsed or compared numerically here.
    /// </summary>
    public const string Version = "1.4.0";
    public const string Company = "Örnek Yazılım Ltd. Şti.";
    /// <summary>
    /// The dash inside the string is ordinary text, so the whole tagline is shown as a single line.
    /// </summary>
    public const string Tagline = "Markdown editörü — canlı önizleme, Word ve PDF dışa aktarma";

    /// <summary>
    /// Each contact string already carries its own label before the colon, so a display can print
    /// it as-is without adding a caption.
    /// </summary>
    public const string Address = "Adres: Örnek Cad. No:1, 00000 Örnekşehir";
    public const string Phone = "Telefon: +90 000 000 0000";
    /// <summary>
    /// Stored as display text with its label, so code that needs the bare mail address would have
    /// to strip the prefix before the colon.
    /// </summary>
    public const string Email = "E-posta: iletisim@ornekyazilim.example";
    /// <summary>
    /// Has no scheme prefix, so it reads as text and does not work directly as a link target.
    /// </summary>
    public const string Website = "Web: www.ornekyazilim.example";

    /// <summary>
    /// Sürüm geçmişi — en yeni sürüm en üstte.
    /// Yeni bir sürüm çıktığında buraya ekle (ve <see cref="Version"/>'ı güncelle).
    /// </summary>
    public static IReadOnlyList<VersionEntry> History { get; } = new List<VersionEntry>
    {
        new("1.4.0", "2026-09-27",
            "Veri güvenliği: Yeni/Aç/Son dosyalar ve pencereyi kapatma artık kaydedilmemiş " +
            "değişiklikleri sorar. Dosyalar kodlamaları korunarak açılıp kaydedilir " +
            "(UTF-8, UTF-16, Windows-1254 Türkçe ANSI) ve kayıt atomiktir: yarıda kalan kayıt " +
            "mevcut dosyayı bozmaz. Word/PDF: yan yana dipnotlar kaybolmaz, dipnot numaraları " +
            "önizleme/PDF/Word'de tutarlıdır, yatay çizgili bazı belgelerde PDF çökmesi giderildi, " +
            "geçersiz karakterler aktarımı bozmaz ve başarısız aktarım var olan dosyayı silmez; " +
            "HTML varlıkları, formüller, tanım listeleri ve numaralı liste başlangıcı aktarılır. " +
            "Arama çubuğu yazarken imleci taşımaz, Tümünü Değiştir tek adımda geri alınır. " +
            "Yeni logo ve uygulama simgesi."),
        new("1.3.1", "2026-07-22",
            "Editör–önizleme kaydırma hizalaması yeniden yazıldı: kaynaktaki başlıklar " +
            "ile önizlemedeki karşılıkları eşlenip aralarında interpolasyonla iki panel " +
            "içerik bazında hizalanır (eski oran-tabanlı kayma giderildi). Arama (Ctrl+F) " +
            "artık eşleşmeyi yalnızca editörde değil, önizlemede de o bölüme kaydırarak gösterir."),
        new("1.3.0", "2026-07-22",
            "Büyük belgelerde başarım iyileştirmeleri. Editör, sanallaştırılmış " +
            "AvaloniaEdit bileşenine taşındı: yüz binlerce satırlık belgelerde bile " +
            "yazma ve kaydırma akıcı kalır (yalnızca görünür satırlar işlenir). " +
            "Canlı önizleme artık her tuş vuruşunda değil, yazma kısa süre durduğunda " +
            "güncellenir (debounce) — böylece büyük dosyalarda arayüz kilitlenmez. " +
            "Biçimlendirme araç çubuğu ve arama işlevi korundu."),
        new("1.2.0", "2026-06-19",
            "Dipnot (footnote) desteği. Markdown'daki [^etiket] referansları " +
            "ve [^etiket]: tanımları artık üç çıktıda da işlenir: canlı önizlemede " +
            "üst-simge numara + numaralı kaynak listesi, Word'de gerçek yerel dipnot " +
            "(tıklanabilir kaynak bağlantılarıyla), PDF'de üst-simge numara + yerinde " +
            "numaralı kaynakça. Numaralandırma üç çıktıda da referans sırasına göre " +
            "tutarlıdır. Ayrıca Word dışa aktarmada eski tablo/kenarlık şema sırası " +
            "hataları düzeltildi."),
        new("1.1.0", "2026-06-18",
            "Markdown biçimlendirme araç çubuğu (kalın/italik/üstü çizili/kod, " +
            "H1–H3, madde/numaralı liste, alıntı, bağlantı/görsel, kod bloğu, " +
            "tablo, yatay çizgi; Ctrl+B/I/K kısayolları). Uygulama \"ValteFen " +
            "Editör\" olarak yeniden adlandırıldı. Self-contained kurulum paketi " +
            "(Inno Setup). İlk çalıştırmada .md/.markdown/.mkd uzantılarının " +
            "uygulamaya bağlanması ve çift tıklanan dosyanın doğrudan açılması."),
        new("1.0.0", "2026-06-08",
            "İlk sürüm. Canlı markdown önizleme (GithubLike), Word (.docx) ve " +
            "PDF dışa aktarma, metin arama (Ctrl+F), editör–önizleme kaydırma " +
            "senkronu, önizlemede metin seçip kopyalama, kod bloklarında hizalı " +
            "ASCII şema desteği."),
    };
}
