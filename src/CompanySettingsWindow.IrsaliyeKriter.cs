/*
 * Handles the e-waybill settings and the e-process rule editor of the company settings window: it
 * uploads an XSLT design, saves a default document prefix, pulls designs from the integrator
 * service, and saves or deletes rule rows. Each handler gets a connection string from
 * GetConnectionString, opens its own SqlConnection, calls a store class, then writes a green or
 * red status text. The rule handlers share state: the selected index of lstKriter gives the row
 * number, and kriterSecili decides between update and insert and names the row to delete. After
 * each save or delete the rule list is reloaded.
 */
using System.Data;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace alvatix;

public partial class CompanySettingsWindow : Window
{
    /// <summary>
    /// Stores the whole chosen file as a general design of type "eirsaliye" marked as default. Any
    /// failure, whether reading the file, connecting or inserting, is shown in the status text,
    /// because an async void handler cannot pass exceptions to a caller.
    /// </summary>
    private async void TxtDizaynYukleIrsaliye_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "XSLT/XML dosyaları (*.xslt;*.xml)|*.xslt;*.xml|Tüm dosyalar (*.*)|*.*", Title = "e-İrsaliye Dizaynı Seç" };
            if (dlg.ShowDialog() != true) return;

            string xslt = File.ReadAllText(dlg.FileName);
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await conn.OpenAsync();
            await EbelgeDizaynStore.InsertGenelAsync(conn, xslt, "eirsaliye", varsayilan: true);

            // Splitting on both separators keeps only the file name, e.g. "C:\d\a.xslt" gives
            // "a.xslt".
            txtDizaynSonucIrsaliye.Text = $"✅ Dizayn yüklendi ({dlg.FileName.Split('\\', '/').Last()}) ve varsayılan yapıldı.";
            txtDizaynSonucIrsaliye.Foreground = Hex("#4ADE80");
        }
        catch (Exception ex)
        {
            txtDizaynSonucIrsaliye.Text = $"❌ {ex.Message}";
            txtDizaynSonucIrsaliye.Foreground = Hex("#F87171");
        }
    }

    private async void BtnOnEkKaydetIrsaliye_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var onEk = txtOnEkIrsaliye.Text.Trim();
            if (string.IsNullOrEmpty(onEk)) { MessageBox.Show("Ön ek boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var cs = GetConnectionString();
            // An empty connection string returns here without any message.
            if (string.IsNullOrEmpty(cs)) return;
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await conn.OpenAsync();
            // The table is ensured first, since the raw UPDATE below assumes it exists.
            await EbelgeOnEkleriStore.EnsureTableAsync(conn);
            // Eski 3 (irsaliye)'e ait varsayılanları sıfırla (standart kurulum: tek varsayılan ön ek)
            const string resetSql = "UPDATE CALDEVAN_ebelge_on_ekleri SET varsayilan=0 WHERE entegrator='mikro' AND eBelgeTipi=3";
            // Clears the default flag on every mikro type-3 row before the insert, so the new
            // prefix becomes the only default for that type.
            using (var reset = new Microsoft.Data.SqlClient.SqlCommand(resetSql, conn)) await reset.ExecuteNonQueryAsync();
            await EbelgeOnEkleriStore.InsertAsync(conn, new EbelgeOnEkRow { EBelgeTipi = 3, OnEk = onEk, Sube = 0, Varsayilan = true, Entegrator = "mikro" });
            txtOnEkSonucIrsaliye.Text = $"✅ '{onEk}' varsayılan e-İrsaliye ön eki olarak kaydedildi.";
            txtOnEkSonucIrsaliye.Foreground = Hex("#4ADE80");
        }
        catch (Exception ex)
        {
            txtOnEkSonucIrsaliye.Text = $"❌ {ex.Message}";
            txtOnEkSonucIrsaliye.Foreground = Hex("#F87171");
        }
    }

    private async void BtnDizaynSenkron_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button stays disabled during the long sync, and the finally block re-enables it,
            // including after the early return below.
            btnDizaynSenkron.IsEnabled = false;
            txtDizaynSenkronSonuc.Text = "⏳ Mikro/GİB'ten dizaynlar çekiliyor (birkaç dakika sürebilir)...";
            txtDizaynSenkronSonuc.Foreground = mutedFg;
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            var svc = new EBelgeMikroService(cs);
            var jr = await svc.EbelgeSyncXsltAsync(default);
            // The result is serialized to a JsonElement so that status, details and message can be
            // read by name. Success needs status true and details as an object, e.g.
            // {"a":"x","b":"y"} shows "a: x, b: y".
            var resJson = JsonSerializer.SerializeToElement(jr);
            if (resJson.TryGetProperty("status", out var stE) && stE.ValueKind == JsonValueKind.True && resJson.TryGetProperty("details", out var det) && det.ValueKind == JsonValueKind.Object)
            {
                var parts = det.EnumerateObject().Select(p => $"{p.Name}: {p.Value.GetString()}");
                txtDizaynSenkronSonuc.Text = $"✅ Senkronizasyon tamamlandı — {string.Join(", ", parts)}";
                txtDizaynSenkronSonuc.Foreground = Hex("#4ADE80");
            }
            else
            {
                // A missing message shows "Bilinmeyen hata"; a null message shows an empty text.
                var msg = resJson.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "Bilinmeyen hata";
                txtDizaynSenkronSonuc.Text = $"❌ {msg}";
                txtDizaynSenkronSonuc.Foreground = Hex("#F87171");
            }
            // The design list is reloaded whether the sync succeeded or not.
            await DizaynLoadAsync();
        }
        catch (Exception ex)
        {
            txtDizaynSenkronSonuc.Text = $"❌ {ex.Message}";
            txtDizaynSenkronSonuc.Foreground = Hex("#F87171");
        }
        finally { btnDizaynSenkron.IsEnabled = true; }
    }

    // ═══ e-İşlem Kuralları ═══

    private void TxtKriterSorguSablon_Click(object sender, RoutedEventArgs e)
    {
        // Asks only when the field holds non-whitespace text; any answer but Yes keeps the current
        // text.
        if (!string.IsNullOrWhiteSpace(txtKriterSorgu.Text) && MessageBox.Show("Sorgu alanı dolu — şablonla ÜZERİNE yazılsın mı?", "Sorgu Şablonu", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The e-waybill rule type gets a stock movement query keyed on @SGuid; every other type
        // gets an account movement query keyed on @CGuid, wrapped in %% markers.
        txtKriterSorgu.Text = KriterTipId() == KriterTipEIrsaliye
            ? "%%SQL.SELECT S.sth_evrakno_sira\r\nFROM STOK_HAREKETLERI AS S\r\n WHERE S.sth_Guid = @SGuid%%"
            : "%%SQL.SELECT C.cha_evrakno_sira\r\nFROM CARI_HESAP_HAREKETLERI AS C\r\n WHERE C.cha_Guid = @CGuid%%";
    }

    private async void BtnKriterKaydet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no selection SelectedIndex is -1, so sira is 0 and the save stops; index 2
            // gives row 3.
            var sira = lstKriter.SelectedIndex + 1;
            if (sira <= 0) { MessageBox.Show("Önce soldaki listeden bir satır numarası seçin (boş satıra yeni kriter eklenir).", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var deger = txtKriterDeger.Text.Trim();
            if (string.IsNullOrEmpty(deger)) { MessageBox.Show("Değer (UBL yolu) boş olamaz — örn Invoice/Note.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) return;
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await conn.OpenAsync();
            // With a selected rule only its value, query and passive flag are updated by Id;
            // otherwise a new row is inserted under the current type at row sira.
            if (kriterSecili != null)
                await EislemKriterleriStore.UpdateAsync(conn, kriterSecili.Id, deger, txtKriterSorgu.Text, chkKriterPasif.IsChecked == true);
            else
                await EislemKriterleriStore.InsertAsync(conn, KriterTipId(), sira, deger, txtKriterSorgu.Text, chkKriterPasif.IsChecked == true);
            // Reloads the list with the saved row number.
            await YukleKriterAsync(sira);
            txtKriterSonuc.Text = "✅ Kriter kaydedildi.";
            txtKriterSonuc.Foreground = Hex("#4ADE80");
        }
        catch (Exception ex)
        {
            txtKriterSonuc.Text = $"❌ {ex.Message}";
            txtKriterSonuc.Foreground = Hex("#F87171");
        }
    }

    private async void BtnKriterSil_Click(object sender, RoutedEventArgs e)
    {
        if (kriterSecili is null) { MessageBox.Show("Silinecek kriteri soldaki listeden seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Confirmation happens before any connection is opened.
        if (MessageBox.Show($"'{kriterSecili.KriterKey} — {kriterSecili.Deger}' kriteri silinsin mi?", "Kriter Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) return;
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await conn.OpenAsync();
            await EislemKriterleriStore.DeleteAsync(conn, kriterSecili.Id);
            // The form is cleared before the list reloads, and the reload gets no row number.
            FormuTemizle();
            await YukleKriterAsync();
            txtKriterSonuc.Text = "✅ Kriter silindi.";
            txtKriterSonuc.Foreground = Hex("#4ADE80");
        }
        catch (Exception ex)
        {
            txtKriterSonuc.Text = $"❌ {ex.Message}";
            txtKriterSonuc.Foreground = Hex("#F87171");
        }
    }
}
