using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;
using Serilog;
using alvatix.Mikro;

namespace alvatix
{
    /// <summary>
    /// Buluttan gelen iş istekleri (evrakTipi + action + payload): firma bağlantısı seçilir, modülün
    /// servisi kurulur, action'ın metodu payload ile çağrılır ve sonuç istek kimliğine
    /// <c>{id, type:"response", status, result}</c> olarak döner. Aynı client_uid ikinci kez gelirse
    /// iş tekrar çalışmaz; kaydedilen sonuç gönderilir (Idempotency).
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>UBL girdi sınıfları alan (field) tabanlıdır: alanlar da okunur. Esnek dönüştürücüler
        /// MikroJson.Inner'dan gelir; Deserialize'daki boş-dizi fabrikası özelliksiz bu sınıfları
        /// alanları okumayan Inner'a devrederdi.</summary>
        private static readonly JsonSerializerOptions UblJson = new(MikroJson.Inner) { IncludeFields = true };

        private static readonly JsonSerializerOptions FormJson = new() { PropertyNameCaseInsensitive = true };

        private async Task HandleBusinessRequestAsync(string? reqId, string evrakTipi, string action, JsonElement payload, CancellationToken token)
        {
            // type:"business" çerçevesi kökün kendisiyle gelir; iç "payload" nesnesi varsa iş verisi odur
            // (tipsiz çerçevede yönlendirici bunu zaten yapar).
            JsonElement cerceve = payload;
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("payload", out var ic) && ic.ValueKind == JsonValueKind.Object)
                payload = ic;

            string firma = IstekMetni(payload, cerceve, "firma_db", "sessionDb", "firma", "firmaKodu", "db");
            string sessionToken = IstekMetni(payload, cerceve, "session_token", "sessionToken");
            string kullanici = sessionToken.Length > 0 && _sessionUserCache.TryGetValue(sessionToken, out var ku) ? ku : "Genel";

            AddLog($"[Mob] 👤 {kullanici} · İş isteği: {evrakTipi}/{action}{(firma.Length > 0 ? " (" + firma + ")" : "")}\u001F{LogDetayJson(kullanici, payload)}");

