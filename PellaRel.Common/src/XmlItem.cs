/*
 * Holds a mutable XML tree in which each item has a name, a text value, ordered name/value
 * attributes and child items, and renders it back to indented text. Parse loads the text with
 * XmlDocument and converts it node by node, joining text into Value and dropping comments.
 * Attribute names are matched with Utils.SameText, and SetAttribute removes an attribute when the
 * new value is empty or equals the default. Render skips empty children and empty attributes, puts
 * each attribute on its own line, and self-closes items with no value and no non-empty child.
 * GetClone copies the tree and can drop items marked OverrideMode="Remove".
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PellaRel.Common
{
    //************
    public class XmlItem
    {
        //---------------------------------------
        private const string DefaultIndentChar = " ";
        /// <summary>
        /// Each nesting level adds four spaces, e.g. a child of the root starts at four spaces and
        /// its attributes at eight.
        /// </summary>
        private const int DefaultIndentLength = 4;
        //---------------------------------------
        public string Name;
        public string Value;
        /// <summary>
        /// Untyped list; every entry must be a NameValue, since the loops cast each one.
        /// </summary>
        public ArrayList/* of NameValue*/ Attributes;
        /// <summary>
        /// Every entry must be an XmlItem, since the loops cast each one.
        /// </summary>
        public ArrayList/* of XmlItem*/ ChildItems;
        internal NameValue Identifier;
        /// <summary>
        /// When true, Render indents the value one level past the tag; when false, the text starts
        /// at column zero.
        /// </summary>
        public bool IndentValue;
        //---------------------------------------
        public XmlItem(string AName, string AValue)
        {
            Name = AName;
            Value = AValue;
            Attributes = new ArrayList();
            ChildItems = new ArrayList();
            IndentValue = true;
        }
        //---------------------------------------
        public XmlItem(string AName)
            : this(AName, "")
        { }
        //---------------------------------------
        public XmlItem Add(XmlItem AChildItem)
        {
            ChildItems.Add(AChildItem);
            // Returns the child, not this item, so calls can chain down into the new item.
            return AChildItem;
        }
        //---------------------------------------
        public XmlItem GetChild(string AName)
        {
            // Returns the first match in insertion order, or null.
            foreach (XmlItem I in ChildItems)
            {
                if (Utils.SameText(I.Name, AName))
                    return I;
            }
            return null;
        }
        //---------------------------------------
        public XmlItem GetChildByAttr(string AAttrName, string AAttrValue)
        {
            foreach (XmlItem I in ChildItems)
            {
                // A child without the attribute gets null from GetAttribute, which is then
                // compared with AAttrValue.
                if (Utils.SameText(I.GetAttribute(AAttrName), AAttrValue))
                    return I;
            }
            return null;
        }
        //---------------------------------------
        public XmlItem SetAttribute(string AName, string AValue,
            string ADefault)
        {
            // Index of an existing attribute with this name, or -1.
            int I = -1;
            for (int J = 0; J < Attributes.Count; J++)
            {
                if (Utils.SameText(((NameValue)Attributes[J]).Name, AName))
                {
                    I = J;
                    break;
                }
            }
            // E.g. SetAttribute("Width", "10", "10") removes Width, since a value equal to its
            // default is not stored; a replaced attribute keeps its position.
            if (!Utils.IsEmpty(AValue) && AValue != ADefault)
            {
                if (I < 0)
                    Attributes.Add(new NameValue(AName, AValue));
                else
                    Attributes[I] = new NameValue(AName, AValue);
            }
            else
            {
                if (I >= 0)
                    Attributes.RemoveAt(I);
            }
            return this;
        }
        //---------------------------------------
        public XmlItem SetAttribute(string AName, string AValue)
        {
            return SetAttribute(AName, AValue, "");
        }
        //---------------------------------------
        public XmlItem SetAttribute(string AName, object AValue,
            object ADefault)
        {
            // Object values and defaults are compared as strings after Utils.ToString.
            return SetAttribute(AName, Utils.ToString(AValue), Utils.ToString(ADefault));
        }
        //---------------------------------------
        public XmlItem SetAttribute(string AName, object AValue)
        {
            return SetAttribute(AName, Utils.ToString(AValue));
        }
        //---------------------------------------
        public string GetAttribute(string AName, string ADefault)
        {
            foreach (NameValue NV in Attributes)
            {
                if (Utils.SameText(NV.Name, AName))
                    return Utils.NVL(NV.Value, ADefault);
            }
            return ADefault;
        }
        //---------------------------------------
        public string GetAttribute(string AName)
        {
            return GetAttribute(AName, null);
        }
        //---------------------------------------
        public bool HasSomeNotEmptyChildItem
        {
            get
            {
                foreach (XmlItem I in ChildItems)
                {
                    // Recurses through IsEmpty, so a child counts only if it or some descendant
                    // has an attribute or a value.
                    if (!I.IsEmpty)
                        return true;
                }
                return false;
            }
        }
        //---------------------------------------
        public bool IsEmpty
        {
            get
            {
                // An item with no attributes, no value and only empty children is empty, and its
                // parent's Render leaves it out.
                return Attributes.Count < 1 && Utils.IsEmpty(Value) &&
                    !HasSomeNotEmptyChildItem;
            }
        }
        //---------------------------------------
        public bool NeedsClosingTag
        {
            get
            {
                // Attributes alone need no closing tag, so an item with attributes but no content
                // self-closes.
                return !Utils.IsEmpty(Value) || HasSomeNotEmptyChildItem;
            }
        }
        //---------------------------------------
        public string Render(string IndentChars)
        {
            StringBuilder SB = new StringBuilder();
            // Attributes and child items are indented one level past this item's tag.
            String NewIndentChars = IndentChars;
            for (int I = 0; I < DefaultIndentLength; I++)
                NewIndentChars += DefaultIndentChar;
            SB.Append(IndentChars + "<" + Name);
            foreach (NameValue NV in Attributes)
            {
                if (!Utils.IsEmpty(NV.Value))
                {
                    // Each non-empty attribute goes on its own line; empty ones are skipped,
                    // though they still count in Attributes.Count.
                    SB.Append("\r\n" + NewIndentChars + NV.Name + "=\"" +
                        XmlUtils.EscapeAttributeValue(NV.Value) + "\"");
                }
            }
            // When there are attributes, the closing > or /> goes on a new line at the tag's
            // indent.
            if (Attributes.Count > 0)
                SB.Append("\r\n" + IndentChars);
            //
            if (!NeedsClosingTag)
            {
                // Without attributes a space comes before the slash, so an empty item renders as
                // <Name />.
                if (Attributes.Count == 0)
                    SB.Append(" ");
                SB.Append("/");
            }
            SB.Append(">");
            //
            if (!Utils.IsEmpty(Value))
            {
                if (IndentValue)
                    SB.Append("\r\n" + XmlUtils.IndentText(XmlUtils.EscapeElementValue(Value),
                        NewIndentChars));
                else
                    SB.Append("\r\n" + XmlUtils.EscapeElementValue(Value));
            }
            foreach (XmlItem I in ChildItems)
            {
                // Empty children are left out of the output.
                if (!I.IsEmpty)
                    SB.Append("\r\n" + I.Render(NewIndentChars));
            }
            if (NeedsClosingTag)
            {
                SB.Append("\r\n" + IndentChars + "</" + Name + ">");
            }
            return SB.ToString();
        }
        //---------------------------------------
        public string Render()
        {
            return Render("");
        }
        //---------------------------------------
        /// <summary>
        /// Call with skipRemoved = true if you want
        /// to clone without "removed" child objects.
        /// </summary>
        public XmlItem GetClone(bool withChilds, bool skipRemoved = false)
        {
            // An item whose OverrideMode is exactly "Remove" clones to null, so its whole subtree
            // is left out of the parent's clone; a missing OverrideMode counts as "Replace".
            if (skipRemoved)
            {
                var overrideMode = GetAttribute("OverrideMode", "Replace");
                if (overrideMode == "Remove")
                    return null;
            }
            var clone = new XmlItem(Name);
            foreach (NameValue NV in Attributes)
            {
                // Attributes are copied through SetAttribute, so empty values are not carried
                // over.
                clone.SetAttribute(NV.Name, NV.Value);
            }
            if (withChilds)
            {
                foreach (XmlItem xml in ChildItems)
                {
                    var clonedChild = xml.GetClone(withChilds, skipRemoved);
                    if (!Utils.IsNull(clonedChild))
                        clone.Add(clonedChild);
                }
            }
            // IndentValue is not copied, so the clone starts with true.
            clone.Value = Value;
            return clone;
        }
        //---------------------------------------
        public XmlItem GetCloneWithoutRemoved()
        {
            return GetClone(true, true);
        }
        //---------------------------------------
        public XmlItem GetClone()
        {
            return GetClone(true, false);
        }
        //---------------------------------------
        private static XmlItem CreateFromNode(System.Xml.XmlNode Node)
        {
            XmlItem Item = new XmlItem(Node.Name);
            if (Node.Attributes != null)
            {
                foreach (XmlAttribute A in Node.Attributes)
                {
                    Item.SetAttribute(A.Name, A.Value);
                }
            }
            StringBuilder SB = new StringBuilder();
            if (Node.ChildNodes != null)
            {
                foreach (XmlNode N in Node.ChildNodes)
                {
                    // Comments are dropped, text nodes are joined into one value, and every other
                    // node type becomes a child item.
                    if (N.NodeType != XmlNodeType.Comment)
                    {
                        if (N.NodeType == XmlNodeType.Text)
                            SB.Append(N.Value);
                        else
                            Item.Add(CreateFromNode(N));
                    }
                }
            }
            if (!Utils.IsEmpty(SB))
                Item.Value = XmlUtils.RemoveTextIndentFromValue(SB.ToString());
            return Item;
        }
        //---------------------------------------
        public static XmlItem Parse(string XmlText)
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(XmlText);
            // Only the document element and its descendants are kept; the declaration and any
            // top-level comments are dropped.
            return CreateFromNode(Doc.DocumentElement);
        }
        //---------------------------------------
    }
    //******************
}
