/*
 * Holds the position, size, styling, binding and behaviour settings of one element on the form
 * design surface, as a plain mutable object that the designer keeps in its element list. The
 * preview reads these elements and takes detail rows from the first table element that has a data
 * source. The defaults give a new element a 180 by 52 text field labelled "Alan", in 12-point
 * black left-aligned type, in the body band.
 */
using System.Windows;
using System.Windows.Media;

namespace alvatix
{
    /// <summary>
    /// Denetim tipi tanımlamaları (toolbox ögelerine benzer).
    /// </summary>
    public class FormElement
    {
        public string Id          { get; set; } = "";
        /// <summary>
        /// The value "table" together with a non-blank DataSource makes an element the preview's
        /// detail source, and only the first such element is used.
        /// </summary>
        public string FieldType   { get; set; } = "text";
        public double X           { get; set; }
        public double Y           { get; set; }
        public double W           { get; set; } = 180;
        public double H           { get; set; } = 52;
        public string Label       { get; set; } = "Alan";
        public double FontSize    { get; set; } = 12;
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public Color ForeColor    { get; set; } = Colors.Black;
        public Color BgColor      { get; set; } = Colors.Transparent;
        public string TextAlign   { get; set; } = "left";
        public string Format      { get; set; } = "";
        public string Aggregate   { get; set; } = "sum";
        public string Currency    { get; set; } = "TL";
        public string CondOp      { get; set; } = "";
        public Color CondColor    { get; set; } = Colors.Red;
        public string Binding     { get; set; }
        public string BindTable   { get; set; }
        public bool   Required    { get; set; }
        public string TableColumns { get; set; }
        public string Options     { get; set; }
        // ══ YENİ ÖZELLİKLER ══
        public string Band   { get; set; } = "body";
        public string BarcodeType { get; set; } = "code128";
        public string FontFamily  { get; set; }
        public bool   Bold        { get; set; }
        public bool   Italic      { get; set; }
        public bool   Underline   { get; set; }
        public int    RowCount    { get; set; }
        /// <summary>
        /// This can hold a full query starting with SELECT, WITH or DECLARE, or a bare table or
        /// view name that the preview wraps in SELECT * FROM.
        /// </summary>
        public string DataSource  { get; set; }
        public string Expression  { get; set; }
        public string VisibleWhen { get; set; }
        public string CondValue   { get; set; }   // "Ödenmedi" — reaktif karşılaştırma
        public string GroupBy     { get; set; }
        public string SubReport   { get; set; }
        public string ImageData   { get; set; }
        public bool   Locked      { get; set; }

        /// <summary>
        /// Every property is a string, a number, a bool or a struct such as Color and FontWeight,
        /// so changing the copy never changes the original. Id is copied unchanged, so the copy and
        /// the original share the same Id until the caller sets a new one.
        /// </summary>
        public FormElement Clone() => (FormElement)MemberwiseClone();
    }
}
