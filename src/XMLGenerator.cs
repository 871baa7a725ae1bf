using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public class XMLGenerator
    {
        /// <summary>
        /// Writes data to the file at path, serialised as type.
        /// </summary>
        public void SaveXML(string path, object data, Type type)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using (StreamWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, data);
            }
        }
    }
}
