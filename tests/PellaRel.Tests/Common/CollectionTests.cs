/*
 * Exercises two shared helpers: a tree collection of items linked through Parent and Children, and
 * a parser that turns an XML row carrying an inline schema into a dictionary of typed values. The
 * tree test builds a three-level chain. It then checks lookup by name, the indented text form, a
 * deep copy, refusal of null and repeated children, and removal and clearing. The parser test
 * fills the id into one row template, so the same text serves both the typed case and the failing
 * case.
 */
using System;
using System.Collections.Generic;
using PellaRel.Common;
using PellaRel.Common.Collections;
using Xunit;

namespace PellaRel.Tests.Common
{
    public class CollectionTests
    {
        /// <summary>
        /// Clone copies only Name, so the parent and child links in a cloned tree must come from
        /// TreeCollection.Clone itself, which the clone checks below confirm.
        /// </summary>
        private class Node : ITreeItem<Node>, ICloneable
        {
            public string Name;
            public Node Parent { get; set; }
            public List<Node> Children { get; } = new List<Node>();
            public override string ToString() { return Name; }
            public object Clone() { return new Node { Name = Name }; }
        }

        [Fact]
        public void TreeCollection_BuildsFindsClonesAndRemoves()
        {
            var tree = new TreeCollection<Node>();
            var root = new Node { Name = "root" };
            var a = new Node { Name = "a" };
            var b = new Node { Name = "b" };
            tree.AddRoot(root);
            tree.Add(root, a);
            tree.Add(a, b);

            Assert.Same(b, tree.Find("b"));
            Assert.Null(tree.Find("zzz"));
            // Each line is indent, depth and tag: a node with children gets an opening and a
            // closing tag at its depth, and a leaf such as b gets one self-closing tag. Newlines
            // become bars so the expected text fits on one line.
            Assert.Equal(" - 0 - <root>|    - 1 - <a>|       - 2 - <b />|    - 1 - </a>| - 0 - </root>|",
                tree.ToString().Replace(Environment.NewLine, "|"));

            var clone = (TreeCollection<Node>)tree.Clone();
            Assert.Equal(tree.ToString(), clone.ToString());
            // A different instance shows the copy is deep, while the equal text and the parent
            // name show the links were rebuilt in the copy.
            Assert.NotSame(b, clone.Find("b"));
            Assert.Equal("a", clone.Find("b").Parent.Name);

            Assert.ThrowsAny<Exception>(() => tree.Add(root, null));
            // a is already in the tree, so adding it a second time must throw.
            Assert.ThrowsAny<Exception>(() => tree.Add(root, a));
            // Removing a detaches it from root and also clears b's Parent, so removal reaches the
            // whole subtree.
            tree.Remove(a);
            Assert.Empty(root.Children);
            Assert.Null(a.Parent);
            Assert.Null(b.Parent);
            tree.Clear();
            Assert.Null(tree.Root);
            Assert.Null(tree.Find("root"));
        }

        /// <summary>
        /// The inline schema types id as int, price as decimal with two fraction digits and
        /// changed_on as datetime; {0} is filled with the id text by each test.
        /// </summary>
        private const string Rows =
            "<root><xsd:schema targetNamespace=\"urn:schemas-microsoft-com:sql:SqlRowSet1\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
            "xmlns:sqltypes=\"http://schemas.microsoft.com/sqlserver/2004/sqltypes\" elementFormDefault=\"qualified\">" +
            "<xsd:import namespace=\"http://schemas.microsoft.com/sqlserver/2004/sqltypes\" schemaLocation=\"http://schemas.microsoft.com/sqlserver/2004/sqltypes/sqltypes.xsd\"/>" +
            "<xsd:element name=\"row\"><xsd:complexType>" +
            "<xsd:attribute name=\"id\" type=\"sqltypes:int\" use=\"required\"/>" +
            "<xsd:attribute name=\"name\"><xsd:simpleType><xsd:restriction base=\"sqltypes:nvarchar\" sqltypes:localeId=\"1033\"><xsd:maxLength value=\"50\"/></xsd:restriction></xsd:simpleType></xsd:attribute>" +
            "<xsd:attribute name=\"price\"><xsd:simpleType><xsd:restriction base=\"sqltypes:decimal\"><xsd:totalDigits value=\"10\"/><xsd:fractionDigits value=\"2\"/></xsd:restriction></xsd:simpleType></xsd:attribute>" +
            "<xsd:attribute name=\"changed_on\" type=\"sqltypes:datetime\"/>" +
            "</xsd:complexType></xsd:element></xsd:schema>" +
            "<row xmlns=\"urn:schemas-microsoft-com:sql:SqlRowSet1\" id=\"{0}\" name=\"Anna\" price=\"12.50\" changed_on=\"2020-01-15T10:30:00\"/></root>";

        [Fact]
        public void SqlXmlParser_TypesValuesByTheInlineSchema()
        {
            var parser = new SqlXmlParser();
            // With 7 filled in, the schema turns the id text into an int, so the boxed value
            // equals the number 7 rather than the string.
            var row = (IDictionary<string, object>)parser.DeserializeXml(string.Format(Rows, 7));

            Assert.Equal(7, row["id"]);
            Assert.Equal("Anna", row["name"]);
            Assert.Equal(12.50m, row["price"]);
            Assert.Equal(new DateTime(2020, 1, 15, 10, 30, 0), row["changed_on"]);
            // Empty input yields null instead of throwing.
            Assert.Null(parser.DeserializeXml(""));
            // The text seven cannot become an int, and the exception message names the key that
            // failed.
            var e = Assert.ThrowsAny<Exception>(() => parser.DeserializeXml(string.Format(Rows, "seven")));
            Assert.Contains("key = 'id'", e.Message);
        }
    }
}
