/*
 * Reads join definitions, LIKE filters and string lists from the JSON `payload` of a
 * `TableQueryScope`, and defines small holder classes. Each holder's public fields are set first,
 * then one method uses them: opening the form designer with a connection string, rendering a form
 * schema to PNG pages, or building a `VeriEsitleDurumu` from `firma`. The readers return new lists
 * on each call, skip malformed entries, and yield an empty list when the key is missing or not an
 * array.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using QRCoder;
using System.Windows.Media.Animation;
using System.Security.Principal;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        private sealed partial class TableQueryScope
        {
            /// <summary>
            /// A join is kept only when `table`, `alias`, `baseColumn` and `joinColumn` are all
            /// non-empty strings. For example,
            /// {"table":"T","alias":"t","baseColumn":"id","joinColumn":"tid"} becomes
            /// ("T","t","id","tid","left"), while a join missing `alias` is dropped silently.
            /// </summary>
            internal List<(string table, string alias, string baseColumn, string joinColumn, string type)> GetJoins()
            {
                List<(string, string, string, string, string)> list = new();
                if (payload.TryGetProperty("joins", out JsonElement joinsEl) && joinsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in joinsEl.EnumerateArray())
                    {
                        // Numbers, strings or nulls inside the array are skipped rather than
                        // failing the whole list.
                        if (item.ValueKind != JsonValueKind.Object)
                            continue;

                        string table = item.TryGetProperty("table", out JsonElement tableEl) ? tableEl.GetString() ?? "" : "";
                        string alias = item.TryGetProperty("alias", out JsonElement aliasEl) ? aliasEl.GetString() ?? "" : "";
                        string baseColumn = item.TryGetProperty("baseColumn", out JsonElement baseColEl) ? baseColEl.GetString() ?? "" : "";
                        string joinColumn = item.TryGetProperty("joinColumn", out JsonElement joinColEl) ? joinColEl.GetString() ?? "" : "";
                        // "left" is used only when `type` is absent or JSON null. An explicit
                        // empty string stays empty.
                        string type = item.TryGetProperty("type", out JsonElement typeEl) ? typeEl.GetString() ?? "left" : "left";
                        if (!string.IsNullOrEmpty(table)
                            && !string.IsNullOrEmpty(alias)
                            && !string.IsNullOrEmpty(baseColumn)
                            && !string.IsNullOrEmpty(joinColumn))
                        {
                            list.Add((table, alias, baseColumn, joinColumn, type));
                        }
                    }
                }

                return list;
            }

            /// <summary>
            /// A filter needs only a non-empty `column`. A missing or null `value` becomes "", so
            /// {"column":"name"} yields ("name","") and is still returned.
            /// </summary>
            internal List<(string column, string value)> GetLikeFilters()
            {
                List<(string, string)> list = new();
                if (payload.TryGetProperty("likeFilters", out JsonElement filtersEl) && filtersEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in filtersEl.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                            continue;

                        string column = item.TryGetProperty("column", out JsonElement colEl) ? colEl.GetString() ?? "" : "";
                        string value = item.TryGetProperty("value", out JsonElement valEl) ? valEl.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(column))
                            list.Add((column, value));
                    }
                }

                return list;
            }

            /// <summary>
            /// Returns the non-empty string elements under `key` in array order, with duplicates
            /// kept. Non-string elements and empty strings are skipped, so ["a",1,"","a"] gives
            /// ["a","a"].
            /// </summary>
            internal List<string> GetStringList(string key)
            {
                List<string> list = new();
                if (payload.TryGetProperty(key, out JsonElement selectedEl) && selectedEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement row in selectedEl.EnumerateArray())
                    {
                        if (row.ValueKind != JsonValueKind.String)
                            continue;
                        string? value = row.GetString();
                        if (!string.IsNullOrEmpty(value))
                            list.Add(value);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Both `conn` and `scope` must be assigned before `OpenDesigner`, because it reaches the
        /// window through `scope`.
        /// </summary>
        private sealed class FormDesignerScope
        {
            public string conn;
            public TableQueryScope scope;

            internal void OpenDesigner()
            {
                scope.window.OpenFormDesigner(conn);
            }
        }

        private sealed class FormRenderScope
        {
            public FormSchema sch;
            public Dictionary<string, object> vars;
            public List<Dictionary<string, object>> details;
            public List<string> sayfalar;

            /// <summary>
            /// Builds a fixed document from the schema, variables and detail rows, then renders it
            /// at 1.5. The result replaces any earlier `sayfalar`, so callers read pages only after
            /// this runs.
            /// </summary>
            internal void RenderPages()
            {
                System.Windows.Documents.FixedDocument doc = FormRenderEngine.Build(sch, vars, details);
                sayfalar = FormRenderEngine.RenderPagesToPng(doc, 1.5);
            }
        }

        private sealed class SyncStatusScope
        {
            public string firma;

            /// <summary>
            /// Each call returns a new status object whose only assigned property is `Firma`,
            /// copied from the `firma` field.
            /// </summary>
            internal VeriEsitleDurumu CreateStatus(string a)
            {
                return new VeriEsitleDurumu { Firma = firma };
            }
        }
    }
}
