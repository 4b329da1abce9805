/*
 * Plain data types for the form designer: the serialized template with its page settings,
 * elements, parameters, watermark and query text, plus small carriers for palette entries and for
 * table or column drags.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace alvatix;

/// <summary>Serialize edilen form şablonu.</summary>
public class FormSchema
{
    public string Name { get; set; }
    public string Evrak { get; set; }
    public string CreatedAt { get; set; }
    /// <summary>
    /// New templates start at version 1, with a fully opaque background and a watermark at 0.12
    /// opacity.
    /// </summary>
    public int Version { get; set; } = 1;
    public double PageWidth { get; set; } = 794;
    public double PageHeight { get; set; } = 1123;
    public string BackgroundImage { get; set; }
    public double BackgroundOpacity { get; set; } = 1.0;
    /// <summary>
    /// Elements and Parameters have no initializer, so they stay null until assigned.
    /// </summary>
    public List<FormElement> Elements { get; set; }
    public List<FormParam> Parameters { get; set; }
    public string HeaderQuery { get; set; }
    public string Watermark { get; set; }
    public double WatermarkOpacity { get; set; } = 0.12;
    public string CopyLabels { get; set; }
    public double PageMargin { get; set; }
    public bool QueryLocked { get; set; }
}

public class FormParam
{
    /// <summary>
    /// Name defaults to an empty string and Type to "text", while Default stays null unless set.
    /// </summary>
    public string Name { get; set; } = "";
    public string Type { get; set; } = "text";
    public string Default { get; set; }
}

/// <summary>Araç kutusu palet öğesi tanımı.</summary>
public class PaletteItemDef
{
    public string Label { get; }
    public string FieldType { get; }
    public string Kind { get; }
    public double DefaultW { get; }
    public double DefaultH { get; }

    /// <summary>
    /// The properties are read-only, so an entry is fixed once built; its size defaults to 180 by
    /// 52 when not given.
    /// </summary>
    public PaletteItemDef(string label, string fieldType, string kind, double w = 180, double h = 52)
    {
        Label = label; FieldType = fieldType; Kind = kind; DefaultW = w; DefaultH = h;
    }
}

/// <summary>Veritabanı kolonunu tuval üzerine sürüklerken taşır.</summary>
public class DBColDrag
{
    /// <summary>
    /// The empty-string defaults mean a drag payload never carries null names.
    /// </summary>
    public string Table { get; set; } = "";
    public string Column { get; set; } = "";
    public string ColType { get; set; } = "";
}

/// <summary>DB Sorgu penceresinden bir tablo ismi sürüklenirken.</summary>
public class DBTableDrag
{
    public string Table { get; set; } = "";
}
