/*
 * Converts a Font into five named simple nodes and back. Deserialize starts from Font.Default's
 * values and overrides only the fields found. Nodes may come in any order. Missing nodes, unknown
 * names and non-simple nodes leave the defaults, and a repeated name keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization {
    internal sealed class FontNodeAttribute: CompositeNodeAttribute {
        private const string cnFamily = "Family";
        private const string cnWeight = "Weight";
        private const string cnStyle = "Style";
        private const string cnStretch = "Stretch";
        private const string cnSize = "Size";
        
        public override List<ObjectNode> Serialize(object obj) {
            var f = (Font)obj;
            // Weight and stretch are stored as OpenType numbers (Bold is 700), style as its name
            // and size in points.
            return new List<ObjectNode>(5) {
                new SimpleNode(cnFamily, f.Typeface.FontFamily.Source),
                new SimpleNode(cnWeight, f.Typeface.Weight.ToOpenTypeWeight()),
                new SimpleNode(cnStyle, f.Typeface.Style.ToString()),
                new SimpleNode(cnStretch, f.Typeface.Stretch.ToOpenTypeStretch()),
                new SimpleNode(cnSize, f.SizePt)
            };
        }
        public override object Deserialize(List<ObjectNode> nodes) {
            var family = Font.Default.Typeface.FontFamily;
            var weight = Font.Default.Typeface.Weight;
            var style = Font.Default.Typeface.Style;
            var stretch = Font.Default.Typeface.Stretch;
            var size = Font.Default.SizePt;
            foreach(var n in nodes)
                if(n.Type == ObjectNodeType.Simple) {
                    var sn = (SimpleNode)n;
                    switch(n.Name) {
                        case cnFamily:
                            // The family is rebuilt from the same Source string that Serialize
                            // wrote.
                            family = new FontFamily(sn.Value);
                            break;
                        case cnWeight:
                            weight = FontWeight.FromOpenTypeWeight(sn.ToInt32());
                            break;
                        case cnStyle:
                            // Only the exact Italic or Oblique names are recognised. Any other
                            // text, including an unknown name, becomes Normal.
                            if(sn.Value == FontStyles.Italic.ToString())
                                style = FontStyles.Italic;
                            else if(sn.Value == FontStyles.Oblique.ToString())
                                style = FontStyles.Oblique;
                            else
                                style = FontStyles.Normal;
                            break;
                        case cnStretch:
                            stretch = FontStretch.FromOpenTypeStretch(sn.ToInt32());
                            break;
                        case cnSize:
                            size = sn.ToDouble();
                            break;
                    }
                }
            return new Font(family, weight, style, stretch, size);
        }
    } // class FontNodeAttribute
} // namespace TaldaNix.Types.Serialization
