using System;
using System.Collections.Generic;
using System.Linq;

namespace ParserInterfaces
{
    /// <summary>
    /// One audit event. It is XML-serialised by TempStorageDal and read from viewEvent_UA by
    /// AuditEventDal, whose key is Id.
    /// </summary>
    public class AuditEvent
    {
        public long Id { get; set; }
        public string Component { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string Who { get; set; }
        public DateTime When { get; set; }
        public string Operation { get; set; }
        public string What { get; set; }
        public string Where { get; set; }
        public string Severity { get; set; }
        public string ServerName { get; set; }
    }

    /// <summary>
    /// Where AdoDal writes: the connection string and the table that SaveData inserts into.
    /// </summary>
    public class DatabaseInfo
    {
        public string ConnectionString { get; set; }
        public string TableName { get; set; }
    }

    public interface IDal<AnyType>
    {
        void Add(AnyType anyType);
        void Save();
        IQueryable<AnyType> Search();
    }

    public interface IDalEvents
    {
        bool SaveData(IEnumerable<AuditEvent> auditEvents);
        void CreateRepository();
        bool DataInertionSignal();
    }
}
