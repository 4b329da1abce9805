/*
 * Saves cargo carrier integration settings and builds the editable CRM definition list for this
 * settings window. The save handler reads the carrier and credentials from the form and validates
 * them. If the password box is empty, it checks that a password is already stored, then calls
 * CargoService and reads status and message from the result by reflection. The CRM loader makes
 * sure the selected definition table exists, reads its rows, and rebuilds the card's panel with
 * one row per record. Each row has update, delete and default handlers bound to that row's id.
 * Both methods return silently when no connection string is available and report exceptions in a
 * message box.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;

namespace alvatix
{
    public partial class CompanySettingsWindow
    {
        /// <summary>
        /// The carrier key comes from the selected ComboBoxItem's Tag, not its displayed text.
        /// </summary>
        private async void BtnKargoKaydet_Click(object sender, RoutedEventArgs e)
        {
            // A missing combo, no selection or a non-string Tag each yield "", which the next
            // check rejects.
            var firma = (_cmbKargoFirma?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";
            if (string.IsNullOrEmpty(firma))
            {
                System.Windows.MessageBox.Show("Kargo firması seçilmedi.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // IsChecked is nullable, so only an explicit true counts as active; indeterminate or a
            // missing checkbox means inactive.
            bool aktif = _chkKargoAktif?.IsChecked == true;
            string user = _txtKargoKullanici?.Text?.Trim() ?? "";
            string pass = _txtKargoSifre?.Password ?? "";

            // A username is required only when enabling, so an inactive integration can be saved
            // with empty credentials.
            if (aktif && user == "")
            {
                System.Windows.MessageBox.Show("Entegrasyonu aktif etmek için kullanıcı adı zorunludur.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string cs = GetConnectionString();
                // An empty connection string ends the save without any message to the user.
                if (string.IsNullOrEmpty(cs)) return;
                var svc = new CargoService(cs);

                // Şifre girilmemişse daha önce kaydedilmiş bir şifre olmalı
                if (aktif && string.IsNullOrEmpty(pass))
                {
                    // The stored settings are read as a dictionary, and both a missing "pass" key
                    // and an empty value block the save.
                    var existing = await svc.GetCargoIntegrationSettingsAsync(firma);
                    if (!existing.TryGetValue("pass", out var ep) || string.IsNullOrEmpty(ep))
                    {
                        System.Windows.MessageBox.Show("Bu entegrasyon için henüz şifre kaydedilmemiş. İlk kayıtta şifre zorunludur.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // An empty password box is passed as null rather than "". Because of the check
                // above, an active save only sends null when a password is already stored.
                var result = await svc.SaveCargoIntegrationSettingsAsync(
                    firma, aktif, user, string.IsNullOrEmpty(pass) ? null : pass,
                    _chkKargoTest?.IsChecked == true,
                    _txtKargoSenderAddress?.Text?.Trim() ?? "",
                    _txtKargoXdock?.Text?.Trim() ?? "",
                    _txtKargoMusteriKodu?.Text?.Trim() ?? "",
                    _txtKargoGondericiUnvan?.Text?.Trim() ?? "",
                    _txtKargoGondericiAdres?.Text?.Trim() ?? "",
                    _txtKargoGondericiIl?.Text?.Trim() ?? "",
                    _txtKargoGondericiIlce?.Text?.Trim() ?? "");
                object r = result;
                // Reflection lets any result object with status and message properties work here.
                // A missing status property or a null result is treated as "error".
                string status = r?.GetType().GetProperty("status")?.GetValue(r)?.ToString() ?? "error";
                string message = r?.GetType().GetProperty("message")?.GetValue(r)?.ToString() ?? "";

                if (status == "success")
                {
                    // The box is cleared only on success. Later saves with an empty box then rely
                    // on the stored password.
                    if (_txtKargoSifre != null) _txtKargoSifre.Password = "";
                    // The list is reloaded before the message box opens, so it already shows the
                    // saved state.
                    await LoadKargoEntegrasyonlariAsync();
                    System.Windows.MessageBox.Show(message, "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Kargo ayarı kaydedilemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The tuple from SeciliListe gives the table name, the list label used in the empty-state
        /// hint, and whether the table has a default column.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCrmTanimListAsync(CrmTanimKarti kart)
        {
            if (kart == null || kart.ListPanel == null) return;
            var (tablo, liste, varsayilan) = kart.SeciliListe();

            try
            {
                string cs = GetConnectionString();
                if (string.IsNullOrEmpty(cs)) return;

                var kayitlar = new List<(int id, string ad, string renk, bool varsayilan)>();
                using (var conn = new SqlConnection(cs))
                {
                    await conn.OpenAsync();
                    // The table is ensured before the SELECT, so a first load does not fail on a
                    // missing table. The varsayilan flag keeps the table's columns in step with
                    // the query below.
                    await EnsureCrmTanimTablosuAsync(conn, tablo, varsayilan);
                    // The table name is inserted as text because SQL identifiers cannot be
                    // parameters. The varsayilan column is selected only when the flag is set.
                    string select = varsayilan
                        ? $"SELECT id, ad, renk, varsayilan FROM {tablo} ORDER BY id ASC"
                        : $"SELECT id, ad, renk FROM {tablo} ORDER BY id ASC";
                    using (var cmd = new SqlCommand(select, conn))
                    using (var dr = await cmd.ExecuteReaderAsync())
                    {
                        // A row's default flag is true only for a non-null bool true. DBNull or
                        // any other value reads as false.
                        while (await dr.ReadAsync())
                            kayitlar.Add((
                                Convert.ToInt32(dr["id"]),
                                dr["ad"]?.ToString() ?? "",
                                dr["renk"]?.ToString() ?? "",
                                varsayilan && dr["varsayilan"] is bool b && b));
                    }
                }

                // The panel is cleared only after the query succeeds, so a failed load leaves the
                // previous rows visible.
                kart.ListPanel.Children.Clear();

                var gri = Hex("#8892A4");
                var fg = Hex("#E2E8F0");
                // FindResource throws if the style is missing, and the catch below reports that.
                Style style = (Style)FindResource("DarkTb");

                if (kayitlar.Count == 0)
                {
                    kart.ListPanel.Children.Add(new TextBlock
                    {
                        Text = $"Henüz kayıt yok — {kart.Grup} formundaki '{liste}' listesinin dolması için buradan ekleyin.",
                        Foreground = gri,
                        FontSize = 12,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                    return;
                }

                foreach (var d in kayitlar)
                {
                    // The five columns hold the color picker, a stretching name box, the optional
                    // default radio, update and delete. Without a default column, column 2 stays
                    // empty and its Auto width collapses.
                    var satir = new Grid();
                    satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // The id is copied to a per-iteration local that the button and radio handlers
                    // capture.
                    int id = d.id;
                    satir.Margin = new Thickness(0, 4, 0, 4);

                    var renkSecim = CrmRenkSeciciOlustur(d.renk);
                    renkSecim.Kok.Margin = new Thickness(0, 0, 8, 0);
                    satir.Children.Add(renkSecim.Kok);

                    var adTb = new TextBox { Text = d.ad, Height = 32, Style = style };
                    Grid.SetColumn(adTb, 1);
                    satir.Children.Add(adTb);

                    if (varsayilan)
                    {
                        // The GroupName is per table, so checking one row's radio unchecks the
                        // others in this list.
                        var rb = new RadioButton
                        {
                            GroupName = "crmTanimVarsayilan_" + tablo,
                            Content = "Varsayılan",
                            Foreground = fg,
                            FontSize = 12,
                            Margin = new Thickness(10, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            IsChecked = d.varsayilan
                        };
                        // IsChecked is set in the initializer before this handler is attached, so
                        // the loaded default does not trigger an update.
                        rb.Checked += async (_, __) => await CrmTanimVarsayilanYapAsync(tablo, id);
                        Grid.SetColumn(rb, 2);
                        satir.Children.Add(rb);
                    }

                    var btnSave = new Button
                    {
                        Content = "Güncelle",
                        Height = 32,
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtn")
                    };
                    // The handler reads the name box and color picker at click time, so edits made
                    // after loading are sent.
                    btnSave.Click += async (_, __) => await CrmTanimGuncelleAsync(kart, tablo, id, adTb, renkSecim);
                    Grid.SetColumn(btnSave, 3);
                    satir.Children.Add(btnSave);

                    var btnDel = new Button
                    {
                        Content = "Sil",
                        Height = 32,
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtnDanger")
                    };
                    // d.ad is the name as loaded, not any unsaved edit in the text box.
                    btnDel.Click += async (_, __) => await CrmTanimSilAsync(kart, tablo, id, d.ad);
                    Grid.SetColumn(btnDel, 4);
                    satir.Children.Add(btnDel);

                    kart.ListPanel.Children.Add(satir);
                }
            }
            catch (Exception ex)
            {
                // Errors from opening, ensuring the table, reading or building rows all end here,
                // and a partly built panel may remain.
                System.Windows.MessageBox.Show($"CRM tanım listesi yüklenemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
