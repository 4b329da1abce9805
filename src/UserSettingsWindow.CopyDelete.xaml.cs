/*
 * Copies the selected user's menu permissions and parameters onto another user picked in a dialog
 * built in code. It also deletes a user together with their settings, and sets a checkbox from
 * flags in a JSON object. Both database actions run all their writes in one SQL Server
 * transaction, roll back and rethrow on any error, and leave the outer handler to show the
 * message. During a copy, the target's favourite menu keys are read before its permission rows are
 * deleted and written back after the new rows are inserted. Copied permissions come from the
 * checkboxes on screen, not from the source user's stored rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace alvatix
{
    public partial class UserSettingsWindow : Window
    {
        /// <summary>
        /// Needs a selected source user. It loads every other user as an anonymous object so that
        /// the ListBox can show the tamad property through DisplayMemberPath, and so that the
        /// chosen item's id can be read back through dynamic.
        /// </summary>
        private async void BtnCopySettings_Click(object sender, RoutedEventArgs e)
        {
            if (!_selectedUserId.HasValue)
            {
                MessageBox.Show("Lütfen önce kopyalanacak ayarlara sahip bir kullanıcı seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string connStr = GetConnectionString();
                // An empty connection string ends the handler with no message.
                if (string.IsNullOrEmpty(connStr)) return;

                var targetUsers = new List<dynamic>();
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    // The source user is excluded, so a user cannot copy onto itself. A null name
                    // or e-mail is stored as an empty string, so the list never shows a null.
                    string sqlUsers = "SELECT id, tamad, eposta FROM CALDEVAN_kullanicilar WHERE id != @sid ORDER BY tamad";
                    using (var cmd = new SqlCommand(sqlUsers, conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", _selectedUserId.Value);
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            targetUsers.Add(new
                            {
                                id = reader.GetInt32(0),
                                tamad = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                eposta = reader.IsDBNull(2) ? "" : reader.GetString(2)
                            });
                        }
                    }
                }

                if (targetUsers.Count == 0)
                {
                    MessageBox.Show("Kopyalanacak başka kullanıcı bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                Window selectWindow = new Window { Title = "Hedef Kullanıcı Seçin", Width = 400, Height = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
                StackPanel panel = new StackPanel { Margin = new Thickness(15) };
                panel.Children.Add(new TextBlock { Text = "Ayarları hangi kullanıcıya kopyalamak istiyorsunuz?", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

                ListBox lstTargets = new ListBox { ItemsSource = targetUsers, DisplayMemberPath = "tamad", Height = 150 };
                panel.Children.Add(lstTargets);

                StackPanel btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
                Button btnConfirm = new Button { Content = "Kopyala", Width = 80, Margin = new Thickness(0, 0, 10, 0) };
                Button btnCancel = new Button { Content = "İptal", Width = 80 };

                btnConfirm.Click += (s, ev) => { selectWindow.DialogResult = true; selectWindow.Close(); };
                btnCancel.Click += (s, ev) => { selectWindow.DialogResult = false; selectWindow.Close(); };

                btnPanel.Children.Add(btnConfirm);
                btnPanel.Children.Add(btnCancel);
                panel.Children.Add(btnPanel);
                selectWindow.Content = panel;

                // If the dialog is confirmed with no row selected, nothing is copied and no
                // message appears.
                if (selectWindow.ShowDialog() == true && lstTargets.SelectedItem != null)
                {
                    dynamic targetUser = lstTargets.SelectedItem;
                    int targetUserId = targetUser.id;

                    // A second connection carries the write transaction, because the first one was
                    // disposed once the user list was read.
                    using var conn = new SqlConnection(connStr);
                    await conn.OpenAsync();
                    using var trans = conn.BeginTransaction();

                    try
                    {
                        // Hedef kullanıcının menü favorilerini korumak için önce yedeğe alıyoruz
                        List<string> favKeysKopya = await MenuFavorileriniOkuAsync(conn, trans, targetUserId);

                        // Hedef kullanıcının eski yetkilerini temizle
                        string delMenuSql = "DELETE FROM CALDEVAN_menu_yetkileri WHERE kullanici_id = @uid";
                        using (var cmd = new SqlCommand(delMenuSql, conn, trans)) { cmd.Parameters.AddWithValue("@uid", targetUserId); await cmd.ExecuteNonQueryAsync(); }

                        // Şu anki (seçili) kullanıcının menü yetkilerini hedef kullanıcıya ekle
                        // Every tracked box, also those in collapsed groups. _menuCheckBoxes is in
                        // pre-order, so a root's box comes before its subtree; a restricted target
                        // gets only the subtrees of licensed roots.
                        bool hedefKisitli;
                        // ISNULL makes a null kisitli count as unrestricted, and the ?? false
                        // covers a target row that no longer exists, which makes ExecuteScalar
                        // return null.
                        using (var cmd = new SqlCommand("SELECT ISNULL(kisitli,0) FROM CALDEVAN_kullanicilar WHERE id = @uid", conn, trans)) { cmd.Parameters.AddWithValue("@uid", targetUserId); hedefKisitli = Convert.ToBoolean(await cmd.ExecuteScalarAsync() ?? false); }
                        // Maps each root's checkbox to its menu name, skipping roots with no
                        // checkbox. Two roots that return the same checkbox would make
                        // ToDictionary throw.
                        var kokler = _rootMenuControls.Select(r => (Cb: GetRootCheckBox(r.El), r.MenuName)).Where(k => k.Cb != null).ToDictionary(k => k.Cb!, k => k.MenuName);
                        var checkBoxes = new List<string>();
                        // The licence state carries forward. It is set again at each root box and
                        // then applies to every following box until the next root. Boxes before
                        // the first root count as licensed.
                        bool lisansli = true;
                        foreach (var cb in _menuCheckBoxes)
                        {
                            // For example, with a restricted target where root A is licensed and
                            // root B is not, checked boxes under A are copied and everything from
                            // B's box up to the next root is skipped. For an unrestricted target
                            // every checked box is copied.
                            if (kokler.TryGetValue(cb, out var kokAdi)) lisansli = !hedefKisitli || LisansliKokMu(kokAdi);
                            // Only a fully checked box is copied; an indeterminate (null) state is
                            // skipped. The box's Tag text becomes the menu_key.
                            if (lisansli && cb.IsChecked == true && cb.Tag != null) checkBoxes.Add(cb.Tag.ToString()!);
                        }
                        foreach (var key in checkBoxes)
                        {
                            string insSql = "INSERT INTO CALDEVAN_menu_yetkileri (kullanici_id, menu_key, aktif) VALUES (@uid, @key, 1)";
                            using (var cmd = new SqlCommand(insSql, conn, trans)) { cmd.Parameters.AddWithValue("@uid", targetUserId); cmd.Parameters.AddWithValue("@key", key); await cmd.ExecuteNonQueryAsync(); }
                        }
                        // Favourites are set again only on keys that were just inserted. A saved
                        // favourite whose key the source does not grant matches no row in the
                        // UPDATE and is dropped.
                        await MenuFavorileriniGeriYazAsync(conn, trans, targetUserId, favKeysKopya);

                        // Hedef kullanıcının eski parametrelerini temizle
                        string delParSql = "DELETE FROM CALDEVAN_parametreler WHERE user_id = @uid";
                        // The target's parameters are replaced as a whole, not merged, so a key
                        // the source lacks disappears from the target.
                        using (var cmd = new SqlCommand(delParSql, conn, trans)) { cmd.Parameters.AddWithValue("@uid", targetUserId); await cmd.ExecuteNonQueryAsync(); }

                        // Şu anki (seçili) kullanıcının parametrelerini hedef kullanıcıya ekle
                        var currentParams = GetCurrentParams();
                        // Each key and value pair becomes one row for the target.
                        foreach (var item in currentParams)
                        {
                            string insSql = "INSERT INTO CALDEVAN_parametreler (user_id, param_key, param_value) VALUES (@uid, @key, @val)";
                            using (var cmd = new SqlCommand(insSql, conn, trans))
                            {
                                cmd.Parameters.AddWithValue("@uid", targetUserId);
                                cmd.Parameters.AddWithValue("@key", item.Key);
                                cmd.Parameters.AddWithValue("@val", item.Value);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // Commits only after the permissions, favourites and parameters have all
                        // been written, so the success message is reached only after a full copy.
                        trans.Commit();
                        MessageBox.Show($"Ayarlar '{targetUser.tamad}' kullanıcısına başarıyla kopyalandı.", "Başarılı");
                    }
                    catch (Exception)
                    {
                        // Undoes every delete and insert of this copy, then rethrows so the outer
                        // catch shows the error under the copy prefix.
                        trans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Hata (MSSQL Kopyalama): " + ex.Message); }
        }

        /// <summary>
        /// Returns the user's menu keys flagged as favourites, read inside the caller's transaction
        /// so that they are captured before the caller deletes the rows. It returns an empty list
        /// when the favoriler column is missing (checked with COL_LENGTH) or when any error is
        /// swallowed.
        /// </summary>
        private static async Task<List<string>> MenuFavorileriniOkuAsync(SqlConnection conn, SqlTransaction trans, int userId)
        {
            var liste = new List<string>();
            try
            {
                using var chk = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('CALDEVAN_menu_yetkileri','favoriler') IS NULL THEN 0 ELSE 1 END", conn, trans);
                if (Convert.ToInt32(await chk.ExecuteScalarAsync() ?? 0) != 1)
                    return liste;

                using var cmd = new SqlCommand(
                    "SELECT menu_key FROM CALDEVAN_menu_yetkileri WHERE kullanici_id = @uid AND favoriler = 1", conn, trans);
                cmd.Parameters.AddWithValue("@uid", userId);
                using var rd = await cmd.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                    if (!rd.IsDBNull(0)) liste.Add(rd.GetString(0));
            }
            catch { }
            return liste;
        }

        /// <summary>
        /// Does nothing for a null or empty list. Because exceptions are swallowed here, a failed
        /// favourite update does not reach the caller's catch, and the copy can still commit.
        /// </summary>
        private static async Task MenuFavorileriniGeriYazAsync(SqlConnection conn, SqlTransaction trans, int userId, List<string> favKeys)
        {
            if (favKeys == null || favKeys.Count == 0) return;
            try
            {
                foreach (var k in favKeys)
                {
                    using var cmd = new SqlCommand(
                        "UPDATE CALDEVAN_menu_yetkileri SET favoriler = 1 WHERE kullanici_id = @uid AND menu_key = @key",
                        conn, trans);
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@key", k);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the selected user after a Yes in the confirmation. The parameter rows and menu
        /// permission rows go before the user row, all in one transaction, so a failure at any step
        /// leaves all three tables unchanged.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!_selectedUserId.HasValue) return;
            if (MessageBox.Show("Bu kullanıcıyı kalıcı olarak silmek istediğinize emin misiniz?", "Onay", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    string connStr = GetConnectionString();
                    if (string.IsNullOrEmpty(connStr)) return;
                    using (var conn = new SqlConnection(connStr))
                    {
                        await conn.OpenAsync();
                        using var trans = conn.BeginTransaction();

                        try
                        {
                            int userId = _selectedUserId.Value;
                            string delParamsSql = "DELETE FROM CALDEVAN_parametreler WHERE user_id = @uid";
                            using (var cmd = new SqlCommand(delParamsSql, conn, trans)) { cmd.Parameters.AddWithValue("@uid", userId); await cmd.ExecuteNonQueryAsync(); }
                            string delMenuSql = "DELETE FROM CALDEVAN_menu_yetkileri WHERE kullanici_id = @uid";
                            using (var cmd = new SqlCommand(delMenuSql, conn, trans)) { cmd.Parameters.AddWithValue("@uid", userId); await cmd.ExecuteNonQueryAsync(); }
                            string sql = "DELETE FROM CALDEVAN_kullanicilar WHERE id = @id";
                            using (var cmd = new SqlCommand(sql, conn, trans)) { cmd.Parameters.AddWithValue("@id", userId); await cmd.ExecuteNonQueryAsync(); }

                            trans.Commit();

                            MessageBox.Show("Kullanıcı ve tüm ayarları silindi.", "Başarılı");
                            // Reloads the list after the commit, then clears the selection and
                            // disables the details panel, so that no edits can target the deleted
                            // id.
                            await LoadUsersAsync();
                            _selectedUserId = null;
                            PnlDetails.IsEnabled = false;
                        }
                        catch (Exception)
                        {
                            // Rolls back every delete in this transaction, then rethrows so the
                            // outer catch shows it as a delete error.
                            trans.Rollback();
                            throw;
                        }
                    }
                }
                catch (Exception ex) { MessageBox.Show("Silme hatası (MSSQL): " + ex.Message); }
            }
        }

        /// <summary>
        /// Sets the checkbox for description number no. A boolean aciklama{no}Duzenle value wins.
        /// Failing that, a boolean aciklama{no}Gor value is used. Otherwise the box is left
        /// unchanged. For example, with no = 2 and {"aciklama2Duzenle":false,"aciklama2Gor":true},
        /// the box ends unchecked. Non-boolean values, such as the string "true", are ignored, and
        /// kaynak must be a JSON object for TryGetProperty to work.
        /// </summary>
        private static void SipAciklamaYukle(JsonElement kaynak, int no, CheckBox kutu)
        {
            if (kutu == null) return;
            if (kaynak.TryGetProperty($"aciklama{no}Duzenle", out JsonElement d) && d.ValueKind == JsonValueKind.True)
            {
                kutu.IsChecked = true;
                return;
            }
            if (kaynak.TryGetProperty($"aciklama{no}Duzenle", out JsonElement d2) && d2.ValueKind == JsonValueKind.False)
            {
                kutu.IsChecked = false;
                return;
            }
            if (kaynak.TryGetProperty($"aciklama{no}Gor", out JsonElement g) &&
                (g.ValueKind == JsonValueKind.True || g.ValueKind == JsonValueKind.False))
            {
                kutu.IsChecked = g.GetBoolean();
            }
        }
    }
}
