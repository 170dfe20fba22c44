using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Aga.Controls.Tree;
using Galsanor.Config;
using Galsanor.Core;

namespace Galsanor.DAS.UI
{
    /// <summary>
    /// A configuration node in the tree view, with the value, unit, quality and time last read for it.
    /// </summary>
    public class AdvNode : Node
    {
        public AdvNode(CNode cfgNode) { CfgNode = cfgNode; }

        public CNode CfgNode { get; }
        public TreeNodeAdv TreeNodeAdv { get; set; }
        public TreePath TreePath => new TreePath(this);
        public string ImageKey { get; set; }
        public object Value { get; set; }
        public string EU { get; set; }
        public string Quality { get; set; }
        public string Timestamp { get; set; }
        public string Description => CfgNode?.Description;

        public override Image Image => ImageKey == null ? null : MainForm.instance.treeImageList.Images[ImageKey];

        bool isItem(bool forWrite)
        {
            var i = CfgNode as CItem;
            return i != null && (!forWrite || (!i.IsArchive && i.accessRights != OPCAccess.ReadOnly));
        }

        public Image imgWrite => isItem(true) ? MainForm.instance.actionWrite.Image : null;
        public Image imgRead => isItem(false) ? MainForm.instance.actionRead.Image : null;
    }

    /// <summary>
    /// An archive read result as the tree shows it.
    /// </summary>
    public class MyHDASeries : HistoricalSeries
    {
        public MyHDASeries(HistoricalSeries series) : base(series) { }

        public override string ToString() => "[" + Data.Count + " значений]";
    }

    public static class Utils
    {
        /// <summary>
        /// The database checksum in hex, two digits a byte.
        /// </summary>
        public static object getKSBDdisplayValue(object value)
        {
            if (value is byte[] raw && (raw.Length == 2 || raw.Length == 4))
            {
                return raw.Length == 2 ? BitConverter.ToUInt16(raw, 0).ToString("X4") : BitConverter.ToUInt32(raw, 0).ToString("X8");
            }
            if (value is int || value is uint) return Convert.ToUInt32(value).ToString("X8");
            return Convert.ToString(value);
        }

        /// <summary>
        /// A value as the tree shows it: numbers in their format, bytes in hex, nothing for none.
        /// </summary>
        public static object opcValueToString(object value, OPCQuality quality, string format)
        {
            if (value == null) return "";
            if (value is byte[] b) return BitConverter.ToString(b).Replace('-', ' ');
            if (value is IFormattable f && !string.IsNullOrEmpty(format)) return f.ToString(format, CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }
}
