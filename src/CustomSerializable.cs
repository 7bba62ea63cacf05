/*
 * Converts objects to and from a small XML format by reflection. Serialize turns bool and the
 * listed primitive types into invariant-culture strings. When an XmlDocument is supplied, it also
 * turns lists into "list" elements, dictionaries into "dictionary" elements and objects of
 * attribute-marked classes into "struct" elements holding their marked fields, recursing through
 * DoCustomSerializable. Unserialize goes the other way. A "struct" node is rebuilt from the type
 * named in its name attribute; a "list" or "dictionary" node needs the declared generic type of
 * the field it fills. Text values are parsed back by UnserializeAs. Anything that cannot be
 * rebuilt comes back as null and is skipped by the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BrivoNia{
  /// <summary>
  /// Placed on a class, it makes instances of that class serializable as "struct" nodes. Placed on
  /// a field, it selects that field for writing and reading.
  /// </summary>
  [ComVisibleAttribute(true)]
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
  [Serializable]
  public sealed class CustomSerializableAttribute : Attribute{
  }

  /// <summary>
  /// staticTypes below lists the types written as plain text; bool is in the list but is handled
  /// before the lookup, and char and string fall through to ToString.
  /// </summary>
  public static class CustomSerializable{
    //----------------------------------------
    //  items de serializacion
    //----------------------------------------
    private static List<Type> staticTypes = new List<Type>(){
      typeof(bool),
      typeof(byte),
      typeof(char),
      typeof(decimal),
      typeof(double),
      typeof(float),
      typeof(int),
      typeof(long),
      typeof(sbyte),
      typeof(short),
      typeof(string)
    };

    /// <summary>
    /// Without a document only scalars produce output; lists, dictionaries and marked objects
    /// return null here, which is how dictionary keys are limited to scalar values.
    /// </summary>
    public static object Serialize(object o){
      return Serialize(o, null);
    }

    /// <summary>
    /// Returns a string for bool and the primitive types, an XmlNode for lists, dictionaries and
    /// marked classes when doc is given, and null for null or anything else.
    /// </summary>
    public static object Serialize(object o, XmlDocument doc){
      if (o == null)
        return null;
      System.Type t = o.GetType();
      // Written by hand rather than with ToString, so the text is always lowercase "true"/"false".
      if (t.Equals(typeof(Boolean))){
        if (!((System.Boolean)o)) return "false";
        return "true";
      }
      // Numbers use the invariant culture so that, for example, 1.5 is written "1.5" under any
      // current culture and UnserializeAs can read it back.
      if (staticTypes.Contains(t)){
        if (t.Equals(typeof(byte)))   return ((System.Byte)o).ToString(CultureInfo.InvariantCulture);
        if (t.Equals(typeof(decimal))) return ((System.Decimal)o).ToString(CultureInfo.InvariantCulture);
        if (t.Equals(typeof(double)))  return ((System.Double)o).ToString(CultureInfo.InvariantCulture);
        if (t.Equals(typeof(float)))   return ((System.Single)o).ToString(CultureInfo.InvariantCulture);
        if (t.Equals(typeof(int)))     return ((System.Int32)o).ToString(CultureInfo.InvariantCulture);
        if (t.Equals(typeof(long)))    return ((System.Int64)o).ToString(CultureInfo.InvariantCulture);
        if (t.Equals(typeof(sbyte)))   return ((System.SByte)o).ToString(CultureInfo.InvariantCulture);
        if (t.Equals(typeof(short)))   return ((System.Int16)o).ToString(CultureInfo.InvariantCulture);
        // Reached by char and string, which have no culture-dependent formatting.
        return o.ToString();
      }
      // Any other object, or a container when doc is null, yields null, and callers then drop or
      // leave empty the slot it would have filled.
      if (doc != null && isCustomSerializable(o))
        return DoCustomSerializable(o, doc);
      return null;
    }

    /// <summary>
    /// Checks the runtime type: any IList or IDictionary qualifies, and so does any class carrying
    /// CustomSerializableAttribute; o must be non-null, as Serialize ensures.
    /// </summary>
    public static Boolean isCustomSerializable(object o){
      // si es una lista o un diccionario, incluirlo
      if (typeof(IList).IsAssignableFrom(o.GetType()))
        return true;
      if (typeof(IDictionary).IsAssignableFrom(o.GetType()))
        return true;
      // si tiene atributos que lo hagan serializable -> true
      if (GetAttribute(o, typeof(CustomSerializableAttribute)) != null)
        return true;
      return false;
    }

    /// <summary>
    /// Looks only at attributes declared directly on the field, not inherited ones.
    /// </summary>
    public static Boolean isCustomSerializable(FieldInfo f){
      Object[] attrs = f.GetCustomAttributes(false);
      foreach (Attribute a in attrs)
        if (a is CustomSerializableAttribute)
          return true;
      return false;
    }

    /// <summary>
    /// Returns the first method whose name matches exactly, or null when none does.
    /// </summary>
    private static MethodInfo GetMethodByName(MethodInfo[] methodInfo, string name){
      foreach (MethodInfo mi in methodInfo)
        if (mi.Name == name)
          return mi;
      return null;
    }

    /// <summary>
    /// Builds the element for a container or marked object; nested values go back through Serialize
    /// with the same doc, so a list of dictionaries nests a "dictionary" element inside each
    /// "item".
    /// </summary>
    private static XmlNode DoCustomSerializable(object o, XmlDocument doc){
      if (o == null)
        return null;

      XmlNode node = null;
      System.Type t = o.GetType();
      // lista
      if (typeof(IList).IsAssignableFrom(t)){
        // For example, a List<int> holding 1 and 2 becomes a "list" element with two "item"
        // children whose texts are "1" and "2".
        node = doc.CreateElement("list");
        IList l = (IList)o;
        foreach (object elem in l){
          XmlNode inode = doc.CreateElement("item");
          Object item = Serialize(elem, doc);
          // A null element or one that cannot be serialized still gets an empty item, so positions
          // are kept in the XML.
          if (item is String)
            inode.InnerText = (String)item;
          else if (item is XmlNode)
            inode.AppendChild((XmlNode)item);
          node.AppendChild(inode);
        }
      }else
      // diccionario
      if (typeof(IDictionary).IsAssignableFrom(t)){
        node = doc.CreateElement("dictionary");
        IDictionary d = (IDictionary)o;
        foreach (DictionaryEntry de in d){
          XmlNode inode = doc.CreateElement("item");
          // The key is serialized without a document, so only scalar keys produce a string;
          // entries with other keys are left out entirely.
          Object k = Serialize(de.Key);
          // la clave es siempre un string
          if (k != null && k is String){
            XmlAttribute key = doc.CreateAttribute("key");
            key.Value = (String)k;
            inode.Attributes.Append(key);
            // serializar el value
            Object value = Serialize(de.Value, doc);
            if (value is String)
              inode.InnerText = (String)value;
            else if (value is XmlNode)
              inode.AppendChild((XmlNode)value);
            node.AppendChild(inode);
          }
        }
      }else{
        // clase/struct
        node = doc.CreateElement("struct");
        // añadir el tipo al nodo
        XmlAttribute structType = doc.CreateAttribute("name");
        // FullName carries no assembly name, which limits where Unserialize can find the type
        // again.
        structType.Value = o.GetType().FullName;
        node.Attributes.Append(structType);
        // añadir los fields 
        FieldInfo[] fields = t.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        // Unmarked fields are skipped, as are marked fields that are null or whose value
        // serializes to null; neither leaves a "field" element.
        foreach (FieldInfo f in fields){
          if (isCustomSerializable(f)){
            object value = f.GetValue(o);
            if (value != null){
              object serialized = Serialize(value, doc);
              if (serialized != null){
                // insertar en el nodo, con su nombre como atributo
                XmlElement xe = doc.CreateElement("field");
                XmlAttribute name = doc.CreateAttribute("name");
                name.Value = f.Name;
                xe.Attributes.Append(name);
                if (serialized is String)
                  xe.InnerText = (String)serialized;
                else if (serialized is XmlNode)
                  xe.AppendChild((XmlNode)serialized);
                node.AppendChild(xe);
              }
            }
          }
        }
      }
      return node;
    }

    /// <summary>
    /// Matches the exact attribute type on the object's runtime type; t must derive from Attribute
    /// or an ArgumentException is thrown.
    /// </summary>
    private static Attribute GetAttribute(object o, Type t){
      if (!t.IsSubclassOf(typeof(Attribute)))
        throw new ArgumentException("T is not System.Attribute");
      Attribute[] attrArray = Attribute.GetCustomAttributes(o.GetType());
      foreach (Attribute attr in attrArray)
        if (attr.GetType().Equals(t))
          return attr;
      return null;
    }

    /// <summary>
    /// With no known type, only a "struct" root can be rebuilt; a "list" or "dictionary" root
    /// returns null.
    /// </summary>
    public static Object Unserialize(XmlNode settingNode){
      return Unserialize(settingNode, null);
    }

    /// <summary>
    /// knownType is the declared type of the slot being filled and is needed only for lists and
    /// dictionaries, whose generic arguments give the item types.
    /// </summary>
    private static Object Unserialize(XmlNode settingNode, Type knownType){
      if (settingNode == null)
        return null;
      // obtener el nombre del nodo
      string nodeType = settingNode.Name;
      // ver si el nodo es struct
      switch (nodeType){
      case "struct":
        XmlAttribute xmlattrs = settingNode.Attributes["name"];
        if (xmlattrs == null)
          return null;
        string structTypeName = xmlattrs.Value;
        Type structType = null;
        try{
          // Type.GetType with a bare full name searches only the calling assembly and the core
          // library; lookup errors are swallowed and treated as type not found.
          structType = Type.GetType(structTypeName);
        }catch { }
        if (structType == null)
          // tipo no encontrado
          return null;
        // recuperar el constructor por defecto
        ConstructorInfo ctorDefault = structType.GetConstructor(
          BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
          null,
          new Type[] { },
          new ParameterModifier[] { }
        );
        // A parameterless constructor, public or not, is required to create the empty instance the
        // fields are written into.
        if (ctorDefault == null)
          return null;
        // crear una instancia vacia del tipo
        Object o = ctorDefault.Invoke(null);
        // recuperar el diccionario
        Dictionary<string, FieldInfo> serializedFields = GetSerializableFields(structType);
        // recuperar los fields a unserializar
        XmlNodeList nodes = settingNode.SelectNodes("field");
        // recorrerlos
        foreach (XmlNode itemNode in nodes){
          // recuperar el atributo que indica el name
          XmlAttribute name = itemNode.Attributes["name"];
          // Field elements without a name, or naming a field that is not marked on this type, are
          // ignored, so extra or stale entries do no harm.
          if (name != null){
            // comprobar si el name está en el diccionario
            string fieldName = name.Value;
            if (fieldName != null && serializedFields.ContainsKey(fieldName)){
              // recuperar el MemberInfo correspondiente
              FieldInfo fieldInfo = serializedFields[fieldName];
              // recuperar el tipo serializado del item
              XmlNodeList valueNodes = itemNode.SelectNodes("struct|list|dictionary");
              // A field with no nested container element is read from its text; otherwise the
              // first struct, list or dictionary child is rebuilt using the field's declared type.
              object fieldVal;
              // detectar si es un item simple
              if (valueNodes == null || valueNodes.Count == 0)
                fieldVal = UnserializeAs(itemNode.InnerText, fieldInfo.FieldType);
              else
                fieldVal = Unserialize(valueNodes[0], fieldInfo.FieldType);
              // asignar el campo anterior al miembro de la estructura
              fieldInfo.SetValue(o, fieldVal);
            }
          }
        }
        return o;
      // Only generic lists with exactly one type argument qualify, such as List<int>; a type
      // without generic arguments returns null.
      case "list":
        // comprobar que el tipo de la lista coincide
        if (knownType == null || !typeof(IList).IsAssignableFrom(knownType))
          return null;
        Type[] genericTypes1 = knownType.GetGenericArguments();
        if (genericTypes1.Length != 1)
          return null;
        ConstructorInfo ctordefList = knownType.GetConstructor(
          BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
          null,
          new Type[] { },
          new ParameterModifier[] { }
        );
        IList result = null;
        if (ctordefList != null)
          result = (IList)ctordefList.Invoke(null);
        if (result == null)
          return null;
        //recuperar items
        XmlNodeList items1 = settingNode.SelectNodes("item");
        foreach (XmlNode n in items1){
          // Items that parse to null are dropped, so empty items written for null elements shrink
          // the list; for string items, however, an empty item comes back as "" rather than being
          // dropped.
          object item = UnserializeAs(n, genericTypes1[0]);
          if (item != null)
            result.Add(item);
        }
        return result;
      // Requires exactly two generic arguments, such as Dictionary<string,int>, giving the key and
      // value types.
      case "dictionary":
        // comprobar que el tipo del diccionario coincide
        if (knownType == null || !typeof(IDictionary).IsAssignableFrom(knownType))
          return null;
        Type[] genericTypes2 = knownType.GetGenericArguments();
        if (genericTypes2.Length != 2)
          return null;
        ConstructorInfo ctordefByDictionary = knownType.GetConstructor(
          BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
          null,
          new Type[] { },
          new ParameterModifier[] { }
        );
        IDictionary result2 = null;
        if (ctordefByDictionary != null)
          result2 = (IDictionary)ctordefByDictionary.Invoke(null);
        if (result2 == null)
          return null;
        // itemar, y recuperar las keys
        XmlNodeList items2 = settingNode.SelectNodes("item");
        foreach (XmlNode itemNode in items2){
          XmlAttribute key = itemNode.Attributes["key"];
          if (key != null && key.Value != null){
            // Keys are parsed from text, so only scalar key types work; an unparsable key or a
            // null value skips the entry.
            object knownKey = UnserializeAs(key.Value, genericTypes2[0]);
            if (knownKey != null){
              object knownValue = UnserializeAs(itemNode, genericTypes2[1]);
              // With Dictionary<,>, a key attribute that repeats an earlier one makes Add throw.
              if (knownValue != null)
                result2.Add(knownKey, knownValue);
            }
          }
        }
        return result2;
      default:
        return null;
      }
    }

    /// <summary>
    /// Parses text for the scalar types only; other types, and text that fails to parse, return
    /// null. Numbers accept NumberStyles.Any, so, for example, "1,000" reads as 1000 for int.
    /// </summary>
    public static Object UnserializeAs(string value, Type type){
      if (type.Equals(typeof(string)))  return value;
      // Accepts "true"/"false" in any letter case, or "1"/"0", after trimming; anything else gives
      // null.
      if (type.Equals(typeof(bool))){
        string val = value.Trim();
        if (val.ToLower() == "false") return false;
        if (val == "0") return false;
        if (val.ToLower() == "true") return true;
        if (val == "1") return true;
        return null;
      }
      if (type.Equals(typeof(byte))){
        byte res;
        if (byte.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      // An exact single character wins. Otherwise a single character left after trimming is used,
      // so " x " gives 'x'. Otherwise longer text gives its first character, so "ab" gives 'a';
      // empty text gives null.
      if (type.Equals(typeof(char))){
        string r = value;
        if (r.Length == 1) return r[0];
        string trimmed = r.Trim();
        if (trimmed.Length == 1) return trimmed[0];
        if (r.Length > 1) return r[0];
        return null;
      }
      if (type.Equals(typeof(decimal))){
        decimal res;
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      if (type.Equals(typeof(double))){
        double res;
        if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      if (type.Equals(typeof(float))){
        float res;
        if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      if (type.Equals(typeof(int))){
        int res;
        if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      if (type.Equals(typeof(long))){
        long res;
        if (long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      if (type.Equals(typeof(sbyte))){
        sbyte res;
        if (sbyte.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      if (type.Equals(typeof(short))){
        short res;
        if (short.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) return res;
        return null;
      }
      return null;
    }

    /// <summary>
    /// Reads an item or value element according to the expected type: scalars from its text,
    /// containers from exactly one matching child element, and zero or several matching children
    /// give null.
    /// </summary>
    private static object UnserializeAs(XmlNode itemNode, Type type){
      // comprobar si es un tipo simple
      if (staticTypes.Contains(type))
        return UnserializeAs(itemNode.InnerText, type);
      // comprobar si es lista
      if (typeof(IList).IsAssignableFrom(type)){
        XmlNodeList list = itemNode.SelectNodes("list");
        if (list.Count != 1)
          return null;
        return Unserialize(list[0], type);
      }
      // comprobar si es diccionario
      if (typeof(IDictionary).IsAssignableFrom(type)){
        XmlNodeList diccionaryList = itemNode.SelectNodes("dictionary");
        if (diccionaryList.Count != 1)
          return null;
        return Unserialize(diccionaryList[0], type);
      }
      // no es list y no es diccionario
      XmlNodeList structList = itemNode.SelectNodes("struct");
      if (structList.Count != 1)
        return null;
      XmlNode structNode = structList[0];
      // recuperar el tipo del nodo
      XmlAttribute xmlattr = structNode.Attributes["name"];
      // The struct's recorded name must equal the expected type's FullName, so an item holding a
      // subclass of the declared element type is rejected here.
      if (xmlattr == null)
        return null;
      // comprobar que el tipo del struct coincide
      if (xmlattr.Value != type.FullName)
        return null;
      return Unserialize(structNode, type);
    }

    /// <summary>
    /// Maps field names to the fields marked with CustomSerializableAttribute, including non-public
    /// ones, for name lookups during reading.
    /// </summary>
    private static Dictionary<string, FieldInfo> GetSerializableFields(Type stType){
      Dictionary<string, FieldInfo> serializedFields = new Dictionary<string, FieldInfo>();
      FieldInfo[] fields = stType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
      foreach (FieldInfo field in fields){
        object[] attrs = field.GetCustomAttributes(typeof(CustomSerializableAttribute), false);
        if (attrs != null && attrs.Length > 0)
          serializedFields.Add(field.Name, field);
      }
      return serializedFields;
    }
  }
}
