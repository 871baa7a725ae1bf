/*
 * Entity Framework 6 contexts and entity classes for the same audit schema. EfDal wraps a
 * DbContext around one entity set: Add stages an entity, Save writes all staged changes with
 * SaveChanges, and Search returns a query that runs only when enumerated. Each subclass overrides
 * OnModelCreating to map its entity to one table or view. Because EF6 builds and caches the model
 * per context type, SampleTable can be mapped to six lookup tables with a different name column in
 * each. AuditEventDal reads events through viewEvent_UA rather than through a table.
 */
using ParserInterfaces;
using System;
using System.Data.Entity;
using System.Linq;
using System.ComponentModel.DataAnnotations;

namespace DataAccessLayer
{
    /// <summary>
    /// Nothing reaches the database until Save. Entities passed to Add are only tracked by this
    /// context instance until then.
    /// </summary>
    public class EfDal<AnyType> : DbContext, IDal<AnyType>
        where AnyType : class
    {
        public EfDal(string connectionString)
            : base(connectionString)
        {
        }

        public void Add(AnyType anyType)
        {
            this.Set<AnyType>().Add(anyType);
        }

        public void Save()
        {
            SaveChanges();
        }

        /// <summary>
        /// Returns the DbSet itself, so filters a caller composes on it are translated to SQL, and
        /// the entities it reads are tracked by this context.
        /// </summary>
        public IQueryable<AnyType> Search()
        {
            return this.Set<AnyType>();
        }
    }

    /// <summary>
    /// Shared shape of all six lookup tables: an int identity Id marked as the key, and Name, whose
    /// column name each lookup context sets with HasColumnName.
    /// </summary>
    public class SampleTable
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class MainEvent
    {
        /// <summary>
        /// Id is long to match the bigint identity column of tblEvent_UA. By EF convention it is
        /// the key, and the database generates its value on insert.
        /// </summary>
        public long Id { get; set; }
        public int ComponentTypeId { get; set; }
        public string ObjectName { get; set; }
        public int ObjectTypeId { get; set; }
        public int UserId { get; set; }
        public DateTime _When { get; set; }
        /// <summary>
        /// The columns for OperationId, SeverityId and Reserved1 allow NULL, so these properties
        /// are int? and a row holding NULL there reads back as null.
        /// </summary>
        public int? OperationId { get; set; }
        public string What { get; set; }
        public string _Where { get; set; }
        public int? SeverityId { get; set; }
        public int ServerNameId { get; set; }
        public string _From { get; set; }
        public int? Reserved1 { get; set; }
        public string Reserved2 { get; set; }
        public string Reserved3 { get; set; }
        public MainEvent()
        {
            // DateTime.MinValue lies below the range of the SQL datetime column, so _When must be
            // set before Save, or SaveChanges fails with an out-of-range conversion.
            _When = DateTime.MinValue;
        }
    }

    class EventDal : EfDal<MainEvent>
    {
        public EventDal(string connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Only the table name is remapped, because the property names already equal the column
            // names, including the underscored _When, _Where and _From.
            modelBuilder.Entity<MainEvent>().ToTable("tblEvent_UA");
        }
    }

    public class MainEventTha
    {
        public long Id { get; set; }
        public string Component { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string Operation { get; set; }
        public string ServerName { get; set; }
        public string Severity { get; set; }
        public string What { get; set; }
        public DateTime _When { get; set; }
        public string _Where { get; set; }
        public string Who { get; set; }
        public string AOBH_NorAlert_Status { get; set; }
        public string AOBH_ThreAlert_Status { get; set; }
        public string AER_NorAlert_Status { get; set; }
        public string AER_ThreAlert_Status { get; set; }
        public string Reserved1 { get; set; }
        public string Reserved2 { get; set; }
        public MainEventTha()
        {
            // As in MainEvent, _When must be set to a date within the datetime column's range
            // before saving.
            _When = DateTime.MinValue;
        }
    }

    class EventThaDal : EfDal<MainEventTha>
    {
        public EventThaDal(string connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MainEventTha>().ToTable("tblEvent_UA_Tha");
        }
    }

    class ComponentDal : EfDal<SampleTable>
    {
        public ComponentDal(string connectionString) : base(connectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblComponentType_UA");
            // Without this rename, EF would look for a Name column, which the lookup table does
            // not have. Each lookup context below makes the same rename to its own column.
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName(@"ComponentType");
        }
    }

    class ObjectTypeDal : EfDal<SampleTable>
    {
        public ObjectTypeDal(string connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblObjectType_UA");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName(@"ObjectType");
        }
    }

    class UserDal : EfDal<SampleTable>
    {
        public UserDal(string connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblUser_UA");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName(@"UserName");
        }
    }

    public class OperationDal : EfDal<SampleTable>
    {
        public OperationDal(string connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblOperation_UA");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName(@"Operation");
        }
    }

    class SeverityDal : EfDal<SampleTable>
    {
        public SeverityDal(string connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblSeverity_UA");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName(@"Severity");
        }
    }

    class ComponentNameDal : EfDal<SampleTable>
    {
        public ComponentNameDal(string connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblComponentName_UA");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName(@"ComponentName");
        }
    }


    public class AuditEventDal : EfDal<AuditEvent>
    {
        public AuditEventDal(string connectionString)
            : base(connectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Maps to the view, so Search returns events with names already resolved by its joins.
            // When, Where and ServerName are renamed to the view's _When, _Where and ComponentName
            // columns. Every other property must match a view column name exactly as it stands.
            modelBuilder.Entity<AuditEvent>().ToTable("viewEvent_UA");
            modelBuilder.Entity<AuditEvent>().Property(e => e.When).HasColumnName(@"_When");
            modelBuilder.Entity<AuditEvent>().Property(e => e.Where).HasColumnName(@"_Where");
            modelBuilder.Entity<AuditEvent>().Property(e => e.ServerName).HasColumnName(@"ComponentName");
        }
    }
}
