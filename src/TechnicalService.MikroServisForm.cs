/*
 * Renders the printable HTML service form for one technical-service record. When the advanced flag
 * is set it hands the work to the GTS renderer. Otherwise it loads the service row and then, over
 * the same open connection, looks up the customer's contact details and address, contract names,
 * assigned users, order lines, sender company details and logo. It passes everything to
 * BuildTeknikDizaynHtml and returns the HTML with an Ok flag and a Turkish error message.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using alvatix;

namespace alvatix
{
    public partial class TechnicalService
    {
        /// <summary>
        /// Returns (false, message, "") for a non-positive id or a missing record, and otherwise
        /// (true, "", html). Exceptions from most queries are not caught and reach the caller.
        /// </summary>
        private async Task<(bool Ok, string Error, string Html)> RenderServisFormHtmlCoreAsync(int servisId, bool gelismisMi, string formTipi = "")
        {
            // The advanced branch runs before the id check, so validating the id on that path is
            // left to RenderGtsServisFormHtmlCoreAsync.
            if (gelismisMi)
                return await RenderGtsServisFormHtmlCoreAsync(servisId, formTipi).ConfigureAwait(false);
			if (servisId <= 0) return (false, "Geçersiz servis id.", "");

			using SqlConnection conn = new(_connectionString);
			await conn.OpenAsync().ConfigureAwait(false);
			// Ensures the service tables exist before any query below reads them.
			await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);

			// Keys are case-insensitive, so GetRowStr finds a column whatever casing the database
			// reports for its name.
			Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);
			using (SqlCommand cmd = new("\n                SELECT CALDEVAN_istak.*, CALDEVAN_is_tipleri.adi AS is_tipi_adi\n                FROM CALDEVAN_istak\n                LEFT OUTER JOIN CALDEVAN_is_tipleri ON CALDEVAN_is_tipleri.id = CALDEVAN_istak.is_tipi\n                WHERE CALDEVAN_istak.id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", servisId);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (!await rd.ReadAsync().ConfigureAwait(false)) return (false, "Servis kaydı bulunamadı.", "");
                // Copies every column, including the joined is_tipi_adi alias, and stores database
                // NULL as a C# null.
                for (int i = 0; i < rd.FieldCount; i++) row[rd.GetName(i)] = (rd.IsDBNull(i) ? null : rd.GetValue(i));
            }

			string musteriCariKodu = GetRowStr(row, "musteri");
			string seri = await GetServisFormSerisiAsync(conn).ConfigureAwait(false);
			// The id is left-padded to eight digits, so with series "TS" and id 42 the number is
			// "TS00000042". Ids longer than eight digits are kept whole.
			string servisNo = $"{seri}{servisId.ToString().PadLeft(8, '0')}";
			string tarih = RowDate(row, "tarih");
			string sonTarih = RowDate(row, "son_tarih");
			string isTipi = WebUtility.HtmlEncode(GetRowStr(row, "is_tipi_adi"));
			string yapilacakIs = GetRowStr(row, "yapilacak_is");
			string ad = "", tel = "", posta = "", adres = "";

			// Runs only when the service has a customer code. Otherwise name, phone, e-mail and
			// address stay empty.
			if (!string.IsNullOrWhiteSpace(musteriCariKodu))
			{
				using (SqlCommand cInfo = new("SELECT TOP 1 cari_unvan1, cari_CepTel, cari_EMail FROM CARI_HESAPLAR WHERE cari_kod=@kod", conn))
				{
					cInfo.Parameters.AddWithValue("@kod", musteriCariKodu);
					using var rdInf = await cInfo.ExecuteReaderAsync().ConfigureAwait(false);
					if (await rdInf.ReadAsync().ConfigureAwait(false))
					{
						ad = rdInf["cari_unvan1"] != DBNull.Value ? rdInf["cari_unvan1"].ToString() ?? "" : "";
						tel = rdInf["cari_CepTel"] != DBNull.Value ? rdInf["cari_CepTel"].ToString() ?? "" : "";
						posta = rdInf["cari_EMail"] != DBNull.Value ? rdInf["cari_EMail"].ToString() ?? "" : "";
					}
				}
				// Takes the address with the lowest adr_adres_no. Cadde "A", sokak "B", ilçe "C"
				// and il "D" give "A B C/D", while all-empty parts still leave "/".
				using (SqlCommand cAdr = new("SELECT TOP 1 adr_cadde, adr_sokak, adr_ilce, adr_il\n                    FROM CARI_HESAP_ADRESLERI WHERE adr_cari_kod=@kod ORDER BY adr_adres_no", conn))
				{
					cAdr.Parameters.AddWithValue("@kod", musteriCariKodu);
					using var rdAdr = await cAdr.ExecuteReaderAsync().ConfigureAwait(false);
					if (await rdAdr.ReadAsync().ConfigureAwait(false))
					{
						string s = rdAdr["adr_cadde"] != DBNull.Value ? rdAdr["adr_cadde"].ToString() ?? "" : "";
						string sok = rdAdr["adr_sokak"] != DBNull.Value ? rdAdr["adr_sokak"].ToString() ?? "" : "";
						string ilc = rdAdr["adr_ilce"] != DBNull.Value ? rdAdr["adr_ilce"].ToString() ?? "" : "";
						string il = rdAdr["adr_il"] != DBNull.Value ? rdAdr["adr_il"].ToString() ?? "" : "";
						adres = $"{s} {sok} {ilc}/{il}".Trim();
					}
				}
			}
			// Encoding happens after both lookups, so the address parts are joined as raw text
			// first.
			ad = WebUtility.HtmlEncode(ad); tel = WebUtility.HtmlEncode(tel); posta = WebUtility.HtmlEncode(posta); adres = WebUtility.HtmlEncode(adres);

			string sozlesmeAdlari = "";
			if (!string.IsNullOrWhiteSpace(musteriCariKodu))
			{
				MikroV16Service mv = new(_connectionString);
				// Makes sure the contract tables exist before they are queried.
				await mv.EnsureSozlesmeTablolariAsync().ConfigureAwait(false);
				using (SqlCommand cSoz = new("\n                    SELECT st.adi AS sozlesme_adi FROM CALDEVAN_musteri_v2_sozlesme s\n                    LEFT JOIN CALDEVAN_sozlesme_tanimlari st ON s.sozlesme_id = st.id\n                    WHERE s.musteri_id = @id", conn))
				{
					// musteri_id is matched against the customer code string, not a numeric id.
					cSoz.Parameters.AddWithValue("@id", musteriCariKodu);
					using var rdSoz = await cSoz.ExecuteReaderAsync().ConfigureAwait(false);
					while (await rdSoz.ReadAsync().ConfigureAwait(false))
					{
						if (rdSoz["sozlesme_adi"] != DBNull.Value)
							sozlesmeAdlari += rdSoz["sozlesme_adi"].ToString() + "/";
					}
				}
			}
			// Names arrive as "Bakım/Destek/" and are trimmed to "Bakım/Destek". When no named
			// contract is found the text becomes "Sözleşme Yok".
			sozlesmeAdlari = string.IsNullOrEmpty(sozlesmeAdlari) ? "Sözleşme Yok" : sozlesmeAdlari.TrimEnd('/');
			sozlesmeAdlari = WebUtility.HtmlEncode(sozlesmeAdlari);

			string sonuc = GetRowStr(row, "sonuc");

			List<string> kullaniciAdlari = new();
			using (SqlCommand cKns = new("SELECT kullanici_id FROM CALDEVAN_istak_kullanici WHERE is_id=@id", conn))
			{
				cKns.Parameters.AddWithValue("@id", servisId);
				using var rdKns = await cKns.ExecuteReaderAsync().ConfigureAwait(false);
				while (await rdKns.ReadAsync().ConfigureAwait(false))
				{
					// A NULL user id is looked up as 0. Users whose resolved name is empty are
					// left out of the list.
					int uId = rdKns["kullanici_id"] == DBNull.Value ? 0 : Convert.ToInt32(rdKns["kullanici_id"]);
					var (aAdi, _) = await GetKullaniciAdiAvatarAsync(conn, uId).ConfigureAwait(false);
					if (!string.IsNullOrEmpty(aAdi)) kullaniciAdlari.Add(aAdi);
				}
			}
			// Names are joined with a bare comma, e.g. "Ali,Ayşe".
			string kullanicibirlestir = WebUtility.HtmlEncode(string.Join(",", kullaniciAdlari));

			string arayan = WebUtility.HtmlEncode(GetRowStr(row, "arayan"));
			string irtibat = WebUtility.HtmlEncode(GetRowStr(row, "irtibat"));
			List<ServisFormSiparisSatiri> siparisRows = new();

			string seri2 = GetRowStr(row, "evrak_seri");
			string sira2 = GetRowStr(row, "evrak_sira");
			// The stored ucret value is used as the fee unless the order branch below recomputes
			// it.
			double ucretDeger = RowDouble(row, "ucret");

			// The JSON pricing data is read only when both evrak_seri and evrak_sira are empty. If
			// either one is set, the lines come from SIPARISLER.
			if (string.IsNullOrEmpty(seri2) && string.IsNullOrEmpty(sira2))
			{
				string utData = GetRowStr(row, "ucretlendirme");
				if (!string.IsNullOrWhiteSpace(utData))
				{
					try
					{
						// Expects a JSON array of objects with sip_* keys, and a non-array root
						// adds no lines. Any parse or lookup exception is swallowed by the empty
						// catch, which keeps the lines added before the failure.
						using var doc = System.Text.Json.JsonDocument.Parse(utData);
						if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
						{
							foreach (var it in doc.RootElement.EnumerateArray())
							{
								int hTip = GetInt(it, "sip_harekettipi", 0);
								string sipKod = GetStr(it, "sip_stok_kod", "");
								string stoIsim = "", stoBirim = "";
								// Movement type 0 is a stock item, whose name and unit come from
								// STOKLAR. Any other value is a service from HIZMET_HESAPLARI with
								// the unit fixed to "ADET".
								if (hTip == 0)
								{
									using (SqlCommand cSto = new("SELECT sto_isim, sto_birim1_ad FROM STOKLAR WHERE sto_kod=@k", conn))
									{
										cSto.Parameters.AddWithValue("@k", sipKod);
										using var rdSto = await cSto.ExecuteReaderAsync().ConfigureAwait(false);
										if (await rdSto.ReadAsync().ConfigureAwait(false)) { stoIsim = rdSto["sto_isim"] != DBNull.Value ? rdSto["sto_isim"].ToString() ?? "" : ""; stoBirim = rdSto["sto_birim1_ad"] != DBNull.Value ? rdSto["sto_birim1_ad"].ToString() ?? "" : ""; }
									}
								}
								else
								{
									using (SqlCommand cHiz = new("SELECT hiz_isim FROM HIZMET_HESAPLARI WHERE hiz_kod=@k", conn))
									{
										cHiz.Parameters.AddWithValue("@k", sipKod);
										using var rdHiz = await cHiz.ExecuteReaderAsync().ConfigureAwait(false);
										if (await rdHiz.ReadAsync().ConfigureAwait(false)) { stoIsim = rdHiz["hiz_isim"] != DBNull.Value ? rdHiz["hiz_isim"].ToString() ?? "" : ""; }
										stoBirim = "ADET";
									}
								}
								siparisRows.Add(new ServisFormSiparisSatiri
								{
									StokIsmi = stoIsim, Birim = stoBirim,
									BFiyat = GetDbl(it, "sip_b_fiyat", 0), Miktar = GetDbl(it, "sip_miktar", 0),
									Tutar = GetDbl(it, "sip_tutar", 0), Vergi = GetDbl(it, "sip_vergi", 0),
									Iskonto1 = GetDbl(it, "sip_iskonto_1", 0), Iskonto2 = GetDbl(it, "sip_iskonto_2", 0),
									Iskonto3 = GetDbl(it, "sip_iskonto_3", 0), DovizCinsi = GetInt(it, "sip_doviz_cinsi", 0)
								});
							}
						}
					}
					catch { }
				}
			}
			else
			{
				// Reads lines of the document with the given series and sequence, limited to
				// sip_tip = 0 and sip_cins = 0. Both joins are on the same code, and the movement
				// type picks which name is used.
				using (SqlCommand cOrd = new("\n                    SELECT sip_harekettipi, stoklar.sto_birim1_ad, stoklar.sto_isim, hizmetler.hiz_isim,\n                           sip_b_fiyat, sip_miktar, sip_tutar, sip_vergi, sip_iskonto_1, sip_iskonto_2, sip_iskonto_3, sip_doviz_cinsi\n                    FROM SIPARISLER\n                    LEFT OUTER JOIN STOKLAR AS stoklar ON sip_stok_kod = stoklar.sto_kod\n                    LEFT OUTER JOIN HIZMET_HESAPLARI AS hizmetler ON sip_stok_kod = hizmetler.hiz_kod\n                    WHERE sip_evrakno_seri = @seri AND sip_evrakno_sira = @sira AND sip_tip = 0 AND sip_cins = 0", conn))
				{
					cOrd.Parameters.AddWithValue("@seri", seri2);
					cOrd.Parameters.AddWithValue("@sira", sira2);
					double toplamTutar = 0, toplamKdv = 0, toplamIskonto = 0;
					using (var rdOrd = await cOrd.ExecuteReaderAsync().ConfigureAwait(false))
					{
						while (await rdOrd.ReadAsync().ConfigureAwait(false))
						{
							// Numeric columns are read through GetDbl and cast, so the movement
							// type and currency become ints.
							int hTip = (int)GetDbl(rdOrd, "sip_harekettipi");
							string stoIsim = hTip == 0 ? GetStr(rdOrd, "sto_isim") : GetStr(rdOrd, "hiz_isim");
							string stoBirim = hTip == 0 ? GetStr(rdOrd, "sto_birim1_ad") : "ADET";
							double sTutar = GetDbl(rdOrd, "sip_tutar");
							double sVergi = GetDbl(rdOrd, "sip_vergi");
							double sIsk1 = GetDbl(rdOrd, "sip_iskonto_1");
							double sIsk2 = GetDbl(rdOrd, "sip_iskonto_2");
							double sIsk3 = GetDbl(rdOrd, "sip_iskonto_3");
							toplamTutar += sTutar; toplamKdv += sVergi; toplamIskonto += (sIsk1 + sIsk2 + sIsk3);
							siparisRows.Add(new ServisFormSiparisSatiri
							{
								StokIsmi = stoIsim, Birim = stoBirim,
								BFiyat = GetDbl(rdOrd, "sip_b_fiyat"), Miktar = GetDbl(rdOrd, "sip_miktar"),
								Tutar = sTutar, Vergi = sVergi, Iskonto1 = sIsk1, Iskonto2 = sIsk2, Iskonto3 = sIsk3,
								DovizCinsi = (int)GetDbl(rdOrd, "sip_doviz_cinsi")
							});
						}
					}
					// The fee is total minus all three discount columns plus tax. For example,
					// tutar 100 with discounts 5+3+2 and vergi 18 gives 108. With no matching
					// lines the fee becomes 0 and replaces the stored ucret.
					ucretDeger = toplamTutar - toplamIskonto + toplamKdv;
				}
			}
			// Formats with the Turkish culture held in TrTr, so 1234.5 becomes "1.234,50".
			string ucretStr = ucretDeger.ToString("N2", TrTr);

			string subeKodu = "";
			try
			{
				// Uses the e-document settings row with the highest id. A query failure is ignored
				// and leaves the branch code empty.
				using (SqlCommand cEb = new("SELECT TOP 1 sube_kodu FROM CALDEVAN_ebelge_ayarlari ORDER BY id DESC", conn))
				{
					var sRes = await cEb.ExecuteScalarAsync().ConfigureAwait(false);
					subeKodu = sRes != null && sRes != DBNull.Value ? sRes.ToString() ?? "" : "";
				}
			}
			catch { }
			UblGonderenFirma? gpF = null;
			// If the lookup fails gpF stays null, and every company field below becomes an empty
			// string.
			try { gpF = await MikroFirmaBilgisiStore.GetGonderenFirmaAsync(conn, subeKodu).ConfigureAwait(false); } catch { }
			string firmaUnvan = WebUtility.HtmlEncode(gpF?.Unvan ?? "");
			string firmaAdres = WebUtility.HtmlEncode(gpF?.Adres ?? "");
			string firmaIl = WebUtility.HtmlEncode(gpF?.Il ?? "");
			string firmaIlce = WebUtility.HtmlEncode(gpF?.Ilce ?? "");
			string firmaTel = WebUtility.HtmlEncode(gpF?.Tel ?? "");
			string firmaFax = WebUtility.HtmlEncode(gpF?.Fax ?? "");
			string firmaWeb = WebUtility.HtmlEncode(gpF?.WebSitesi ?? "");
			string firmaMail = WebUtility.HtmlEncode(gpF?.Mail ?? "");

			// Loads the company logo as a data URI for embedding in the form.
			string logoDataUri = await GetFirmaLogoDataUriAsync(conn).ConfigureAwait(false);

			// Most text fields have already been HTML-encoded above. YapilacakIs, Sonuc, the dates
			// and the order lines go into the view model as read.
			string html = BuildTeknikDizaynHtml(new ServisFormViewModel
			{
				Logo = logoDataUri,
				Tarih = tarih,
				ServisNo = servisNo,
				SonTarih = sonTarih,
				IsTipi = isTipi,
				Ad = ad, Tel = tel, Posta = posta, Adres = adres,
				SozlesmeAdlari = sozlesmeAdlari,
				YapilacakIs = yapilacakIs,
				Sonuc = sonuc,
				Ucret = ucretStr,
				Siparisler = siparisRows,
				Kullanicibirlestir = kullanicibirlestir,
				Arayan = arayan,
				Irtibat = irtibat,
				FirmaUnvan = firmaUnvan,
				FirmaAdres = firmaAdres,
				FirmaIl = firmaIl,
				FirmaIlce = firmaIlce,
				FirmaTel = firmaTel,
				FirmaFax = firmaFax,
				FirmaWeb = firmaWeb,
				FirmaMail = firmaMail
			});

			return (true, "", html);
		}
	}
}
