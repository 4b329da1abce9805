/*
 * Reads every task status from CALDEVAN_gorev_durumlari and turns each one into an editable grid
 * row inside _gorevDurumListPanel. EnsureGorevDurumTablosuAsync is called on the open connection
 * before the SELECT. All rows are read into a local list and the connection is closed before any
 * controls are touched. Each row's controls carry the status id, and some carry the row's editor
 * controls, in their Tag, which lets RadioGorevDurumVarsayilan_Checked,
 * BtnGorevDurumGuncelle_Click and BtnGorevDurumSil_Click act on that row. For the status that
 * TamamlandiDurumuMu picks out, the default radio and the delete button are disabled.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class CompanySettingsWindow : Window
    {
        // ══════════════════════════════════════════════════════════════════
        //  GÖREV DURUMLARI
        // ══════════════════════════════════════════════════════════════════
        private async System.Threading.Tasks.Task GorevDurumlariYukleAsync()
        {
            // Clears and rebuilds the status rows from CALDEVAN_gorev_durumlari; does nothing if the
            // panel or the connection string is missing, and any failure ends in one error message
            // box.
            StackPanel? panel = _gorevDurumListPanel;
            if (panel == null) return;

            try
            {
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;

                // Rows are buffered here so the panel is cleared only after the read has
                // succeeded; if the query throws, the previously shown rows stay on screen.
                var durumlar = new List<(int Id, string DurumAdi, string BgBadge, string TextColor, bool Varsayilan, int Sira)>();
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    await EnsureGorevDurumTablosuAsync(conn);

                    // Sorted by sira first, which is the kanban column order, then by id so that
                    // ties stay stable: sira 1/id 5 and sira 1/id 2 come out as id 2, then id 5.
                    using var cmd = new SqlCommand(
                        "SELECT id, durum_adi, bgBadge, textColor, varsayilan, sira FROM CALDEVAN_gorev_durumlari ORDER BY sira ASC, id ASC", conn);
                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // varsayilan counts as true only when the column holds a boxed true, so
                        // NULL or any non-bool value reads as false; a NULL sira becomes 0.
                        durumlar.Add((
                            Convert.ToInt32(reader["id"]),
                            reader["durum_adi"]?.ToString() ?? "",
                            reader["bgBadge"]?.ToString() ?? "#6c757d",
                            reader["textColor"]?.ToString() ?? "#fff",
                            reader["varsayilan"] is bool b && b,
                            reader["sira"] is DBNull ? 0 : Convert.ToInt32(reader["sira"])
                        ));
                    }
                }

                panel.Children.Clear();
                var labelMuted = Hex("#8892A4");
                var labelColor = Hex("#E2E8F0");
                // FindResource throws if either style is missing, and that exception ends in the
                // error message box below.
                var dskTb = (Style)FindResource("DarkTb");
                var dskCombo = (Style)FindResource("DarkCombo");

                // An empty table shows a single muted placeholder line instead of rows.
                if (durumlar.Count == 0)
                {
                    panel.Children.Add(new TextBlock { Text = "Henüz tanımlı durum yok.", Foreground = labelMuted, FontSize = 12, Margin = new Thickness(0, 2, 0, 2) });
                    return;
                }

                foreach (var d in durumlar)
                {
                    bool isTamamlandi = TamamlandiDurumuMu(d.Id, d.DurumAdi);
                    // The eight columns hold the swatch, name, background hex, text colour, order,
                    // default radio, update button and delete button, and only the name column
                    // stretches.
                    var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // Swatch
                    var swatch = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                    // A colour that fails to normalize or parse falls back to grey, so one bad
                    // stored value doesn't abort the whole list.
                    try { swatch.Background = Hex(RenkNormalize(d.BgBadge)); } catch { swatch.Background = Hex("#6c757d"); }
                    row.Children.Add(swatch);

                    var txtAd = new TextBox { Text = d.DurumAdi, Height = 32, Style = dskTb };
                    Grid.SetColumn(txtAd, 1);
                    row.Children.Add(txtAd);

                    // The text box shows the stored value as it is, while only the swatch uses the
                    // normalized form.
                    var txtBg = new TextBox { Text = d.BgBadge, Height = 32, Width = 90, Margin = new Thickness(8, 0, 0, 0), Style = dskTb, ToolTip = "Rozet/buton arka plan rengi (hex)" };
                    Grid.SetColumn(txtBg, 2);
                    row.Children.Add(txtBg);

                    var cmbText = YaziRenkComboOlustur(dskCombo, d.TextColor);
                    Grid.SetColumn(cmbText, 3);
                    row.Children.Add(cmbText);

                    var txtSira = new TextBox { Text = d.Sira.ToString(), Height = 32, Width = 50, Margin = new Thickness(8, 0, 0, 0), Style = dskTb, ToolTip = "Kanban kolon sırası" };
                    Grid.SetColumn(txtSira, 4);
                    row.Children.Add(txtSira);

                    // All radios share one group name, so checking one unchecks the others; Tag
                    // holds the status id for the handler.
                    var rbVarsayilan = new RadioButton { GroupName = "gorevDurumVarsayilan", Content = "Varsayılan",
                        Foreground = isTamamlandi ? labelMuted : labelColor, FontSize = 12, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                        IsChecked = d.Varsayilan, IsEnabled = !isTamamlandi,
                        ToolTip = isTamamlandi ? "Tamamlandı durumu varsayılan yapılamaz (yeni görev tamamlanmış başlardı)." : "Yeni görev formunun varsayılan durumu",
                        Tag = d.Id };
                    // The handler is attached after IsChecked is set, so the initial state of the
                    // current default doesn't raise Checked during the rebuild.
                    rbVarsayilan.Checked += RadioGorevDurumVarsayilan_Checked;
                    Grid.SetColumn(rbVarsayilan, 5);
                    row.Children.Add(rbVarsayilan);

                    // The tuple hands the update handler the live editor controls, so it can read
                    // whatever the user has typed rather than the values loaded here.
                    var btnGuncelle = new Button { Content = "Güncelle", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0), Style = (Style)FindResource("TbBtn"),
                        Tag = (d.Id, txtAd, txtBg, cmbText, txtSira) };
                    btnGuncelle.Click += BtnGorevDurumGuncelle_Click;
                    Grid.SetColumn(btnGuncelle, 6);
                    row.Children.Add(btnGuncelle);

                    // The delete handler gets the id plus the name box.
                    var btnSil = new Button { Content = "Sil", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0), Style = (Style)FindResource("TbBtnDanger"),
                        Tag = (d.Id, txtAd),
                        IsEnabled = !isTamamlandi,
                        ToolTip = isTamamlandi ? "Tamamlandı durumu silinemez (sistem tarafından özel kullanılır)." : null };
                    btnSil.Click += BtnGorevDurumSil_Click;
                    Grid.SetColumn(btnSil, 7);
                    row.Children.Add(btnSil);

                    panel.Children.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Any failure during connection, reading or building lands here as a single error
                // box, and the panel may then be left partly built.
                MessageBox.Show("Görev durumları yüklenemedi:\n" + ex.Message, "Hata",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
