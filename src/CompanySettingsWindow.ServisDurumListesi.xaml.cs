/*
 * Fills the service-status panel of the company settings window from the CALDEVAN_is_durumlari
 * table. It first checks that the table exists, then reads every row, ordered by sira and then id,
 * into a list, and only then rebuilds the panel with one editable grid row per status. Each row
 * has a colour swatch, name, hex and order boxes, a radio button grouped across all rows, and
 * update and delete buttons whose Tag values pass the row id and editors to their Click handlers.
 * The row with id 1 is shown with a fixed name and colour and is locked, and any failure during
 * loading is reported in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class CompanySettingsWindow : Window
    {
        /// <summary>
        /// Members carry explicit integer values, so each keeps its number even if the members are
        /// reordered.
        /// </summary>
        private enum VergiTablo
        {
            FonTanimlari = 0,
            GelirVergisi = 1,
        }

        // ── Servis durum listesi ──
        private async Task LoadServisDurumlariAsync()
        {
            // Without a target panel there is nothing to fill, so loading stops silently.
            var panel = _servisDurumListPanel;
            if (panel == null) return;

            try
            {
                var connStr = GetConnectionString();
                // With no connection string the method returns and leaves the panel exactly as it
                // was.
                if (string.IsNullOrEmpty(connStr)) return;

                // Önce DB'den okuyup değerleri bir listeye topla.
                var rows = new List<(int Id, string Durum, string Renk, int Sira, bool Varsayilan)>();
                // The connection is disposed when this block ends, before any control is created,
                // so the UI-building loop runs with no open connection.
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    // Asking INFORMATION_SCHEMA first avoids a SQL error from selecting a missing
                    // table, and a count of 0 means the table is absent.
                    SqlCommand? chkCmd = new("SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME='CALDEVAN_is_durumlari'", conn);
                    try
                    {
                        if (Convert.ToInt32(await chkCmd.ExecuteScalarAsync()) == 0)
                        {
                            // Old rows are replaced by the hint text, and the return still runs
                            // the finally blocks and disposes the connection.
                            panel.Children.Clear();
                            panel.Children.Add(new System.Windows.Controls.TextBlock
                            {
                                Text = "Servis durum tablosu henüz oluşmamış — teknik servis ekranı bir kez açıldığında oluşur.",
                                Foreground = Hex("#8892A4"),
                                FontSize = 12
                            });
                            return;
                        }
                        // Sorting by id after sira keeps rows with the same sira in a stable
                        // order; for example, sira 2 with ids 7 and 4 lists 4 before 7.
                        SqlCommand? cmd = new("SELECT id, durum_adi, renk, sira AS sira, varsayilan FROM CALDEVAN_is_durumlari ORDER BY sira ASC, id ASC", conn);
                        try
                        {
                            SqlDataReader? r = await cmd.ExecuteReaderAsync();
                            try
                            {
                                while (await r.ReadAsync())
                                {
                                    // DBNull.ToString() returns an empty string, so a NULL
                                    // durum_adi or renk becomes "" and the colour fallback applies
                                    // only to a null reference. A NULL sira becomes 0, varsayilan
                                    // counts as set only when it is a bool true, and a NULL id
                                    // makes Convert throw into the outer catch.
                                    rows.Add((
                                        Convert.ToInt32(r["id"]),
                                        r["durum_adi"]?.ToString() ?? "",
                                        r["renk"]?.ToString() ?? "#6c757d",
                                        r["sira"] is DBNull ? 0 : Convert.ToInt32(r["sira"]),
                                        r["varsayilan"] is bool b && b));
                                }
                            }
                            finally { if (r != null) r.Dispose(); }
                        }
                        finally { cmd.Dispose(); }
                    }
                    finally { chkCmd.Dispose(); }
                }

                // The panel is cleared only after the read has succeeded, so a failed query leaves
                // the previous rows visible behind the error box.
                panel.Children.Clear();

                var subtle = Hex("#8892A4");
                var clrFg = Hex("#E2E8F0");
                var style = (Style)FindResource("DarkTb");

                foreach (var row in rows)
                {
                    // The locked flag comes from id 1, not from the varsayilan column. For id 1,
                    // the stored name and colour are replaced by fixed values, while the column
                    // only drives the radio button.
                    var varsayilan = row.Id == 1;
                    var effAd = varsayilan ? "Tamamlandı" : row.Durum;
                    var effRenk = varsayilan ? "#00875a" : row.Renk;

                    // Satır düzeni:
                    // [○ renk] [durum adı              ] [renk hex] [sıra] · ( ) Varsayılan
                    var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    // Of the seven columns, only the name column is star-sized, so it takes
                    // whatever width the auto-sized controls leave.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // renk dot
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // ad
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // hex
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // sira
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // varsayılan radio
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // güncelle
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // sil

                    // Renk dot
                    var dot = new System.Windows.Controls.Border
                    {
                        Width = 20, Height = 20, CornerRadius = new CornerRadius(4),
                        Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
                    };
                    // If normalising or parsing the colour throws, the swatch falls back to a
                    // fixed colour instead of aborting the whole list.
                    try { dot.Background = Hex(RenkNormalize(effRenk)); }
                    catch { dot.Background = Hex("#6c757d"); }
                    grid.Children.Add(dot);

                    // Durum adı
                    var tbAd = new System.Windows.Controls.TextBox
                    {
                        Text = effAd,
                        Height = 32,
                        Style = style,
                        IsEnabled = !varsayilan,
                        ToolTip = varsayilan ? "Tamamlandı durumu sistemde sabittir." : null
                    };
                    // For id 1 the name box is disabled, so its fixed text cannot be edited.
                    Grid.SetColumn(tbAd, 1);
                    grid.Children.Add(tbAd);

                    // Renk hex
                    var tbHex = new System.Windows.Controls.TextBox
                    {
                        Text = effRenk,
                        Height = 32,
                        Width = 90,
                        Margin = new Thickness(8, 0, 0, 0),
                        Style = style,
                        IsEnabled = !varsayilan,
                        ToolTip = "Rozet arka plan rengi (hex)"
                    };
                    Grid.SetColumn(tbHex, 2);
                    grid.Children.Add(tbHex);

                    // Sıra
                    var tbSira = new System.Windows.Controls.TextBox
                    {
                        Text = row.Sira.ToString(),
                        Height = 32,
                        Width = 50,
                        Margin = new Thickness(8, 0, 0, 0),
                        Style = style,
                        ToolTip = "Kanban kolon sırası"
                    };
                    // The order box stays enabled even on the locked id 1 row, so its sira can
                    // still be changed.
                    Grid.SetColumn(tbSira, 3);
                    grid.Children.Add(tbSira);

                    // Varsayılan radio
                    var rbVars = new RadioButton
                    {
                        GroupName = "servisDurumVarsayilan",
                        Content = "Varsayılan",
                        Foreground = clrFg,
                        FontSize = 12,
                        Margin = new Thickness(10, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        IsChecked = row.Varsayilan,
                        ToolTip = "Yeni servis kaydının başlangıç durumu",
                        Tag = row.Id
                    };
                    // The handler is attached after IsChecked is set in the initializer, so
                    // building the list does not fire Checked for the stored default. The shared
                    // GroupName makes checking one row uncheck the others.
                    rbVars.Checked += RadioServisDurumVarsayilan_Checked;
                    Grid.SetColumn(rbVars, 4);
                    grid.Children.Add(rbVars);

                    // Güncelle butonu
                    var btnUp = new System.Windows.Controls.Button
                    {
                        Content = "Güncelle",
                        Height = 32,
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtn"),
                        Tag = (row.Id, tbAd, tbHex, tbSira)
                    };
                    // The Tag tuple holds the row id together with its name, hex and order boxes,
                    // so a click can read that row's edited values.
                    btnUp.Click += BtnServisDurumGuncelle_Click;
                    Grid.SetColumn(btnUp, 5);
                    grid.Children.Add(btnUp);

                    // Sil butonu
                    var btnDel = new System.Windows.Controls.Button
                    {
                        Content = "Sil",
                        Height = 32,
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtnDanger"),
                        Tag = (row.Id, tbAd),
                        IsEnabled = !varsayilan,
                        ToolTip = varsayilan ? "Tamamlandı durumu silinemez." : null
                    };
                    // A disabled button raises no Click, so the id 1 row never reaches the delete
                    // handler from here.
                    btnDel.Click += BtnServisDurumSil_Click;
                    Grid.SetColumn(btnDel, 6);
                    grid.Children.Add(btnDel);

                    // Each finished row is appended in the order read, keeping the sira and id
                    // sort on screen.
                    panel.Children.Add(grid);
                }

                // Boş ise hiç satır yok — kullanıcı görsün.
                if (rows.Count == 0)
                {
                    // The table exists but is empty here, so after the earlier clear the panel
                    // shows only this message.
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "Henüz tanımlı durum yok.",
                        Foreground = subtle,
                        FontSize = 12,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                }
            }
            catch (Exception ex)
            {
                // Connection, SQL, conversion and resource-lookup errors all land here. A failure
                // inside the loop leaves the rows built so far in the panel.
                MessageBox.Show("Servis durumları yüklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
