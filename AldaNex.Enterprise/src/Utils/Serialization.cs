/*
 * Converts objects to XML text and back with XmlSerializer. The SerializeToXml extension writes
 * tab-indented XML with no declaration into a memory stream through the writer overload, then
 * reads it back as a string. When a filename is given, it also saves that string to the file. The
 * writer overload catches any exception and writes it to Trace instead of throwing.
 */
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System;

namespace AldaNex.Enterprise.Utils
{
    public static class Serialization
    {
        public static void SerializeToXml(object obj, XmlWriter xw)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(obj.GetType());
                ser.Serialize(xw, obj);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.Write(e);
            }
        }
        
        public static string SerializeToXml(this object obj, string filename = "", XmlWriter writeTo = null)
        {
            string data = filename;
            using (var ms = new MemoryStream())
            {
                var settings = new XmlWriterSettings { CheckCharacters = false, Indent = true, OmitXmlDeclaration = true, IndentChars = "\t" };
      
                using (XmlWriter xw = XmlWriter.Create(ms, settings))
                {
                    SerializeToXml(obj, xw);
                    // Rewinds the stream so reading starts at the first byte written.
                    ms.Position = 0;
                    data = new StreamReader(ms).ReadToEnd();
                    if (filename != "")
                    {
                        File.WriteAllText(filename, data);
                    }
                    return data;
                }
            }
        }

        public static T DeSerializeFromXml<T>(this string stringData)
        {
            var resultObject = default(T);
            System.Xml.Serialization.XmlSerializer xs;
            xs = new System.Xml.Serialization.XmlSerializer(typeof(T));

        
            // Null or empty input returns default(T) without reading; other input that does not
            // fit T lets the serializer's exception reach the caller.
            if (!string.IsNullOrEmpty(stringData))
            {
                using (XmlReader xr = XmlReader.Create(new StringReader(stringData)))
                {
                    resultObject = (T)xs.Deserialize(xr);
                    xr.Close();
                }
            }
            return resultObject;
        }
    }
}
