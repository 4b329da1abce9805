/*
 * Fills the user detail form from the row selected in LstUsers, enables the panel, and starts
 * loading that user's permissions and parameter settings. Clearing the selection disables the
 * panel and resets _selectedUserId. The other members read System.Text.Json values leniently:
 * JsonBoolTolerant, JsonIntTolerant and JsonMetin accept booleans, numbers or strings and fall
 * back to a default. ApplyDashYetkiJsonArray uses JsonBoolTolerant to set dashboard checkboxes
 * from a JSON array.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace alvatix
{
    public partial class UserSettingsWindow : Window
    {
        private void LstUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LstUsers.SelectedItem != null)
            {
                // The item is dynamic, so each property below is resolved at runtime, and a
                // missing property throws.
                dynamic selected = LstUsers.SelectedItem;
                _selectedUserId = selected.id;

                TargetTamAd.Text = (string)selected.tamad;
                TargetEposta.Text = (string)selected.eposta;
                // The password box is always cleared instead of being filled from the row.
                TargetSifre.Text = ""; 
                TargetTelefon.Text = (string)selected.telefon;

                ChkDurum.IsChecked = selected.durum;
                // The flag stays true while ChkKisitli is set from code, and the finally block
                // resets it even when the cast throws.
                _suppressKisitli = true;
                try {
                    // The cast throws when kisitli is null or not a bool, and the catch then shows
                    // the box unchecked.
                    ChkKisitli.IsChecked = (bool)selected.kisitli;
                } catch {
                    ChkKisitli.IsChecked = false;
                } finally {
                    _suppressKisitli = false;
                }
                TargetEpostaSifre.Text = selected.eposta_sifre ?? "";
                TargetProgramId.Text = selected.program_id ?? "";
                TargetPersonelKodu.Text = selected.personel_kodu ?? "";
                TargetTema.Text = selected.tema ?? "";
                string depVal = (string)(selected.departman ?? "");
                // Example: departman "12" selects the combo entry whose value is 12, while "" or
                // "abc" sets index -1 and leaves nothing selected.
                if (int.TryParse(depVal, out int dValue)) {
                    CmbDepartman.SelectedValue = dValue;
                } else {
                    CmbDepartman.SelectedIndex = -1;
                }
                
                // The image string is kept in _currentResimBase64, and an empty string is passed
                // on when the row has none.
                _currentResimBase64 = selected.resim ?? "";
                ApplyProfilResmiPreview(_currentResimBase64);

                TxtSelectedUserName.Text = selected.tamad + " (Yapılandırılıyor)";
                // The panel is enabled before the permission and parameter loads start, and the
                // parameter load is not awaited.
                PnlDetails.IsEnabled = true;

                // Load Permissions for the selected user
                LoadingPermissionsForUser(_selectedUserId.Value);
                // Load Parameters settings
                _ = LoadParameterSettingsAsync(_selectedUserId.Value);
            }
            else
            {
                // Clearing the selection leaves the detail fields as they were and only disables
                // the panel.
                PnlDetails.IsEnabled = false;
                _selectedUserId = null;
                TxtSelectedUserName.Text = "Kullanıcı Seçilmedi";
            }
        }

        /// <summary>
        /// Only checkboxes whose Tag is "dash_" plus an item's string "Key" are touched;
        /// unmatched items and checkboxes not listed keep their current state.
        /// </summary>
        private void ApplyDashYetkiJsonArray(System.Text.Json.JsonElement arr, Panel panel)
        {
            // Checkboxes with a string Tag are collected once and then searched for each array
            // item. If two share a tag, the first one wins.
            var dashChecks = FindVisualChildren<CheckBox>(panel)
                .Where(c => c.Tag is string).ToList();
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                if (!item.TryGetProperty("Key", out var vEl) || vEl.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                string tag = "dash_" + vEl.GetString()!;
                var chk = dashChecks.FirstOrDefault(c => (string)c.Tag == tag);
                if (chk == null) continue;
                // An entry with no "V" property counts as checked.
                bool isChecked = true;
                // A "V" that cannot be read as a boolean also counts as checked, because the
                // default is true.
                if (item.TryGetProperty("V", out var cEl))
                    isChecked = JsonBoolTolerant(cEl, defaultValue: true);
                chk.IsChecked = isChecked;
            }
        }

        private static bool JsonBoolTolerant(System.Text.Json.JsonElement el, bool defaultValue)
        {
            switch (el.ValueKind)
            {
                case System.Text.Json.JsonValueKind.True: return true;
                case System.Text.Json.JsonValueKind.False: return false;
                case System.Text.Json.JsonValueKind.Number:
                    // Example: 2 gives true and 0 gives false, while 1.5 fails TryGetInt32 and
                    // returns the default.
                    return el.TryGetInt32(out int n) ? n != 0 : defaultValue;
                case System.Text.Json.JsonValueKind.String:
                    string? str = el.GetString();
                    // The comparison ignores case, so "TRUE" is true, but " 1" with a space falls
                    // through to the default.
                    if (str == "1" || string.Equals(str, "true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (str == "0" || string.Equals(str, "false", StringComparison.OrdinalIgnoreCase)) return false;
                    return defaultValue;
                default: return defaultValue;
            }
        }

        private static int JsonIntTolerant(System.Text.Json.JsonElement el, int defaultValue)
        {
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt32(out int n)) return n;
            // Example: the string "42" gives 42, while "4.2", null or an array gives the default.
            if (el.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(el.GetString(), out int m)) return m;
            return defaultValue;
        }

        private static string JsonMetin(System.Text.Json.JsonElement el)
        {
            switch (el.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    return el.GetString() ?? "";
                case System.Text.Json.JsonValueKind.Number:
                    // Whole numbers that fit in a long print without a decimal point, so 12 gives
                    // "12". Other values go through double, so 1.5 gives "1.5" in invariant
                    // culture.
                    return el.TryGetInt64(out long ln) ? ln.ToString(System.Globalization.CultureInfo.InvariantCulture) : el.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                // JSON booleans become "1" and "0", and null, objects and arrays become an empty
                // string.
                case System.Text.Json.JsonValueKind.True: return "1";
                case System.Text.Json.JsonValueKind.False: return "0";
                default: return "";
            }
        }
    }
}