            object result;
            try
            {
                string connStr = CreateConnectionString(firma);

                // Oturum jetonuyla gelen istek yalnız kullanıcının bağlı olduğu firmaya erişir.
                if (sessionToken.Length > 0)
                {
                    string db = string.IsNullOrWhiteSpace(firma) ? "" : new SqlConnectionStringBuilder(connStr).InitialCatalog;
                    if (!await IsCompanyAllowedAsync(sessionToken, db).ConfigureAwait(false))
                    {
                        AddLog($"[Mob] 👤 {kullanici} · Firma erişimi reddedildi: {firma}");
                        await SendJsonAsync(new { id = reqId, type = "response", status = 200, result = IsHatasi("Bu firmaya erişim yetkiniz yok: " + firma) }, token).ConfigureAwait(false);
                        return;
                    }
                }

                // client_uid taşıyan istek ayrılır: ilk geliş ise sonuç kaydedilir; tekrar geliş ise önceki sonuç döner.
                string uid = IstekMetni(payload, cerceve, "client_uid", "clientUid");
                if (!string.IsNullOrEmpty(reqId) && uid.Length > 0)
                {
                    (bool ilk, string? onceki) ayirma = (true, null);
                    try
                    {
                        using var conn = new SqlConnection(connStr);
                        await conn.OpenAsync(token).ConfigureAwait(false);
                        ayirma = await Idempotency.TryReserveAsync(conn, uid, evrakTipi, action, reqId, token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Log.Warning(ex, "İş isteği kimliği ayrılamadı (id={Id}); istek tekrar korumasız işleniyor", reqId);
                    }
                    if (!ayirma.ilk)
                    {
                        await TekrarIstegiYanitlaAsync(reqId!, ayirma.onceki, token).ConfigureAwait(false);
                        return;
                    }
                    _idemPending[reqId!] = (connStr, uid);
                }

                result = await IsIsteginiYonlendirAsync(evrakTipi, action, payload, firma, connStr, sessionToken, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                Log.Error(ex, "İş isteği başarısız: {Evrak}/{Action}", evrakTipi, action);
                AddLog($"[WS !!] İş isteği başarısız: {evrakTipi}/{action}: {ex.Message}");
                result = IsHatasi(ex.Message);
            }

            var yanit = new { id = reqId, type = "response", status = 200, result };
            await SendJsonAsync(yanit, token).ConfigureAwait(false);
            // SendJsonAsync yalnız gönderilen yanıtı kaydeder; gönderilemeyen de kaydedilsin ki tekrar gelen istek sonucu alsın.
            if (!string.IsNullOrEmpty(reqId) && _idemPending.TryRemove(reqId!, out var bekleyen))
                await Idempotency.SaveResultAsync(bekleyen.connStr, bekleyen.uid, JsonSerializer.Serialize(yanit)).ConfigureAwait(false);
        }

        /// <summary>Aynı kimlikle tekrar gelen istek: kaydedilmiş yanıtın sonucu bu kimliğe gönderilir;
        /// ilk istek hâlâ çalışıyorsa bu bildirilir. Kayda yazılmasın diye doğrudan gönderilir.</summary>
        private async Task TekrarIstegiYanitlaAsync(string reqId, string? oncekiCerceve, CancellationToken token)
        {
            object yanit = new { id = reqId, type = "response", status = 200, result = IsHatasi("Bu istek zaten işleniyor.") };
            if (!string.IsNullOrEmpty(oncekiCerceve))
            {
                try
                {
                    using var doc = JsonDocument.Parse(oncekiCerceve);
                    var kok = doc.RootElement;
                    int status = kok.TryGetProperty("status", out var st) && st.TryGetInt32(out var s) ? s : 200;
                    JsonElement onceki = kok.TryGetProperty("result", out var r) ? r.Clone() : default;
                    yanit = new { id = reqId, type = "response", status, result = onceki };
                }
                catch (JsonException ex)
                {
                    Log.Warning(ex, "Kaydedilmiş iş isteği yanıtı okunamadı (id={Id})", reqId);
                }
            }
            AddLog($"[WS <<] Tekrarlanan iş isteği, kayıtlı yanıt gönderiliyor: {reqId}");
            try { await SendRawJsonAsync(JsonSerializer.Serialize(yanit), token).ConfigureAwait(false); }
            catch (Exception ex) { Log.Error(ex, "Tekrarlanan iş isteğinin yanıtı gönderilemedi (id={Id})", reqId); }
        }

        /// <summary>evrakTipi → modül, action → metot. Bilinmeyen anahtar hata sonucu döner.</summary>
        private async Task<object> IsIsteginiYonlendirAsync(string evrakTipi, string action, JsonElement p, string firma,
            string connStr, string sessionToken, CancellationToken token)
        {
            string tip = (evrakTipi ?? "").Trim().ToLowerInvariant();
            action = (action ?? "").Trim();

            switch (tip)
            {
                case "siparis":
                case "satisfaturasi":
                    return action switch
                    {
                        "kaydet" or "siparis_kaydet" or "satisfaturasi_kaydet" => await PostToMikroApiV2Async(p, tip, firma, token).ConfigureAwait(false),
                        _ => Bilinmeyen(evrakTipi, action)
                    };

                case "satisirsaliyesi":
                case "satis-irsaliyesi":
                    return action switch
                    {
                        "kaydet" or "satisirsaliyesi_kaydet" => await CreateSalesDispatchAsync(p, firma, token).ConfigureAwait(false),
                        _ => Bilinmeyen(evrakTipi, action)
                    };

                case "teknik-servis":
                    return await TeknikServisIstegiAsync(new TechnicalService(connStr), action, p, evrakTipi).ConfigureAwait(false);

                case "transfer-modulu":
                case "transfer":
                    return await TransferIstegiAsync(new TransferModuluService(connStr), action, p, evrakTipi).ConfigureAwait(false);

                case "gorevler":
                case "firsatlar":
                case "crm":
                    return await CrmIstegiAsync(new CRMService(connStr), action, p, evrakTipi).ConfigureAwait(false);

                case "dashboard":
                {
                    var svc = new DashboardService(connStr);
                    return action switch
                    {
                        "get_dashboard_counters" => await svc.GetDashboardCountersAsync(Metin(p, "period"), GetDateProperty(p, "targetDate")).ConfigureAwait(false),
                        "get_states" => await svc.GetStatesAsync(Sayi(p, "countryId"), Arama(p, "search")).ConfigureAwait(false),
                        "get_districts" => await svc.GetDistrictsAsync(Sayi(p, "stateId"), Arama(p, "search")).ConfigureAwait(false),
                        "get_form_designs" => await svc.GetFormDesignsAsync(Sayi(p, "companyId"), Metin(p, "tip")).ConfigureAwait(false),
                        _ => Bilinmeyen(evrakTipi, action)
                    };
                }

                case "personel-sistemi":
                {
                    var svc = new PersonelTalepService(connStr);
                    return action switch
                    {
                        "get_izin_talep_listesi" => await svc.GetIzinTalepListesiAsync(Metin(p, "ilkTarih"), Metin(p, "sonTarih"), Metin(p, "izinDurumu")).ConfigureAwait(false),
                        "izin_durum_guncelle" => await svc.IzinDurumGuncelleAsync(Metin(p, "durum"), Alt(p, "data"), Sayi(p, "programId")).ConfigureAwait(false),
                        "izin_talepleri_sil" => await svc.IzinTalepleriSilAsync(Alt(p, "data")).ConfigureAwait(false),
                        "talep_bilgilendirme_maili_gonder" => await svc.TalepBilgilendirmeMailiGonderAsync(Alt(p, "params"), Mantiksal(p, "izinMi")).ConfigureAwait(false),
                        _ => Bilinmeyen(evrakTipi, action)
                    };
                }

                case "tablo-gorunumleri":
                {
                    var svc = new UIService(connStr);
                    int uid = KullaniciId(p);
                    return action switch
                    {
                        "get_table_views" => await svc.GetTableViewsAsync(Metin(p, "prefix"), uid).ConfigureAwait(false),
                        "get_single_table_view" => await svc.GetSingleTableViewAsync(Metin(p, "prefix"), uid, Sayi(p, "viewId")).ConfigureAwait(false),
                        "save_table_view" => await svc.SaveTableViewAsync(p, uid).ConfigureAwait(false),
                        "set_default_table_view" => await svc.SetDefaultTableViewAsync(Sayi(p, "id"), Metin(p, "prefix"), uid).ConfigureAwait(false),
                        "reset_to_system_default" => await svc.ResetToSystemDefaultAsync(Metin(p, "prefix"), uid).ConfigureAwait(false),
                        "delete_table_view" => await svc.DeleteTableViewAsync(Sayi(p, "id"), uid).ConfigureAwait(false),
                        "table_query" => await TabloSorgusuAsync(connStr, p, token).ConfigureAwait(false),
                        _ => Bilinmeyen(evrakTipi, action)
                    };
                }

                case "pazaryeri":
                {
                    var svc = new MarketplaceService(connStr);
                    return action switch
                    {
                        "ensure_table_exists" => await Tamamlandi(svc.EnsureTableExistsAsync()).ConfigureAwait(false),
                        "get_marketplace_settings" => await svc.GetMarketplaceSettingsAsync(MetinYaDaNull(p, "pazaryeri")).ConfigureAwait(false),
                        "save_marketplace_settings" => await svc.SaveMarketplaceSettingsAsync(p).ConfigureAwait(false),
                        "get_hepsiburada_orders" => await svc.GetHepsiburadaOrdersAsync(p).ConfigureAwait(false),
                        "get_hepsiburada_products" => await svc.GetHepsiburadaProductsAsync(p).ConfigureAwait(false),
                        "send_products_to_hepsiburada" => await svc.SendProductsToHepsiburadaAsync(p).ConfigureAwait(false),
                        "connect_order_to_invoice" => await svc.ConnectOrderToInvoiceAsync(p).ConfigureAwait(false),
                        "get_hepsiburada_all_categories" => await svc.GetHepsiburadaAllCategoriesAsync().ConfigureAwait(false),
                        "get_hepsiburada_brands" => await svc.GetHepsiburadaBrandsAsync(p).ConfigureAwait(false),
                        "get_hepsiburada_category_attributes" => await svc.GetHepsiburadaCategoryAttributesAsync(Metin(p, "categoryId")).ConfigureAwait(false),
                        "save_category_match" => await svc.SaveCategoryMatchAsync(p).ConfigureAwait(false),
                        "save_brand_match" => await svc.SaveBrandMatchAsync(p).ConfigureAwait(false),
                        "get_customer_questions" => await svc.GetCustomerQuestionsAsync(p).ConfigureAwait(false),
                        "answer_question" => await svc.AnswerQuestionAsync(p).ConfigureAwait(false),
                        "import_hepsiburada_orders" => await svc.ImportHepsiburadaOrdersAsync(p.ValueKind == JsonValueKind.Array ? p : Alt(p, "requestDataArray")).ConfigureAwait(false),
                        _ => Bilinmeyen(evrakTipi, action)
                    };
                }

                case "ebelge":
                case "e-belge":
                    return await EBelgeIstegiAsync(connStr, sessionToken, action, p, evrakTipi, token).ConfigureAwait(false);

                case "ubl":
                {
                    // Girdi payload'ın "input" alanında ya da doğrudan payload'dadır.
                    string girdi = (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("input", out var inp) ? inp : p).GetRawText();
                    return action switch
                    {
                        "efatura_xml" => new { status = "success", xml = UblTrInvoiceBuilder.BuildMikroDocumentXml(UblGirdisi<UblBuildInput>(girdi)) },
                        "earsiv_xml" => new { status = "success", xml = UblArsivInvoiceBuilder.BuildMikroDocumentXml(UblGirdisi<UblBuildInput>(girdi)) },
                        "irsaliye_xml" => new { status = "success", xml = UblDespatchAdviceBuilder.BuildMikroDocumentXml(UblGirdisi<UblDespatchAdviceInput>(girdi)) },
                        "irsaliye_onizleme_xml" => new { status = "success", xml = UblPreviewDespatchAdviceBuilder.BuildPreviewXml(UblGirdisi<UblDespatchAdviceInput>(girdi)) },
                        _ => Bilinmeyen(evrakTipi, action)
                    };
                }

                case "form-designer":
                case "form-tasarim":
                    switch (action)
                    {
                        case "render":
                            return await FormuVeriyleCizAsync(connStr, p, token).ConfigureAwait(false);
                        case "open_designer":
                        {
                            if (Program.IsServiceMode) return new { type = "error", message = "Form tasarımcısı servisten açılamaz; masaüstündeki programda açılır." };
                            var scope = new FormDesignerScope { conn = connStr, scope = new TableQueryScope { payload = p, window = this } };
                            scope.OpenDesigner();
                            return new { type = "success", message = "Form tasarımcısı açıldı." };
                        }
                        default:
                            return await HandleFormDesignerAction(new MikroV16Service(connStr), action, p).ConfigureAwait(false);
                    }

                default:
                    return new { status = "error", message = "Bilinmeyen evrak tipi: " + evrakTipi };
            }
        }

        // ------------------------------------------------------------------ modüller

        private async Task<object> TeknikServisIstegiAsync(TechnicalService svc, string action, JsonElement p, string evrakTipi)
        {
            return action switch
            {
                "get_services" => await svc.GetServicesAsync(p).ConfigureAwait(false),
                "get_service_details" => await svc.GetServiceDetailsAsync(Sayi(p, "id")).ConfigureAwait(false),
                "save_service" => await svc.SaveServiceAsync(p, Mantiksal(p, "isUpdate")).ConfigureAwait(false),
                "get_servis_by_id" => await svc.GetServisByIdAsync(p).ConfigureAwait(false),
                "delete_servis" => await svc.DeleteServisAsync(p).ConfigureAwait(false),
                "submit_servis_yorum" => await svc.SubmitServisYorumAsync(p).ConfigureAwait(false),
                "search_service_customers" => await svc.SearchServiceCustomersAsync(Arama(p, "ara")).ConfigureAwait(false),
                "get_service_customer_by_cari_kodu" => await svc.GetServiceCustomerByCariKoduAsync(Metin(p, "cariKodu")).ConfigureAwait(false),
                "save_comment" => await svc.SaveCommentAsync(Sayi(p, "serviceId"), KullaniciId(p), Metin(p, "comment")).ConfigureAwait(false),
                "start_service" => await svc.StartServiceAsync(Sayi(p, "id")).ConfigureAwait(false),
                "end_service" => await svc.EndServiceAsync(Sayi(p, "id")).ConfigureAwait(false),
                "update_service_status" => await svc.UpdateServiceStatusAsync(Sayi(p, "id"), Sayi(p, "statusId")).ConfigureAwait(false),
                "save_pricing" => await svc.SavePricingAsync(p, Mantiksal(p, "isUpdate")).ConfigureAwait(false),
                "get_vehicles" => await svc.GetVehiclesAsync().ConfigureAwait(false),
                "get_service_types" => await svc.GetServiceTypesAsync().ConfigureAwait(false),
                "get_call_types" => await svc.GetCallTypesAsync().ConfigureAwait(false),
                "get_service_categories" => await svc.GetServiceCategoriesAsync().ConfigureAwait(false),
                "get_service_statuses" => await svc.GetServiceStatusesAsync().ConfigureAwait(false),
                "get_technical_services_detailed" => await svc.GetTechnicalServicesDetailedAsync(p).ConfigureAwait(false),
                "get_pricing_details" => await svc.GetPricingDetailsAsync(Sayi(p, "serviceId")).ConfigureAwait(false),
                "send_service_form_email" => await svc.SendServiceFormEmailAsync(Sayi(p, "serviceId"), Metin(p, "email"), Metin(p, "cc")).ConfigureAwait(false),
                "get_musteri_mail_adresleri" => await svc.GetMusteriMailAdresleriAsync(Sayi(p, "servisId"), Mantiksal(p, "gelismisMi"), Metin(p, "formTipi")).ConfigureAwait(false),
                "get_customer_contacts" => await svc.GetCustomerContactsAsync(Metin(p, "customerCode")).ConfigureAwait(false),
                "get_customer_contracts" => await svc.GetCustomerContractsAsync(Metin(p, "customerCode")).ConfigureAwait(false),
                "get_servisler_hareket" => await svc.GetServislerHareketAsync(p, Mantiksal(p, "aramaMi")).ConfigureAwait(false),
                "get_servisler_takvim" => await svc.GetServislerTakvimAsync(p).ConfigureAwait(false),
                "get_servisler_kanban" => await svc.GetServislerKanbanAsync(p, Mantiksal(p, "aramaMi")).ConfigureAwait(false),
                "get_servisler_liste" => await svc.GetServislerListeAsync(p, Mantiksal(p, "aramaMi")).ConfigureAwait(false),
                "servis_drag_and_drop" => await svc.ServisDragAndDropAsync(p).ConfigureAwait(false),
                "servis_tarih_degistir" => await svc.ServisTarihDegistirAsync(p).ConfigureAwait(false),
                "servis_liste_guncelle" => await svc.ServisListeGuncelleAsync(p).ConfigureAwait(false),
                "toplu_durum_degistir" => await svc.toplu_durum_degistir(p).ConfigureAwait(false),
                "get_default_durum" => await svc.GetDefaultDurumAsync().ConfigureAwait(false),
                "get_responsibility_centers" => await svc.GetResponsibilityCentersAsync(KullaniciId(p)).ConfigureAwait(false),
                "get_teknik_servis_users" => await svc.GetTeknikServisUsersAsync().ConfigureAwait(false),
                "render_servis_form_html" => await svc.RenderServisFormHtmlAsync(Sayi(p, "servisId"), Metin(p, "designKey"), Mantiksal(p, "gelismisMi"), Metin(p, "formTipi")).ConfigureAwait(false),
                "send_servis_form_mail" => await svc.SendServisFormMailAsync(p).ConfigureAwait(false),
                _ => Bilinmeyen(evrakTipi, action)
            };
        }

        private async Task<object> TransferIstegiAsync(TransferModuluService svc, string action, JsonElement p, string evrakTipi)
        {
            return action switch
            {
                "get_transfers" => await svc.GetTransfersAsync(p).ConfigureAwait(false),
                "get_transfer_is_listesi_ts" => await svc.GetTransferIsListesiTs(p).ConfigureAwait(false),
                "transfer_gunluk_ajanda" => await svc.TransferGunlukAjandaAsync(p).ConfigureAwait(false),
                "get_transfer_rapor" => await svc.GetTransferRaporAsync(p).ConfigureAwait(false),
                "get_servis_by_id" => await svc.GetServisByIdAsync(p).ConfigureAwait(false),
                "submit_servis" => await svc.SubmitServisAsync(p).ConfigureAwait(false),
                "servis_sil" => await svc.ServisSilAsync(p).ConfigureAwait(false),
                "servis_tarih_degistir" => await svc.ServisTarihDegistirAsync(p).ConfigureAwait(false),
                "drag_drop" => await svc.DragDropAsync(p).ConfigureAwait(false),
                "toplu_durum_guncelle" => await svc.TopluDurumGuncelleAsync(p).ConfigureAwait(false),
                "servis_basla_bitir" => await svc.ServisBaslaBitirAsync(p).ConfigureAwait(false),
                "is_bitir" => await svc.IsBitirAsync(p).ConfigureAwait(false),
                "sofor_kasasi" => await svc.SoforKasasiAsync(p).ConfigureAwait(false),
                "bagli_evraklar" => await svc.BagliEvraklarAsync(p).ConfigureAwait(false),
                "yorum_kaydet" => await svc.YorumKaydetAsync(p).ConfigureAwait(false),
                "get_transfer_musteri_mail_adresleri" => await svc.GetTransferMusteriMailAdresleriAsync(p).ConfigureAwait(false),
                "send_transfer_form_mail" => await svc.SendTransferFormMailAsync(p).ConfigureAwait(false),
                "render_transfer_form_html" => await svc.RenderTransferFormHtmlAsync(p).ConfigureAwait(false),
                "tedarikci_ara" => await svc.TedarikciAraAsync(p).ConfigureAwait(false),
                "get_cari_sozlesme_kalemleri" => await svc.GetCariSozlesmeKalemleriAsync(p).ConfigureAwait(false),
                "get_transfer_musteri_kontaklari" => await svc.GetTransferMusteriKontaklariAsync(p).ConfigureAwait(false),
                "get_sozlesme_fiyatlari" => await svc.GetSozlesmeFiyatlariAsync(p).ConfigureAwait(false),
                "get_servis_durumlari" => await svc.GetServisDurumlariAsync().ConfigureAwait(false),
                "get_default_durum" => await svc.GetDefaultDurumAsync().ConfigureAwait(false),
                "durum_yonetim_listele" => await svc.DurumYonetimListeleAsync().ConfigureAwait(false),
                "durum_kaydet" => await svc.DurumKaydetAsync(p).ConfigureAwait(false),
                "durum_sil" => await svc.DurumSilAsync(p).ConfigureAwait(false),
                "parametre_listele" => await svc.ParametreListeleAsync(p).ConfigureAwait(false),
                "parametre_kaydet" => await svc.ParametreKaydetAsync(p).ConfigureAwait(false),
                "parametre_sil" => await svc.ParametreSilAsync(p).ConfigureAwait(false),
                "transfer_serileri_getir" => await svc.TransferSerileriGetirAsync().ConfigureAwait(false),
                "transfer_serileri_kaydet" => await svc.TransferSerileriKaydetAsync(p).ConfigureAwait(false),
                _ => Bilinmeyen(evrakTipi, action)
            };
        }

        private async Task<object> CrmIstegiAsync(CRMService svc, string action, JsonElement p, string evrakTipi)
        {
            return action switch
            {
                // görevler
                "get_tasks" => await svc.GetTasksAsync(p).ConfigureAwait(false),
                "get_task_details" => await svc.GetTaskDetailsAsync(Sayi(p, "id")).ConfigureAwait(false),
                "save_task" => await svc.SaveTaskAsync(p, KullaniciId(p)).ConfigureAwait(false),
                "update_task_status" => await svc.UpdateTaskStatusAsync(Sayi(p, "id"), Sayi(p, "statusId"), KullaniciId(p)).ConfigureAwait(false),
                "update_task_dates" => await svc.UpdateTaskDatesAsync(Sayi(p, "id"), Tarih(p, "start"), Tarih(p, "end"), KullaniciId(p)).ConfigureAwait(false),
                "save_task_comment" => await svc.SaveTaskCommentAsync(Sayi(p, "taskId"), KullaniciId(p), Metin(p, "comment")).ConfigureAwait(false),
                "get_task_statuses" => await svc.GetTaskStatusesAsync().ConfigureAwait(false),
                "get_task_label_options" => await svc.GetTaskLabelOptionsAsync(Metin(p, "hangisi"), Arama(p, "search")).ConfigureAwait(false),
                "save_task_status_update" => await svc.SaveTaskStatusUpdateAsync(Sayi(p, "id"), Sayi(p, "newStatusId")).ConfigureAwait(false),
                "toplu_gorev_kaydet" => await svc.TopluGorevKaydetAsync(p).ConfigureAwait(false),
                "bulk_create_tasks_from_projects" => await svc.BulkCreateTasksFromProjectsAsync(
                    JsonSerializer.Deserialize<List<int>>(Alt(p, "projectIds").ValueKind == JsonValueKind.Array ? Alt(p, "projectIds").GetRawText() : "[]", MikroJson.Deserialize) ?? new List<int>(),
                    KullaniciId(p)).ConfigureAwait(false),
                // hedefler
                "get_hedef_list" => await svc.GetHedefListAsync().ConfigureAwait(false),
                "get_hedef" => await svc.GetHedefAsync(Sayi(p, "id")).ConfigureAwait(false),
                "save_hedef" => await svc.SaveHedefAsync(p).ConfigureAwait(false),
                "update_hedef" => await svc.UpdateHedefAsync(p).ConfigureAwait(false),
                "delete_hedef" => await svc.DeleteHedefAsync(Sayi(p, "id")).ConfigureAwait(false),
                // fırsatlar
                "save_opportunity_comment" => await svc.SaveOpportunityCommentAsync(p, KullaniciId(p)).ConfigureAwait(false),
                "get_opportunity_musteriler" => await svc.GetOpportunityMusterilerAsync(p).ConfigureAwait(false),
                "get_opportunity_kontaklar" => await svc.GetOpportunityKontaklarAsync(p).ConfigureAwait(false),
                "get_opportunity_calendar" => await svc.GetOpportunityCalendarAsync(p, KullaniciId(p)).ConfigureAwait(false),
                "get_opportunity_referanslar" => await svc.GetOpportunityReferanslarAsync(p).ConfigureAwait(false),
                "get_single_opportunity_musteri" => await svc.GetSingleOpportunityMusteriAsync(p).ConfigureAwait(false),
                "convert_opportunity_to_activity" => await svc.ConvertOpportunityToActivityAsync(p, KullaniciId(p)).ConfigureAwait(false),
                "update_opportunity_status" => await svc.UpdateOpportunityStatusAsync(Sayi(p, "id"), Sayi(p, "columnId"), KullaniciId(p)).ConfigureAwait(false),
                "update_opportunity_dates" => await svc.UpdateOpportunityDatesAsync(Sayi(p, "id"), Tarih(p, "start"), Tarih(p, "end"), KullaniciId(p)).ConfigureAwait(false),
                // aktiviteler, ziyaretler, müşteriler
                "get_activities" => await svc.GetActivitiesAsync(Arama(p, "search")).ConfigureAwait(false),
                "get_visits" => await svc.GetVisitsAsync(Arama(p, "search")).ConfigureAwait(false),
                "get_musteriler" => await svc.GetMusterilerAsync(Arama(p, "search"), Sayi(p, "offset")).ConfigureAwait(false),
                "ensure_crm_tables_exist" => await Tamamlandi(svc.EnsureCrmTablesExistAsync()).ConfigureAwait(false),
                _ => Bilinmeyen(evrakTipi, action)
            };
        }

        /// <summary>E-Belge işlemleri: her istek kendi oturumunu açar, iş bitince oturum kapanır (DisposeAsync).</summary>
        private static async Task<object> EBelgeIstegiAsync(string connStr, string sessionToken, string action, JsonElement p,
            string evrakTipi, CancellationToken ct)
        {
            await using var svc = new EBelgeService(sessionToken, connStr);
            var giris = await svc.LoginAsync(ct).ConfigureAwait(false);
            return action switch
            {
                "login" => giris,
                "send_invoice" => await svc.SendInvoiceAsync(p, ct).ConfigureAwait(false),
                "get_document_validation" => await svc.GetDocumentValidationAsync(p, ct).ConfigureAwait(false),
                "get_account_status" => await svc.GetAccountStatusAsync(p, ct).ConfigureAwait(false),
                "get_last_document_data" => await svc.GetLastDocumentDataAsync(p, ct).ConfigureAwait(false),
                "get_document_current_status" => await svc.GetDocumentCurrentStatusAsync(p, ct).ConfigureAwait(false),
                "get_document_preview" => await svc.GetDocumentPreviewAsync(p, ct).ConfigureAwait(false),
                "get_cari_bilgisi" => await svc.GetCariBilgisiAsync(p, ct).ConfigureAwait(false),
                "fatura_listele" => await svc.FaturaListeleAsync(p, ct).ConfigureAwait(false),
                "belge_html" => await svc.BelgeHtmlAsync(p, ct).ConfigureAwait(false),
                "irsaliye_mikro_data" => await svc.IrsaliyeMikroDataAsync(p, ct).ConfigureAwait(false),
                "ubl_tr_indirim" => await svc.UblTRIndirimAsync(p, ct).ConfigureAwait(false),
                "tekil_irsaliye_detay" => await svc.TekilIrsaliyeDetayAsync(p, ct).ConfigureAwait(false),
                "tekil_fatura_detay" => await svc.TekilFaturaDetayAsync(p, ct).ConfigureAwait(false),
                "irsaliye_yanit" => await svc.IrsaliyeYanitAsync(p, ct).ConfigureAwait(false),
                "fatura_kabul" => await svc.FaturaKabulAsync(p, ct).ConfigureAwait(false),
                "fatura_red" => await svc.FaturaRedAsync(p, ct).ConfigureAwait(false),
                "irsaliye_yanit_gonder" => await svc.IrsaliyeYanitGonderAsync(p, ct).ConfigureAwait(false),
                "cancellation_e_archive" => await svc.CancellationEArchiveAsync(p, ct).ConfigureAwait(false),
                "resend_invoice" => await svc.ResendInvoiceAsync(p, ct).ConfigureAwait(false),
                "resend_despatch" => await svc.ResendDespatchAsync(p, ct).ConfigureAwait(false),
                "get_xslt" => await svc.GetXsltAsync(p, ct).ConfigureAwait(false),
                "get_xml_from_document_content" => new { xml = await svc.GetXmlFromDocumentContentAsync(Metin(p, "documentContent"), ct).ConfigureAwait(false) },
                "get_account_document_serial" => await svc.GetAccountDocumentSerialAsync(p, MetinYaDaNull(p, "sanalSubeKodu"), ct).ConfigureAwait(false),
                _ => Bilinmeyen(evrakTipi, action)
            };
        }

        // ------------------------------------------------------------------ pencerenin kendi işleri

        /// <summary>Tablo görünümü listesi: ana tablo + "joins" + "columns" + "likeFilters" ile SELECT kurar
        /// (adlar köşeli parantezle, değerler parametreyle) ve satırları döndürür.</summary>
        private async Task<object> TabloSorgusuAsync(string connStr, JsonElement payload, CancellationToken token)
        {
            var q = new TableQueryScope { payload = payload, window = this };
            string tablo = Metin(payload, "table");
            if (string.IsNullOrWhiteSpace(tablo)) return new { type = "error", message = "Tablo adı boş." };
            string ana = Metin(payload, "alias");
            if (string.IsNullOrWhiteSpace(ana)) ana = "t";

            static string Nesne(string ad) => string.Join(".", ad.Split('.').Select(SqlGateway.Kimlik));
            string Kolon(string ad)
            {
                int nokta = ad.IndexOf('.');
                return nokta > 0
                    ? SqlGateway.Kimlik(ad.Substring(0, nokta)) + "." + SqlGateway.Kimlik(ad.Substring(nokta + 1))
                    : SqlGateway.Kimlik(ana) + "." + SqlGateway.Kimlik(ad);
            }

            var prm = new Dictionary<string, object?>();
            var kolonlar = q.GetStringList("columns");
            int limit = Sayi(payload, "limit");
            var sb = new StringBuilder("SELECT ");
            if (limit > 0) { sb.Append("TOP (@top) "); prm["top"] = limit; }
            sb.Append(kolonlar.Count == 0 ? SqlGateway.Kimlik(ana) + ".*" : string.Join(", ", kolonlar.Select(Kolon)));
            sb.Append(" FROM ").Append(Nesne(tablo)).Append(' ').Append(SqlGateway.Kimlik(ana));
            foreach (var j in q.GetJoins())
            {
                string tur = j.type.ToLowerInvariant() switch { "inner" => "INNER", "right" => "RIGHT", _ => "LEFT" };
                sb.Append(' ').Append(tur).Append(" JOIN ").Append(Nesne(j.table)).Append(' ').Append(SqlGateway.Kimlik(j.alias))
                  .Append(" ON ").Append(Kolon(j.baseColumn)).Append(" = ").Append(SqlGateway.Kimlik(j.alias)).Append('.').Append(SqlGateway.Kimlik(j.joinColumn));
            }
            var filtreler = q.GetLikeFilters();
            for (int i = 0; i < filtreler.Count; i++)
            {
                sb.Append(i == 0 ? " WHERE " : " AND ").Append(Kolon(filtreler[i].column)).Append(" LIKE @l").Append(i);
                prm["l" + i] = "%" + filtreler[i].value + "%";
            }

            var dt = await new SqlGateway(connStr).SorgulaAsync(sb.ToString(), prm, token).ConfigureAwait(false);
            return new { type = "success", columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList(), rows = MikroV16Service.Satirlar(dt) };
        }

        /// <summary>Formu veriyle PNG sayfalara çizer. Şablon payload'daki "schema" ya da kayıtlı şablon
        /// (evrak, ad, versiyon); veri payload'daki "vars"/"details" ya da şablonun sorguları ("params" ile).</summary>
        private async Task<object> FormuVeriyleCizAsync(string connStr, JsonElement payload, CancellationToken token)
        {
            FormSchema? sch = null;
            if (payload.TryGetProperty("schema", out var se))
                sch = se.ValueKind == JsonValueKind.String
                    ? JsonSerializer.Deserialize<FormSchema>(se.GetString() ?? "null", FormJson)
                    : se.Deserialize<FormSchema>(FormJson);

            bool veriVar = payload.TryGetProperty("vars", out var varsEl) | payload.TryGetProperty("details", out var detEl);
            Dictionary<string, object> vars;
            List<Dictionary<string, object>> details;
            if (sch == null || !veriVar)
            {
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync(token).ConfigureAwait(false);
                sch ??= await FormTemplateStore.ResolveSchemaAsync(conn, Metin(payload, "evrak"), Metin(payload, "ad"), Sayi(payload, "versiyon")).ConfigureAwait(false);
                if (sch == null) return new { type = "error", message = "Form şablonu bulunamadı." };
                if (!veriVar)
                {
                    var (header, rows) = await FormTemplateStore.LoadDataAsync(conn, sch, JsonObjectToDictionary(Alt(payload, "params"))).ConfigureAwait(false);
                    vars = header;
                    details = rows;
                }
                else
                {
                    vars = JsonObjectToDictionary(varsEl);
                    details = SatirListesi(detEl);
                }
            }
            else
            {
                vars = JsonObjectToDictionary(varsEl);
                details = SatirListesi(detEl);
            }

            var scope = new FormRenderScope { sch = sch, vars = vars, details = details };
            await Dispatcher.InvokeAsync(scope.RenderPages);
            return new { type = "success", sayfalar = scope.sayfalar };

            static List<Dictionary<string, object>> SatirListesi(JsonElement el)
                => el.ValueKind == JsonValueKind.Array
                    ? el.EnumerateArray().Select(r => (Dictionary<string, object>)JsonObjectToDictionary(r)).ToList()
                    : new List<Dictionary<string, object>>();
        }

        // ------------------------------------------------------------------ payload okuma

        private static object Bilinmeyen(string evrakTipi, string action)
            => new { status = "error", message = $"Bilinmeyen işlem: {evrakTipi}/{action}" };

        private static object IsHatasi(string message) => new { status = "error", message };

        private static async Task<object> Tamamlandi(Task is_)
        {
            await is_.ConfigureAwait(false);
            return new { status = "success" };
        }

        private static T UblGirdisi<T>(string json) where T : class
            => JsonSerializer.Deserialize<T>(json, UblJson) ?? throw new ArgumentException("UBL girdisi boş.");

        /// <summary>İlk dolu alan: önce iş verisinde, sonra çerçevede aranır.</summary>
        private static string IstekMetni(JsonElement payload, JsonElement cerceve, params string[] adlar)
        {
            foreach (var el in new[] { payload, cerceve })
                foreach (var ad in adlar)
                {
                    string v = GetStringFlexible(el, ad);
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            return "";
        }

        private static string Metin(JsonElement p, string ad) => GetStringFlexible(p, ad);

        private static string? MetinYaDaNull(JsonElement p, string ad)
        {
            string v = GetStringFlexible(p, ad);
            return v.Length == 0 ? null : v;
        }

        private static int Sayi(JsonElement p, string ad) => p.ValueKind == JsonValueKind.Object ? CoerceInt(p, ad, 0) : 0;

        private static string Arama(JsonElement p, string ad) => p.ValueKind == JsonValueKind.Object ? CoerceAramaMetni(p, ad) : "";

        private static JsonElement Alt(JsonElement p, string ad)
            => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(ad, out var v) ? v : default;

        private static bool Mantiksal(JsonElement p, string ad) => TechnicalService.JsonBoolFlexible(Alt(p, ad));

        /// <summary>Tarih alanı (metin ya da epoch ms); alan yoksa istek reddedilir.</summary>
        private static DateTime Tarih(JsonElement p, string ad)
        {
            var v = Alt(p, ad);
            if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) throw new ArgumentException($"'{ad}' tarihi eksik.");
            return ParseJsonDate(v);
        }

        /// <summary>İşlemi yapan kullanıcı: payload'daki kullanici_id (yoksa userId).</summary>
        private static int KullaniciId(JsonElement p)
        {
            int id = Sayi(p, "kullanici_id");
            return id != 0 ? id : Sayi(p, "userId");
        }
    }
}
