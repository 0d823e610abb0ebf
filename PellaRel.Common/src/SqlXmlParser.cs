/*
 * Turns an XML document whose root holds an inline XSD followed by data elements into
 * ExpandoObjects whose attribute values carry the types declared in that schema. DeserializeXml
 * first rewrites the remote sqltypes.xsd schemaLocation to a local name, parses the text and
 * passes the root to ParseElement. ParseElement compiles the inline schema together with an
 * embedded SqlTypes.xsd resource. For each non-schema child it converts every attribute to the
 * type the schema declares for it, then recurses into nested elements. Only the first expando
 * built from the root's children is returned.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Linq;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Dynamic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PellaRel.Common
{
    public class SqlXmlParser
    {
        private readonly XNamespace _schemaXNamespace;
        private readonly XName _schemaXName;
        /// <summary>
        /// Group 1 captures "schemaLocation=" so the replacement can keep it and swap only the
        /// quoted URL.
        /// </summary>
        private readonly Regex _reSqlTypesSchemaLocation = new Regex(@"(schemaLocation=)""http://schemas\.microsoft\.com/sqlserver/2004/sqltypes/sqltypes\.xsd""");

        public SqlXmlParser()
        {
            // XML Schema namespace; _schemaXName lets ParseElement find the inline xs:schema
            // element and skip it among the data elements.
            _schemaXNamespace = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
            _schemaXName = _schemaXNamespace.GetName("schema");
        }

        public ExpandoObject DeserializeXml(string xml)
        {
            // Null or empty input yields null rather than an empty expando.
            if (string.IsNullOrEmpty(xml)) return null;

            //replace microsoft schema.
            xml = SetLocalSqlTypesSchema(xml);

            XElement root = XDocument.Parse(xml).Root;
            // ParseElement returns one expando per non-schema child of the root; only the first is
            // kept, and an empty list gives null.
            return ParseElement(root).FirstOrDefault();
        }

        private string SetLocalSqlTypesSchema(string xml)
        {
            // $1 restores the captured "schemaLocation=", so the result reads
            // schemaLocation="pellarel.common.sqltypes.xsd"; the embedded SqlTypes.xsd added in
            // ParseElement supplies those types when the set compiles.
            return _reSqlTypesSchemaLocation.Replace(xml, "$1\"pellarel.common.sqltypes.xsd\"");
        }

        private List<ExpandoObject> ParseElement(XElement element)
        {
            //create schema from supplied schema info.
            var schema = new XmlSchemaSet();
            // Each element handed to ParseElement, nested ones included, must have its own
            // xs:schema child, because its types are read from there.
            using (var reader = new StringReader(element.Element(_schemaXName).ToString()))
            {
                schema.Add(XmlSchema.Read(reader, null));
            }

            //add local schema for compiling the sql types.
            using (var sqlTypesReader = new StreamReader(GetType().Assembly.GetManifestResourceStream("PellaRel.Common.SqlTypes.xsd")))
            {
                schema.Add(XmlSchema.Read(sqlTypesReader, null));
            }

            // Compiling fills in each global element's ElementSchemaType and each attribute's
            // datatype, which GetTypeMapping reads afterwards.
            schema.Compile();

            //iterate sibling elements creating expandoobject for each.
            var result = new List<ExpandoObject>();

            //type mappings cached per element name.
            var typeMappings = new Dictionary<string, Dictionary<string, Type>>();
            // Mappings are cached by local name only, so the namespace of the first element with a
            // given name serves every later element with that name.
            foreach (var element1 in element.Elements().Where(e => e.Name != _schemaXName))
            {
                var elementName = element1.Name.LocalName;
                if (!typeMappings.ContainsKey(elementName))
                {
                    // The first element seen with a given name must carry an xmlns attribute; its
                    // value is the namespace used to find the global element declaration.
                    typeMappings[elementName] = GetTypeMapping(schema, element1.Attribute("xmlns").Value, elementName);
                }

                var typeMapping = typeMappings[elementName];

                //create expando from attributes (skipping namespace)
                IDictionary<string, object> expando = new ExpandoObject();
                // xmlns attributes carry the namespace, not data, so they get no entry.
                foreach (var attribute1 in element1.Attributes().Where(a => a.Name.LocalName != "xmlns"))
                {
                    var key = attribute1.Name.LocalName;
                    //exception here to diagnose uncovered types.
                    try
                    {
                        // The schema's CLR value type drives the conversion, e.g. an attribute
                        // declared xs:int with value "42" becomes the Int32 42; an attribute
                        // missing from the mapping makes the lookup throw inside the try.
                        expando[key] = Convert.ChangeType(attribute1.Value, typeMapping[key], CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        // Wraps the failure with the raw value and attribute key; only the inner
                        // message is kept, not the inner exception.
                        throw new Exception(string.Format("attribute.Value = '{0}', key = '{1}', typeMapping[key] = '{2}'. Error: {3}", attribute1.Value, key, typeMapping[key], ex.Message));
                    }
                }

                //now iterate children recursively.
                Parallel.ForEach(element1.Elements(), e =>
                    {
                        var elementName1 = e.Name.LocalName;
                        // The key is the child's local name, so same-named siblings share one
                        // entry and only one of their lists remains.
                        expando[elementName1] = ParseElement(e);
                    }
                );
                result.Add(expando as ExpandoObject);
            }

            return result;
        }

        private Dictionary<string, Type> GetTypeMapping(XmlSchemaSet schema, string elementNamespace, string elementName)
        {
            // Looks up the compiled global element by namespace and local name; the cast expects
            // its type to be a complex type with attributes declared directly on it.
            var element = (XmlSchemaElement)schema.GlobalElements[new XmlQualifiedName(elementName, elementNamespace)];
            var elementType = element.ElementSchemaType as XmlSchemaComplexType;
            // Maps each attribute name to the CLR value type of its simple datatype, e.g.
            // xs:dateTime to DateTime.
            return elementType.Attributes.Cast<XmlSchemaAttribute>()
                .ToDictionary(a => a.Name, a => a.AttributeSchemaType.Datatype.ValueType);
        }
    }
}
