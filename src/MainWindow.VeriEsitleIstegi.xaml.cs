/*
 * Applies one chunk of a multi-part data sync received from the cloud as JSON, writing its tables
 * into the local company database and tracking progress per sync id across chunks. Each call runs
 * under _veriEsitleKilidi, so chunks are handled one at a time. Per-sync state lives in
 * _veriEsitleDurumlari, target databases recorded for an esitleme_id in _veriEsitleHedefleri, and
 * recently finished ids in _veriEsitleTamamlananlar. Non-final chunks only write rows and update
 * the status. The final chunk logs a summary, restores user passwords from a backup table when the
 * users table was cleared, runs the customer-code and menu-permission conversions, and retires the
 * sync state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using PuppeteerSharp;
using PuppeteerSharp.Media;
using QRCoder;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        #region Veri Eşitleme — buluttan gelen tabloları lokaldeki firma DB'sine yazma
        private async Task VeriEsitleIstegiIsleAsync(JsonElement root, CancellationToken token)
        {
            string? firma = null;
            string esitlemeAnahtari = "";
            // The wait sits outside the try, so a cancellation while waiting throws without
            // reaching the finally and without releasing a slot it never took.
            await _veriEsitleKilidi.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var reqStopwatch = Stopwatch.StartNew();
                string tabloAdi = GetStringFlexible(root, "tablo");
                string parcaEsitlemeId = GetStringFlexible(root, "esitleme_id");
                // A message with no "son" property counts as the final chunk; when the property is
                // present, only the JSON literal true marks it final.
                bool sonSozu = !root.TryGetProperty("son", out var sonEl) || sonEl.ValueKind == JsonValueKind.True;
                // parcaNo is used only in log text; it falls back to 0 when "parca" is missing,
                // not a number, or outside the Int32 range.
                int parcaNo = root.TryGetProperty("parca", out var parcaEl) && parcaEl.ValueKind == JsonValueKind.Number && parcaEl.TryGetInt32(out var parcaSayisi) ? parcaSayisi : 0;
                bool iletisimBozuldu = string.Equals(GetStringFlexible(root, "status"), "error", StringComparison.OrdinalIgnoreCase);
                // Terk edilmiş (idle > 30 dk) eşitleme durumlarını temizle.
                foreach (var eski in _veriEsitleDurumlari)
                    if ((DateTime.UtcNow - eski.Value.SonHareketUtc).TotalMinutes > 30)
                        _veriEsitleDurumlari.TryRemove(eski.Key, out _);
                // The target database is looked up in this order: hedef_firma_db, then firma_db,
                // then the target recorded for this esitleme_id, and finally firma_kodu; an empty
                // value at each step passes on to the next.
                firma = GetStringFlexible(root, "hedef_firma_db");
                if (string.IsNullOrWhiteSpace(firma)) firma = GetStringFlexible(root, "firma_db");
                if (string.IsNullOrWhiteSpace(firma) && !string.IsNullOrWhiteSpace(parcaEsitlemeId))
                    firma = _veriEsitleHedefleri.TryGetValue(parcaEsitlemeId, out var onayliFirma) ? (onayliFirma ?? "") : "";
                // Hiçbiri yoksa son çare firma_kodu.
                if (string.IsNullOrWhiteSpace(firma)) firma = GetStringFlexible(root, "firma_kodu");
                // Chunks without an id all share the "(idsiz)" key, so their counts accumulate
                // into one state object.
                esitlemeAnahtari = string.IsNullOrWhiteSpace(parcaEsitlemeId) ? "(idsiz)" : parcaEsitlemeId;

                // Çok parçalı bir eşitlemenin geç gelen parçaları; sahibi çoktan bitip kaydı kaldırıldıysa
                // geri dirilip sonsuza dek bekletilmesin.
                if (_veriEsitleTamamlananlar.ContainsKey(esitlemeAnahtari))
                {
                    // Ids are recorded here only at the end of a successful final chunk and are
                    // pruned after an hour, so a chunk arriving later than that starts a fresh
                    // state.
                    AddLog($"[Eşitle] Tamamlanmış eşitlemeye ait geç parça yok sayıldı (parça {parcaNo}).");
                    return;
                }

                // GetOrAdd creates the state on the first chunk. The firm is stored only while the
                // state has none, so the first non-empty value wins, and every later chunk of the
                // same sync writes to that database even if it names another.
                var durum = _veriEsitleDurumlari.GetOrAdd(esitlemeAnahtari, _ => new VeriEsitleDurumu());
                if (string.IsNullOrWhiteSpace(durum.Firma) && !string.IsNullOrWhiteSpace(firma)) durum.Firma = firma!;
                durum.SonHareketUtc = DateTime.UtcNow;
                firma = durum.Firma;

                // Bulut hata bildirdi: o ana kadar gelen tablolar lokale yazıldı ama eşitleme yarım kaldı.
                if (iletisimBozuldu)
                {
                    string hataMesaji = GetStringFlexible(root, "message");
                    if (string.IsNullOrWhiteSpace(hataMesaji)) hataMesaji = "Bulut eşitlemeyi tamamlayamadı.";
                    // "yarim" only changes the wording of the log line.
                    bool yarim = root.TryGetProperty("yarim", out var yarimEl) && yarimEl.ValueKind == JsonValueKind.True;
                    AddLog($"[Eşitle] Bulut hatası (parça {parcaNo}{(yarim ? ", yarım kaldı" : "")}): {hataMesaji} — " +
                           $"o ana kadar {durum.ToplamSatir} satır yazıldı. Komutu tekrar çalıştırmak güvenlidir.");
                    UpdateWebSocketStatus($"Eşitleme yarım kaldı: {hataMesaji}", false);
                    // Both the chunk state and the recorded target are dropped, so running the
                    // sync again starts counting from zero.
                    _veriEsitleDurumlari.TryRemove(esitlemeAnahtari, out _);
                    if (!string.IsNullOrWhiteSpace(parcaEsitlemeId)) _veriEsitleHedefleri.TryRemove(parcaEsitlemeId, out _);
                    return;
                }

                // Reached only when neither this chunk nor an earlier chunk of the same key
                // supplied a firm.
                if (string.IsNullOrWhiteSpace(firma))
                {
                    AddLog("[Eşitle] Hedef firma bilgisi bulunamadı; verinin yanlış firmaya yazılmaması için yanıt reddedildi.");
                    UpdateWebSocketStatus("Eşitleme hatası: hedef firma yok", false);
                    _veriEsitleDurumlari.TryRemove(esitlemeAnahtari, out _);
                    return;
                }

                if (root.TryGetProperty("tablolar", out var tablolarEl) && tablolarEl.ValueKind == JsonValueKind.Object)
                {
                    bool bosBatch = false;
                    // The flag becomes true as soon as the object has at least one property, so a
                    // connection is opened only when there is something to write.
                    foreach (var _ in tablolarEl.EnumerateObject()) { bosBatch = true; break; }
                    if (bosBatch)
                    {
                        // One connection is shared by every table of this chunk and disposed at
                        // the end of the block.
                        string hedefBaglanti = CreateConnectionString(firma);
                        using var conn = new SqlConnection(hedefBaglanti);
                        await conn.OpenAsync(token).ConfigureAwait(false);
                        foreach (var tablo in tablolarEl.EnumerateObject())
                        {
                            var dataEl = tablo.Value;
                            // Non-array table values are skipped silently and are not counted as
                            // skipped tables.
                            if (dataEl.ValueKind != JsonValueKind.Array) continue;
                            // Temizlenen and EslenenTablolar belong to the state, so they carry
                            // over between chunks. A negative return marks the table as not
                            // written; zero or more is added to the totals.
                            int eklenen = await VeriEsitleTabloYazAsync(conn, tablo.Name, tablo.Value, durum.Temizlenen, durum.EslenenTablolar, token).ConfigureAwait(false);
                            if (eklenen < 0) durum.AtlananTablolar.Add(tablo.Name);
                            else
                            {
                                durum.ToplamSatir += eklenen;
                                // Per-table counts add up across chunks: a table that gets 40 rows
                                // in one chunk and 10 in another ends at 50.
                                durum.TabloSatir[tablo.Name] = durum.TabloSatir.TryGetValue(tablo.Name, out var onceki) ? onceki + eklenen : eklenen;
                            }
                        }
                    }
                }

                // Counted even for chunks with no tables, so ParcaSayisi counts processed
                // messages, not written batches.
                durum.ParcaSayisi++;

                // The 5-second threshold covers this chunk only, measured from after the lock was
                // acquired.
                if (reqStopwatch.ElapsedMilliseconds > 5000)
                    AddLog($"[Eşitle] Parça {parcaNo} yavaş işlendi ({reqStopwatch.ElapsedMilliseconds} ms{(string.IsNullOrWhiteSpace(tabloAdi) ? "" : ", tablo: " + tabloAdi)}).");

                if (!sonSozu)
                {
                    UpdateWebSocketStatus($"Eşitleniyor… {durum.ToplamSatir} satır ({durum.ParcaSayisi} parça)", true);
                    // A progress line is logged on every 25th chunk (25, 50, …), while the status
                    // text updates on every chunk.
                    if (durum.ParcaSayisi % 25 == 0)
                        AddLog($"[Eşitle] Devam ediyor: {durum.ParcaSayisi} parça, {durum.ToplamSatir} satır (DB: {firma}).");
                    return;
                }

                // The summary shows at most the eight tables with the most rows and leaves out
                // tables that gained none.
                var ozet = string.Join(", ", durum.TabloSatir
                    .Where(x => x.Value > 0)
                    .OrderByDescending(x => x.Value)
                    .Take(8)
                    .Select(x => $"{x.Key}:{x.Value}"));
                if (durum.EslenenTablolar.Count > 0)
                    AddLog($"[Eşitle] Ad çevrimi uygulanan tablolar: {string.Join(", ", durum.EslenenTablolar.OrderBy(x => x))}");
                if (durum.AtlananTablolar.Count > 0)
                    AddLog($"[Eşitle] Kapsam dışı {durum.AtlananTablolar.Count} tablo yazılmadı " +
                           $"(ilk birkaçı: {string.Join(", ", durum.AtlananTablolar.OrderBy(x => x).Take(6))}).");
                var eslemeSuresi = DateTime.UtcNow - durum.BaslangicUtc;
                string sure = eslemeSuresi.TotalSeconds.ToString("0.0");
                AddLog($"[Eşitle] Tamam (DB: {firma}) — {durum.ToplamSatir} yeni satır, {durum.TabloSatir.Count} tablo, {durum.ParcaSayisi} parça, {sure}sn. {ozet}");

                // Sunucu-tarafı toplama sayaçları + boş tablo listesi (sadece bilgi / log)
                if (root.TryGetProperty("ozet", out var ozetEl) && ozetEl.ValueKind == JsonValueKind.Object)
                {
                    // Server counters fall back to -1 when they are missing or not an Int32, and
                    // that -1 is what the log then prints.
                    int toplamTablo = ozetEl.TryGetProperty("tablo_sayisi", out var tElem) && tElem.ValueKind == JsonValueKind.Number && tElem.TryGetInt32(out var tSay) ? tSay : -1;
                    int toplamSatirSunucu = ozetEl.TryGetProperty("satir_sayisi", out var rElem) && rElem.ValueKind == JsonValueKind.Number && rElem.TryGetInt32(out var rSay) ? rSay : -1;
                    string dbAdi = ozetEl.TryGetProperty("db", out var dbElem) && dbElem.ValueKind == JsonValueKind.String ? (dbElem.GetString() ?? "") : "";
                    var bosTablolar = new List<string>();
                    // Empty or non-string entries are ignored, and the log lists at most ten of
                    // them.
                    if (ozetEl.TryGetProperty("bos_tablolar", out var boEl) && boEl.ValueKind == JsonValueKind.Array)
                        foreach (var bo in boEl.EnumerateArray())
                            if (bo.ValueKind == JsonValueKind.String && bo.GetString() is string bosAdi && bosAdi.Length > 0)
                                bosTablolar.Add(bosAdi);
                    AddLog($"[Eşitle] Sunucu özeti: {toplamTablo} tablo, {toplamSatirSunucu} satır" +
                           (dbAdi.Length > 0 ? $", kaynak: {dbAdi}" : "") +
                           (bosTablolar.Count > 0 ? $", boş: {string.Join(", ", bosTablolar.Take(10))}" : "") + ".");
                    // Compares the server's row count with the rows actually written here across
                    // all chunks of this sync.
                    if (toplamSatirSunucu > 0 && durum.ToplamSatir == 0)
                        AddLog("[Eşitle] UYARI: Sunucu satır gönderdi ama yerele HİÇ satır yazılmadı. Tablolar zaten dolu olabilir (duplike atlanır) ya da hedef firma yanlış olabilir.");
                }

                // Kullanıcılar tablosu temizlenip yeniden yazıldıysa boş kalan şifreleri yedekten geri yaz.
                if (durum.Temizlenen.Contains("CALDEVAN_kullanicilar"))
                {
                    // A failure here is only logged as a warning and does not stop the conversions
                    // and cleanup that follow.
                    try
                    {
                        using var connGeri = new SqlConnection(CreateConnectionString(firma));
                        await connGeri.OpenAsync(token).ConfigureAwait(false);
                        int geri = 0;
                        // Matches users by eposta and fills only empty passwords from non-empty
                        // backups, so passwords that came with the sync stay as they are. The IF
                        // turns the statement into a no-op when the backup table does not exist.
                        using (var cmdGeri = new SqlCommand(
                            "IF OBJECT_ID('CALDEVAN_kullanicilar_sifre_yedek','U') IS NOT NULL UPDATE k SET k.sifre = y.sifre FROM CALDEVAN_kullanicilar k JOIN CALDEVAN_kullanicilar_sifre_yedek y ON y.eposta = k.eposta WHERE ISNULL(k.sifre,'') = '' AND ISNULL(y.sifre,'') <> ''", connGeri))
                        {
                            cmdGeri.CommandTimeout = NetBadWindowSec;
                            geri = await cmdGeri.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                        }
                        // The md5 copy has its own try, so a SqlException there does not discard
                        // the count from the first update.
                        try
                        {
                            using var cmdMd5 = new SqlCommand(
                                "IF OBJECT_ID('CALDEVAN_kullanicilar_sifre_yedek','U') IS NOT NULL UPDATE k SET k.sifre_md5 = y.sifre_md5 FROM CALDEVAN_kullanicilar k JOIN CALDEVAN_kullanicilar_sifre_yedek y ON y.eposta = k.eposta WHERE ISNULL(k.sifre_md5,'') = '' AND ISNULL(y.sifre_md5,'') <> ''", connGeri);
                            cmdMd5.CommandTimeout = NetBadWindowSec;
                            await cmdMd5.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                        }
                        catch (SqlException) { /* sifre_md5 kolonu yoksa sorun değil */ }
                        AddLog($"[Eşitle] Kullanıcı şifreleri yedekten tamamlandı ({geri} kayıt). " +
                               $"Yedek tablo CALDEVAN_kullanicilar_sifre_yedek olarak duruyor.");
                    }
                    catch (Exception ex2)
                    {
                        AddLog("[Eşitle] UYARI: Şifreler yedekten geri yazılamadı (" + ex2.Message + "). CALDEVAN_kullanicilar_sifre_yedek tablosundan elle tamamlanabilir.");
                    }
                }

                // Both conversions run only after the final chunk, in this order, against the
                // resolved firm database.
                await MusteriKodlariniCevirAsync(firma, token).ConfigureAwait(false);
                await MenuYetkileriniCevirAsync(firma, token).ConfigureAwait(false);

                UpdateWebSocketStatus($"Eşitleme tamam: {durum.ToplamSatir} yeni satır", true);
                _veriEsitleDurumlari.TryRemove(esitlemeAnahtari, out _);
                if (!string.IsNullOrWhiteSpace(parcaEsitlemeId)) _veriEsitleHedefleri.TryRemove(parcaEsitlemeId, out _);
                // Only syncs with a real id are marked completed, so "(idsiz)" chunks can always
                // start a new state.
                if (!string.IsNullOrWhiteSpace(parcaEsitlemeId)) _veriEsitleTamamlananlar[esitlemeAnahtari] = DateTime.UtcNow;
                // Completed ids older than one hour are pruned only here, when a sync finishes.
                foreach (var biten in _veriEsitleTamamlananlar)
                    if ((DateTime.UtcNow - biten.Value).TotalHours > 1) _veriEsitleTamamlananlar.TryRemove(biten.Key, out _);
            }
            catch (Exception ex)
            {
                // Dropping the state on any error means later chunks of the same sync start again
                // from a new state with zero totals.
                if (esitlemeAnahtari.Length > 0) _veriEsitleDurumlari.TryRemove(esitlemeAnahtari, out _);
                // Aynı SQL hatası peş peşe geliyorsa (örn. 'Invalid column name') her parçada
                // log'a basmak yerine tekrarı say, ilkini göster.
                var ekranMesaji = ex.Message;
                // Example: three identical messages in a row are logged once and leave the counter
                // at 3. The 25th repeat logs a reminder, and a different message first reports the
                // previous total if it was above 1.
                if (ekranMesaji == _sonEsitlemeHatasi)
                {
                    _sonEsitlemeHatasiAdedi++;
                    if (_sonEsitlemeHatasiAdedi % 25 == 0)
                        AddLog($"[Eşitle] (aynı hata {_sonEsitlemeHatasiAdedi} kez tekrarladı)");
                }
                else
                {
                    if (_sonEsitlemeHatasiAdedi > 1)
                        AddLog($"[Eşitle] (önceki hata toplam {_sonEsitlemeHatasiAdedi} kez tekrarladı)");
                    _sonEsitlemeHatasi = ekranMesaji;
                    _sonEsitlemeHatasiAdedi = 1;
                    AddLog("[Eşitle] Yazım hatası: " + ekranMesaji);
                }
                UpdateWebSocketStatus($"Eşitleme hatası", false);
            }
            finally
            {
                // Runs on every exit after the lock was taken, including each early return.
                _veriEsitleKilidi.Release();
            }
        }
        #endregion
    }
}
