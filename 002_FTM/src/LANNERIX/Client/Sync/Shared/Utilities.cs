/*
 * Finds every type in a base type's own assembly that is assignable to that base, caching the
 * result per base type. It also turns objects to and from XML through serializers made by a
 * caller-supplied factory. The type cache is shared static state, filled under a lock with a
 * second check so that each base type's assembly is scanned once. Serialization writes no XML
 * declaration, and string input is encoded as UTF-8 bytes before it is read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace LANNERIX.Client.Sync.Shared
{
    internal class Utilities
    {
        public static Type[] GetSubClassTypes(IEnumerable<Type> lBaseTypes)
        {
            // Results are flattened across bases, so a type assignable to two listed bases appears
            // once for each base.
            return (from o in lBaseTypes
                    from t in GetSubClassTypes(o)
                    select t).ToArray();
        }

        public static Type[] GetSubClassTypes(Type tBase)
        {
            // The first check skips the lock once an entry is cached; the second check, inside the
            // lock, stops two threads that both missed from each scanning the assembly.
            if (!_InheritanceDictionary.ContainsKey(tBase))
            {
                lock (_lock)
                {
                    if (!_InheritanceDictionary.ContainsKey(tBase))
                    {
                        _InheritanceDictionary.TryAdd(tBase, tBase.Assembly.GetTypes().Where(tTest =>
                        {
                            return tBase.IsAssignableFrom(tTest);
                        }).ToList());
                    }
                }
            }
            // ToArray gives each caller its own copy of the cached list; tBase itself is included,
            // since a type is assignable from itself.
            return _InheritanceDictionary[tBase].ToArray();
        }

        public delegate XmlSerializer CreateSerializerDelegate();

        private static readonly object _lock = new object();
        private static ConcurrentDictionary<Type, List<Type>> _InheritanceDictionary = new ConcurrentDictionary<Type, List<Type>>();

        public static string Serialize(CreateSerializerDelegate csd, object o)
        {
            XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
            xsn.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            XmlWriterSettings xws = new XmlWriterSettings();
            xws.OmitXmlDeclaration = true;
            xws.Encoding = System.Text.Encoding.UTF8;

            using (StringWriter sw = new StringWriter())
            {
                XmlWriter xw = XmlWriter.Create(sw, xws);
                csd.Invoke().Serialize(xw, o, xsn);
                // Flush pushes the buffered output into the StringWriter before its text is read.
                xw.Flush();
                return sw.ToString();
            }
        }

        public static object Deserialize(CreateSerializerDelegate csd, string sSerializedInfo)
        {
            // Routing through the byte overload lets the XmlReader work on UTF-8 bytes.
            return Deserialize(csd, System.Text.Encoding.UTF8.GetBytes(sSerializedInfo));
        }

        public static object Deserialize(CreateSerializerDelegate csd, byte[] rgbSerializedInfo)
        {
            using (MemoryStream ms = new MemoryStream(rgbSerializedInfo))
            {
                return csd.Invoke().Deserialize(XmlReader.Create(ms));
            }
        }
    }
}
