/*
 * Checks XmlItem, a tree of XML elements with attribute access, and XmlUtils, which merges a base
 * document with a delta and can compute the delta back. The first test parses, reads, edits and
 * renders an item, then confirms that rendering survives a second parse. The second test merges a
 * base and a delta keyed on the Name attribute. It derives the delta back from the result and
 * merges again to check the round trip, then checks recorded conflicts and refused inputs.
 */
using System.Collections.Generic;
using System.Xml;
using PellaRel.Common;
using Xunit;

namespace PellaRel.Tests.Common
{
    public class XmlTests
    {
        [Fact]
        public void XmlItem_ParsesReadsSetsAndRendersBack()
        {
            var item = XmlItem.Parse("<Source Name=\"Contacts\"><!-- note --><Field Name=\"A\" Title=\"a &amp; b\"/>\n    text\n</Source>");

            // The attribute name is matched without regard to case, so name finds Name.
            Assert.Equal("Contacts", item.GetAttribute("name"));
            // Value is the element text with its surrounding whitespace and newlines trimmed; the
            // XML comment is not part of it.
            Assert.Equal("text", item.Value);
            var field = item.GetChildByAttr("Name", "A");
            // Entities such as &amp; are decoded when the attribute is read.
            Assert.Equal("a & b", field.GetAttribute("Title"));
            // The second argument is returned when the attribute is absent.
            Assert.Equal("x", field.GetAttribute("Missing", "x"));

            // Setting the default value removes the attribute; SetAttribute returns the item.
            Assert.Same(field, field.SetAttribute("Hidden", true, false).SetAttribute("Width", 10, 10));
            Assert.Equal("True", field.GetAttribute("Hidden"));
            // Width was set to its default of 10, so it is absent and reads as null.
            Assert.Null(field.GetAttribute("Width"));

            var back = XmlItem.Parse(item.Render());
            Assert.Equal(item.Render(), back.Render());
            // GetChild also ignores case, so field matches Field.
            Assert.Equal("a & b", back.GetChild("field").GetAttribute("Title"));
            Assert.Throws<XmlException>(() => XmlItem.Parse("<Source>"));
        }

        [Fact]
        public void XmlUtils_MergesDeltaAndComputesItBack()
        {
            // Name is the identifying attribute; the array is passed by ref, so the merge may
            // change it.
            var ids = new[] { new XmlUtils.ElementIdentifierNames("", new[] { "Name" }) };
            var prima = XmlItem.Parse("<Source Name=\"S\" Title=\"t\"><Field Name=\"A\" Title=\"a\"/><Field Name=\"B\"/>" +
                "<Properties>x = 1\ny = 2</Properties></Source>");
            var delta = XmlItem.Parse("<Source Name=\"S\"><Field Name=\"A\" Title=\"AA\"/><Field Name=\"B\" OverrideMode=\"Remove\"/>" +
                "<Field Name=\"C\" OverrideMode=\"Append\"/><Properties>y = 3</Properties></Source>");
            var conflicts = new List<XmlDeltaException>();
            var errors = new List<string>();

            // In Inherit mode, an attribute missing from the delta, like Title on Source, keeps
            // its base value, and a child matched by Name takes the delta's attributes.
            // OverrideMode Remove drops B and Append adds C.
            var merged = XmlUtils.GetMerge(prima, delta, XmlUtils.OverrideMode.Inherit, ref ids, conflicts, errors);
            Assert.Empty(errors);
            Assert.Equal("t", merged.GetAttribute("Title"));
            Assert.Equal("AA", merged.GetChildByAttr("Name", "A").GetAttribute("Title"));
            Assert.Null(merged.GetChildByAttr("Name", "B"));
            Assert.NotNull(merged.GetChildByAttr("Name", "C"));
            // Properties text is merged line by key: x keeps 1 from the base and y takes 3 from
            // the delta. Newline forms are evened out before comparing.
            Assert.Equal("x = 1\r\ny = 3", merged.GetChild("Properties").Value.Replace(System.Environment.NewLine, "\r\n"));

            // The computed delta keeps A's changed Title, marks the vanished B with Remove and
            // keeps only the changed y line.
            var back = XmlUtils.GetDelta(prima, merged, ref ids);
            Assert.Equal("AA", back.GetChildByAttr("Name", "A").GetAttribute("Title"));
            Assert.Equal("Remove", back.GetChildByAttr("Name", "B").GetAttribute("OverrideMode"));
            Assert.Equal("y = 3", back.GetChild("Properties").Value);
            // The mode may also be given as text, and merging the computed delta gives the same
            // result.
            Assert.Equal(merged.Render(), XmlUtils.GetMerge(prima, back, "Inherit", ref ids, conflicts, errors).Render());

            // Appending an element the base already has is a conflict; it is recorded, not thrown.
            var clash = XmlItem.Parse("<Source Name=\"S\"><Field Name=\"A\" OverrideMode=\"Append\"/></Source>");
            XmlUtils.GetMerge(prima, clash, "Inherit", ref ids, conflicts, errors);
            // The recorded conflict's Value is the Name of the clashing element.
            Assert.Equal("A", Assert.Single(conflicts).Value);
            // A delta whose root element differs from the base is refused by throwing.
            Assert.ThrowsAny<System.Exception>(() => XmlUtils.GetMerge(prima, XmlItem.Parse("<Other/>"), "Inherit", ref ids, conflicts, errors));
            // Append given as the mode for the root throws instead of being recorded.
            Assert.ThrowsAny<System.Exception>(() => XmlUtils.GetMerge(prima, delta, "Append", ref ids, conflicts, errors));
        }
    }
}
