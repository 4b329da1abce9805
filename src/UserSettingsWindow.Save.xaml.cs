/*
 * Saves everything the user-settings window holds for one user, after first checking the license
 * limits for active restricted users and active normal users. The click handler opens one
 * connection and runs the two count checks before any transaction exists. It then inserts or
 * updates the user row to get the user id that every later step is keyed on. Menu rights and
 * parameters are replaced by delete-and-reinsert, and the many permission controls are gathered
 * into anonymous objects, serialized to one JSON document, merged with any stored document and
 * upserted. The user list is reloaded only after commit, and errors end in a message box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace alvatix
{
    public partial class UserSettingsWindow : Window
    {
        /// <summary>
        /// Nothing awaits this handler because it is async void, so the outer try/catch is what
        /// stops a database or parsing error from escaping as an unhandled exception. No
        /// ConfigureAwait(false) is used, so each await resumes on the WPF dispatcher thread. That
        /// is why the code can read checkboxes and text boxes after the connection, count and
        /// insert awaits without marshalling back to the UI thread.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The connection string is fetched once and used for the single connection that
                // carries the checks, the transaction and every command.
                string connStr = GetConnectionString();
                // A null or empty connection string ends the save quietly, before any query or
                // limit check runs. Nothing is written and this method shows no message for that
                // case.
                if (string.IsNullOrEmpty(connStr)) return;

                // The using block disposes the connection on every exit path, including the early
                // returns from the two limit checks. Those returns happen before a transaction
                // exists, so disposing leaves no open work behind.
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    // The connection must be open before the count queries below. The same open
                    // session later hosts the transaction, so every command in this method runs on
                    // one connection.
                    await conn.OpenAsync();

                    // Lisans kisitli-kullanici limiti: kullaniciyi aktif ve kisitli olarak kaydediyorsa
                    // DB'deki aktif kisitli kullanici sayisi (bu kayit haric) limite ULASIYORSA engelle.
                    // Limit -1 (bilinmiyor/okunamadi) ise engellenmez.
                    bool restrictedWouldBeActive = (ChkDurum.IsChecked == true) && (ChkKisitli.IsChecked == true);
                    // Both boxes must be exactly true, so an unchecked or indeterminate box skips
                    // this check entirely. Worked example: with a limit of 3 and three other
                    // active restricted users, 3 >= 3 and the save is refused. With two others the
                    // save proceeds, and saving this user brings the total to exactly the limit.
                    if (restrictedWouldBeActive && RestrictedUserLimit >= 0)
                    {
                        using SqlCommand cntCmd = new SqlCommand("SELECT COUNT(1) FROM CALDEVAN_kullanicilar WHERE durum = 1 AND kisitli = 1 AND id <> @id", conn);
                        // The query leaves out the user being edited, so re-saving someone who is
                        // already active and restricted does not count them against themselves.
                        // Editing the third of three restricted users under a limit of 3 sees a
                        // count of 2 and passes.
                        cntCmd.Parameters.AddWithValue("@id", _selectedUserId ?? 0);
                        // COUNT(1) cannot return NULL, so Convert.ToInt32 always gets a number
                        // here. This query has no local catch, unlike the normal-user count below.
                        // A failure here therefore goes straight to the outermost catch and ends
                        // the save with an error message.
                        int activeRestrictedCount = Convert.ToInt32(await cntCmd.ExecuteScalarAsync());
                        // Equality blocks too. The count leaves out this user, so a count equal to
                        // the limit means this save would push the total one past it.
                        if (activeRestrictedCount >= RestrictedUserLimit)
                        {
                            // The warning shows both the licensed maximum and the number of other
                            // restricted users currently active, so the person saving can see how
                            // far over the limit the save would go.
                            MessageBox.Show($"Lisansınız en fazla {RestrictedUserLimit} kısıtlı kullanıcı destekliyor (şu an {activeRestrictedCount} kısıtlı kullanıcı tanımlı).\n\nYeni kısıtlı kullanıcı için önce mevcut bir kısıtlı kullanıcıyı normal yapın ya da lisansınızı yükseltin.", "Kısıtlı Kullanıcı Limiti", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // Returning here leaves the database untouched, because the
                            // transaction has not started yet and nothing has been written.
                            return;
                        }
                    }

                    // Lisans kullanici-limiti: kullaniciyi aktif edip (durum) normal (kisitli degil)
                    // olarak kaydediyorsa — mevcut DB'deki aktif normal kullanici sayisi (bu kayit
                    // haric) limite ULASIYORSA engelle. Limit -1 (bilinmiyor/okunamadi) ise engellenmez.
                    if (ChkDurum.IsChecked == true && ChkKisitli.IsChecked != true && LicensedUserLimit >= 0)
                    {
                        // -1 stands for a count that could not be read. The condition further down
                        // blocks only when a real, non-negative count was obtained.
                        int normalCount = -1;
                        // This try turns any failure of the count query into -1 in the catch
                        // below. The check then lets the save continue instead of stopping it.
                        try
                        {
                            using SqlCommand cntCmd = new SqlCommand("SELECT COUNT(1) FROM CALDEVAN_kullanicilar WHERE durum = 1 AND ISNULL(kisitli,0)=0 AND id <> @id", conn);
                            cntCmd.Parameters.AddWithValue("@id", _selectedUserId ?? 0); // yeni kayit icin 0 → hic biri haric degil
                            // The scalar result is converted the same way as the restricted count.
                            // Only this query's own exception is absorbed by the surrounding
                            // catch.
                            normalCount = Convert.ToInt32(await cntCmd.ExecuteScalarAsync());
                        }
                        catch { normalCount = -1; }
                        // ISNULL(kisitli,0)=0 in the query counts rows with a NULL restricted flag
                        // as normal users. Worked example: with a limit of 10 and 10 other active
                        // normal users, 10 >= 10 and the save is refused; with 9 it goes ahead. A
                        // count of -1 from a failed query fails the first test and never blocks.
                        if (normalCount >= 0 && normalCount >= LicensedUserLimit)
                        {
                            // The message shows the licensed user maximum next to the number of
                            // other active normal users found.
                            MessageBox.Show($"Lisansınız en fazla {LicensedUserLimit} kullanıcı destekliyor (şu an {normalCount} kullanıcı tanımlı).\n\nYeni kullanıcı için önce mevcut bir kullanıcıyı silin ya da lisansınızı yükseltin.", "Kullanıcı Limiti", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // As with the restricted check, returning before the transaction means
                            // neither the user row nor any permissions change.
                            return;
                        }
                    }

                    // From here on every command is built with this transaction. The user row,
                    // menu rights, parameters and permission JSON are therefore committed together
                    // or not at all. Both limit checks ran on the same connection before the
                    // transaction began.
                    using (SqlTransaction trans = conn.BeginTransaction())
                    {
                        // The inner catch does the rollback and then rethrows, so the outer catch
                        // shows a single error message for any failure in this block.
                        try
                        {
                            // 1. Kullanıcı Kaydet/Güncelle
                            int userId;
                            // SelectedValue is null when no department is chosen, and the
                            // null-conditional plus ?? turn that into an empty string. SqlClient
                            // treats a parameter whose value is null (rather than DBNull) as not
                            // supplied, so the empty string keeps the statement valid.
                            string dep = CmbDepartman.SelectedValue?.ToString() ?? "";
                            // The program id, personnel code, theme and mail password are read
                            // once here and shared by both the insert and update statements. A
                            // null Text becomes an empty string for the same reason as the
                            // department.
                            string prog = TargetProgramId.Text ?? "";
                            string pKod = TargetPersonelKodu.Text ?? "";
                            string tema = TargetTema.Text ?? "";
                            string mailPass = TargetEpostaSifre.Text ?? "";
                            // The picture is held as base64 text. No picture is stored as an empty
                            // string, and because resim is in both SET lists, saving without a
                            // picture also clears one stored before.
                            string pic = _currentResimBase64 ?? "";

                            // No selected id means the form holds a new user, so the insert path
                            // must produce the id. Otherwise the existing id is reused and the row
                            // is updated in place.
                            if (!_selectedUserId.HasValue)
                            {
                                // OUTPUT ... INTO a table variable, followed by a SELECT from it,
                                // returns the new id as the batch's single scalar result. This
                                // form also works on tables with enabled triggers, where a bare
                                // OUTPUT clause is rejected.
                                string sqlIns = "DECLARE @ins TABLE (id INT);\n" +
                                                 "INSERT INTO CALDEVAN_kullanicilar\n" +
                                                 "(tamad, eposta, sifre, telefon, durum, eposta_sifre, program_id, departman, personel_kodu, tema, resim, kisitli)\n" +
                                                 "OUTPUT INSERTED.id INTO @ins (id)\n" +
                                                 "VALUES (@tamad, @eposta, @sifre, @telefon, @durum, @eposta_sifre, @program_id, @departman, @personel_kodu, @tema, @resim, @kisitli);\n" +
                                                 "SELECT id FROM @ins;";
                                // The command is tied to the transaction. SqlClient refuses to run
                                // a command without it while the connection has a pending local
                                // transaction.
                                using (SqlCommand cmd = new SqlCommand(sqlIns, conn, trans))
                                {
                                    // Text box contents are bound as they are, with no trimming.
                                    // Leading or trailing spaces in the name or e-mail reach the
                                    // database unchanged, and an empty box writes an empty string.
                                    cmd.Parameters.AddWithValue("@tamad", TargetTamAd.Text);
                                    cmd.Parameters.AddWithValue("@eposta", TargetEposta.Text);
                                    // Şifre plaintext ise burada bir kez hashle; zaten hash'liyse olduğu gibi kaydedilir.
                                    cmd.Parameters.AddWithValue("@sifre", SecurityHelper.IsUserPasswordHashed(TargetSifre.Text) ? TargetSifre.Text : SecurityHelper.HashUserPassword(TargetSifre.Text));
                                    cmd.Parameters.AddWithValue("@telefon", TargetTelefon.Text);
                                    // A null IsChecked falls back to true here, so an
                                    // indeterminate status box saves the user as active.
                                    cmd.Parameters.AddWithValue("@durum", ChkDurum.IsChecked ?? true);
                                    cmd.Parameters.AddWithValue("@eposta_sifre", mailPass);
                                    cmd.Parameters.AddWithValue("@program_id", prog);
                                    cmd.Parameters.AddWithValue("@departman", dep);
                                    cmd.Parameters.AddWithValue("@personel_kodu", pKod);
                                    cmd.Parameters.AddWithValue("@tema", tema);
                                    // Size -1 declares the parameter as nvarchar(max). A base64
                                    // picture of any length binds as one large-value parameter
                                    // instead of taking a size inferred from the string.
                                    cmd.Parameters.Add("@resim", SqlDbType.NVarChar, -1).Value = pic;
                                    // A null restricted box falls back to false, so an
                                    // indeterminate box saves the user as normal.
                                    cmd.Parameters.AddWithValue("@kisitli", ChkKisitli.IsChecked ?? false);
                                    // The unboxing cast matches the INT column declared in the
                                    // table variable. The resulting userId keys the menu rights,
                                    // parameters and permission JSON written below.
                                    userId = (int)await cmd.ExecuteScalarAsync();
                                }
                            }
                            else
                            {
                                // The edited user's id is taken from the window state. Nothing in
                                // this branch checks that a row with that id still exists.
                                userId = _selectedUserId.Value;
                                // An empty password box means keep the stored password. Any
                                // non-empty text counts as a change, including text that is
                                // already a stored hash.
                                bool updatePass = !string.IsNullOrEmpty(TargetSifre.Text);
                                // The two statements differ only in sifre=@sifre. A column added
                                // to one SET list must be added to the other as well, or it would
                                // be saved only when the password changes or only when it does
                                // not.
                                string sqlUpd = !updatePass ?
                                                "UPDATE CALDEVAN_kullanicilar SET tamad=@tamad, eposta=@eposta,\n" +
                                                     "telefon=@telefon, durum=@durum, eposta_sifre=@eposta_sifre,\n" +
                                                     "program_id=@program_id, departman=@departman, personel_kodu=@personel_kodu,\n" +
                                                     "tema=@tema, resim=@resim, kisitli=@kisitli WHERE id=@id" :
                                                "UPDATE CALDEVAN_kullanicilar SET tamad=@tamad, eposta=@eposta, sifre=@sifre,\n" +
                                                     "telefon=@telefon, durum=@durum, eposta_sifre=@eposta_sifre,\n" +
                                                     "program_id=@program_id, departman=@departman, personel_kodu=@personel_kodu,\n" +
                                                     "tema=@tema, resim=@resim, kisitli=@kisitli WHERE id=@id";

                                // Parameters are matched by name, so their order here need not
                                // follow the SET list. The command joins the same transaction as
                                // the rest of the save.
                                using (SqlCommand cmdUpd = new SqlCommand(sqlUpd, conn, trans))
                                {
                                    cmdUpd.Parameters.AddWithValue("@tamad", TargetTamAd.Text);
                                    cmdUpd.Parameters.AddWithValue("@eposta", TargetEposta.Text);
                                    // @sifre is added only when the chosen statement names it. A
                                    // stored-hash value passes through as it is, and plain text is
                                    // hashed once, the same way as on insert.
                                    if (updatePass) cmdUpd.Parameters.AddWithValue("@sifre", SecurityHelper.IsUserPasswordHashed(TargetSifre.Text) ? TargetSifre.Text : SecurityHelper.HashUserPassword(TargetSifre.Text));
                                    cmdUpd.Parameters.AddWithValue("@telefon", TargetTelefon.Text);
                                    cmdUpd.Parameters.AddWithValue("@durum", ChkDurum.IsChecked ?? true);
                                    cmdUpd.Parameters.AddWithValue("@eposta_sifre", mailPass);
                                    cmdUpd.Parameters.AddWithValue("@program_id", prog);
                                    cmdUpd.Parameters.AddWithValue("@departman", dep);
                                    cmdUpd.Parameters.AddWithValue("@personel_kodu", pKod);
                                    cmdUpd.Parameters.AddWithValue("@tema", tema);
                                    cmdUpd.Parameters.Add("@resim", SqlDbType.NVarChar, -1).Value = pic;
                                    cmdUpd.Parameters.AddWithValue("@kisitli", ChkKisitli.IsChecked ?? false);
                                    // @id selects the row being edited. An id that matches no row
                                    // updates nothing and raises no error, and the later steps
                                    // still write rights under that id.
                                    cmdUpd.Parameters.AddWithValue("@id", userId);
                                    // The affected-row count is not checked. The save goes on to
                                    // menus, parameters and JSON whatever the update touched.
                                    await cmdUpd.ExecuteNonQueryAsync();
                                }
                            }

                            // 2. Menü yetkileri
                            // Kullanıcının menü favorileri DELETE+reinsert sırasında kaybolmasın diye
                            // önce okunur, menü yetkileri yazıldıktan sonra geri yazılır.
                            var favKeysKaydet = await MenuFavorileriniOkuAsync(conn, trans, userId);
                            // Delete-then-insert makes the menu rights equal exactly the checked
                            // set. Unchecked items simply end up missing, and a user with nothing
                            // checked is left with no rows at all.
                            string deleteMenus = "DELETE FROM CALDEVAN_menu_yetkileri WHERE kullanici_id = @uid";
                            using (SqlCommand cmdDel = new SqlCommand(deleteMenus, conn, trans))
                            {
                                // The delete is keyed only on the user id, so it removes every
                                // menu row this user had, including keys whose checkboxes no
                                // longer exist in the window.
                                cmdDel.Parameters.AddWithValue("@uid", userId);
                                await cmdDel.ExecuteNonQueryAsync();
                            }

                            // Only checkboxes that are checked and carry a Tag count, and the
                            // Tag's string form is the stored menu key. Two checkboxes sharing one
                            // Tag would give the same key twice and send two inserts for it.
                            var allKeys = _menuCheckBoxes
                                .Where(cb => cb.IsChecked == true && cb.Tag != null)
                                .Select(cb => cb.Tag.ToString())
                                .ToList();

                            // One insert is sent per key, each inside the transaction. With 40
                            // checked menus that is 40 round trips before the favorites are
                            // restored.
                            foreach (string key in allKeys)
                            {
                                // Every inserted row is written with aktif = 1. An inactive right
                                // is represented by the row being absent, not by a zero.
                                string insMenu = "INSERT INTO CALDEVAN_menu_yetkileri (kullanici_id, menu_key, aktif) VALUES (@uid, @key, 1)";
                                using (SqlCommand cmdIns = new SqlCommand(insMenu, conn, trans))
                                {
                                    cmdIns.Parameters.AddWithValue("@uid", userId);
                                    cmdIns.Parameters.AddWithValue("@key", key);
                                    await cmdIns.ExecuteNonQueryAsync();
                                }
                            }

                            // The favorite keys captured before the delete are passed back here.
                            // The call runs inside the same transaction, so a failure while
                            // restoring them also rolls back the menu rewrite.
                            await MenuFavorileriniGeriYazAsync(conn, trans, userId, favKeysKaydet);

                            // 3. Parametreler Kaydı
                            string deleteParams = "DELETE FROM CALDEVAN_parametreler WHERE user_id = @uid";
                            // Parameters are replaced in full in the same way as menu rights:
                            // every row for this user is removed before the current set is written
                            // back.
                            using (SqlCommand cmdDelP = new SqlCommand(deleteParams, conn, trans))
                            {
                                cmdDelP.Parameters.AddWithValue("@uid", userId);
                                await cmdDelP.ExecuteNonQueryAsync();
                            }

                            // A dictionary cannot hold duplicate keys, so each parameter key is
                            // inserted at most once. An empty dictionary leaves the user with no
                            // parameter rows.
                            var pDict = GetCurrentParams();
                            foreach (var kvp in pDict)
                            {
                                // The insert text is the same on every pass, and a new command
                                // object is created and disposed for each pair.
                                string insP = "INSERT INTO CALDEVAN_parametreler (user_id, param_key, param_value) VALUES (@uid, @key, @val)";
                                using (SqlCommand cmdInsP = new SqlCommand(insP, conn, trans))
                                {
                                    cmdInsP.Parameters.AddWithValue("@uid", userId);
                                    cmdInsP.Parameters.AddWithValue("@key", kvp.Key);
                                    // Values are bound with AddWithValue, so each value's type
                                    // decides the SQL type sent. A null value would be treated as
                                    // a parameter that was not supplied.
                                    cmdInsP.Parameters.AddWithValue("@val", kvp.Value);
                                    await cmdInsP.ExecuteNonQueryAsync();
                                }
                            }

                            // 4. Yetkiler JSON
                            string sSeri = Teklif_EvrakSeri.Text;
                            // The two-way series mode stores either Otomatik or KendisiVersin.
                            // Anything other than a checked automatic radio, including no
                            // selection, becomes KendisiVersin.
                            string ssSeri = Teklif_Seri_Otomatik.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            // The account scope is Hepsi only when the all-accounts radio is
                            // checked. Otherwise it is Filtrele, whatever state the other radio is
                            // in.
                            string sCari = Teklif_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            // The account-code prefix is stored exactly as typed, empty string
                            // included.
                            string sCarKodBas = Teklif_CariKodBas.Text;
                            // Comma lists are split with empty entries removed but without
                            // trimming. Worked example: "A,,B," gives ["A","B"], while "A, B"
                            // gives ["A"," B"] with the leading space kept. An empty box gives an
                            // empty list, serialized as [].
                            var sCariGruplar = Teklif_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // Each permission flag is true only when IsChecked == true. Unchecked
                            // and indeterminate both store false.
                            bool sBelgeNoGor = Teklif_BelgeNoGor.IsChecked == true;
                            bool sBelgeNoDuz = Teklif_BelgeNoDuz.IsChecked == true;
                            string sBelgeNoVar = Teklif_BelgeNoVar.Text;
                            bool sBelgeTarGor = Teklif_BelgeTarGor.IsChecked == true;
                            bool sBelgeTarDuz = Teklif_BelgeTarDuz.IsChecked == true;
                            bool sEvrakTarGor = Teklif_EvrakTarGor.IsChecked == true;
                            bool sEvrakTarDuz = Teklif_EvrakTarDuz.IsChecked == true;
                            bool sSevkTarGor = Teklif_SevkTarGor.IsChecked == true;
                            bool sSevkTarDuz = Teklif_SevkTarDuz.IsChecked == true;
                            bool sOdemePlanGor = Teklif_OdemePlanGor.IsChecked == true;
                            bool sOdemePlanDuz = Teklif_OdemePlanDuz.IsChecked == true;
                            // Kod's result is parsed as an int and falls back to 0 when parsing
                            // fails. An empty selection and a non-numeric code therefore both
                            // store 0, just like an actual code of 0.
                            int sOdemePlanVar = int.TryParse(Kod(Teklif_OdemePlanVar), out int pOp) ? pOp : 0;
                            bool sDovizGor = Teklif_DovizGor.IsChecked == true;
                            bool sDovizDuz = Teklif_DovizDuz.IsChecked == true;
                            // The currency code follows the same rule: a code that is not a whole
                            // number is saved as 0.
                            int sDovizVar = int.TryParse(Kod(Teklif_DovizVar), out int pD) ? pD : 0;
                            bool sKurGor = Teklif_KurGor.IsChecked == true;
                            bool sKurDuz = Teklif_KurDuz.IsChecked == true;
                            bool sProjeGor = Teklif_ProjeGor.IsChecked == true;
                            bool sProjeDuz = Teklif_ProjeDuz.IsChecked == true;
                            // Project, responsibility, seller, delivery, depot and closing codes
                            // from Kod are stored as strings without parsing, unlike the payment
                            // plan and currency just above.
                            string sProjeVar = Kod(Teklif_ProjeVar);
                            bool sSormGor = Teklif_SormGor.IsChecked == true;
                            bool sSormDuz = Teklif_SormDuz.IsChecked == true;
                            string sSormVar = Kod(Teklif_SormVar);
                            bool sSaticiGor = Teklif_SaticiGor.IsChecked == true;
                            bool sSaticiDuz = Teklif_SaticiDuz.IsChecked == true;
                            string sSaticiVar = Kod(Teklif_SaticiVar);
                            bool sTeslimDuz = Teklif_TeslimDuz.IsChecked == true;
                            string sTeslimVar = Kod(Teklif_TeslimVar);
                            bool sDepoDuz = Teklif_DepoDuz.IsChecked == true;
                            string sDepoVar = Kod(Teklif_DepoVar);
                            bool sKapamaDuz = Teklif_KapamaDuz.IsChecked == true;
                            string sKapamaVar = Kod(Teklif_KapamaVar);
                            // The cargo number default is taken straight from Text, not through
                            // Kod.
                            string sKargoNoVar = Teklif_KargoNoVar.Text;
                            bool a1Gor = Teklif_Acik1Gor.IsChecked == true;
                            bool a2Gor = Teklif_Acik2Gor.IsChecked == true;
                            bool a3Gor = Teklif_Acik3Gor.IsChecked == true;
                            bool a4Gor = Teklif_Acik4Gor.IsChecked == true;
                            bool a5Gor = Teklif_Acik5Gor.IsChecked == true;
                            bool a6Gor = Teklif_Acik6Gor.IsChecked == true;
                            bool a7Gor = Teklif_Acik7Gor.IsChecked == true;
                            bool a8Gor = Teklif_Acik8Gor.IsChecked == true;
                            bool a9Gor = Teklif_Acik9Gor.IsChecked == true;
                            bool a10Gor = Teklif_Acik10Gor.IsChecked == true;
                            bool a1Duz = Teklif_Acik1Gor.IsChecked == true;
                            bool a2Duz = Teklif_Acik2Gor.IsChecked == true;
                            bool a3Duz = Teklif_Acik3Gor.IsChecked == true;
                            bool a4Duz = Teklif_Acik4Gor.IsChecked == true;
                            bool a5Duz = Teklif_Acik5Gor.IsChecked == true;
                            bool a6Duz = Teklif_Acik6Gor.IsChecked == true;
                            bool a7Duz = Teklif_Acik7Gor.IsChecked == true;
                            bool a8Duz = Teklif_Acik8Gor.IsChecked == true;
                            bool a9Duz = Teklif_Acik9Gor.IsChecked == true;
                            bool a10Duz = Teklif_Acik10Gor.IsChecked == true;
                            // SelectedIndex is stored as it is, so the first item writes 0 and no
                            // selection writes -1.
                            int silmeYetki = Teklif_SilmeYetki.SelectedIndex;
                            // Only the second item, index 1, counts as granted. Index 0, any later
                            // index or no selection gives false.
                            bool onayYetki = Teklif_OnayYetki.SelectedIndex == 1;
                            bool sipCevir = Teklif_SipOnayYetki.SelectedIndex == 1;
                            bool bildirim = Teklif_BildirimGonder.IsChecked == true;
                            // The update scope and the viewable-document scope are also raw
                            // SelectedIndex values, with -1 for no selection.
                            int guncelYetki = Teklif_GuncelYetki.SelectedIndex;
                            int gorEvrak = Teklif_GorEvrakTip.SelectedIndex;
                            // Row price changing is a checkbox, later converted to 1 or 0 in the
                            // object below.
                            bool satirDeg = Teklif_SatirFiyatDegis.IsChecked == true;

                            // Default JsonSerializer options keep each anonymous property name as
                            // written, and these properties take their names from the locals.
                            // Renaming a local therefore silently renames its JSON key. onayYetki,
                            // sipCevir, bildirim and satirDeg are turned into 1 or 0 here, so
                            // those four appear as numbers while the other flags appear as true or
                            // false.
                            var sDto = new
                            {
                                sSeri, ssSeri, sCari, sCarKodBas, sCariGruplar, sBelgeNoGor, sBelgeNoDuz, sBelgeNoVar, sBelgeTarGor, sBelgeTarDuz,
                                sEvrakTarGor, sEvrakTarDuz, sSevkTarGor, sSevkTarDuz, sOdemePlanGor, sOdemePlanDuz, sOdemePlanVar, sDovizGor, sDovizDuz, sDovizVar,
                                sKurGor, sKurDuz, sProjeGor, sProjeDuz, sProjeVar, sSormGor, sSormDuz, sSormVar,
                                sSaticiGor, sSaticiDuz, sSaticiVar, sTeslimDuz, sTeslimVar, sDepoDuz, sDepoVar,
                                sKapamaDuz, sKapamaVar, sKargoNoVar, a1Gor, a2Gor, a3Gor, a4Gor, a5Gor, a6Gor, a7Gor, a8Gor, a9Gor, a10Gor,
                                a1Duz, a2Duz, a3Duz, a4Duz, a5Duz, a6Duz, a7Duz, a8Duz, a9Duz, a10Duz, silmeYetki, onayYetki = onayYetki ? 1 : 0, sipCevir = sipCevir ? 1 : 0, bildirim = bildirim ? 1 : 0, guncelYetki, gorEvrak, satirDeg = satirDeg ? 1 : 0
                            };

                            // The received-quote section repeats the quote pattern but uses its
                            // own short locals as keys. A reader of this section has to use these
                            // names, such as aSs and abNo, not the quote's sSeri-style names.
                            string aSeri = Alinan_EvrakSeri.Text;
                            string aSs = Alinan_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            // As in the quote section, only a checked all-accounts radio stores
                            // Hepsi; every other state stores Filtrele.
                            string aCari = Alinan_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            string aCarKod = Alinan_CariKodBas.Text;
                            var aCarGruplar = Alinan_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool abNo = Alinan_BelgeNoGor.IsChecked == true;
                            bool abNoD = Alinan_BelgeNoDuz.IsChecked == true;
                            string abNoVar = Alinan_BelgeNoVar.Text;
                            bool abTar = Alinan_BelgeTarGor.IsChecked == true;
                            bool abTarD = Alinan_BelgeTarDuz.IsChecked == true;
                            bool aeTar = Alinan_EvrakTarGor.IsChecked == true;
                            bool aeTarD = Alinan_EvrakTarDuz.IsChecked == true;
                            bool asTar = Alinan_SevkTarGor.IsChecked == true;
                            bool asTarD = Alinan_SevkTarDuz.IsChecked == true;
                            bool amTar = Alinan_TeslimGor.IsChecked == true;
                            bool amTarD = Alinan_TeslimDuz.IsChecked == true;
                            string aTesVar = Kod(Alinan_TeslimVar);
                            bool adTar = Alinan_OdemePlanGor.IsChecked == true;
                            bool adTarD = Alinan_OdemePlanDuz.IsChecked == true;
                            // The payment plan and currency codes are parsed to int with a
                            // fallback of 0, matching the quote section's handling.
                            int aOpVar = int.TryParse(Kod(Alinan_OdemePlanVar), out int pOp2) ? pOp2 : 0;
                            bool adTar2 = Alinan_DovizGor.IsChecked == true;
                            bool adTarD2 = Alinan_DovizDuz.IsChecked == true;
                            int aDovVar = int.TryParse(Kod(Alinan_DovizVar), out int pD2) ? pD2 : 0;
                            bool aKurGor = Alinan_KurGor.IsChecked == true;
                            bool aKurDuz = Alinan_KurDuz.IsChecked == true;
                            bool apTarGor = Alinan_ProjeGor.IsChecked == true;
                            bool apTarDuz = Alinan_ProjeDuz.IsChecked == true;
                            string aProVar = Kod(Alinan_ProjeVar);
                            bool asorTar = Alinan_SormGor.IsChecked == true;
                            bool asorTarD = Alinan_SormDuz.IsChecked == true;
                            string aSorVar = Kod(Alinan_SormVar);
                            bool adepTar = Alinan_DepoGor.IsChecked == true;
                            bool adepTarD = Alinan_DepoDuz.IsChecked == true;
                            string aDepVar = Kod(Alinan_DepoVar);
                            bool agsTar = Alinan_SorumluGor.IsChecked == true;
                            bool agsTarD = Alinan_SorumluDuz.IsChecked == true;
                            string aGsVar = Kod(Alinan_SorumluVar);
                            bool aOtTarD = Alinan_SaticiDuz.IsChecked == true;
                            string aOtVar = Kod(Alinan_SaticiVar);
                            bool aA1 = Alinan_Acik1Gor.IsChecked == true;
                            bool aA2 = Alinan_Acik1Gor.IsChecked == true;
                            bool aA3 = Alinan_Acik2Gor.IsChecked == true;
                            bool aA4 = Alinan_Acik2Gor.IsChecked == true;
                            bool aA5 = Alinan_Acik3Gor.IsChecked == true;
                            bool aA6 = Alinan_Acik3Gor.IsChecked == true;
                            bool aA7 = Alinan_Acik4Gor.IsChecked == true;
                            bool aA8 = Alinan_Acik4Gor.IsChecked == true;
                            bool aA9 = Alinan_Acik5Gor.IsChecked == true;
                            bool aA10 = Alinan_Acik5Gor.IsChecked == true;
                            bool aB1 = Alinan_Acik6Gor.IsChecked == true;
                            bool aB2 = Alinan_Acik6Gor.IsChecked == true;
                            bool aB3 = Alinan_Acik7Gor.IsChecked == true;
                            bool aB4 = Alinan_Acik7Gor.IsChecked == true;
                            bool aB5 = Alinan_Acik8Gor.IsChecked == true;
                            bool aB6 = Alinan_Acik8Gor.IsChecked == true;
                            bool aB7 = Alinan_Acik9Gor.IsChecked == true;
                            bool aB8 = Alinan_Acik9Gor.IsChecked == true;
                            bool aB9 = Alinan_Acik10Gor.IsChecked == true;
                            bool aB10 = Alinan_Acik10Gor.IsChecked == true;
                            // The approval settings that follow are received-quote specific: an
                            // approval flag, amount bounds, project and responsibility lists, and
                            // the selected authorised users.
                            bool aOnay = Alinan_TeklifOnay.IsChecked == true;
                            // decimal.TryParse without a culture argument uses the current
                            // culture. Under a Turkish culture "1.500,75" reads as 1500.75, while
                            // text that fails to parse stores 0, so an empty minimum and maximum
                            // both store 0.
                            decimal aMin = decimal.TryParse(Alinan_OnayMin.Text, out decimal pMn) ? pMn : 0;
                            decimal aMax = decimal.TryParse(Alinan_OnayMax.Text, out decimal pMx) ? pMx : 0;
                            // The approval project and OnaySorm lists follow the same comma rule
                            // as the account groups, with entries kept as untrimmed strings.
                            var aPro = Alinan_OnayProjeler.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var aSor = Alinan_OnaySorm.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool aOnay2 = Alinan_Onaylattirma.IsChecked == true;
                            bool aSon = Alinan_SonOnaylayan.IsChecked == true;
                            // The selected authorised users are saved as a list of the
                            // comma-separated entries in the text box, with no check that they
                            // exist.
                            var aPy = Alinan_SecilenYetkililer.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // In this section the three document-scope combos go through
                            // EvrakYetkiKod, unlike the quote section, which stores raw
                            // SelectedIndex values.
                            int aGor = EvrakYetkiKod(Alinan_GorEvrak);
                            int aGunc = EvrakYetkiKod(Alinan_GuncelYetki);
                            int aSil = EvrakYetkiKod(Alinan_SilmeYetki);

                            // The last three properties are renamed, so this object uses the keys
                            // gorEvrak, guncelYetki and silmeYetki, the same names the quote
                            // object uses for its scope values. All other keys are the locals' own
                            // names.
                            var aDto = new 
                            { 
                                aSeri, aSs, aCari, aCarKod, aCarGruplar, abNo, abNoD, abNoVar, abTar, abTarD,
                                aeTar, aeTarD, asTar, asTarD, amTar, amTarD, aTesVar, adTar, adTarD, aOpVar, adTar2, adTarD2, aDovVar, aKurGor, aKurDuz,
                                apTarGor, apTarDuz, aProVar, asorTar, asorTarD, aSorVar, adepTar, adepTarD, aDepVar,
                                agsTar, agsTarD, aGsVar, aOtTarD, aOtVar, aA1, aA2, aA3, aA4, aA5, aA6, aA7, aA8, aA9, aA10,
                                aB1, aB2, aB3, aB4, aB5, aB6, aB7, aB8, aB9, aB10, aOnay, aMin, aMax, aPro, aSor, aOnay2,
                                aSon, aPy, gorEvrak = aGor, guncelYetki = aGunc, silmeYetki = aSil
                            };

                            // The order section stores series, series mode, per-field visible and
                            // editable flags, default codes and order-specific switches such as
                            // fulfilment, barcode entry and notification.
                            string sipSeri = Sip_EvrakSeri.Text;
                            string sipSs = Sip_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            bool sipBelgeNoGor = Sip_BelgeNoGor.IsChecked == true;
                            bool sipBelgeNoDuz = Sip_BelgeNoDuz.IsChecked == true;
                            string sipBelgeNoVar = Sip_BelgeNoVar.Text;
                            bool sipBelgeTarGor = Sip_BelgeTarGor.IsChecked == true;
                            bool sipBelgeTarDuz = Sip_BelgeTarDuz.IsChecked == true;
                            bool sipOdemePlanGor = Sip_OdemePlanGor.IsChecked == true;
                            bool sipOdemePlanDuz = Sip_OdemePlanDuz.IsChecked == true;
                            // Payment plan and currency are again parsed from Kod with a fallback
                            // of 0.
                            int sipOdemePlanVar = int.TryParse(Kod(Sip_OdemePlanVar), out int sipOdemeV) ? sipOdemeV : 0;
                            bool sipDovizGor = Sip_DovizGor.IsChecked == true;
                            bool sipDovizDuz = Sip_DovizDuz.IsChecked == true;
                            int sipDovizVar = int.TryParse(Kod(Sip_DovizVar), out int sipDovizV) ? sipDovizV : 0;
                            bool sipKarsilamaTumu = Sip_KarsilamaTumu.IsChecked == true;
                            bool sipGuncelleyemez = Sip_Guncelleyemez.IsChecked == true;
                            bool sipSilemez = Sip_Silemez.IsChecked == true;
                            bool sipBarkodEkle = Sip_BarkodOkutarakEkle.IsChecked == true;
                            // The delete and update scopes are raw SelectedIndex values, so no
                            // selection stores -1, while the view scope goes through
                            // EvrakYetkiKod.
                            int sipSilmeYetki = Sip_SilmeYetki.SelectedIndex;
                            int sipGorEvrak = EvrakYetkiKod(Sip_GorEvrak);
                            int sipGuncelYetki = Sip_GuncelYetki.SelectedIndex;
                            bool sipOnayCevir = Teklif_SipOnayYetki.SelectedIndex == 1;
                            // The account scope uses the same Hepsi-or-Filtrele rule as the quote
                            // sections.
                            string sipCari = Sip_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            string sipCarKod = Sip_CariKodBas.Text;
                            var sipCarGruplar = Sip_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool sipBildirim = Sip_BildirimGonder.IsChecked == true;
                            // The fulfilment count is parsed from Text, and text that is not a
                            // whole number stores 0.
                            int sipKarsilamaSayisi = int.TryParse(Sip_KarsilamaSayisi.Text, out int sipKarsV) ? sipKarsV : 0;
                            string sipProjeVar = Kod(Sip_ProjeVar);
                            string sipSormVar = Kod(Sip_SormVar);
                            string sipDepoVar = Kod(Sip_DepoVar);
                            string sipSaticiVar = Kod(Sip_SaticiVar);
                            string sipTeslimVar = Kod(Sip_TeslimVar);
                            bool sipEvrakTarGor = Sip_EvrakTarGor.IsChecked == true;
                            bool sipEvrakTarDuz = Sip_EvrakTarDuz.IsChecked == true;
                            bool sipSevkTarGor = Sip_SevkTarGor.IsChecked == true;
                            bool sipSevkTarDuz = Sip_SevkTarDuz.IsChecked == true;
                            bool sipKurGor = Sip_KurGor.IsChecked == true;
                            bool sipKurDuz = Sip_KurDuz.IsChecked == true;
                            bool sipDepoGor = Sip_DepoGor.IsChecked == true;
                            bool sipDepoDuz = Sip_DepoDuz.IsChecked == true;
                            bool sipProjeGor = Sip_ProjeGor.IsChecked == true;
                            bool sipProjeDuz = Sip_ProjeDuz.IsChecked == true;
                            bool sipSormGor = Sip_SormGor.IsChecked == true;
                            bool sipSormDuz = Sip_SormDuz.IsChecked == true;
                            bool sipSaticiGor = Sip_SaticiGor.IsChecked == true;
                            bool sipSaticiDuz = Sip_SaticiDuz.IsChecked == true;
                            bool sipTeslimGor = Sip_TeslimGor.IsChecked == true;
                            bool sipTeslimDuz = Sip_TeslimDuz.IsChecked == true;
                            bool sipSorumluDuz = Sip_SorumluDuz.IsChecked == true;
                            string sipSorumluVar = Kod(Sip_SorumluVar);
                            bool sipKapamaDuz = Sip_KapamaSekliDuz.IsChecked == true;
                            // The closing value here is read straight from Text rather than
                            // through Kod.
                            string sipKapamaVar = Sip_KapamaSekliVar.Text;
                            bool sipKargoNoDuz = Sip_KargoNoDuz.IsChecked == true;
                            string sipKargoNoVar = Sip_KargoNoVar.Text;
                            bool sipA1 = Sip_Acik1Gor.IsChecked == true;
                            bool sipA2 = Sip_Acik1Gor.IsChecked == true;
                            bool sipA3 = Sip_Acik2Gor.IsChecked == true;
                            bool sipA4 = Sip_Acik2Gor.IsChecked == true;
                            bool sipA5 = Sip_Acik3Gor.IsChecked == true;
                            bool sipA6 = Sip_Acik3Gor.IsChecked == true;
                            bool sipA7 = Sip_Acik4Gor.IsChecked == true;
                            bool sipA8 = Sip_Acik4Gor.IsChecked == true;
                            bool sipA9 = Sip_Acik5Gor.IsChecked == true;
                            bool sipA10 = Sip_Acik5Gor.IsChecked == true;
                            bool sipB1 = Sip_Acik6Gor.IsChecked == true;
                            bool sipB2 = Sip_Acik6Gor.IsChecked == true;
                            bool sipB3 = Sip_Acik7Gor.IsChecked == true;
                            bool sipB4 = Sip_Acik7Gor.IsChecked == true;
                            bool sipB5 = Sip_Acik8Gor.IsChecked == true;
                            bool sipB6 = Sip_Acik8Gor.IsChecked == true;
                            bool sipB7 = Sip_Acik9Gor.IsChecked == true;
                            bool sipB8 = Sip_Acik9Gor.IsChecked == true;
                            bool sipB9 = Sip_Acik10Gor.IsChecked == true;
                            bool sipB10 = Sip_Acik10Gor.IsChecked == true;

                            // sipOnayCevir and sipBildirim are redeclared as 1 or 0 numbers inside
                            // the object. Every other member keeps its local's name and type as
                            // the JSON key and value kind.
                            var sipDto = new
                            {
                                sipSeri, sipSs, sipBelgeNoGor, sipBelgeNoDuz, sipBelgeNoVar, sipBelgeTarGor, sipBelgeTarDuz,
                                sipOdemePlanGor, sipOdemePlanDuz, sipOdemePlanVar, sipDovizGor, sipDovizDuz, sipDovizVar,
                                sipKarsilamaTumu, sipGuncelleyemez, sipSilemez, sipBarkodEkle, sipSilmeYetki, sipGorEvrak, sipGuncelYetki, sipOnayCevir = sipOnayCevir ? 1 : 0,
                                sipCari, sipCarKod, sipCarGruplar, sipBildirim = sipBildirim ? 1 : 0, sipKarsilamaSayisi,
                                sipProjeVar, sipSormVar, sipDepoVar, sipSaticiVar, sipTeslimVar,
                                sipEvrakTarGor, sipEvrakTarDuz, sipSevkTarGor, sipSevkTarDuz, sipKurGor, sipKurDuz, sipDepoGor, sipDepoDuz,
                                sipProjeGor, sipProjeDuz, sipSormGor, sipSormDuz, sipSaticiGor, sipSaticiDuz, sipTeslimGor, sipTeslimDuz,
                                sipSorumluDuz, sipSorumluVar, sipKapamaDuz, sipKapamaVar, sipKargoNoDuz, sipKargoNoVar,
                                sipA1, sipA2, sipA3, sipA4, sipA5, sipA6, sipA7, sipA8, sipA9, sipA10,
                                sipB1, sipB2, sipB3, sipB4, sipB5, sipB6, sipB7, sipB8, sipB9, sipB10
                            };

                            // The given-order section pairs each free field's Gor box with its own
                            // Duz box, so vsA1Gor and vsA1Duz come from two different checkboxes.
                            string vsSeri = VerSip_EvrakSeri.Text;
                            string vsSs = VerSip_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            // The account scope stores Hepsi or Filtrele by the same rule as the
                            // other sales and purchase sections.
                            string vsCari = VerSip_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            string vsCarKod = VerSip_CariKodBas.Text;
                            var vsCarGruplar = VerSip_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool vsBelgeNoGor = VerSip_BelgeNoGor.IsChecked == true;
                            bool vsBelgeNoDuz = VerSip_BelgeNoDuz.IsChecked == true;
                            string vsBelgeNoVar = VerSip_BelgeNoVar.Text;
                            bool vsBelgeTarGor = VerSip_BelgeTarGor.IsChecked == true;
                            bool vsBelgeTarDuz = VerSip_BelgeTarDuz.IsChecked == true;
                            bool vsEvrakTarGor = VerSip_EvrakTarGor.IsChecked == true;
                            bool vsEvrakTarDuz = VerSip_EvrakTarDuz.IsChecked == true;
                            bool vsSevkTarGor = VerSip_SevkTarGor.IsChecked == true;
                            bool vsSevkTarDuz = VerSip_SevkTarDuz.IsChecked == true;
                            bool vsTeslimGor = VerSip_TeslimGor.IsChecked == true;
                            bool vsTeslimDuz = VerSip_TeslimDuz.IsChecked == true;
                            string vsTeslimVar = Kod(VerSip_TeslimVar);
                            bool vsOdemePlanGor = VerSip_OdemePlanGor.IsChecked == true;
                            bool vsOdemePlanDuz = VerSip_OdemePlanDuz.IsChecked == true;
                            int vsOdemePlanVar = int.TryParse(Kod(VerSip_OdemePlanVar), out int vsOdemeV) ? vsOdemeV : 0;
                            bool vsDovizGor = VerSip_DovizGor.IsChecked == true;
                            bool vsDovizDuz = VerSip_DovizDuz.IsChecked == true;
                            int vsDovizVar = int.TryParse(Kod(VerSip_DovizVar), out int vsDovizV) ? vsDovizV : 0;
                            bool vsKurGor = VerSip_KurGor.IsChecked == true;
                            bool vsKurDuz = VerSip_KurDuz.IsChecked == true;
                            bool vsProjeGor = VerSip_ProjeGor.IsChecked == true;
                            bool vsProjeDuz = VerSip_ProjeDuz.IsChecked == true;
                            string vsProjeVar = Kod(VerSip_ProjeVar);
                            bool vsSormGor = VerSip_SormGor.IsChecked == true;
                            bool vsSormDuz = VerSip_SormDuz.IsChecked == true;
                            string vsSormVar = Kod(VerSip_SormVar);
                            bool vsDepoGor = VerSip_DepoGor.IsChecked == true;
                            bool vsDepoDuz = VerSip_DepoDuz.IsChecked == true;
                            string vsDepoVar = Kod(VerSip_DepoVar);
                            bool vsSorumluGor = VerSip_SorumluGor.IsChecked == true;
                            bool vsSorumluDuz = VerSip_SorumluDuz.IsChecked == true;
                            string vsSorumluVar = Kod(VerSip_SorumluVar);
                            bool vsSaticiDuz = VerSip_SaticiDuz.IsChecked == true;
                            string vsSaticiVar = Kod(VerSip_SaticiVar);
                            bool vsA1Gor = VerSip_Acik1Gor.IsChecked == true;
                            bool vsA1Duz = VerSip_Acik1Duz.IsChecked == true;
                            bool vsA2Gor = VerSip_Acik2Gor.IsChecked == true;
                            bool vsA2Duz = VerSip_Acik2Duz.IsChecked == true;
                            bool vsA3Gor = VerSip_Acik3Gor.IsChecked == true;
                            bool vsA3Duz = VerSip_Acik3Duz.IsChecked == true;
                            bool vsA4Gor = VerSip_Acik4Gor.IsChecked == true;
                            bool vsA4Duz = VerSip_Acik4Duz.IsChecked == true;
                            bool vsA5Gor = VerSip_Acik5Gor.IsChecked == true;
                            bool vsA5Duz = VerSip_Acik5Duz.IsChecked == true;
                            bool vsA6Gor = VerSip_Acik6Gor.IsChecked == true;
                            bool vsA6Duz = VerSip_Acik6Duz.IsChecked == true;
                            bool vsA7Gor = VerSip_Acik7Gor.IsChecked == true;
                            bool vsA7Duz = VerSip_Acik7Duz.IsChecked == true;
                            bool vsA8Gor = VerSip_Acik8Gor.IsChecked == true;
                            bool vsA8Duz = VerSip_Acik8Duz.IsChecked == true;
                            bool vsA9Gor = VerSip_Acik9Gor.IsChecked == true;
                            bool vsA9Duz = VerSip_Acik9Duz.IsChecked == true;
                            bool vsA10Gor = VerSip_Acik10Gor.IsChecked == true;
                            bool vsA10Duz = VerSip_Acik10Duz.IsChecked == true;
                            bool vsSipOnay = VerSip_SipOnay.IsChecked == true;
                            bool vsOnaylattirma = VerSip_Onaylattirma.IsChecked == true;
                            bool vsSonOnaylayan = VerSip_SonOnaylayan.IsChecked == true;
                            // The approval bounds use current-culture decimal parsing. Text that
                            // fails to parse, including an empty box, stores 0.
                            decimal vsOnayMin = decimal.TryParse(VerSip_OnayMin.Text, out decimal vsMn) ? vsMn : 0;
                            decimal vsOnayMax = decimal.TryParse(VerSip_OnayMax.Text, out decimal vsMx) ? vsMx : 0;
                            var vsOnayProjeler = VerSip_OnayProjeler.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var vsOnaySorm = VerSip_OnaySorm.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // The authorised-user list is split on commas without trimming, like
                            // every other list in this method.
                            var vsSecilenYetkililer = VerSip_SecilenYetkililer.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            int vsGorEvrak = EvrakYetkiKod(VerSip_GorEvrak);
                            int vsGuncelYetki = EvrakYetkiKod(VerSip_GuncelYetki);
                            int vsSilmeYetki = EvrakYetkiKod(VerSip_SilmeYetki);

                            // Keys are the locals' names, and vsOnayMin and vsOnayMax serialize as
                            // JSON numbers.
                            var verSipDto = new
                            {
                                vsSeri, vsSs, vsCari, vsCarKod, vsCarGruplar, vsBelgeNoGor, vsBelgeNoDuz, vsBelgeNoVar, vsBelgeTarGor, vsBelgeTarDuz,
                                vsEvrakTarGor, vsEvrakTarDuz, vsSevkTarGor, vsSevkTarDuz, vsTeslimGor, vsTeslimDuz, vsTeslimVar,
                                vsOdemePlanGor, vsOdemePlanDuz, vsOdemePlanVar, vsDovizGor, vsDovizDuz, vsDovizVar, vsKurGor, vsKurDuz,
                                vsProjeGor, vsProjeDuz, vsProjeVar, vsSormGor, vsSormDuz, vsSormVar, vsDepoGor, vsDepoDuz, vsDepoVar,
                                vsSorumluGor, vsSorumluDuz, vsSorumluVar, vsSaticiDuz, vsSaticiVar,
                                vsA1Gor, vsA1Duz, vsA2Gor, vsA2Duz, vsA3Gor, vsA3Duz, vsA4Gor, vsA4Duz, vsA5Gor, vsA5Duz,
                                vsA6Gor, vsA6Duz, vsA7Gor, vsA7Duz, vsA8Gor, vsA8Duz, vsA9Gor, vsA9Duz, vsA10Gor, vsA10Duz,
                                vsSipOnay, vsOnaylattirma, vsSonOnaylayan, vsOnayMin, vsOnayMax, vsOnayProjeler, vsOnaySorm, vsSecilenYetkililer,
                                vsGorEvrak, vsGuncelYetki, vsSilmeYetki
                            };

                            string fatSeri = Fat_EvrakSeri.Text;
                            // A checked automatic radio stores Otomatik. Otherwise the mode
                            // remembered at load, _fatSeriRadioLoaded, decides: Standart is kept
                            // when that was loaded, and anything else becomes KendisiVersin. No
                            // radio is read for Standart, so that choice lives only in the
                            // remembered value.
                            string fatSs = Fat_Seri_Oto.IsChecked == true ? "Otomatik" : (_fatSeriRadioLoaded == "Standart" ? "Standart" : "KendisiVersin");
                            // Likewise, a non-"Hepsi" cari mode loaded earlier is kept while neither
                            // radio is checked; otherwise an unchecked Hepsi becomes "Filtrele".
                            string fatCari = Fat_Cari_Hepsi.IsChecked == true ? "Hepsi" : (Fat_Cari_Filtrele.IsChecked != true && !string.IsNullOrEmpty(_fatCariRadioLoaded) && _fatCariRadioLoaded != "Hepsi" ? _fatCariRadioLoaded : "Filtrele");
                            // The radios are tested in the order Yok, Kendi, Sorm. Yok checked
                            // stores 2, Kendi 1, Sorm 3, and none of them 0. If more than one were
                            // checked, the first in that order would win.
                            int fatSatisGor = Param_Satis_Gor_Yok.IsChecked == true ? 2 : (Param_Satis_Gor_Kendi.IsChecked == true ? 1 : (Param_Satis_Gor_Sorm.IsChecked == true ? 3 : 0));
                            string fatCarKod = Fat_CariKodBas.Text;
                            var fatCarGruplar = Fat_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool fatNormalIadeGor = Fat_NormalIadeGor.IsChecked == true;
                            bool fatNormalIadeDuz = Fat_NormalIadeDuz.IsChecked == true;
                            // The return-type and trade-type values are parsed from Text directly,
                            // not through Kod. Text that is not a whole number stores 0.
                            int fatNormalIadeVar = int.TryParse(Fat_NormalIadeVar.Text, out int fatIadeV) ? fatIadeV : 0;
                            bool fatTicaretTuruGor = Fat_TicaretTuruGor.IsChecked == true;
                            bool fatTicaretTuruDuz = Fat_TicaretTuruDuz.IsChecked == true;
                            int fatTicaretTuruVar = int.TryParse(Fat_TicaretTuruVar.Text, out int fatTicaretV) ? fatTicaretV : 0;
                            bool fatBelgeNoGor = Fat_BelgeNoGor.IsChecked == true;
                            bool fatBelgeNoDuz = Fat_BelgeNoDuz.IsChecked == true;
                            string fatBelgeNoVar = Fat_BelgeNoVar.Text;
                            bool fatBelgeTarGor = Fat_BelgeTarGor.IsChecked == true;
                            bool fatBelgeTarDuz = Fat_BelgeTarDuz.IsChecked == true;
                            bool fatKapamaGor = Fat_KapamaGor.IsChecked == true;
                            bool fatKapamaDuz = Fat_KapamaDuz.IsChecked == true;
                            // The closing type is parsed to int here while the payment plan just
                            // below stays a string, so readers find a number for one and text for
                            // the other.
                            int fatKapamaVar = int.TryParse(Kod(Fat_KapamaVar), out int fatKapamaV) ? fatKapamaV : 0;
                            bool fatOdemePlanGor = Fat_OdemePlanGor.IsChecked == true;
                            bool fatOdemePlanDuz = Fat_OdemePlanDuz.IsChecked == true;
                            string fatOdemePlanVar = Kod(Fat_OdemePlanVar);
                            bool fatDovizGor = Fat_DovizGor.IsChecked == true;
                            bool fatDovizDuz = Fat_DovizDuz.IsChecked == true;
                            int fatDovizVar = int.TryParse(Kod(Fat_DovizVar), out int fatDovizV) ? fatDovizV : 0;
                            bool fatKurGor = Fat_KurGor.IsChecked == true;
                            bool fatKurDuz = Fat_KurDuz.IsChecked == true;
                            bool fatProjeGor = Fat_ProjeGor.IsChecked == true;
                            bool fatProjeDuz = Fat_ProjeDuz.IsChecked == true;
                            string fatProjeVar = Kod(Fat_ProjeVar);
                            bool fatSormGor = Fat_SormGor.IsChecked == true;
                            bool fatSormDuz = Fat_SormDuz.IsChecked == true;
                            string fatSormVar = Kod(Fat_SormVar);
                            bool fatDepoGor = Fat_DepoGor.IsChecked == true;
                            bool fatDepoDuz = Fat_DepoDuz.IsChecked == true;
                            string fatDepoVar = Kod(Fat_DepoVar);
                            bool fatEvrakTarGor = Fat_EvrakTarGor.IsChecked == true;
                            bool fatEvrakTarDuz = Fat_EvrakTarDuz.IsChecked == true;
                            bool fatSaticiGor = Fat_SaticiGor.IsChecked == true;
                            bool fatSaticiDuz = Fat_SaticiDuz.IsChecked == true;
                            string fatSaticiVar = Kod(Fat_SaticiVar);
                            bool fatSevkTarDuz = Fat_SevkTarDuz.IsChecked == true;
                            bool fatTeslimDuz = Fat_TeslimDuz.IsChecked == true;
                            string fatTeslimVar = Kod(Fat_TeslimVar);
                            bool fatKargoNoDuz = Fat_KargoNoDuz.IsChecked == true;
                            string fatKargoNoVar = Fat_KargoNoVar.Text;
                            // The export code is saved exactly as typed.
                            string fatIhracatKodu = Fat_IhracatKodu.Text;
                            bool fatA1Gor = Fat_Acik1Gor.IsChecked == true;
                            bool fatA1Duz = Fat_Acik1Duz.IsChecked == true;
                            bool fatA2Gor = Fat_Acik2Gor.IsChecked == true;
                            bool fatA2Duz = Fat_Acik2Duz.IsChecked == true;
                            bool fatA3Gor = Fat_Acik3Gor.IsChecked == true;
                            bool fatA3Duz = Fat_Acik3Duz.IsChecked == true;
                            bool fatA4Gor = Fat_Acik4Gor.IsChecked == true;
                            bool fatA4Duz = Fat_Acik4Duz.IsChecked == true;
                            bool fatA5Gor = Fat_Acik5Gor.IsChecked == true;
                            bool fatA5Duz = Fat_Acik5Duz.IsChecked == true;
                            bool fatA6Gor = Fat_Acik6Gor.IsChecked == true;
                            bool fatA6Duz = Fat_Acik6Duz.IsChecked == true;
                            bool fatA7Gor = Fat_Acik7Gor.IsChecked == true;
                            bool fatA7Duz = Fat_Acik7Duz.IsChecked == true;
                            bool fatA8Gor = Fat_Acik8Gor.IsChecked == true;
                            bool fatA8Duz = Fat_Acik8Duz.IsChecked == true;
                            bool fatA9Gor = Fat_Acik9Gor.IsChecked == true;
                            bool fatA9Duz = Fat_Acik9Duz.IsChecked == true;
                            bool fatA10Gor = Fat_Acik10Gor.IsChecked == true;
                            bool fatA10Duz = Fat_Acik10Duz.IsChecked == true;
                            bool fatGuncelleyemez = Fat_Guncelleyemez.IsChecked == true;
                            bool fatSilemez = Fat_Silemez.IsChecked == true;
                            // The last three invoice flags are stored under their own names:
                            // fatGuncelleyemez, fatSilemez and fatOlusturamaz.
                            bool fatOlusturamaz = Fat_Olusturamaz.IsChecked == true;

                            // Property names equal the fat-prefixed locals, so every JSON key in
                            // this section carries that prefix.
                            var fatDto = new
                            {
                                fatSeri, fatSs, fatCari, fatSatisGor, fatCarKod, fatCarGruplar,
                                fatNormalIadeGor, fatNormalIadeDuz, fatNormalIadeVar, fatTicaretTuruGor, fatTicaretTuruDuz, fatTicaretTuruVar,
                                fatBelgeNoGor, fatBelgeNoDuz, fatBelgeNoVar, fatBelgeTarGor, fatBelgeTarDuz, fatKapamaGor, fatKapamaDuz, fatKapamaVar,
                                fatOdemePlanGor, fatOdemePlanDuz, fatOdemePlanVar, fatDovizGor, fatDovizDuz, fatDovizVar, fatKurGor, fatKurDuz,
                                fatProjeGor, fatProjeDuz, fatProjeVar, fatSormGor, fatSormDuz, fatSormVar, fatDepoGor, fatDepoDuz, fatDepoVar,
                                fatEvrakTarGor, fatEvrakTarDuz, fatSaticiGor, fatSaticiDuz, fatSaticiVar, fatSevkTarDuz, fatTeslimDuz, fatTeslimVar,
                                fatKargoNoDuz, fatKargoNoVar, fatIhracatKodu,
                                fatA1Gor, fatA1Duz, fatA2Gor, fatA2Duz, fatA3Gor, fatA3Duz, fatA4Gor, fatA4Duz, fatA5Gor, fatA5Duz,
                                fatA6Gor, fatA6Duz, fatA7Gor, fatA7Duz, fatA8Gor, fatA8Duz, fatA9Gor, fatA9Duz, fatA10Gor, fatA10Duz,
                                fatGuncelleyemez, fatSilemez, fatOlusturamaz
                            };

                            // The purchase-invoice section mirrors the sales invoice with
                            // afat-prefixed locals. Here the series mode is the plain two-way
                            // Otomatik-or-KendisiVersin choice, with no remembered value.
                            string afatSeri = AlisFat_EvrakSeri.Text;
                            string afatSs = AlisFat_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            string afatCari = AlisFat_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            string afatCarKod = AlisFat_CariKodBas.Text;
                            var afatCarGruplar = AlisFat_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool afatNormalIadeGor = AlisFat_NormalIadeGor.IsChecked == true;
                            bool afatNormalIadeDuz = AlisFat_NormalIadeDuz.IsChecked == true;
                            // Return and trade types are parsed from Text, with 0 when parsing
                            // fails.
                            int afatNormalIadeVar = int.TryParse(AlisFat_NormalIadeVar.Text, out int afatIadeV) ? afatIadeV : 0;
                            bool afatTicaretTuruGor = AlisFat_TicaretTuruGor.IsChecked == true;
                            bool afatTicaretTuruDuz = AlisFat_TicaretTuruDuz.IsChecked == true;
                            int afatTicaretTuruVar = int.TryParse(AlisFat_TicaretTuruVar.Text, out int afatTicaretV) ? afatTicaretV : 0;
                            bool afatBelgeNoGor = AlisFat_BelgeNoGor.IsChecked == true;
                            bool afatBelgeNoDuz = AlisFat_BelgeNoDuz.IsChecked == true;
                            string afatBelgeNoVar = AlisFat_BelgeNoVar.Text;
                            bool afatBelgeTarGor = AlisFat_BelgeTarGor.IsChecked == true;
                            bool afatBelgeTarDuz = AlisFat_BelgeTarDuz.IsChecked == true;
                            bool afatKapamaGor = AlisFat_KapamaGor.IsChecked == true;
                            bool afatKapamaDuz = AlisFat_KapamaDuz.IsChecked == true;
                            int afatKapamaVar = int.TryParse(Kod(AlisFat_KapamaVar), out int afatKapamaV) ? afatKapamaV : 0;
                            bool afatOdemePlanGor = AlisFat_OdemePlanGor.IsChecked == true;
                            bool afatOdemePlanDuz = AlisFat_OdemePlanDuz.IsChecked == true;
                            string afatOdemePlanVar = Kod(AlisFat_OdemePlanVar);
                            bool afatDovizGor = AlisFat_DovizGor.IsChecked == true;
                            bool afatDovizDuz = AlisFat_DovizDuz.IsChecked == true;
                            int afatDovizVar = int.TryParse(Kod(AlisFat_DovizVar), out int afatDovizV) ? afatDovizV : 0;
                            bool afatKurGor = AlisFat_KurGor.IsChecked == true;
                            bool afatKurDuz = AlisFat_KurDuz.IsChecked == true;
                            bool afatProjeGor = AlisFat_ProjeGor.IsChecked == true;
                            bool afatProjeDuz = AlisFat_ProjeDuz.IsChecked == true;
                            string afatProjeVar = Kod(AlisFat_ProjeVar);
                            bool afatSormGor = AlisFat_SormGor.IsChecked == true;
                            bool afatSormDuz = AlisFat_SormDuz.IsChecked == true;
                            string afatSormVar = Kod(AlisFat_SormVar);
                            bool afatDepoGor = AlisFat_DepoGor.IsChecked == true;
                            bool afatDepoDuz = AlisFat_DepoDuz.IsChecked == true;
                            string afatDepoVar = Kod(AlisFat_DepoVar);
                            bool afatEvrakTarGor = AlisFat_EvrakTarGor.IsChecked == true;
                            bool afatEvrakTarDuz = AlisFat_EvrakTarDuz.IsChecked == true;
                            bool afatSevkTarGor = AlisFat_SevkTarGor.IsChecked == true;
                            bool afatSevkTarDuz = AlisFat_SevkTarDuz.IsChecked == true;
                            bool afatSaticiGor = AlisFat_SaticiGor.IsChecked == true;
                            bool afatSaticiDuz = AlisFat_SaticiDuz.IsChecked == true;
                            string afatSaticiVar = Kod(AlisFat_SaticiVar);
                            string afatTeslimVar = Kod(AlisFat_TeslimVar);
                            // This switch reorders the combo positions: index 1 stores 1, index 2
                            // stores 3, index 3 stores 2, and index 0, no selection or any later
                            // index stores 0. Reordering the combo's items changes what is saved
                            // unless this table changes with it.
                            int afatGorEvrak = AlisFat_GorebilecegiEvraklar.SelectedIndex switch
                            {
                                1 => 1,
                                2 => 3,
                                3 => 2,
                                _ => 0
                            };
                            bool afatA1Gor = AlisFat_Acik1Gor.IsChecked == true;
                            bool afatA1Duz = AlisFat_Acik1Duz.IsChecked == true;
                            bool afatA2Gor = AlisFat_Acik2Gor.IsChecked == true;
                            bool afatA2Duz = AlisFat_Acik2Duz.IsChecked == true;
                            bool afatA3Gor = AlisFat_Acik3Gor.IsChecked == true;
                            bool afatA3Duz = AlisFat_Acik3Duz.IsChecked == true;
                            bool afatA4Gor = AlisFat_Acik4Gor.IsChecked == true;
                            bool afatA4Duz = AlisFat_Acik4Duz.IsChecked == true;
                            bool afatA5Gor = AlisFat_Acik5Gor.IsChecked == true;
                            bool afatA5Duz = AlisFat_Acik5Duz.IsChecked == true;
                            bool afatA6Gor = AlisFat_Acik6Gor.IsChecked == true;
                            bool afatA6Duz = AlisFat_Acik6Duz.IsChecked == true;
                            bool afatA7Gor = AlisFat_Acik7Gor.IsChecked == true;
                            bool afatA7Duz = AlisFat_Acik7Duz.IsChecked == true;
                            bool afatA8Gor = AlisFat_Acik8Gor.IsChecked == true;
                            bool afatA8Duz = AlisFat_Acik8Duz.IsChecked == true;
                            bool afatA9Gor = AlisFat_Acik9Gor.IsChecked == true;
                            bool afatA9Duz = AlisFat_Acik9Duz.IsChecked == true;
                            bool afatA10Gor = AlisFat_Acik10Gor.IsChecked == true;
                            bool afatA10Duz = AlisFat_Acik10Duz.IsChecked == true;
                            bool afatSipOnay = AlisFat_SipOnay.IsChecked == true;
                            bool afatOnaylattirma = AlisFat_Onaylattirma.IsChecked == true;
                            bool afatSonOnaylayan = AlisFat_SonOnaylayan.IsChecked == true;
                            // The approval price uses current-culture decimal parsing, and bad or
                            // empty text stores 0.
                            decimal afatOnayFiyat = decimal.TryParse(AlisFat_OnayFiyat.Text, out decimal afatFiyatV) ? afatFiyatV : 0;
                            var afatSecilenYetkililer = AlisFat_SecilenYetkililer.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                            // All keys are the afat-prefixed local names, and the view scope is
                            // saved as the remapped afatGorEvrak value.
                            var alisFatDto = new
                            {
                                afatSeri, afatSs, afatCari, afatCarKod, afatCarGruplar,
                                afatNormalIadeGor, afatNormalIadeDuz, afatNormalIadeVar, afatTicaretTuruGor, afatTicaretTuruDuz, afatTicaretTuruVar,
                                afatBelgeNoGor, afatBelgeNoDuz, afatBelgeNoVar, afatBelgeTarGor, afatBelgeTarDuz, afatKapamaGor, afatKapamaDuz, afatKapamaVar,
                                afatOdemePlanGor, afatOdemePlanDuz, afatOdemePlanVar, afatDovizGor, afatDovizDuz, afatDovizVar, afatKurGor, afatKurDuz,
                                afatProjeGor, afatProjeDuz, afatProjeVar, afatSormGor, afatSormDuz, afatSormVar, afatDepoGor, afatDepoDuz, afatDepoVar,
                                afatEvrakTarGor, afatEvrakTarDuz, afatSevkTarGor, afatSevkTarDuz, afatSaticiGor, afatSaticiDuz, afatSaticiVar, afatTeslimVar, afatGorEvrak,
                                afatA1Gor, afatA1Duz, afatA2Gor, afatA2Duz, afatA3Gor, afatA3Duz, afatA4Gor, afatA4Duz, afatA5Gor, afatA5Duz,
                                afatA6Gor, afatA6Duz, afatA7Gor, afatA7Duz, afatA8Gor, afatA8Duz, afatA9Gor, afatA9Duz, afatA10Gor, afatA10Duz,
                                afatSipOnay, afatOnaylattirma, afatSonOnaylayan, afatOnayFiyat, afatSecilenYetkililer
                            };

                            // The waybill section stores the usual series, account and field flags
                            // plus vehicle plate and two drivers.
                            string isSeri = Irs_EvrakSeri.Text;
                            string isSs = Irs_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            string isCari = Irs_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            string isCarKod = Irs_CariKodBas.Text;
                            var isCarGruplar = Irs_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool isBelgeNoGor = Irs_BelgeNoGor.IsChecked == true;
                            bool isBelgeNoDuz = Irs_BelgeNoDuz.IsChecked == true;
                            string isBelgeNoVar = Irs_BelgeNoVar.Text;
                            bool isBelgeTarGor = Irs_BelgeTarGor.IsChecked == true;
                            bool isBelgeTarDuz = Irs_BelgeTarDuz.IsChecked == true;
                            bool isOdemePlanGor = Irs_OdemePlanGor.IsChecked == true;
                            bool isOdemePlanDuz = Irs_OdemePlanDuz.IsChecked == true;
                            // The payment plan stays a string here, while the currency just below
                            // is parsed to int.
                            string isOdemePlanVar = Kod(Irs_OdemePlanVar);
                            bool isDovizGor = Irs_DovizGor.IsChecked == true;
                            bool isDovizDuz = Irs_DovizDuz.IsChecked == true;
                            int isDovizVar = int.TryParse(Kod(Irs_DovizVar), out int pDov3) ? pDov3 : 0;
                            bool isKurGor = Irs_KurGor.IsChecked == true;
                            bool isKurDuz = Irs_KurDuz.IsChecked == true;
                            bool isProjeGor = Irs_ProjeGor.IsChecked == true;
                            bool isProjeDuz = Irs_ProjeDuz.IsChecked == true;
                            string isProjeVar = Kod(Irs_ProjeVar);
                            bool isSormGor = Irs_SormGor.IsChecked == true;
                            bool isSormDuz = Irs_SormDuz.IsChecked == true;
                            string isSormVar = Kod(Irs_SormVar);
                            bool isDepoGor = Irs_DepoGor.IsChecked == true;
                            bool isDepoDuz = Irs_DepoDuz.IsChecked == true;
                            string isDepoVar = Kod(Irs_DepoVar);
                            bool isEvrakTarGor = Irs_EvrakTarGor.IsChecked == true;
                            bool isEvrakTarDuz = Irs_EvrakTarDuz.IsChecked == true;
                            bool isSevkTarGor = Irs_SevkTarGor.IsChecked == true;
                            bool isSevkTarDuz = Irs_SevkTarDuz.IsChecked == true;
                            bool isSaticiGor = Irs_SaticiGor.IsChecked == true;
                            bool isSaticiDuz = Irs_SaticiDuz.IsChecked == true;
                            string isSaticiVar = Kod(Irs_SaticiVar);
                            bool isTeslimDuz = Irs_TeslimDuz.IsChecked == true;
                            string isTeslimVar = Kod(Irs_TeslimVar);
                            bool isKargoNoDuz = Irs_KargoNoDuz.IsChecked == true;
                            string isKargoNoVar = Irs_KargoNoVar.Text;
                            // The next four values are saved under renamed keys in the object
                            // below: uretmeyenOlusturur, gorEvrakYetki, uretmeyenGuncelleyemez and
                            // uretmeyenSilemez, not the locals' names.
                            bool isUretmeyenOl = Irs_Olusturamaz.IsChecked == true;
                            int isEvrakYgKod = EvrakYetkiKod(Irs_GorEvrak);
                            bool isUretmeyenGuncelle = Irs_Guncelleyemez.IsChecked == true;
                            bool isUretmeyenSil = Irs_Silemez.IsChecked == true;
                            bool isAracPlakaGor = Irs_AracPlakaGor.IsChecked == true;
                            bool isAracPlakaDuz = Irs_AracPlakaDuz.IsChecked == true;
                            // The plate and driver identity values are saved as typed, with no
                            // format check.
                            string isAracPlakaVar = Irs_AracPlakaVar.Text;
                            bool isSofor1TCGor = Irs_Sofor1TCGor.IsChecked == true;
                            bool isSofor1TCDuz = Irs_Sofor1TCDuz.IsChecked == true;
                            string isSofor1TCVar = Irs_Sofor1TCVar.Text;
                            string isSofor1 = Irs_Sofor1Ad.Text;
                            string isSoyad1 = Irs_Sofor1Soyad.Text;
                            bool isSofor2TCGor = Irs_Sofor2TCGor.IsChecked == true;
                            bool isSofor2TCDuz = Irs_Sofor2TCDuz.IsChecked == true;
                            string isSofor2TCVar = Irs_Sofor2TCVar.Text;
                            string isSofor2 = Irs_Sofor2Ad.Text;
                            string isSoyad2 = Irs_Sofor2Soyad.Text;
                            // The nested driver objects join first and last name with one space.
                            // Two empty boxes give " ", and a first name of "X" alone gives "X "
                            // with a trailing space. The same name parts and identity text are
                            // also stored as flat keys, so driver data appears twice in the JSON.
                            var isS1 = new { isim = Irs_Sofor1Ad.Text + " " + Irs_Sofor1Soyad.Text, kod = Irs_Sofor1Kod.Text, tc = Irs_Sofor1TCVar.Text };
                            var isS2 = new { isim = Irs_Sofor2Ad.Text + " " + Irs_Sofor2Soyad.Text, kod = Irs_Sofor2Kod.Text, tc = Irs_Sofor2TCVar.Text };
                            bool ia1Gor = Irs_Acik1Gor.IsChecked == true;
                            bool ia1Duz = Irs_Acik1Duz.IsChecked == true;
                            bool ia2Gor = Irs_Acik2Gor.IsChecked == true;
                            bool ia2Duz = Irs_Acik2Duz.IsChecked == true;
                            bool ia3Gor = Irs_Acik3Gor.IsChecked == true;
                            bool ia3Duz = Irs_Acik3Duz.IsChecked == true;
                            bool ia4Gor = Irs_Acik4Gor.IsChecked == true;
                            bool ia4Duz = Irs_Acik4Duz.IsChecked == true;
                            bool ia5Gor = Irs_Acik5Gor.IsChecked == true;
                            bool ia5Duz = Irs_Acik5Duz.IsChecked == true;
                            bool ia6Gor = Irs_Acik6Gor.IsChecked == true;
                            bool ia6Duz = Irs_Acik6Duz.IsChecked == true;
                            bool ia7Gor = Irs_Acik7Gor.IsChecked == true;
                            bool ia7Duz = Irs_Acik7Duz.IsChecked == true;
                            bool ia8Gor = Irs_Acik8Gor.IsChecked == true;
                            bool ia8Duz = Irs_Acik8Duz.IsChecked == true;
                            bool ia9Gor = Irs_Acik9Gor.IsChecked == true;
                            bool ia9Duz = Irs_Acik9Duz.IsChecked == true;
                            bool ia10Gor = Irs_Acik10Gor.IsChecked == true;
                            bool ia10Duz = Irs_Acik10Duz.IsChecked == true;
                            // Most keys are local names, the four renamed values use their new
                            // names, and isS1 and isS2 become nested JSON objects.
                            var isDto = new 
                            { 
                                isSeri, isSs, isCari, isCarKod, isCarGruplar, isBelgeNoGor, isBelgeNoDuz, isBelgeNoVar, isBelgeTarGor, isBelgeTarDuz,
                                isOdemePlanGor, isOdemePlanDuz, isOdemePlanVar, isDovizGor, isDovizDuz, isDovizVar, isKurGor, isKurDuz, isProjeGor, isProjeDuz, isProjeVar, isSormGor, isSormDuz, isSormVar,
                                isDepoGor, isDepoDuz, isDepoVar, isEvrakTarGor, isEvrakTarDuz, isSevkTarGor, isSevkTarDuz, isSaticiGor, isSaticiDuz, isSaticiVar, isTeslimDuz, isTeslimVar,
                                isKargoNoDuz, isKargoNoVar,
                                uretmeyenOlusturur = isUretmeyenOl, gorEvrakYetki = isEvrakYgKod, uretmeyenGuncelleyemez = isUretmeyenGuncelle, uretmeyenSilemez = isUretmeyenSil,
                                isAracPlakaGor, isAracPlakaDuz, isAracPlakaVar, isSofor1TCGor, isSofor1TCDuz, isSofor1TCVar, isSofor1, isSoyad1, isSofor2TCGor, isSofor2TCDuz, isSofor2TCVar, isSofor2, isSoyad2,
                                isS1, isS2,
                                ia1Gor, ia1Duz, ia2Gor, ia2Duz, ia3Gor, ia3Duz, ia4Gor, ia4Duz, ia5Gor, ia5Duz, ia6Gor, ia6Duz, ia7Gor, ia7Duz, ia8Gor, ia8Duz, ia9Gor, ia9Duz, ia10Gor, ia10Duz
                            };

                            // The purchase-waybill section mirrors the purchase invoice's field
                            // set, without the approval and view-scope values.
                            string airsSeri = AlisIrs_EvrakSeri.Text;
                            string airsSs = AlisIrs_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            string airsCari = AlisIrs_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            string airsCarKod = AlisIrs_CariKodBas.Text;
                            var airsCarGruplar = AlisIrs_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool airsNormalIadeGor = AlisIrs_NormalIadeGor.IsChecked == true;
                            bool airsNormalIadeDuz = AlisIrs_NormalIadeDuz.IsChecked == true;
                            // Return and trade types are parsed from Text, with 0 on failure.
                            int airsNormalIadeVar = int.TryParse(AlisIrs_NormalIadeVar.Text, out int airsIadeV) ? airsIadeV : 0;
                            bool airsTicaretTuruGor = AlisIrs_TicaretTuruGor.IsChecked == true;
                            bool airsTicaretTuruDuz = AlisIrs_TicaretTuruDuz.IsChecked == true;
                            int airsTicaretTuruVar = int.TryParse(AlisIrs_TicaretTuruVar.Text, out int airsTicaretV) ? airsTicaretV : 0;
                            bool airsBelgeNoGor = AlisIrs_BelgeNoGor.IsChecked == true;
                            bool airsBelgeNoDuz = AlisIrs_BelgeNoDuz.IsChecked == true;
                            string airsBelgeNoVar = AlisIrs_BelgeNoVar.Text;
                            bool airsBelgeTarGor = AlisIrs_BelgeTarGor.IsChecked == true;
                            bool airsBelgeTarDuz = AlisIrs_BelgeTarDuz.IsChecked == true;
                            bool airsKapamaGor = AlisIrs_KapamaGor.IsChecked == true;
                            bool airsKapamaDuz = AlisIrs_KapamaDuz.IsChecked == true;
                            // The closing type is parsed to int while the payment plan below stays
                            // a string, as in the invoice sections.
                            int airsKapamaVar = int.TryParse(Kod(AlisIrs_KapamaVar), out int airsKapamaV) ? airsKapamaV : 0;
                            bool airsOdemePlanGor = AlisIrs_OdemePlanGor.IsChecked == true;
                            bool airsOdemePlanDuz = AlisIrs_OdemePlanDuz.IsChecked == true;
                            string airsOdemePlanVar = Kod(AlisIrs_OdemePlanVar);
                            bool airsDovizGor = AlisIrs_DovizGor.IsChecked == true;
                            bool airsDovizDuz = AlisIrs_DovizDuz.IsChecked == true;
                            int airsDovizVar = int.TryParse(Kod(AlisIrs_DovizVar), out int airsDovizV) ? airsDovizV : 0;
                            bool airsKurGor = AlisIrs_KurGor.IsChecked == true;
                            bool airsKurDuz = AlisIrs_KurDuz.IsChecked == true;
                            bool airsProjeGor = AlisIrs_ProjeGor.IsChecked == true;
                            bool airsProjeDuz = AlisIrs_ProjeDuz.IsChecked == true;
                            string airsProjeVar = Kod(AlisIrs_ProjeVar);
                            bool airsSormGor = AlisIrs_SormGor.IsChecked == true;
                            bool airsSormDuz = AlisIrs_SormDuz.IsChecked == true;
                            string airsSormVar = Kod(AlisIrs_SormVar);
                            bool airsDepoGor = AlisIrs_DepoGor.IsChecked == true;
                            bool airsDepoDuz = AlisIrs_DepoDuz.IsChecked == true;
                            string airsDepoVar = Kod(AlisIrs_DepoVar);
                            bool airsEvrakTarGor = AlisIrs_EvrakTarGor.IsChecked == true;
                            bool airsEvrakTarDuz = AlisIrs_EvrakTarDuz.IsChecked == true;
                            bool airsSevkTarGor = AlisIrs_SevkTarGor.IsChecked == true;
                            bool airsSevkTarDuz = AlisIrs_SevkTarDuz.IsChecked == true;
                            bool airsSaticiGor = AlisIrs_SaticiGor.IsChecked == true;
                            bool airsSaticiDuz = AlisIrs_SaticiDuz.IsChecked == true;
                            string airsSaticiVar = Kod(AlisIrs_SaticiVar);
                            bool airsA1Gor = AlisIrs_Acik1Gor.IsChecked == true;
                            bool airsA1Duz = AlisIrs_Acik1Duz.IsChecked == true;
                            bool airsA2Gor = AlisIrs_Acik2Gor.IsChecked == true;
                            bool airsA2Duz = AlisIrs_Acik2Duz.IsChecked == true;
                            bool airsA3Gor = AlisIrs_Acik3Gor.IsChecked == true;
                            bool airsA3Duz = AlisIrs_Acik3Duz.IsChecked == true;
                            bool airsA4Gor = AlisIrs_Acik4Gor.IsChecked == true;
                            bool airsA4Duz = AlisIrs_Acik4Duz.IsChecked == true;
                            bool airsA5Gor = AlisIrs_Acik5Gor.IsChecked == true;
                            bool airsA5Duz = AlisIrs_Acik5Duz.IsChecked == true;
                            bool airsA6Gor = AlisIrs_Acik6Gor.IsChecked == true;
                            bool airsA6Duz = AlisIrs_Acik6Duz.IsChecked == true;
                            bool airsA7Gor = AlisIrs_Acik7Gor.IsChecked == true;
                            bool airsA7Duz = AlisIrs_Acik7Duz.IsChecked == true;
                            bool airsA8Gor = AlisIrs_Acik8Gor.IsChecked == true;
                            bool airsA8Duz = AlisIrs_Acik8Duz.IsChecked == true;
                            bool airsA9Gor = AlisIrs_Acik9Gor.IsChecked == true;
                            bool airsA9Duz = AlisIrs_Acik9Duz.IsChecked == true;
                            bool airsA10Gor = AlisIrs_Acik10Gor.IsChecked == true;
                            bool airsA10Duz = AlisIrs_Acik10Duz.IsChecked == true;

                            // Every key is its airs-prefixed local name.
                            var alisIrsDto = new
                            {
                                airsSeri, airsSs, airsCari, airsCarKod, airsCarGruplar,
                                airsNormalIadeGor, airsNormalIadeDuz, airsNormalIadeVar, airsTicaretTuruGor, airsTicaretTuruDuz, airsTicaretTuruVar,
                                airsBelgeNoGor, airsBelgeNoDuz, airsBelgeNoVar, airsBelgeTarGor, airsBelgeTarDuz, airsKapamaGor, airsKapamaDuz, airsKapamaVar,
                                airsOdemePlanGor, airsOdemePlanDuz, airsOdemePlanVar, airsDovizGor, airsDovizDuz, airsDovizVar, airsKurGor, airsKurDuz,
                                airsProjeGor, airsProjeDuz, airsProjeVar, airsSormGor, airsSormDuz, airsSormVar, airsDepoGor, airsDepoDuz, airsDepoVar,
                                airsEvrakTarGor, airsEvrakTarDuz, airsSevkTarGor, airsSevkTarDuz, airsSaticiGor, airsSaticiDuz, airsSaticiVar,
                                airsA1Gor, airsA1Duz, airsA2Gor, airsA2Duz, airsA3Gor, airsA3Duz, airsA4Gor, airsA4Duz, airsA5Gor, airsA5Duz,
                                airsA6Gor, airsA6Duz, airsA7Gor, airsA7Duz, airsA8Gor, airsA8Duz, airsA9Gor, airsA9Duz, airsA10Gor, airsA10Duz
                            };

                            // The purchase-request section uses short locals that become the JSON
                            // keys as they stand, so stsIn, stsInD and stsInVar are the names a
                            // reader must use.
                            string stsEvrakSeri = SAT_EvrakSeri.Text;
                            string stsSs = SAT_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            string stsCari = SAT_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Filtrele";
                            string stsCarKod = SAT_CariKodBas.Text;
                            var stsCarGruplar = SAT_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool stsIn = SAT_NormalIadeGor.IsChecked == true;
                            bool stsInD = SAT_NormalIadeDuz.IsChecked == true;
                            // Return and trade types are parsed from Text with a fallback of 0.
                            int stsInVar = int.TryParse(SAT_NormalIadeVar.Text, out int pIV) ? pIV : 0;
                            bool stsTT = SAT_TicaretTuruGor.IsChecked == true;
                            bool stsTTD = SAT_TicaretTuruDuz.IsChecked == true;
                            int stsTTVar = int.TryParse(SAT_TicaretTuruVar.Text, out int pTTV) ? pTTV : 0;
                            bool stsb = SAT_BelgeNoGor.IsChecked == true;
                            bool stsbD = SAT_BelgeNoDuz.IsChecked == true;
                            string stsbVar = SAT_BelgeNoVar.Text;
                            bool stsbT = SAT_BelgeTarGor.IsChecked == true;
                            bool stsbTD = SAT_BelgeTarDuz.IsChecked == true;
                            bool stsiT = SAT_KapamaGor.IsChecked == true;
                            bool stsiTD = SAT_KapamaDuz.IsChecked == true;
                            // The closing code from Kod is parsed to int, while the payment plan
                            // just below stays a string.
                            int stsiTVar = int.TryParse(Kod(SAT_KapamaVar), out int pKV) ? pKV : 0;
                            bool stsir = SAT_OdemePlanGor.IsChecked == true;
                            bool stsirD = SAT_OdemePlanDuz.IsChecked == true;
                            string stsirVar = Kod(SAT_OdemePlanVar);
                            bool stsor = SAT_DovizGor.IsChecked == true;
                            bool stsorD = SAT_DovizDuz.IsChecked == true;
                            int stsorVar = int.TryParse(Kod(SAT_DovizVar), out int pODV) ? pODV : 0;
                            bool stskT = SAT_KurGor.IsChecked == true;
                            bool stskTD = SAT_KurDuz.IsChecked == true;
                            bool stsapT = SAT_ProjeGor.IsChecked == true;
                            bool stsapTD = SAT_ProjeDuz.IsChecked == true;
                            string stsapVar = Kod(SAT_ProjeVar);
                            bool stscT = SAT_SormGor.IsChecked == true;
                            bool stscTD = SAT_SormDuz.IsChecked == true;
                            string stscVar = Kod(SAT_SormVar);
                            bool stsdT = SAT_DepoGor.IsChecked == true;
                            bool stsdTD = SAT_DepoDuz.IsChecked == true;
                            string stsdVar = Kod(SAT_DepoVar);
                            bool stseT = SAT_EvrakTarGor.IsChecked == true;
                            bool stseTD = SAT_EvrakTarDuz.IsChecked == true;
                            bool stssT = SAT_SevkTarGor.IsChecked == true;
                            bool stssTD = SAT_SevkTarDuz.IsChecked == true;
                            bool stsotK = SAT_SaticiGor.IsChecked == true;
                            bool stsotT = SAT_SaticiDuz.IsChecked == true;
                            string stsotVar = Kod(SAT_SaticiVar);
                            // staA1 to staA20 alternate between the visible and editable boxes:
                            // odd numbers take a field's Gor box and even numbers its Duz box. For
                            // example, staA19 and staA20 belong to the tenth field.
                            bool staA1 = SAT_Acik1Gor.IsChecked == true;
                            bool staA2 = SAT_Acik1Duz.IsChecked == true;
                            bool staA3 = SAT_Acik2Gor.IsChecked == true;
                            bool staA4 = SAT_Acik2Duz.IsChecked == true;
                            bool staA5 = SAT_Acik3Gor.IsChecked == true;
                            bool staA6 = SAT_Acik3Duz.IsChecked == true;
                            bool staA7 = SAT_Acik4Gor.IsChecked == true;
                            bool staA8 = SAT_Acik4Duz.IsChecked == true;
                            bool staA9 = SAT_Acik5Gor.IsChecked == true;
                            bool staA10 = SAT_Acik5Duz.IsChecked == true;
                            bool staA11 = SAT_Acik6Gor.IsChecked == true;
                            bool staA12 = SAT_Acik6Duz.IsChecked == true;
                            bool staA13 = SAT_Acik7Gor.IsChecked == true;
                            bool staA14 = SAT_Acik7Duz.IsChecked == true;
                            bool staA15 = SAT_Acik8Gor.IsChecked == true;
                            bool staA16 = SAT_Acik8Duz.IsChecked == true;
                            bool staA17 = SAT_Acik9Gor.IsChecked == true;
                            bool staA18 = SAT_Acik9Duz.IsChecked == true;
                            bool staA19 = SAT_Acik10Gor.IsChecked == true;
                            bool staA20 = SAT_Acik10Duz.IsChecked == true;
                            bool stsT2 = SAT_TalepOnay.IsChecked == true;
                            // The approval bounds stay raw text here. An empty box stores "" and
                            // "1,5" keeps its comma, unlike the decimal-parsed bounds in the
                            // received-quote and given-order sections.
                            string stsMin = SAT_OnayMin.Text;
                            string stsMax = SAT_OnayMax.Text;
                            var stsPro = SAT_OnayProjeler.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var stsSor = SAT_OnaySorm.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // A checked all radio stores TumHepsi and a checked own radio stores
                            // SadeceKendi. Every other state, including no selection, stores
                            // SorumlusuOldugu.
                            string stsGor = SAT_Gor_Hepsi.IsChecked == true ? "TumHepsi" : (SAT_Gor_Kendi.IsChecked == true ? "SadeceKendi" : "SorumlusuOldugu");
                            bool stsZT = SAT_SonOnaylayan.IsChecked == true;

                            // The object mixes booleans, ints, strings and lists exactly as the
                            // locals hold them, with the local names as keys.
                            var satDto = new
                            {
                                stsEvrakSeri, stsSs, stsCari, stsCarKod, stsCarGruplar, stsIn, stsInD, stsInVar, stsTT, stsTTD, stsTTVar,
                                stsb, stsbD, stsbVar, stsbT, stsbTD, stsiT, stsiTD, stsiTVar,
                                stsir, stsirD, stsirVar, stsor, stsorD, stsorVar, stskT, stskTD,
                                stsapT, stsapTD, stsapVar, stscT, stscTD, stscVar, stsdT, stsdTD, stsdVar, stseT, stseTD,
                                stssT, stssTD, stsotK, stsotT, stsotVar, staA1, staA2, staA3, staA4, staA5, staA6, staA7, staA8, staA9, staA10,
                                staA11, staA12, staA13, staA14, staA15, staA16, staA17, staA18, staA19, staA20,
                                stsT2, stsMin, stsMax, stsPro, stsSor, stsGor, stsZT
                            };

                            string stpSeri = MB_EvrakSeri.Text;
                            string stpSs = MB_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            // This account scope uses Kisitli rather than Filtrele as its non-all
                            // word, so readers of this section must expect that value.
                            string stpCari = MB_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Kisitli";
                            var stpDto = new
                            {
                                stpSeri, stpSs, stpCari
                            };

                            // Account opening stores just the series text and the two-way series
                            // mode.
                            string sthSeri = HesapAcilis_EvrakSeri.Text;
                            string sthSs = HesapAcilis_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            var sthDto = new
                            {
                                sthSeri, sthSs
                            };

                            // Stock transfer keeps the same two values under its own stv-prefixed
                            // keys.
                            string stvSeri = StokVirman_EvrakSeri.Text;
                            string stvSs = StokVirman_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            var stvDto = new
                            {
                                stvSeri, stvSs
                            };

                            // General transfer likewise stores only its series and the two-way
                            // mode.
                            string gvSeri = GenelVirman_EvrakSeri.Text;
                            string gvSs = GenelVirman_Seri_Oto.IsChecked == true ? "Otomatik" : "KendisiVersin";
                            var gvDto = new
                            {
                                gvSeri, gvSs
                            };
                            // Each e-document entry pairs a display label with an objectName key
                            // and the checkbox state under izingor. Array order follows the
                            // declaration, so entries appear in the JSON in this order.
                            var eFaturaaYetkileri = new[]
                            {
                                new { etiket = "Gönderilecek Faturalar", objectName = "gonderilecekFaturalar", izingor = EFat_Gonderilecek.IsChecked == true },
                                new { etiket = "Gönderilmiş Faturalar", objectName = "gonderilmisFaturalar", izingor = EFat_Gonderilmis.IsChecked == true },
                                new { etiket = "Gelen Faturalar", objectName = "gelenFaturalar", izingor = EFat_Gelen.IsChecked == true },
                                new { etiket = "Kalan Kontör", objectName = "kalanKontor", izingor = EFat_Kontor.IsChecked == true }
                            };
                            // Wrapping the array as Yetkiler gives the section an object shape,
                            // {"Yetkiler":[...]}, rather than a bare array.
                            var eFaturaDto = new { Yetkiler = eFaturaaYetkileri };
                            // The e-archive list follows the same label, objectName and izingor
                            // layout with three entries.
                            var eArsiivFaturaYetkileri = new[]
                            {
                                new { etiket = "Gönderilecek Faturalar", objectName = "gonderilecekFaturalar", izingor = EArs_Gonderilecek.IsChecked == true },
                                new { etiket = "Gönderilmiş Faturalar", objectName = "gonderilmisFaturalar", izingor = EArs_Gonderilmis.IsChecked == true },
                                new { etiket = "Kalan Kontör", objectName = "kalanKontor", izingor = EArs_Kontor.IsChecked == true }
                            };
                            var eArsivDto = new { Yetkiler = eArsiivFaturaYetkileri };
                            var eIrsaliyeYetkileri = new[]
                            {
                                new { etiket = "Gönderilecek İrsaliyeler", objectName = "gonderilecekIrsaliyeler", izingor = EIrs_Gonderilecek.IsChecked == true },
                                new { etiket = "Gönderilmiş İrsaliyeler", objectName = "gonderilmisIrsaliyeler", izingor = EIrs_Gonderilmis.IsChecked == true },
                                new { etiket = "Gelen İrsaliyeler", objectName = "gelenIrsaliyeler", izingor = EIrs_Gelen.IsChecked == true },
                                new { etiket = "Kalan İrsaliyeler", objectName = "kalanKontor", izingor = EIrs_Kontor.IsChecked == true }
                            };
                            var eIrsaliyeDto = new { Yetkiler = eIrsaliyeYetkileri };
                            // Depot transport holds a single flag, true only when its box is
                            // checked.
                            var depoNakliyeYetkileri = new { durumDegistiremez = DepoNakliye_DurumDegistiremez.IsChecked == true };

                            // Kendi checked stores 1, Sorm checked stores 2, and neither stores 0.
                            // Kendi is tested first.
                            int gtsServis = Param_GTS_Servis_Kendi.IsChecked == true ? 1 : (Param_GTS_Servis_Sorm.IsChecked == true ? 2 : 0);
                            // A checked box writes 0 and an unchecked one writes 1. The next
                            // value, gtsUcret, follows the same inverted mapping.
                            int gtsKayitAc = Param_GTS_KayitAcabilir.IsChecked == true ? 0 : 1;
                            int gtsUcret = Param_GTS_UcretSiparis.IsChecked == true ? 0 : 1;
                            // The design text is saved exactly as typed.
                            string gtsDizayn = Param_GTS_Dizayn.Text;
                            bool gtsFormSil = Param_GTS_FormSilme.IsChecked == true;
                            bool gtsFormDuz = Param_GTS_FormDuzenleme.IsChecked == true;
                            bool gtsFormOlustur = Param_GTS_FormOlusturma.IsChecked == true;

                            // This section names its keys explicitly, so the locals here can be
                            // renamed without changing the JSON.
                            var gtsDto = new
                            {
                                Servis = gtsServis,
                                KayitAcabilir = gtsKayitAc,
                                UcretSiparisOlustur = gtsUcret,
                                Dizayn = gtsDizayn,
                                FormSil = gtsFormSil,
                                FormDuzenleme = gtsFormDuz,
                                FormOlusturma = gtsFormOlustur
                            };

                            // The fixed-asset rights use the same three-entry label, objectName
                            // and izingor layout as the other entity sections, with objectName
                            // values goruntuleme, duzenleme and olusturma.
                            var demirbasYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_Dem_Gor.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_Dem_Duz.IsChecked == true },
                                new { etiket = "Yeni Demirbaş oluşturabilir", objectName = "olusturma", izingor = Param_Dem_Ac.IsChecked == true }
                            };
                            bool demOnay = Param_Dem_Onay.IsChecked == true;
                            var demYetkililer = Param_Dem_Yetkililer.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // A checked restricted box stores Kisitli; every other state stores
                            // Hepsi.
                            string demKisitli = Param_Dem_Kisitli.IsChecked == true ? "Kisitli" : "Hepsi";
                            string demKodBas = Param_Dem_KodBas.Text;
                            var demGruplar = Param_Dem_Gruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                            // Explicit key names (Yetkiler, Onay, Yetkililer, Kisitli, KodBas,
                            // Gruplar) decouple the JSON from the locals.
                            var acDto = new
                            {
                                Yetkiler = demirbasYetkileri,
                                Onay = demOnay,
                                Yetkililer = demYetkililer,
                                Kisitli = demKisitli,
                                KodBas = demKodBas,
                                Gruplar = demGruplar
                            };

                            var adayCariYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_AdayCariGorebilir.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_AdayCariDuzenleyebilir.IsChecked == true },
                                new { etiket = "Yeni Cari oluşturabilir", objectName = "olusturma", izingor = Param_AdayCariOlusturabilir.IsChecked == true }
                            };
                            // The radios are tested in priority order TemsilcisiOldugu,
                            // Baslayanlar, Gruplar. The first checked one decides the value, and
                            // no checked radio stores Hepsi.
                            string adayCariGorme = Param_AdayCari_TemsilcisiOldugu.IsChecked == true ? "TemsilcisiOldugu" : (Param_AdayCari_Baslayanlar.IsChecked == true ? "BaslayanlariGorsun" : (Param_AdayCari_Gruplar.IsChecked == true ? "CariGrupGorsun" : "Hepsi"));
                            string adayCariKodBas = Param_AdayCariKodBas.Text;
                            var adayCariGruplar = Param_AdayCariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                            // The prospect-account object uses explicit keys: Yetkiler, Gorme,
                            // KodBas, Gruplar.
                            var acyDto = new
                            {
                                Yetkiler = adayCariYetkileri,
                                Gorme = adayCariGorme,
                                KodBas = adayCariKodBas,
                                Gruplar = adayCariGruplar
                            };

                            var cariYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_CariGorebilir.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_CariDuzenleyebilir.IsChecked == true },
                                new { etiket = "Yeni Cari oluşturabilir", objectName = "olusturma", izingor = Param_CariOlusturabilir.IsChecked == true }
                            };
                            // The account visibility mode uses the same priority order and
                            // fallback to Hepsi as the prospect-account mode above.
                            string cariGorme = Param_Cari_Temsilci.IsChecked == true ? "TemsilcisiOldugu" : (Param_Cari_Baslayanlar.IsChecked == true ? "BaslayanlariGorsun" : (Param_Cari_Gruplar.IsChecked == true ? "CariGrupGorsun" : "Hepsi"));
                            string cariKodBas = Param_CariKodBas.Text;
                            var cariGruplar = Param_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool mDurum = Param_MobilCariDurum.IsChecked == true;
                            bool mHareket = Param_MobilCariHareket.IsChecked == true;
                            bool mEkstre = Param_MobilCariEkstre.IsChecked == true;
                            // A checked full-list radio stores tamami; anything else stores
                            // parcali.
                            string cariMCT = Param_CariListe_Tamami.IsChecked == true ? "tamami" : "parcali";
                            // The custom query text is saved exactly as typed, with no checking
                            // here.
                            string cariMOS = Param_CariOzelSorgu.Text;

                            // The three mobile flags keep their local names as keys, while the
                            // list type and custom query are renamed MCariTur and MOzelSorgu.
                            var caraDto = new
                            {
                                Yetkiler = cariYetkileri,
                                Gorme = cariGorme,
                                KodBas = cariKodBas,
                                Gruplar = cariGruplar,
                                mDurum = mDurum,
                                mHareket = mHareket,
                                mEkstre = mEkstre,
                                MCariTur = cariMCT,
                                MOzelSorgu = cariMOS
                            };

                            // The viewable projects are saved as a comma-split list under the key
                            // Gruplar.
                            var gorunturuDto = new
                            {
                                Gruplar = Param_GorebilecegiProjeler.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                            };

                            bool eOnaylamaz = EMod_OnaylayamazMi.IsChecked == true;
                            bool eIade = EMod_SadeceIade.IsChecked == true;
                            // Both e-mode flags are booleans, saved under the lower-case keys
                            // onaylamaz and iade.
                            var eMod = new
                            {
                                onaylamaz = eOnaylamaz,
                                iade = eIade
                            };

                            var stokYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_StokGorebilir.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_StokDuzenleyebilir.IsChecked == true },
                                new { etiket = "Yeni Stok oluşturabilir", objectName = "olusturma", izingor = Param_StokOlusturabilir.IsChecked == true }
                            };
                            // The minimum-sale-price block is the only flag here read from its own
                            // checkbox. Several neighbouring stock settings are constants.
                            bool sMinFiyat = Param_MinSatisFiyatEngeli.IsChecked == true;
                            // MinFiyatKontrol, TamAmaBagli, KKS, Lot, EskiYeni, StorPrice and
                            // KapsamStokHar are set here and not read from any control. Every save
                            // therefore writes these same values for them.
                            int sMinFiyatKontrol = 0;
                            // Tum checked stores 1, Pasif checked stores 2, and neither stores 0.
                            int kTds = Param_StokKontrol_Tum.IsChecked == true ? 1 : (Param_StokKontrol_Pasif.IsChecked == true ? 2 : 0);
                            int sTamAmaBagli = 1;
                            string sKKS = "tamami";
                            int sLot = 0;
                            int sEskiYeni = 1;
                            int storPrice = 1;
                            string sharKapsam = "Tumu";
                            // The movement type is Giris or Cikis when the matching radio is
                            // checked first in that order, and Hepsi otherwise.
                            string sharTur = Param_StokHar_Giris.IsChecked == true ? "Giris" : (Param_StokHar_Cikis.IsChecked == true ? "Cikis" : "Hepsi");
                            // A checked stop radio stores 2; any other state stores 0.
                            int sEnLot = Param_LotEngeli_Dur.IsChecked == true ? 2 : 0;
                            bool fiyatGor = Param_StokFiyatGor.IsChecked == true;
                            bool fiyatDuzenle = Param_StokFiyatDuzenle.IsChecked == true;
                            bool barkodDuzenle = Param_StokBarkodDuzenle.IsChecked == true;
                            bool resimDuzenle = Param_StokResimDuzenle.IsChecked == true;
                            bool maliyetDegistir = Param_CanChangePrice.IsChecked == true;
                            // The stock object uses explicit keys, so the constant settings and
                            // the checkbox flags sit side by side under fixed names.
                            var taaDto = new
                            {
                                Yetkiler = stokYetkileri,
                                MinFiyat = sMinFiyat,
                                MinFiyatKontrol = sMinFiyatKontrol,
                                Kontrol = kTds,
                                TamAmaBagli = sTamAmaBagli,
                                KKS = sKKS,
                                Lot = sLot,
                                EskiYeni = sEskiYeni,
                                StorPrice = storPrice,
                                KapsamStokHar = sharKapsam,
                                TurStokHar = sharTur,
                                EnLot = sEnLot,
                                FiyatGor = fiyatGor,
                                FiyatDuzenle = fiyatDuzenle,
                                BarkodDuzenle = barkodDuzenle,
                                ResimDuzenle = resimDuzenle,
                                MaliyetDegistir = maliyetDegistir
                            };

                            // Kendi checked stores 1, Yok checked stores 2, and neither stores 0.
                            // The same 1, 2, 0 mapping is used for opportunities and activities
                            // below.
                            int crmGorev = Param_CRM_Gorev_Kendi.IsChecked == true ? 1 : (Param_CRM_Gorev_Yok.IsChecked == true ? 2 : 0);
                            // Kullanicilar is written as an empty list on every save, so the JSON
                            // holds [] for it.
                            var gorevDto = new { Kapsam = crmGorev, Kullanicilar = new List<string>() };
                            int crmFirsat = Param_CRM_Firsat_Kendi.IsChecked == true ? 1 : (Param_CRM_Firsat_Yok.IsChecked == true ? 2 : 0);
                            var firsatDto = new { Kapsam = crmFirsat };
                            int actKsm = Param_Aktivite_Kendi.IsChecked == true ? 1 : (Param_Aktivite_Yok.IsChecked == true ? 2 : 0);
                            var aktiviteDto = new { Kapsam = actKsm };
                            // The technical-service scope follows the Kendi 1, Yok 2, otherwise 0
                            // mapping.
                            int ossDur = Param_TS_Servis_Kendi.IsChecked == true ? 1 : (Param_TS_Servis_Yok.IsChecked == true ? 2 : 0);
                            bool ossAktif = Param_TS_Aktif.IsChecked == true;
                            // Engelle checked stores 2, Ucretli checked stores 1, and neither
                            // stores 0, with Engelle tested first.
                            int ossSzl = Param_TS_Sozlesme_Engelle.IsChecked == true ? 2 : (Param_TS_Sozlesme_Ucretli.IsChecked == true ? 1 : 0);
                            // These two are inverted like the matching values in the other service
                            // section: a checked box writes 0 and an unchecked one writes 1.
                            int ossKayCap = Param_TS_KayitAcabilir.IsChecked == true ? 0 : 1;
                            int ossUcret = Param_TS_UcretSiparisOlustur.IsChecked == true ? 0 : 1;
                            // No control is read here. The value held in
                            // _tsAtananlarMudahaleLoaded is written back as it stands, so any
                            // change to this setting must reach that field before saving.
                            int ossAtnMad = _tsAtananlarMudahaleLoaded;
                            // The Zor flags that follow each come straight from one checkbox and
                            // are saved under matching Zor-prefixed keys.
                            bool ossBagZorTlp = Param_TS_Zor_TalepEden.IsChecked == true;
                            bool ossBagZorIslYap = Param_TS_Zor_IslemYapan.IsChecked == true;
                            bool ossBagZorTlpTar = Param_TS_Zor_TalepTarihi.IsChecked == true;
                            bool ossBagZorTermTar = Param_TS_Zor_Termin.IsChecked == true;
                            bool ossBagZorBasTar = Param_TS_Zor_Baslangic.IsChecked == true;
                            bool ossBagZorBitTar = Param_TS_Zor_Bitis.IsChecked == true;
                            bool ossBagZorTip = Param_TS_Zor_Tip.IsChecked == true;
                            bool ossBagZorCagTip = Param_TS_Zor_CagriTuru.IsChecked == true;
                            bool ossBagZorSerTip = Param_TS_Zor_ServisTuru.IsChecked == true;
                            bool ossBagZorProje = Param_TS_Zor_Proje.IsChecked == true;
                            bool ossBagZorArac = Param_TS_Zor_Arac.IsChecked == true;
                            bool ossBagZorAracKm = Param_TS_Zor_AracKm.IsChecked == true;
                            bool ossBagZorDosya = Param_TS_Zor_Dosya.IsChecked == true;
                            bool ossBagZorProblem = Param_TS_Zor_Problem.IsChecked == true;
                            bool ossBagZorSonuc = Param_TS_Zor_Sonuc.IsChecked == true;
                            string ossDizayn = Param_TS_Dizayn.Text;
                            // Keys are explicit, so this object's JSON shape does not depend on
                            // the oss-prefixed local names.
                            var tsDto = new
                            {
                                Servis = ossDur,
                                Aktif = ossAktif,
                                Sozlesme = ossSzl,
                                KayitAcabilir = ossKayCap,
                                UcretSiparisOlustur = ossUcret,
                                AtananlarMudahale = ossAtnMad,
                                ZorTalepEden = ossBagZorTlp,
                                ZorIslemYapan = ossBagZorIslYap,
                                ZorTalepTarihi = ossBagZorTlpTar,
                                ZorTermin = ossBagZorTermTar,
                                ZorBaslangic = ossBagZorBasTar,
                                ZorBitis = ossBagZorBitTar,
                                ZorTip = ossBagZorTip,
                                ZorCagriTuru = ossBagZorCagTip,
                                ZorServisTuru = ossBagZorSerTip,
                                ZorProje = ossBagZorProje,
                                ZorArac = ossBagZorArac,
                                ZorAracKm = ossBagZorAracKm,
                                ZorDosya = ossBagZorDosya,
                                ZorProblem = ossBagZorProblem,
                                ZorSonuc = ossBagZorSonuc,
                                Dizayn = ossDizayn
                            };
                            // Visits use the same Kendi 1, Yok 2, otherwise 0 scope mapping as the
                            // other CRM sections.
                            int zyrDur = Param_Ziyaret_Kendi.IsChecked == true ? 1 : (Param_Ziyaret_Yok.IsChecked == true ? 2 : 0);
                            bool zyrGunBas = Param_Ziyaret_GuneBasla.IsChecked == true;
                            bool zyrKmZor = Param_Ziyaret_KmZorunlu.IsChecked == true;
                            bool zyrGunKisiti = Param_Ziyaret_GunKisiti.IsChecked == true;
                            var ziyaretDto = new
                            {
                                Kapsam = zyrDur,
                                GuneBasla = zyrGunBas,
                                KmZorunlu = zyrKmZor,
                                GunKisiti = zyrGunKisiti
                            };
                            var hizYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_Hiz_Gor.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_Hiz_Duz.IsChecked == true },
                                new { etiket = "Yeni Hizmet oluşturabilir", objectName = "olusturma", izingor = Param_Hiz_Ac.IsChecked == true }
                            };
                            // A checked all radio stores Hepsi; every other state stores Kisitli.
                            string hizKapsam = Param_Hiz_Hepsi.IsChecked == true ? "Hepsi" : "Kisitli";
                            string hizKodBas = Param_Hiz_KodBas.Text;
                            var hizGruplar = Param_Hiz_Gruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // The service object stores the three-entry rights list, the scope
                            // word, the code prefix and the group list under explicit keys.
                            var hizDto = new
                            {
                                Yetkiler = hizYetkileri,
                                Kapsam = hizKapsam,
                                KodBas = hizKodBas,
                                Gruplar = hizGruplar
                            };
                            var mashYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_Mas_Gor.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_Mas_Duz.IsChecked == true },
                                new { etiket = "Yeni Masraf oluşturabilir", objectName = "olusturma", izingor = Param_Mas_Ac.IsChecked == true }
                            };
                            bool mashOnay = Param_Mas_Onay.IsChecked == true;
                            var mashYetkililer = Param_Mas_Yetkililer.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // The expense scope follows the same Hepsi-or-Kisitli rule as
                            // services.
                            string mashKapsam = Param_Mas_Hepsi.IsChecked == true ? "Hepsi" : "Kisitli";
                            string mashKodBas = Param_Mas_KodBas.Text;
                            var mashGruplar = Param_Mas_Gruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // Expenses add an approval flag and an authorised-user list next to
                            // the same rights, scope, prefix and group values.
                            var masDto = new
                            {
                                Yetkiler = mashYetkileri,
                                Onay = mashOnay,
                                Yetkililer = mashYetkililer,
                                Kapsam = mashKapsam,
                                KodBas = mashKodBas,
                                Gruplar = mashGruplar
                            };
                            var kasGenelYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_Kasa_Genel_Gor.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_Kasa_Genel_Duz.IsChecked == true },
                                new { etiket = "Yeni Kasa oluşturabilir", objectName = "olusturma", izingor = Param_Kasa_Genel_Ac.IsChecked == true }
                            };
                            // Only a checked own radio stores 1; every other state stores 0.
                            int kasGorus = Param_Kasa_Gorus_Kendi.IsChecked == true ? 1 : 0;
                            // The viewable cash-box codes are a comma-split list, untrimmed, like
                            // every other list here.
                            var kasGorKodlar = Param_Kasa_Gorebilir_Kodlar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var kasaDto = new
                            {
                                Yetkiler = kasGenelYetkileri,
                                Gorus = kasGorus,
                                Kodlar = kasGorKodlar
                            };
                            var bankaGenelYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_Banka_Genel_Gor.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_Banka_Genel_Duz.IsChecked == true },
                                new { etiket = "Yeni Banka oluşturabilir", objectName = "olusturma", izingor = Param_Banka_Genel_Ac.IsChecked == true }
                            };
                            // Bank visibility uses the same own-radio 1, otherwise 0 rule as cash
                            // boxes.
                            int bankaGorus = Param_Banka_Gorus_Kendi.IsChecked == true ? 1 : 0;
                            var bankaGorKodlar = Param_Banka_Gorebilir_Kodlar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var bankaDto = new
                            {
                                Yetkiler = bankaGenelYetkileri,
                                Gorus = bankaGorus,
                                Kodlar = bankaGorKodlar
                            };
                            string depoSevkSeri = DepoSevk_EvrakSeri.Text;
                            // This is a three-way series mode: Otomatik when the automatic radio
                            // is checked, else Standart when the standard radio is checked, else
                            // KendisiVersin.
                            string depoSevkSs = DepoSevk_Seri_Oto.IsChecked == true ? "Otomatik" : (DepoSevk_Seri_Std.IsChecked == true ? "Standart" : "KendisiVersin");
                            bool depoSevkBelgeNoGor = DepoSevk_BelgeNoGor.IsChecked == true;
                            bool depoSevkBelgeNoDuz = DepoSevk_BelgeNoDuz.IsChecked == true;
                            string depoSevkBelgeNoVar = DepoSevk_BelgeNoVar.Text;
                            bool depoSevkBelgeTarGor = DepoSevk_BelgeTarGor.IsChecked == true;
                            bool depoSevkBelgeTarDuz = DepoSevk_BelgeTarDuz.IsChecked == true;
                            bool depoSevkKaynakGor = DepoSevk_KaynakGor.IsChecked == true;
                            bool depoSevkKaynakDuz = DepoSevk_KaynakDuz.IsChecked == true;
                            string depoSevkKaynakVar = Kod(DepoSevk_KaynakVar);
                            bool depoSevkHedefGor = DepoSevk_HedefGor.IsChecked == true;
                            bool depoSevkHedefDuz = DepoSevk_HedefDuz.IsChecked == true;
                            string depoSevkHedefVar = Kod(DepoSevk_HedefVar);
                            bool depoSevkEvrTarGor = DepoSevk_EvrakTarGor.IsChecked == true;
                            bool depoSevkEvrTarDuz = DepoSevk_EvrakTarDuz.IsChecked == true;
                            // Keys are explicit, and the three document scopes go through
                            // EvrakYetkiKod at the moment the object is built.
                            var depoSevkDto = new
                            {
                                EvrakSeri = depoSevkSeri,
                                Seri = depoSevkSs,
                                BelgeNoGorunsun = depoSevkBelgeNoGor,
                                BelgeNoDuzenleyebilir = depoSevkBelgeNoDuz,
                                BelgeNoVar = depoSevkBelgeNoVar,
                                BelgeTarihiGorunsun = depoSevkBelgeTarGor,
                                BelgeTarihiDuzenleyebilir = depoSevkBelgeTarDuz,
                                KaynakGorunsun = depoSevkKaynakGor,
                                KaynakDuzenleyebilir = depoSevkKaynakDuz,
                                KaynakVar = depoSevkKaynakVar,
                                HedefGorunsun = depoSevkHedefGor,
                                HedefDuzenleyebilir = depoSevkHedefDuz,
                                HedefVar = depoSevkHedefVar,
                                EvrakTarihiGorunsun = depoSevkEvrTarGor,
                                EvrakTarihiDuzenleyebilir = depoSevkEvrTarDuz,
                                GorebilecegiEvraklar = EvrakYetkiKod(DepoSevk_GorEvrak),
                                GuncelleyebilirEvraklar = EvrakYetkiKod(DepoSevk_GuncelYetki),
                                SilebilirEvraklar = EvrakYetkiKod(DepoSevk_SilmeYetki)
                            };
                            string depoSipSeri = DepoSip_EvrakSeri.Text;
                            // The depot order series mode uses the same three-way rule as depot
                            // dispatch.
                            string depoSipSs = DepoSip_Seri_Oto.IsChecked == true ? "Otomatik" : (DepoSip_Seri_Std.IsChecked == true ? "Standart" : "KendisiVersin");
                            bool depoSipBelgeNoGor = DepoSip_BelgeNoGor.IsChecked == true;
                            bool depoSipBelgeNoDuz = DepoSip_BelgeNoDuz.IsChecked == true;
                            string depoSipBelgeNoVar = DepoSip_BelgeNoVar.Text;
                            bool depoSipBelgeTarGor = DepoSip_BelgeTarGor.IsChecked == true;
                            bool depoSipBelgeTarDuz = DepoSip_BelgeTarDuz.IsChecked == true;
                            bool depoSipKaynakGor = DepoSip_KaynakGor.IsChecked == true;
                            bool depoSipKaynakDuz = DepoSip_KaynakDuz.IsChecked == true;
                            string depoSipKaynakVar = Kod(DepoSip_KaynakVar);
                            bool depoSipHedefGor = DepoSip_HedefGor.IsChecked == true;
                            bool depoSipHedefDuz = DepoSip_HedefDuz.IsChecked == true;
                            string depoSipHedefVar = Kod(DepoSip_HedefVar);
                            bool depoSipEvrTarGor = DepoSip_EvrakTarGor.IsChecked == true;
                            bool depoSipEvrTarDuz = DepoSip_EvrakTarDuz.IsChecked == true;
                            bool depoSipProjeGor = DepoSip_ProjeGor.IsChecked == true;
                            bool depoSipProjeDuz = DepoSip_ProjeDuz.IsChecked == true;
                            string depoSipProjeVar = Kod(DepoSip_ProjeVar);
                            bool depoSipSormGor = DepoSip_SormGor.IsChecked == true;
                            bool depoSipSormDuz = DepoSip_SormDuz.IsChecked == true;
                            // Keys are explicit, and the document scopes are computed inline
                            // through EvrakYetkiKod.
                            var depoSipDto = new
                            {
                                EvrakSeri = depoSipSeri,
                                Seri = depoSipSs,
                                BelgeNoGorunsun = depoSipBelgeNoGor,
                                BelgeNoDuzenleyebilir = depoSipBelgeNoDuz,
                                BelgeNoVar = depoSipBelgeNoVar,
                                BelgeTarihiGorunsun = depoSipBelgeTarGor,
                                BelgeTarihiDuzenleyebilir = depoSipBelgeTarDuz,
                                KaynakGorunsun = depoSipKaynakGor,
                                KaynakDuzenleyebilir = depoSipKaynakDuz,
                                KaynakVar = depoSipKaynakVar,
                                HedefGorunsun = depoSipHedefGor,
                                HedefDuzenleyebilir = depoSipHedefDuz,
                                HedefVar = depoSipHedefVar,
                                EvrakTarihiGorunsun = depoSipEvrTarGor,
                                EvrakTarihiDuzenleyebilir = depoSipEvrTarDuz,
                                ProjeGorunsun = depoSipProjeGor,
                                ProjeDuzenleyebilir = depoSipProjeDuz,
                                ProjeVar = depoSipProjeVar,
                                SorumluMerkezGorunsun = depoSipSormGor,
                                SorumluMerkezDuzenleyebilir = depoSipSormDuz,
                                SorumluMerkezVar = Kod(DepoSip_SormVar),
                                SorumluMerkezGorevTipiVar = Kod(DepoSip_SormVar),
                                GorebilecegiEvraklar = EvrakYetkiKod(DepoSip_GorEvrak),
                                GuncelleyebilirEvraklar = EvrakYetkiKod(DepoSip_GuncelYetki),
                                SilebilirEvraklar = EvrakYetkiKod(DepoSip_SilmeYetki)
                            };
                            string tahSeri = Tah_EvrakSeri.Text;
                            // Collections use the three-way series rule: automatic, then standard,
                            // then KendisiVersin.
                            string tahSs = Tah_Seri_Oto.IsChecked == true ? "Otomatik" : (Tah_Seri_Std.IsChecked == true ? "Standart" : "KendisiVersin");
                            // The account scope's non-all word here is Kisitli, not Filtrele.
                            string tahCari = Tah_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Kisitli";
                            string tahCarKod = Tah_CariKodBas.Text;
                            var tahCarGruplar = Tah_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool tahBelgeNoGor = Tah_BelgeNoGor.IsChecked == true;
                            bool tahBelgeNoDuz = Tah_BelgeNoDuz.IsChecked == true;
                            string tahBelgeNoVar = Tah_BelgeNoVar.Text;
                            bool tahBelgeTarGor = Tah_BelgeTarGor.IsChecked == true;
                            bool tahBelgeTarDuz = Tah_BelgeTarDuz.IsChecked == true;
                            bool tahOdemePlanGor = Tah_OdemePlanGor.IsChecked == true;
                            bool tahOdemePlanDuz = Tah_OdemePlanDuz.IsChecked == true;
                            // The payment plan and currency codes are parsed from Kod with a
                            // fallback of 0.
                            int tahOdemePlanVar = int.TryParse(Kod(Tah_OdemePlanVar), out int tahOdemeV) ? tahOdemeV : 0;
                            bool tahDovizGor = Tah_DovizGor.IsChecked == true;
                            bool tahDovizDuz = Tah_DovizDuz.IsChecked == true;
                            int tahDovizVar = int.TryParse(Kod(Tah_DovizVar), out int tahDovizV) ? tahDovizV : 0;
                            bool tahKurGor = Tah_KurGor.IsChecked == true;
                            bool tahKurDuz = Tah_KurDuz.IsChecked == true;
                            bool tahProjeGor = Tah_ProjeGor.IsChecked == true;
                            bool tahProjeDuz = Tah_ProjeDuz.IsChecked == true;
                            string tahProjeVar = Kod(Tah_ProjeVar);
                            bool tahSormGor = Tah_SormGor.IsChecked == true;
                            bool tahSormDuz = Tah_SormDuz.IsChecked == true;
                            string tahSormVar = Kod(Tah_SormVar);
                            bool tahEvrTarGor = Tah_EvrakTarGor.IsChecked == true;
                            bool tahEvrTarDuz = Tah_EvrakTarDuz.IsChecked == true;
                            bool tahSevkTarGor = Tah_SevkTarGor.IsChecked == true;
                            bool tahSevkTarDuz = Tah_SevkTarDuz.IsChecked == true;
                            bool tahSaticiGor = Tah_SaticiGor.IsChecked == true;
                            bool tahSaticiDuz = Tah_SaticiDuz.IsChecked == true;
                            string tahSaticiVar = Kod(Tah_SaticiVar);
                            bool tahA1Gor = Tah_Acik1Gor.IsChecked == true;
                            bool tahA1Duz = Tah_Acik1Duz.IsChecked == true;
                            bool tahA2Gor = Tah_Acik2Gor.IsChecked == true;
                            bool tahA2Duz = Tah_Acik2Duz.IsChecked == true;
                            bool tahA3Gor = Tah_Acik3Gor.IsChecked == true;
                            bool tahA3Duz = Tah_Acik3Duz.IsChecked == true;
                            bool tahA4Gor = Tah_Acik4Gor.IsChecked == true;
                            bool tahA4Duz = Tah_Acik4Duz.IsChecked == true;
                            bool tahA5Gor = Tah_Acik5Gor.IsChecked == true;
                            bool tahA5Duz = Tah_Acik5Duz.IsChecked == true;
                            bool tahA6Gor = Tah_Acik6Gor.IsChecked == true;
                            bool tahA6Duz = Tah_Acik6Duz.IsChecked == true;
                            bool tahA7Gor = Tah_Acik7Gor.IsChecked == true;
                            bool tahA7Duz = Tah_Acik7Duz.IsChecked == true;
                            bool tahA8Gor = Tah_Acik8Gor.IsChecked == true;
                            bool tahA8Duz = Tah_Acik8Duz.IsChecked == true;
                            bool tahA9Gor = Tah_Acik9Gor.IsChecked == true;
                            bool tahA9Duz = Tah_Acik9Duz.IsChecked == true;
                            bool tahA10Gor = Tah_Acik10Gor.IsChecked == true;
                            bool tahA10Duz = Tah_Acik10Duz.IsChecked == true;
                            // All three document scopes in this section are raw SelectedIndex
                            // values, so no selection stores -1.
                            int tahSilmeYetki = Tah_SilmeYetki.SelectedIndex;
                            int tahGuncelYetki = Tah_GuncelYetki.SelectedIndex;
                            int tahGorYetki = Tah_GorYetki.SelectedIndex;
                            // Descriptive explicit keys make this the full-word form of the
                            // document layout: each free field gets AcikNGorunsun and
                            // AcikNDuzenleyebilir.
                            var tahDto = new
                            {
                                EvrakSeri = tahSeri,
                                Seri = tahSs,
                                Cari = tahCari,
                                CariKodBaslangic = tahCarKod,
                                CariGruplar = tahCarGruplar,
                                BelgeNoGorunsun = tahBelgeNoGor,
                                BelgeNoDuzenleyebilir = tahBelgeNoDuz,
                                BelgeNoVar = tahBelgeNoVar,
                                BelgeTarihiGorunsun = tahBelgeTarGor,
                                BelgeTarihiDuzenleyebilir = tahBelgeTarDuz,
                                OdemePlanGorunsun = tahOdemePlanGor,
                                OdemePlanDuzenleyebilir = tahOdemePlanDuz,
                                OdemePlanVar = tahOdemePlanVar,
                                DovizGorunsun = tahDovizGor,
                                DovizDuzenleyebilir = tahDovizDuz,
                                DovizVar = tahDovizVar,
                                KurGorunsun = tahKurGor,
                                KurDuzenleyebilir = tahKurDuz,
                                ProjeGorunsun = tahProjeGor,
                                ProjeDuzenleyebilir = tahProjeDuz,
                                ProjeVar = tahProjeVar,
                                SorumluMerkezGorunsun = tahSormGor,
                                SorumluMerkezDuzenleyebilir = tahSormDuz,
                                SorumluMerkezVar = tahSormVar,
                                EvrakTarihiGorunsun = tahEvrTarGor,
                                EvrakTarihiDuzenleyebilir = tahEvrTarDuz,
                                SevkTarihiGorunsun = tahSevkTarGor,
                                SevkTarihiDuzenleyebilir = tahSevkTarDuz,
                                SaticiGorunsun = tahSaticiGor,
                                SaticiDuzenleyebilir = tahSaticiDuz,
                                SaticiVar = tahSaticiVar,
                                Acik1Gorunsun = tahA1Gor,
                                Acik1Duzenleyebilir = tahA1Duz,
                                Acik2Gorunsun = tahA2Gor,
                                Acik2Duzenleyebilir = tahA2Duz,
                                Acik3Gorunsun = tahA3Gor,
                                Acik3Duzenleyebilir = tahA3Duz,
                                Acik4Gorunsun = tahA4Gor,
                                Acik4Duzenleyebilir = tahA4Duz,
                                Acik5Gorunsun = tahA5Gor,
                                Acik5Duzenleyebilir = tahA5Duz,
                                Acik6Gorunsun = tahA6Gor,
                                Acik6Duzenleyebilir = tahA6Duz,
                                Acik7Gorunsun = tahA7Gor,
                                Acik7Duzenleyebilir = tahA7Duz,
                                Acik8Gorunsun = tahA8Gor,
                                Acik8Duzenleyebilir = tahA8Duz,
                                Acik9Gorunsun = tahA9Gor,
                                Acik9Duzenleyebilir = tahA9Duz,
                                Acik10Gorunsun = tahA10Gor,
                                Acik10Duzenleyebilir = tahA10Duz,
                                SilebilirEvraklar = tahSilmeYetki,
                                GuncelleyebilirEvraklar = tahGuncelYetki,
                                GorebilecegiEvraklar = tahGorYetki
                            };

                            // Payments mirror collections control for control and use identical
                            // key names, so one reader shape fits both sections.
                            string tedSeri = Ted_EvrakSeri.Text;
                            string tedSs = Ted_Seri_Oto.IsChecked == true ? "Otomatik" : (Ted_Seri_Std.IsChecked == true ? "Standart" : "KendisiVersin");
                            string tedCari = Ted_Cari_Hepsi.IsChecked == true ? "Hepsi" : "Kisitli";
                            string tedCarKod = Ted_CariKodBas.Text;
                            var tedCarGruplar = Ted_CariGruplar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            bool tedBelgeNoGor = Ted_BelgeNoGor.IsChecked == true;
                            bool tedBelgeNoDuz = Ted_BelgeNoDuz.IsChecked == true;
                            string tedBelgeNoVar = Ted_BelgeNoVar.Text;
                            bool tedBelgeTarGor = Ted_BelgeTarGor.IsChecked == true;
                            bool tedBelgeTarDuz = Ted_BelgeTarDuz.IsChecked == true;
                            bool tedOdemePlanGor = Ted_OdemePlanGor.IsChecked == true;
                            bool tedOdemePlanDuz = Ted_OdemePlanDuz.IsChecked == true;
                            // Parsing matches collections: a code that is not a whole number
                            // stores 0.
                            int tedOdemePlanVar = int.TryParse(Kod(Ted_OdemePlanVar), out int tedOdemeV) ? tedOdemeV : 0;
                            bool tedDovizGor = Ted_DovizGor.IsChecked == true;
                            bool tedDovizDuz = Ted_DovizDuz.IsChecked == true;
                            int tedDovizVar = int.TryParse(Kod(Ted_DovizVar), out int tedDovizV) ? tedDovizV : 0;
                            bool tedKurGor = Ted_KurGor.IsChecked == true;
                            bool tedKurDuz = Ted_KurDuz.IsChecked == true;
                            bool tedProjeGor = Ted_ProjeGor.IsChecked == true;
                            bool tedProjeDuz = Ted_ProjeDuz.IsChecked == true;
                            string tedProjeVar = Kod(Ted_ProjeVar);
                            bool tedSormGor = Ted_SormGor.IsChecked == true;
                            bool tedSormDuz = Ted_SormDuz.IsChecked == true;
                            string tedSormVar = Kod(Ted_SormVar);
                            bool tedEvrTarGor = Ted_EvrakTarGor.IsChecked == true;
                            bool tedEvrTarDuz = Ted_EvrakTarDuz.IsChecked == true;
                            bool tedSevkTarGor = Ted_SevkTarGor.IsChecked == true;
                            bool tedSevkTarDuz = Ted_SevkTarDuz.IsChecked == true;
                            bool tedSaticiGor = Ted_SaticiGor.IsChecked == true;
                            bool tedSaticiDuz = Ted_SaticiDuz.IsChecked == true;
                            string tedSaticiVar = Kod(Ted_SaticiVar);
                            bool tedA1Gor = Ted_Acik1Gor.IsChecked == true;
                            bool tedA1Duz = Ted_Acik1Duz.IsChecked == true;
                            bool tedA2Gor = Ted_Acik2Gor.IsChecked == true;
                            bool tedA2Duz = Ted_Acik2Duz.IsChecked == true;
                            bool tedA3Gor = Ted_Acik3Gor.IsChecked == true;
                            bool tedA3Duz = Ted_Acik3Duz.IsChecked == true;
                            bool tedA4Gor = Ted_Acik4Gor.IsChecked == true;
                            bool tedA4Duz = Ted_Acik4Duz.IsChecked == true;
                            bool tedA5Gor = Ted_Acik5Gor.IsChecked == true;
                            bool tedA5Duz = Ted_Acik5Duz.IsChecked == true;
                            bool tedA6Gor = Ted_Acik6Gor.IsChecked == true;
                            bool tedA6Duz = Ted_Acik6Duz.IsChecked == true;
                            bool tedA7Gor = Ted_Acik7Gor.IsChecked == true;
                            bool tedA7Duz = Ted_Acik7Duz.IsChecked == true;
                            bool tedA8Gor = Ted_Acik8Gor.IsChecked == true;
                            bool tedA8Duz = Ted_Acik8Duz.IsChecked == true;
                            bool tedA9Gor = Ted_Acik9Gor.IsChecked == true;
                            bool tedA9Duz = Ted_Acik9Duz.IsChecked == true;
                            bool tedA10Gor = Ted_Acik10Gor.IsChecked == true;
                            bool tedA10Duz = Ted_Acik10Duz.IsChecked == true;
                            // The scopes are raw SelectedIndex values, as in collections.
                            int tedSilmeYetki = Ted_SilmeYetki.SelectedIndex;
                            int tedGuncelYetki = Ted_GuncelYetki.SelectedIndex;
                            int tedGorYetki = Ted_GorYetki.SelectedIndex;
                            // The key names match the collection object exactly, and only the
                            // values differ.
                            var tedDto = new
                            {
                                EvrakSeri = tedSeri,
                                Seri = tedSs,
                                Cari = tedCari,
                                CariKodBaslangic = tedCarKod,
                                CariGruplar = tedCarGruplar,
                                BelgeNoGorunsun = tedBelgeNoGor,
                                BelgeNoDuzenleyebilir = tedBelgeNoDuz,
                                BelgeNoVar = tedBelgeNoVar,
                                BelgeTarihiGorunsun = tedBelgeTarGor,
                                BelgeTarihiDuzenleyebilir = tedBelgeTarDuz,
                                OdemePlanGorunsun = tedOdemePlanGor,
                                OdemePlanDuzenleyebilir = tedOdemePlanDuz,
                                OdemePlanVar = tedOdemePlanVar,
                                DovizGorunsun = tedDovizGor,
                                DovizDuzenleyebilir = tedDovizDuz,
                                DovizVar = tedDovizVar,
                                KurGorunsun = tedKurGor,
                                KurDuzenleyebilir = tedKurDuz,
                                ProjeGorunsun = tedProjeGor,
                                ProjeDuzenleyebilir = tedProjeDuz,
                                ProjeVar = tedProjeVar,
                                SorumluMerkezGorunsun = tedSormGor,
                                SorumluMerkezDuzenleyebilir = tedSormDuz,
                                SorumluMerkezVar = tedSormVar,
                                EvrakTarihiGorunsun = tedEvrTarGor,
                                EvrakTarihiDuzenleyebilir = tedEvrTarDuz,
                                SevkTarihiGorunsun = tedSevkTarGor,
                                SevkTarihiDuzenleyebilir = tedSevkTarDuz,
                                SaticiGorunsun = tedSaticiGor,
                                SaticiDuzenleyebilir = tedSaticiDuz,
                                SaticiVar = tedSaticiVar,
                                Acik1Gorunsun = tedA1Gor,
                                Acik1Duzenleyebilir = tedA1Duz,
                                Acik2Gorunsun = tedA2Gor,
                                Acik2Duzenleyebilir = tedA2Duz,
                                Acik3Gorunsun = tedA3Gor,
                                Acik3Duzenleyebilir = tedA3Duz,
                                Acik4Gorunsun = tedA4Gor,
                                Acik4Duzenleyebilir = tedA4Duz,
                                Acik5Gorunsun = tedA5Gor,
                                Acik5Duzenleyebilir = tedA5Duz,
                                Acik6Gorunsun = tedA6Gor,
                                Acik6Duzenleyebilir = tedA6Duz,
                                Acik7Gorunsun = tedA7Gor,
                                Acik7Duzenleyebilir = tedA7Duz,
                                Acik8Gorunsun = tedA8Gor,
                                Acik8Duzenleyebilir = tedA8Duz,
                                Acik9Gorunsun = tedA9Gor,
                                Acik9Duzenleyebilir = tedA9Duz,
                                Acik10Gorunsun = tedA10Gor,
                                Acik10Duzenleyebilir = tedA10Duz,
                                SilebilirEvraklar = tedSilmeYetki,
                                GuncelleyebilirEvraklar = tedGuncelYetki,
                                GorebilecegiEvraklar = tedGorYetki
                            };

                            // Credit-card rights repeat the label, objectName and izingor layout.
                            var krediKartiYetkileri = new[]
                            {
                                new { etiket = "Görüntüleyebilir", objectName = "goruntuleme", izingor = Param_KK_Genel_Gor.IsChecked == true },
                                new { etiket = "Düzenleyebilir", objectName = "duzenleme", izingor = Param_KK_Genel_Duz.IsChecked == true },
                                new { etiket = "Yeni Kredi Kartı oluşturabilir", objectName = "olusturma", izingor = Param_KK_Genel_Ac.IsChecked == true }
                            };
                            // Only a checked own radio stores 1; otherwise 0.
                            int krediKartiGorus = Param_KK_Gorus_Kendi.IsChecked == true ? 1 : 0 ;
                            var krediKartiGorKodlar = Param_KK_Gorebilir_Kodlar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // The credit-card object uses the same Yetkiler, Gorus and Kodlar keys
                            // as the cash-box and bank objects.
                            var kkDto = new
                            {
                                Yetkiler = krediKartiYetkileri,
                                Gorus = krediKartiGorus,
                                Kodlar = krediKartiGorKodlar
                            };

                            string depoGirisSeri = DepoGiris_EvrakSeri.Text;
                            // Depot entry has a two-way mode with Standart as the alternative, so
                            // any state other than a checked automatic radio stores Standart.
                            string depoGirisSs = DepoGiris_Seri_Oto.IsChecked == true ? "Otomatik" : "Standart";
                            bool depoGirisBelgeNoGor = DepoGiris_BelgeNoGor.IsChecked == true;
                            bool depoGirisBelgeNoDuz = DepoGiris_BelgeNoDuz.IsChecked == true;
                            string depoGirisBelgeNoVar = DepoGiris_BelgeNoVar.Text;
                            bool depoGirisBelgeTarGor = DepoGiris_BelgeTarGor.IsChecked == true;
                            bool depoGirisBelgeTarDuz = DepoGiris_BelgeTarDuz.IsChecked == true;
                            bool depoGirisOdemePlanGor = DepoGiris_OdemePlanGor.IsChecked == true;
                            bool depoGirisOdemePlanDuz = DepoGiris_OdemePlanDuz.IsChecked == true;
                            // The payment plan code is parsed to int with a fallback of 0.
                            int depoGirisOdemePlanVar = int.TryParse(Kod(DepoGiris_OdemePlanVar), out int depoGirisOdemeV) ? depoGirisOdemeV : 0;
                            bool depoGirisDepoGor = DepoGiris_DepoGor.IsChecked == true;
                            bool depoGirisDepoDuz = DepoGiris_DepoDuz.IsChecked == true;
                            string depoGirisDepoVar = Kod(DepoGiris_DepoVar);
                            // The source code from Kod is stored without any visible or editable
                            // flags beside it.
                            string depoGirisKaynakVar = Kod(DepoGiris_KaynakVar);
                            bool depoGirisEvrTarGor = DepoGiris_EvrakTarGor.IsChecked == true;
                            bool depoGirisEvrTarDuz = DepoGiris_EvrakTarDuz.IsChecked == true;
                            // The three document scopes go through EvrakYetkiKod.
                            int depoGirisGorEvrak = EvrakYetkiKod(DepoGiris_GorEvrak);
                            int depoGirisGuncelYetki = EvrakYetkiKod(DepoGiris_GuncelYetki);
                            int depoGirisSilmeYetki = EvrakYetkiKod(DepoGiris_SilmeYetki);
                            bool depoGirisAsilTeslimGor = DepoGiris_AsilTeslimGor.IsChecked == true;
                            bool depoGirisAsilTeslimDuz = DepoGiris_AsilTeslimDuz.IsChecked == true;
                            bool depoGirisSevkTarGor = DepoGiris_SevkTarGor.IsChecked == true;
                            bool depoGirisSevkTarDuz = DepoGiris_SevkTarDuz.IsChecked == true;
                            // Keys are explicit, including the AsilTeslimAlan and SevkTarihi pairs
                            // specific to depot entry and exit.
                            var depoGirisDto = new
                            {
                                EvrakSeri = depoGirisSeri,
                                Seri = depoGirisSs,
                                BelgeNoGorunsun = depoGirisBelgeNoGor,
                                BelgeNoDuzenleyebilir = depoGirisBelgeNoDuz,
                                BelgeNoVar = depoGirisBelgeNoVar,
                                BelgeTarihiGorunsun = depoGirisBelgeTarGor,
                                BelgeTarihiDuzenleyebilir = depoGirisBelgeTarDuz,
                                OdemePlanGorunsun = depoGirisOdemePlanGor,
                                OdemePlanDuzenleyebilir = depoGirisOdemePlanDuz,
                                OdemePlanVar = depoGirisOdemePlanVar,
                                DepoGorunsun = depoGirisDepoGor,
                                DepoDuzenleyebilir = depoGirisDepoDuz,
                                DepoVar = depoGirisDepoVar,
                                KaynakVar = depoGirisKaynakVar,
                                EvrakTarihiGorunsun = depoGirisEvrTarGor,
                                EvrakTarihiDuzenleyebilir = depoGirisEvrTarDuz,
                                GorebilecegiEvraklar = depoGirisGorEvrak,
                                GuncelleyebilirEvraklar = depoGirisGuncelYetki,
                                SilebilirEvraklar = depoGirisSilmeYetki,
                                AsilTeslimAlanGorunsun = depoGirisAsilTeslimGor,
                                AsilTeslimAlanDuzenleyebilir = depoGirisAsilTeslimDuz,
                                SevkTarihiGorunsun = depoGirisSevkTarGor,
                                SevkTarihiDuzenleyebilir = depoGirisSevkTarDuz
                            };

                            string depoCikisSeri = DepoCikis_EvrakSeri.Text;
                            // Depot exit uses the same Otomatik-or-Standart rule as depot entry.
                            string depoCikisSs = DepoCikis_Seri_Oto.IsChecked == true ? "Otomatik" : "Standart";
                            bool depoCikisBelgeNoGor = DepoCikis_BelgeNoGor.IsChecked == true;
                            bool depoCikisBelgeNoDuz = DepoCikis_BelgeNoDuz.IsChecked == true;
                            string depoCikisBelgeNoVar = DepoCikis_BelgeNoVar.Text;
                            bool depoCikisBelgeTarGor = DepoCikis_BelgeTarGor.IsChecked == true;
                            bool depoCikisBelgeTarDuz = DepoCikis_BelgeTarDuz.IsChecked == true;
                            bool depoCikisOdemePlanGor = DepoCikis_OdemePlanGor.IsChecked == true;
                            bool depoCikisOdemePlanDuz = DepoCikis_OdemePlanDuz.IsChecked == true;
                            // The payment plan code is parsed to int with a fallback of 0, as for
                            // depot entry.
                            int depoCikisOdemePlanVar = int.TryParse(Kod(DepoCikis_OdemePlanVar), out int depoCikisOdemeV) ? depoCikisOdemeV : 0;
                            bool depoCikisDepoGor = DepoCikis_DepoGor.IsChecked == true;
                            bool depoCikisDepoDuz = DepoCikis_DepoDuz.IsChecked == true;
                            string depoCikisDepoVar = Kod(DepoCikis_DepoVar);
                            string depoCikisKaynakVar = Kod(DepoCikis_KaynakVar);
                            string depoCikisHedefVar = Kod(DepoCikis_DepoVar);
                            bool depoCikisEvrTarGor = DepoCikis_EvrakTarGor.IsChecked == true;
                            bool depoCikisEvrTarDuz = DepoCikis_EvrakTarDuz.IsChecked == true;
                            int depoCikisGorEvrak = EvrakYetkiKod(DepoCikis_GorEvrak);
                            int depoCikisGuncelYetki = EvrakYetkiKod(DepoCikis_GuncelYetki);
                            int depoCikisSilmeYetki = EvrakYetkiKod(DepoCikis_SilmeYetki);
                            bool depoCikisAsilTeslimGor = DepoCikis_AsilTeslimGor.IsChecked == true;
                            bool depoCikisAsilTeslimDuz = DepoCikis_AsilTeslimDuz.IsChecked == true;
                            bool depoCikisSevkTarGor = DepoCikis_SevkTarGor.IsChecked == true;
                            bool depoCikisSevkTarDuz = DepoCikis_SevkTarDuz.IsChecked == true;
                            // Keys are explicit and follow the depot entry layout.
                            var depoCikisDto = new
                            {
                                EvrakSeri = depoCikisSeri,
                                Seri = depoCikisSs,
                                BelgeNoGorunsun = depoCikisBelgeNoGor,
                                BelgeNoDuzenleyebilir = depoCikisBelgeNoDuz,
                                BelgeNoVar = depoCikisBelgeNoVar,
                                BelgeTarihiGorunsun = depoCikisBelgeTarGor,
                                BelgeTarihiDuzenleyebilir = depoCikisBelgeTarDuz,
                                OdemePlanGorunsun = depoCikisOdemePlanGor,
                                OdemePlanDuzenleyebilir = depoCikisOdemePlanDuz,
                                OdemePlanVar = depoCikisOdemePlanVar,
                                DepoGorunsun = depoCikisDepoGor,
                                DepoDuzenleyebilir = depoCikisDepoDuz,
                                DepoVar = depoCikisDepoVar,
                                KaynakVar = depoCikisKaynakVar,
                                HedefVar = depoCikisHedefVar,
                                EvrakTarihiGorunsun = depoCikisEvrTarGor,
                                EvrakTarihiDuzenleyebilir = depoCikisEvrTarDuz,
                                GorebilecegiEvraklar = depoCikisGorEvrak,
                                GuncelleyebilirEvraklar = depoCikisGuncelYetki,
                                SilebilirEvraklar = depoCikisSilmeYetki,
                                AsilTeslimAlanGorunsun = depoCikisAsilTeslimGor,
                                AsilTeslimAlanDuzenleyebilir = depoCikisAsilTeslimDuz,
                                SevkTarihiGorunsun = depoCikisSevkTarGor,
                                SevkTarihiDuzenleyebilir = depoCikisSevkTarDuz
                            };

                            // The viewable depots are saved as an untrimmed comma-split list under
                            // Depolar.
                            var depoGorebilecegiDepolar = Param_GorebilecegiDepolar.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var depolarDto = new { Depolar = depoGorebilecegiDepolar };
                            // The viewable codes are saved under Kodlar in their own top-level
                            // section.
                            var sorMerkGorKodlar = Param_GorebilecegiSorMerk_Depo.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var sorMerkDto = new { Kodlar = sorMerkGorKodlar };

                            // Dashboard görünüm yetkileri (PnlDashViewPermissions içindeki CheckBox'lar)
                            object[] dashViewGroupsForJson = BuildDashYetkiJsonDizi(PnlDashViewPermissions, DashGorunumGruplari);

                            // Mobil dashboard yetkileri — ayrı CheckBox paneli (PnlMobilDashPermissions)
                            object[] mobilDashGroupsForJson = BuildDashYetkiJsonDizi(PnlMobilDashPermissions, MobilV2DashGruplari);

                            // Dashboard raporlama ayarlari
                            bool dashSatIade = Dash_SatisIadeDahil.IsChecked == true;
                            // Each dashboard reporting flag is true only when its box is checked.
                            bool dashSatKdv = Dash_SatisKdvDahil.IsChecked == true;
                            bool dashAlisIade = Dash_AlisIadeDahil.IsChecked == true;
                            bool dashAlisKdv = Dash_AlisKdvDahil.IsChecked == true;
                            bool dashAlisMas = Dash_AlisMasrafDahil.IsChecked == true;
                            bool dashKurus2 = Dash_KurusGoster.IsChecked == true;
                            bool dashKurErisim = Dash_KurErisimi.IsChecked == true;
                            bool dashKdvTev = Dash_KdvTevkifatDahil.IsChecked == true;
                            bool dashEkran = Dash_EkranKoruyucu.IsChecked == true;
                            // The digit counts fall back to 2 when the text is not a whole number,
                            // so an empty box stores 2 rather than 0.
                            int dashBasamak = int.TryParse(Dash_BasamakSayisi.Text, out int pDb) ? pDb : 2;
                            int dashEvrakBas = int.TryParse(Dash_EvrakBasamak.Text, out int pDe) ? pDe : 2;
                            int dashAltBas = int.TryParse(Dash_AltToplamBasamak.Text, out int pDa) ? pDa : 2;
                            bool dashMusSoz = Dash_MusteriSozlesme.IsChecked == true;
                            // The screen-saver value falls back to 900 when its text does not
                            // parse.
                            int dashEkSn = int.TryParse(Dash_EkranKoruyucuSn.Text, out int pEk) ? pEk : 900;

                            // The two view-permission arrays from BuildDashYetkiJsonDizi are
                            // embedded as they are, and the series texts are read straight from
                            // their boxes while the object is built.
                            var dashDto = new
                            {
                                DashGorunum = dashViewGroupsForJson,
                                MobilDash = mobilDashGroupsForJson,
                                SatisIadeDahil = dashSatIade,
                                SatisKdvDahil = dashSatKdv,
                                AlisIadeDahil = dashAlisIade,
                                AlisKdvDahil = dashAlisKdv,
                                AlisMasrafDahil = dashAlisMas,
                                KurusGoster = dashKurus2,
                                KurErisimi = dashKurErisim,
                                KdvTevkifatDahil = dashKdvTev,
                                EkranKoruyucu = dashEkran,
                                BasamakSayisi = dashBasamak,
                                EvrakBasamak = dashEvrakBas,
                                AltToplamBasamak = dashAltBas,
                                MusteriSozlesme = dashMusSoz,
                                EkranKoruyucuSn = dashEkSn,
                                EfaturaSeri = Dash_EfaturaSeri.Text,
                                EarsivSeri = Dash_EarsivSeri.Text,
                                EirsaliyeSeri = Dash_EirsaliyeSeri.Text,
                                EsmmSeri = Dash_EsmmSeri.Text,
                                EmustahsilSeri = Dash_EmustahsilSeri.Text
                            };

                            // Each section becomes one top-level key of the stored JSON under the
                            // name given here. For example, the quote object is written as
                            // "Teklif":{...}. Renaming a key here moves that section to a new key
                            // in every newly saved document.
                            var sDtoWrapper = new
                            {
                                Teklif = sDto,
                                AlinanTeklif = aDto,
                                Siparis = sipDto,
                                VerilenSiparis = verSipDto,
                                Fatura = fatDto,
                                AlisFatura = alisFatDto,
                                Irsaliye = isDto,
                                AlisIrsaliye = alisIrsDto,
                                SatinAlmaTalep = satDto,
                                MB = stpDto,
                                HesapAcilis = sthDto,
                                StokVirman = stvDto,
                                GenelVirman = gvDto,
                                EFatura = eFaturaDto,
                                EArsiv = eArsivDto,
                                EIrsaliye = eIrsaliyeDto,
                                DepoNakliye = depoNakliyeYetkileri,
                                Gts = gtsDto,
                                Demirbas = acDto,
                                AdayCari = acyDto,
                                Cari = caraDto,
                                Gorunurluk = gorunturuDto,
                                EMod = eMod,
                                Stok = taaDto,
                                Gorev = gorevDto,
                                Firsat = firsatDto,
                                Aktivite = aktiviteDto,
                                TeknikServis = tsDto,
                                Ziyaret = ziyaretDto,
                                Hizmet = hizDto,
                                Masraf = masDto,
                                Kasa = kasaDto,
                                Banka = bankaDto,
                                DepoSevk = depoSevkDto,
                                DepoSiparis = depoSipDto,
                                Tahsilat = tahDto,
                                Tediye = tedDto,
                                KrediKarti = kkDto,
                                DepoGiris = depoGirisDto,
                                DepoCikis = depoCikisDto,
                                GorebilecegiDepolar = depolarDto,
                                GorebilecegiSorumlulukMerkezleri = sorMerkDto,
                                Dashboard = dashDto
                            };
                            string jsonPerms = JsonSerializer.Serialize(sDtoWrapper);

                            // jsonPerms is replaced only after DeepMergeJson returns. An exception
                            // while reading, parsing or merging therefore leaves the freshly
                            // serialized, unmerged document in place for the upsert.
                            try
                            {
                                // null here means there is nothing to merge with.
                                string? existingJson = null;
                                // The read runs inside the same transaction, so it sees this
                                // user's current row. For a user inserted above it finds nothing.
                                using (SqlCommand cmdGetP = new SqlCommand("SELECT veri FROM CALDEVAN_yetkiler WHERE kullanici_id = @uid", conn, trans))
                                {
                                    cmdGetP.Parameters.AddWithValue("@uid", userId);
                                    object? dtP = await cmdGetP.ExecuteScalarAsync();
                                    // A missing row and a NULL veri both leave existingJson null,
                                    // which skips the merge.
                                    if (dtP != null && dtP != DBNull.Value)
                                    {
                                        existingJson = dtP.ToString();
                                    }
                                }

                                // Whitespace-only stored text is treated like no stored document.
                                if (!string.IsNullOrWhiteSpace(existingJson))
                                {
                                    // The as casts give null when either text parses to an array
                                    // or a scalar, which skips the merge.
                                    var existingNode = JsonNode.Parse(existingJson) as JsonObject;
                                    var newNode = JsonNode.Parse(jsonPerms) as JsonObject;
                                    if (existingNode != null && newNode != null)
                                    {
                                        // DeepMergeJson is given the stored object first and the
                                        // new one second. The stored object is the one serialized
                                        // afterwards.
                                        DeepMergeJson(existingNode, newNode);
                                        // The merged stored object, not newNode, becomes the text
                                        // written back.
                                        jsonPerms = existingNode.ToJsonString();
                                    }
                                }
                            }
                            catch (Exception) { /* Hata durumunda yeni json'u kaydet */ }

                            // IF EXISTS chooses between updating and inserting the user's
                            // permission row. The update branch sets updated_at, and the insert
                            // branch does not set it.
                            string sqlYetki = @"
                                 IF EXISTS (SELECT 1 FROM CALDEVAN_yetkiler WHERE kullanici_id = @uid)
                                     UPDATE CALDEVAN_yetkiler SET veri = @json, updated_at = GETDATE() WHERE kullanici_id = @uid
                                 ELSE
                                     INSERT INTO CALDEVAN_yetkiler (kullanici_id, veri) VALUES (@uid, @json)";
                            using (SqlCommand cmdYetki = new SqlCommand(sqlYetki, conn, trans))
                            {
                                cmdYetki.Parameters.AddWithValue("@uid", userId);
                                // The JSON is bound as a string through AddWithValue, with its
                                // length taken from the text.
                                cmdYetki.Parameters.AddWithValue("@json", jsonPerms);
                                await cmdYetki.ExecuteNonQueryAsync();
                            }
                            // Commit comes after all four writes (user row, menu rights,
                            // parameters and permission JSON), so the success message appears only
                            // once all of them are saved.
                            trans.Commit();
                            MessageBox.Show("Ayarlar MSSQL üzerine başarıyla kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);

                            // Refresh Grid, focus back to saved user
                            await LoadUsersAsync();
                            // The saved user is found by id in the freshly loaded list. If
                            // ItemsSource is not a List<UserItem> or the id is absent, nothing is
                            // selected.
                            var savedUser = (LstUsers.ItemsSource as List<UserItem>)?.FirstOrDefault(u => u.id == userId);
                            if (savedUser != null)
                                LstUsers.SelectedItem = savedUser;
                        }
                        catch (Exception exT)
                        {
                            // Rollback undoes the user row, menu rights, parameters and permission
                            // JSON together, so a failed save leaves none of them half-written.
                            trans.Rollback();
                            // Rethrowing hands the failure to the outer catch, which shows it to
                            // the user.
                            throw exT;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message text is shown. A failing restricted-user count, a
                // failure inside the transaction and a failing reload all end here.
                MessageBox.Show("Hata (MSSQL Kayıt): " + ex.Message);
            }
        }
    }
}
