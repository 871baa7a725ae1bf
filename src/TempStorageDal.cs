using ParserInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using XMLManager;

namespace DataAccessLayer
{
    /// <summary>
    /// Saves batches of events to XML files in a local folder instead of the database.
    /// CreateRepository must run first, or the folder may not exist.
    /// </summary>
    public class TempStorageDal : IDalEvents
    {
        string tempStorage = null;
        public TempStorageDal(string tempStoragePath)
        {
            this.tempStorage = tempStoragePath;
        }

        public bool SaveData(IEnumerable<AuditEvent> auditEvents)
        {
            // The file name starts with DateTime.Now.Ticks, so files sort by time; the Guid after it
            // keeps two saves within the same clock tick from writing to the same path.
            string path = Path.Combine(tempStorage, @"Lepide_" + DateTime.Now.Ticks.ToString() + @"_" + Guid.NewGuid().ToString("N") + @".xml");
            XMLGenerator xmlGenerator = new XMLGenerator();
            xmlGenerator.SaveXML(path, auditEvents, typeof(List<AuditEvent>));
            return true;
        }

        public void CreateRepository()
        {
            if (!Directory.Exists(tempStorage))
            {
                Directory.CreateDirectory(tempStorage);
            }
        }

        public bool DataInertionSignal()
        {
            // Always returns true, so callers are always signalled to proceed.
            return true;
        }
    }
}
