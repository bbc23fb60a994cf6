using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Collections;
using Markdown.Avalonia;

namespace MarkdownPreview.Views;

public partial class HelpWindow : Window
{
    private const string HelpText =
        "# MediMD Editör — Kullanım Kılavuzu\r\n" +
        "\r\n" +
        "Soldaki editöre **Markdown** yazarsınız, sağdaki panel anlık olarak biçimli önizlemesini gösterir.\r\n" +
        "\r\n" +
        "## Araç Çubuğu\r\n" +
        "\r\n" +
        "- **Yeni** — boş bir belge başlatır.\r\n" +
        "- **Aç** — bir `.md` dosyasını açar.\r\n" +
        "- **Kaydet** — geçerli belgeyi `.md` olarak kaydeder (daha önce kaydedildiyse üzerine yazar).\r\n" +
        "- **Bul** — metin arama çubuğunu açar (`Ctrl+F`).\r\n" +
        "- **PDF'e Aktar** — belgeyi gerçek bir `.pdf` dosyasına dönüştürür.\r\n" +
        "- **Word'e Aktar** — belgeyi gerçek bir `.docx` dosyasına dönüştürür.\r\n" +
        "\r\n" +
        "## Canlı Önizleme\r\n" +
        "\r\n" +
        "- Yazdıkça önizleme anında güncellenir.\r\n" +
        "- **Kaydırma senkronu:** Editörde imleci bir satıra taşıdığınızda önizleme aynı orana kayar; fareyle hangi paneldeyseniz diğeri onu takip eder.\r\n" +
        "- **Kopyalama:** Önizlemede metni fareyle seçip **Ctrl+C** ile kopyalayabilirsiniz.\r\n" +
        "\r\n" +
        "## Arama\r\n" +
        "\r\n" +
        "1. `Ctrl+F` ile arama çubuğunu açın.\r\n" +
        "2. Aranacak metni yazın — eşleşme sayısı `3/12` biçiminde görünür.\r\n" +
        "3. **Enter** sonraki, **Shift+Enter** önceki eşleşmeye gider.\r\n" +
        "4. **Esc** ile kapatırsınız.\r\n" +
        "\r\n" +
        "## Desteklenen Markdown\r\n" +
        "\r\n" +
        "| Öğe | Yazım |\r\n" +
        "| --- | --- |\r\n" +
        "| Başlık | `# Başlık`, `## Alt başlık` |\r\n" +
        "| Kalın / İtalik | `**kalın**`, `*italik*` |\r\n" +
        "| Kod | `` `satır içi` `` veya ``` ``` ``` blok |\r\n" +
        "| Liste | `- madde` veya `1. madde` |\r\n" +
        "| Bağlantı | `[metin](https://...)` |\r\n" +
        "| Tablo | `\\| A \\| B \\|` |\r\n" +
        "| Alıntı | `> alıntı` |\r\n" +
        "| Dipnot | `metin[^1]` ve altta `[^1]: kaynak` |\r\n" +
        "\r\n" +
        "> **İpucu:** Kutu çizimli (┌─┐│) ASCII akış şemalarını bir kod bloğu (``` ```) içine koyarsanız hem önizlemede hem de PDF/Word çıktısında hizalı görünür.\r\n" +
        "\r\n" +
        "## Dipnotlar (Kaynak Gösterme)\r\n" +
        "\r\n" +
        "Metne kaynak/açıklama eklemek için dipnot kullanın:\r\n" +
        "\r\n" +
        "- Cümlenin sonuna bir **referans** koyun: `... önemli bir bulgudur.[^kaynak1]`\r\n" +
        "- Belgenin altında (genelde bir `## Kaynakça` başlığı altında) **tanımı** yazın:\r\n" +
        "  `[^kaynak1]: Yazar, \"Başlık\", 2026. https://...`\r\n" +
        "- Etiket istediğiniz gibi olabilir (`[^1]`, `[^fda]`, `[^kaynak1]`) — yeter ki referans ile tanım aynı olsun.\r\n" +
        "\r\n" +
        "Çıktılarda dipnotlar şöyle görünür:\r\n" +
        "\r\n" +
        "- **Önizleme:** Referanslar üst-simge numaraya (¹ ²) döner; tanımlar altta numaralı kaynak satırı olur.\r\n" +
        "- **Word (.docx):** Gerçek Word dipnotu — numara üst-simge, kaynak sayfa altında ve içindeki bağlantılar tıklanabilir.\r\n" +
        "- **PDF:** Üst-simge numara + yerinde numaralı kaynakça.\r\n" +
        "\r\n" +
        "Numaralar her üç çıktıda da metindeki **ilk geçiş sırasına** göre verilir; elle numara takip etmeniz gerekmez.\r\n" +
        "\r\n" +
        "## Dışa Aktarma Notları\r\n" +
        "\r\n" +
        "- **Word (.docx):** Başlık, kalın/italik, listeler, tablolar, kod blokları, alıntı ve bağlantılar korunur.\r\n" +
        "- **PDF:** A4 sayfa düzeni; kod blokları monospace olduğundan ASCII şemalar hizalı çıkar.";

    public HelpWindow()
    {
        InitializeComponent();
        HelpContent.Markdown = HelpText;
    }
}
