/*
 * Checks the XML format of CustomSerializable: a Configuration round trip, simple values written
 * and read in invariant culture, and lists and dictionaries read against a target type. Lee calls
 * the two-argument Unserialize by reflection, because a collection can only be read when the type
 * it should become is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace BrivoNia.Tests
{
    /// <summary>The rules of the format config.xml is read in.</summary>
    public class CustomSerializableTests
    {
        static object Lee(XmlNode nodo, Type tipo)
        {
            return Ayuda.Llama(typeof(CustomSerializable), "Unserialize", nodo, tipo);
        }

        [Fact]
        public void Configuracion_ida_y_vuelta_sin_los_campos_nulos()
        {
            XmlDocument doc = new XmlDocument();
            // DefaultElecciones is left null and so gets no field; booleans are written in lower
            // case.
            XmlNode nodo = (XmlNode)CustomSerializable.Serialize(new Configuration() { DefaultINE = "Madrid", LockINE = true, useTimeStamp = false }, doc);

            Assert.Equal("struct", nodo.Name);
            Assert.Equal("BrivoNia.Configuration", nodo.Attributes["name"].Value);
            Assert.Null(nodo.SelectSingleNode("field[@name='DefaultElecciones']"));
            Assert.Equal("true", nodo.SelectSingleNode("field[@name='LockINE']").InnerText);
            // Read back with no type given, the struct's name attribute says which type to build.
            Configuration c = (Configuration)CustomSerializable.Unserialize(nodo);
            Assert.Equal("Madrid", c.DefaultINE);
            Assert.True(c.LockINE);
            Assert.False(c.useTimeStamp);
            Assert.Null(c.DefaultElecciones);
        }

        [Fact]
        public void Valores_simples_en_cultura_invariante()
        {
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            // es-ES writes 1.5 as 1,5, so this culture shows that both writing and reading ignore
            // the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-ES");
            try
            {
                Assert.Equal("1.5", CustomSerializable.Serialize(1.5));
                Assert.Equal(1.5, CustomSerializable.UnserializeAs("1.5", typeof(double)));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = antes;
            }
            Assert.Equal("false", CustomSerializable.Serialize(false));
            // Booleans are trimmed, case-insensitive, and take 0 as false; anything else, like si,
            // gives null.
            Assert.Equal(true, CustomSerializable.UnserializeAs(" TRUE ", typeof(bool)));
            Assert.Equal(false, CustomSerializable.UnserializeAs("0", typeof(bool)));
            Assert.Null(CustomSerializable.UnserializeAs("si", typeof(bool)));
            // A char takes the first character after trimming; empty text has none and gives null.
            Assert.Equal('a', CustomSerializable.UnserializeAs(" a ", typeof(char)));
            Assert.Equal('a', CustomSerializable.UnserializeAs("ab", typeof(char)));
            Assert.Null(CustomSerializable.UnserializeAs("", typeof(char)));
            // Out-of-range or unparsable text gives null: 300 does not fit in a byte.
            Assert.Null(CustomSerializable.UnserializeAs("300", typeof(byte)));
            Assert.Null(CustomSerializable.UnserializeAs("1", typeof(DateTime)));
            // The one-argument Serialize returns null for a list.
            Assert.Null(CustomSerializable.Serialize(new List<int>()));
        }

        [Fact]
        public void Listas_y_diccionarios()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode lista = (XmlNode)CustomSerializable.Serialize(new List<int>() { 1, 2 }, doc);
            // The appended item "no" is not an int. Reading as List<int> skips it, while reading
            // with no type, or as a dictionary, gives null.
            lista.AppendChild(doc.CreateElement("item")).InnerText = "no";
            Assert.Equal(new List<int>() { 1, 2 }, Lee(lista, typeof(List<int>)));
            Assert.Null(CustomSerializable.Unserialize(lista));
            Assert.Null(Lee(lista, typeof(Dictionary<string, int>)));
            Assert.Equal(new List<bool>() { true, false }, Lee((XmlNode)CustomSerializable.Serialize(new List<bool>() { true, false }, doc), typeof(List<bool>)));
            // A null element or value still gets its empty item.
            Assert.Equal(new[] { "a", "" }, ((XmlNode)CustomSerializable.Serialize(new List<string>() { "a", null }, doc)).SelectNodes("item").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("", ((XmlNode)CustomSerializable.Serialize(new Dictionary<string, string>() { { "a", null } }, doc)).SelectSingleNode("item[@key='a']").InnerText);

            // The keys "a" and 7 each get an item, while the plain object key is dropped. Read as
            // Dictionary<string, string>, 7 comes back as the string "7".
            XmlNode dic = (XmlNode)CustomSerializable.Serialize(new Dictionary<object, string>() { { "a", "x" }, { 7, "y" }, { new object(), "z" } }, doc);
            Assert.Equal(2, dic.SelectNodes("item").Count);
            Dictionary<string, string> leido = (Dictionary<string, string>)Lee(dic, typeof(Dictionary<string, string>));
            Assert.Equal("x", leido["a"]);
            Assert.Equal("y", leido["7"]);

            XmlElement desconocido = doc.CreateElement("struct");
            desconocido.SetAttribute("name", "BrivoNia.NoExiste");
            Assert.Null(CustomSerializable.Unserialize(desconocido));
            // The name of a type that exists but is not a struct also reads as null.
            desconocido.SetAttribute("name", "BrivoNia.FormAviso");
            Assert.Null(CustomSerializable.Unserialize(desconocido));
        }
    }
}
