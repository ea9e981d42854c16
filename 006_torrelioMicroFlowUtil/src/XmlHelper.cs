/*
 * Serializes objects to and from XML or binary, and reads or changes values in XML strings by
 * XPath. XmlSerializer instances are built once per type and cached in a static dictionary under a
 * lock on the XmlHelper type. XmlSerialize and the XmlDeserialize extension both go through that
 * cache. RemoveAllNamespaces rebuilds an element tree with local names only. The XPath readers and
 * SetValueByXpath can call it first so that unprefixed paths match namespaced documents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Wmhelp.XPath2;

namespace torrelio.MicroFlow.Util
{
    public static class XmlHelper
    {
        /// <summary>
        /// Entries are added on first use of a type and never removed.
        /// </summary>
        private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Never assigned here, so every serializer is built with no extra types.
        /// </summary>
        private static Type[] _serializableTypes = null;

        private static XmlSerializer GetSerializerFor<T>()
        {
            // Locking around both the check and the add keeps two threads from adding the same
            // type and hitting a duplicate-key exception.
            lock (typeof(XmlHelper))
            {
                Type type = typeof(T);

                if (!serializers.ContainsKey(type))
                {
                    XmlSerializer serializer = new XmlSerializer(type, _serializableTypes);
                    serializers.Add(type, serializer);
                }

                return serializers[type];
            }
        }

        public static string XmlSerialize<T>(this object obj, bool removeNameSpaces = false, bool indent = false)
        {
            XmlSerializer serializer = GetSerializerFor<T>();
            StringBuilder sb = new StringBuilder();
            var xmlSetting = new XmlWriterSettings();
            if (indent)
            {
                xmlSetting.Indent = true;
            }

            using (XmlWriter writer = XmlWriter.Create(sb, xmlSetting))
            {
                serializer.Serialize(writer, obj);  
            }
            if (removeNameSpaces)
            {
                return RemoveAllNamespaces(sb.ToString().Replace("{@E@}", String.Empty));
            }
            return sb.ToString().Replace("{@E@}", String.Empty);
        }
             
        /// <summary>
        /// Any failure, including one from the serializer, is rethrown as an XmlException. Its
        /// message carries the original message, the stack trace and the whole XML, but not the
        /// original exception object.
        /// </summary>
        public static T XmlDeserialize<T>(this string xml)
        {
            try
            {
                xml = RemoveBOM(xml);
                XmlSerializer serializer = GetSerializerFor<T>();
                using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                {                                    
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch(Exception ex)
            {
                throw new XmlException(string.Format("Erro ao deserializar XML {0} - Trace {1} - XML: {2} ", ex.Message, ex.StackTrace, xml));
            }
        }

        /// <summary>
        /// BinDeserialize reverses this format and casts the result to T, throwing
        /// InvalidCastException when the types do not match.
        /// </summary>
        public static byte[] BinSerialize(object obj)
        {
            IFormatter formatter = new BinaryFormatter();

            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public static T BinDeserialize<T>(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
                return BinDeserialize<T>(stream);
        }

        public static T BinDeserialize<T>(Stream stream)
        {
            IFormatter formatter = new BinaryFormatter();
            return (T)formatter.Deserialize(stream);
        }

        public static string RemoveAllNamespaces(string xmlDocument)
        {
            //remove BOM to doesnt give error to XDocument.Parse
            xmlDocument = RemoveBOM(xmlDocument);
            // XElement.Parse throws on malformed input, and the string returned is indented and
            // has no XML declaration.
            return RemoveAllNamespaces(XElement.Parse(xmlDocument)).ToString();
        }

        public static XElement RemoveAllNamespaces(XElement xmlDocument)
        {
            try
            {
                // Rebuilds each element under its local name. It recurses into child elements and
                // copies other nodes, such as text, as they are. Namespace declarations are
                // dropped, and other attributes keep only their local name and value. Example:
                // <p:a xmlns:p="ns" p:id="1"><p:b/></p:a> becomes <a id="1"><b /></a>.
                return new XElement(xmlDocument.Name.LocalName,
                        (from n in xmlDocument.Nodes() select (n is XElement) ? RemoveAllNamespaces(n as XElement) : n),
                        (xmlDocument.HasAttributes)? 
                           from a in xmlDocument.Attributes() where !a.IsNamespaceDeclaration select new XAttribute(a.Name.LocalName, a.Value)
                           : null
                 );
            }
            catch(Exception)
            {
                // Reached when the rebuild throws, for example when two attributes reduce to the
                // same local name. A leaf element is rebuilt with its text and its original
                // attributes. Otherwise only child elements are kept, so the element's attributes
                // and any text mixed in with the children are lost.
                if(!xmlDocument.HasElements)
                {
                    XElement xElement = new XElement(xmlDocument.Name.LocalName);
                    xElement.Value = xmlDocument.Value;

                    foreach (XAttribute attribute in xmlDocument.Attributes())
                        xElement.Add(attribute);

                    return xElement;
                }
                return new XElement(xmlDocument.Name.LocalName,
                              (from el in xmlDocument.Elements() select RemoveAllNamespaces(el))
                 );
            }
        }

        /// <summary>
        /// Re-indents through XmlDocument and an XmlTextWriter over a UTF-16 memory stream.
        /// Malformed XML gives an empty string, while other exceptions propagate.
        /// </summary>
        public static string FormatXml(string XML)
        {
            string Result = "";

            try
            {
                MemoryStream MS = new MemoryStream();
                XmlTextWriter W = new XmlTextWriter(MS, System.Text.Encoding.Unicode);
                XmlDocument D = new XmlDocument();

                // Load the XmlDocument with the XML.
                D.LoadXml(XML);


                // Format using the XmlTextWriter.
                W.Formatting = System.Xml.Formatting.Indented;
                D.WriteContentTo(W);
                W.Flush();
                MS.Flush();
                // Rewinding is needed because the writer left the position at the end of the
                // stream.
                MS.Position = 0;

                StreamReader SR = new StreamReader(MS);

                // Extract the text from the MemoryStream.
                String FormattedXML = SR.ReadToEnd();

                MS.Close();
                W.Close();

                Result = FormattedXML;
            }
            catch (System.Xml.XmlException)
            {
            }
            return Result;
        }

        private static String RemoveBOM(String contents)
        {
            if (contents.Length > 1 && contents.Substring(0, 1).ToCharArray()[0] == '\xFEFF')
            {
                contents = contents.Substring(1);
            }
            if (contents.StartsWith("ï»¿"))
            {
                contents = contents.Replace("ï»¿", "");
            }
            return contents;
        }
               
        /// <summary>
        /// Evaluates the XPath in two passes. The first pass uses XPathDocument and returns the
        /// string value of the first selected node. If that pass throws, the second pass reloads
        /// the content as an XmlDocument and keeps the result only when it is a string. With
        /// removeNameSpace, the stripping runs outside both try blocks, so malformed XML throws
        /// from it.
        /// </summary>
        public static String GetValueByXPathComplete(String content, String xPathFind, Boolean removeNameSpace = false)
        {
            if(removeNameSpace)
            {
                content = RemoveAllNamespaces(content);
            }
                       
            var xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(content));

            try
            {
                var xPathNavigator = new XPathDocument(xmlStream).CreateNavigator();
                var xpExpression = xPathNavigator.Compile(xPathFind);

                // Boolean and Number results return at once as invariant-culture text, for example
                // count(//item) over three items gives 3. String expressions such as concat make
                // Select throw, and the XmlDocument pass below answers them.
                var returnType = xpExpression.ReturnType;

                //if xpath compile result is boolean or number return directly
                if (returnType.ToString().Equals("Boolean") || returnType.ToString().Equals("Number"))
                {
                    return Convert.ToString(xPathNavigator.Evaluate(xpExpression), CultureInfo.InvariantCulture);
                }

                var nodeIterator = xPathNavigator.Select(xpExpression);

                // iterate over the results
                while (nodeIterator.MoveNext())
                {
                    //clone the navigator
                    XPathNavigator nav2 = nodeIterator.Current.Clone();
                    if (nav2 != null)
                    {
                        return nav2.Value;
                    }
                }
            }
            catch (Exception)
            {
                // Just try again using xmldocument
            }

            try
            {
                var xDoc = new XmlDocument();
                xDoc.LoadXml(content);
                // A node-set at this point, including a path that matched nothing in the first
                // pass, yields an empty string.
                return (xDoc.CreateNavigator().Evaluate(xPathFind) as string) ?? String.Empty;
               
            }
            catch (Exception)
            {
                //Invalid Xml Content
            }
            return String.Empty;
        }

        /// <summary>
        /// Applies the XPath 2.0 engine from Wmhelp.XPath2 to a copy with namespaces stripped and
        /// returns the first selected value as a string. Returns an empty string when nothing
        /// matches or evaluation throws; the stripping runs before the try, so malformed XML still
        /// throws.
        /// </summary>
        public static String GetValueByXPath2(String content, String xPathFind)
        {
            content = RemoveAllNamespaces(content);
            try
            {
                var nodes = XDocument.Parse(content).Document.XPath2SelectValues(xPathFind);
                if (nodes.Any())
                {
                    return Convert.ToString(nodes.FirstOrDefault());
                }
            }
            catch(Exception)
            {
                //Do not remove
            }
            return String.Empty;
        }

        /// <summary>
        /// Sets the first node matched by xpath and returns the whole document's XML; with the
        /// default removeAllNamespaces the result is namespace-free. If loading fails or nothing
        /// matches, SelectSingleNode's null leads to an exception that is caught, and the document
        /// is returned as it stood after any stripping.
        /// </summary>
        public static string SetValueByXpath(String document, String xpath, String value, Boolean removeAllNamespaces = true)
        {

            if(removeAllNamespaces)
            {
                document = RemoveAllNamespaces(document);
            }

            try
            {
                XmlDocument xDoc = new System.Xml.XmlDocument();
                xDoc.Load(new StringReader(document));

                XPathNavigator navigator = xDoc.CreateNavigator();
                navigator.SelectSingleNode(xpath).SetValue(value);
                return navigator.OuterXml;
            }
            catch (Exception)
            { 
                // Use this try for skip destroying the document
            }
            return document;        
        }
    }

}
