/*
 * Writes audit events to SQL Server through ADO.NET and creates the schema they go into. Execute
 * inserts one event as a parameterized row into the table named by the inherited dbInfo, using the
 * inherited connection and transaction. ExecuteTables creates any of these tables that are
 * missing: six lookup tables of id and name, an id-based event table and a flat event table, with
 * each event table clustered on _When descending. ExecuteViews then adds viewEvent_UA, which joins
 * the id-based event table to the lookup tables so readers see names instead of ids. CREATE VIEW
 * fails if a table it selects from is missing, so ExecuteViews must run after ExecuteTables.
 */
using ParserInterfaces;
using System.Data.SqlClient;

namespace DataAccessLayer
{
    /// <summary>
    /// Supplies the SQL for the three overridden steps of AbstractAdoDal. Every command it builds
    /// is bound to the base class's connection and transaction, so its inserts and schema changes
    /// run inside whatever transaction the base class holds.
    /// </summary>
    public class AdoDal : AbstractAdoDal
    {
        /// <summary>
        /// Holds no state of its own. The database info, including the target table name read by
        /// Execute, is kept by the base class.
        /// </summary>
        public AdoDal(DatabaseInfo databaseInfo)
            : base(databaseInfo)
        {
        }

        /// <summary>
        /// Inserts exactly one row per call, because INSERT ... SELECT with only parameters and no
        /// FROM yields a single row of the supplied values. It returns true whenever the insert
        /// completes. A failed insert surfaces as an exception from ExecuteNonQuery rather than as
        /// a false result.
        /// </summary>
        protected override bool Execute(AuditEvent evt)
        {
            // The columns are named Component, Who and _Where, matching the flat layout of
            // tblEvent_UA_Tha rather than the id-based tblEvent_UA, whose columns are ids such as
            // ServerNameId.
            string insertCommand = @"INSERT INTO [" + dbInfo.TableName + @"] ([Component], [ObjectName], [ObjectType], [Who], [_When], [Operation], [What], [_Where], [Severity], [ServerName]) " +
                                    "select @Component, @ObjectName, @ObjectType, @Who, @When, @Operation, @What, @Where, @Severity, @ServerName";
            using SqlCommand sqlCommand = new SqlCommand(insertCommand, connection, transaction);
            // Each text field is coalesced to an empty string because AddWithValue given null
            // leaves the parameter without a value, and SqlClient then rejects the command. As a
            // result, a missing field is stored as an empty string rather than NULL, even though
            // these columns allow NULL.
            sqlCommand.Parameters.AddWithValue("@Component", evt.Component ?? string.Empty);
            sqlCommand.Parameters.AddWithValue("@ObjectName", evt.ObjectName ?? string.Empty);
            sqlCommand.Parameters.AddWithValue("@ObjectType", evt.ObjectType ?? string.Empty);
            sqlCommand.Parameters.AddWithValue("@Who", evt.Who ?? string.Empty);
            // When is passed without coalescing. It fills _When, the one data column of the flat
            // table declared NOT NULL, and the clustered index orders rows by it.
            sqlCommand.Parameters.AddWithValue("@When", evt.When);
            sqlCommand.Parameters.AddWithValue("@Operation", evt.Operation ?? string.Empty);
            sqlCommand.Parameters.AddWithValue("@What", evt.What ?? string.Empty);
            sqlCommand.Parameters.AddWithValue("@Where", evt.Where ?? string.Empty);
            sqlCommand.Parameters.AddWithValue("@Severity", evt.Severity ?? string.Empty);
            sqlCommand.Parameters.AddWithValue("@ServerName", evt.ServerName ?? string.Empty);
            // The affected-row count returned here is not checked. Success is judged only by the
            // absence of an exception.
            sqlCommand.ExecuteNonQuery();
            return true;
        }

        /// <summary>
        /// Creates the schema so that it can be rerun. Each statement checks for its object first,
        /// so running this against an existing database creates nothing and running it twice is
        /// harmless. No foreign keys are declared, so the link between an event's Id columns and
        /// the lookup rows is kept only by the code that writes them and by the view's joins.
        /// </summary>
        protected override void ExecuteTables()
        {
            string qryCreateTable = "";
            // One command is reused for every statement. Its text starts empty and is replaced
            // before each ExecuteNonQuery, and every statement runs on the same connection and
            // transaction.
            SqlCommand sqlCommand = new SqlCommand(qryCreateTable, connection, transaction);

            string sqlTableName = "tblComponentType_UA";
            // Checks dbo.sysobjects by name with uid 1, the dbo schema, so a table of the same
            // name in another schema does not block creation. Each lookup table pairs an identity
            // int Id, starting at 1 and stepping by 1, with one nullable nvarchar(1024) name
            // column. The next five statements repeat this shape with only the table and column
            // names changed.
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " +
                                @" BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [int] IDENTITY(1,1) NOT NULL, " +
                                @"[ComponentType] [nvarchar](1024) NULL, " +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY CLUSTERED " +
                                @"( " +
                                @"[Id] ASC " +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                @") " +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            // Each call runs one guarded batch. If a batch throws, the statements after it never
            // run, and the tables created before it remain unless the transaction is rolled back.
            sqlCommand.ExecuteNonQuery();

            sqlTableName = "tblObjectType_UA";
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " +
                                @" BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [int] IDENTITY(1,1) NOT NULL, " +
                                @"[ObjectType] [nvarchar](1024) NULL, " +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY CLUSTERED " +
                                @"( " +
                                @"[Id] ASC " +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                @") " +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            sqlCommand.ExecuteNonQuery();

            sqlTableName = "tblUser_UA";
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " +
                                @" BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [int] IDENTITY(1,1) NOT NULL, " +
                                @"[UserName] [nvarchar](1024) NULL, " +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY CLUSTERED " +
                                @"( " +
                                @"[Id] ASC " +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                @") " +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            sqlCommand.ExecuteNonQuery();

            sqlTableName = "tblOperation_UA";
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " +
                                @" BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [int] IDENTITY(1,1) NOT NULL, " +
                                @"[Operation] [nvarchar](1024) NULL, " +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY CLUSTERED " +
                                @"( " +
                                @"[Id] ASC " +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                @") " +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            sqlCommand.ExecuteNonQuery();

            sqlTableName = "tblSeverity_UA";
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " +
                                @" BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [int] IDENTITY(1,1) NOT NULL, " +
                                @"[Severity] [nvarchar](1024) NULL, " +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY CLUSTERED " +
                                @"( " +
                                @"[Id] ASC " +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                @") " +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            sqlCommand.ExecuteNonQuery();

            // This table is the lookup for ServerNameId, not for a component: the view joins it on
            // that column, and AuditEventDal maps the view's ComponentName column back to
            // ServerName.
            sqlTableName = "tblComponentName_UA";
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " +
                                @" BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [int] IDENTITY(1,1) NOT NULL, " +
                                @"[ComponentName] [nvarchar](1024) NULL, " +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY CLUSTERED " +
                                @"( " +
                                @"[Id] ASC " +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                @") " +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            sqlCommand.ExecuteNonQuery();

            // In this id-based event table, component type, object type, user, operation, severity
            // and server name are stored as int ids into the lookup tables, while ObjectName,
            // What, _Where and _From stay as text. Id is bigint, matching the long Id of
            // MainEvent. OperationId and SeverityId allow NULL, and the view's left joins then
            // yield NULL names for them.
            sqlTableName = "tblEvent_UA";
            // The index name is built from the table name, for example
            // ClustIndex-tblEvent_UA-_When. The check below looks it up by this name alone across
            // sys.indexes, not per table.
            string indexName = "ClustIndex-" + sqlTableName + "-_When";
            // The primary key on Id is declared NONCLUSTERED so that the table's single clustered
            // index can go on _When. The index is created in a second block, guarded by its name
            // and by sys.tables confirming the table exists. That block also adds the index to a
            // table that already exists without it. With _When DESC, rows are stored newest first,
            // so a scan over a time range reads adjacent rows.
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " + "\r\n" +
                                @"BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [bigint] IDENTITY(1,1) NOT NULL, " + "\r\n" +
                                @"[ComponentTypeId] [int] NOT NULL, " + "\r\n" +
                                @"[ObjectName] [nvarchar](1024) NULL, " + "\r\n" +
                                @"[ObjectTypeId] [int] NOT NULL, " + "\r\n" +
                                @"[UserId] [int] NOT NULL, " +
                                @"[_When] [datetime] NOT NULL, " + "\r\n" +
                                @"[OperationId] [int] NULL, " +
                                @"[What] [nvarchar](max) NULL, " + "\r\n" +
                                @"[_Where] [nvarchar](1024) NULL, " +
                                @"[SeverityId] [int] NULL, " + "\r\n" +
                                @"[ServerNameId] [int] NOT NULL, " +
                                @"[_From] [nvarchar](max) NULL, " + "\r\n" +
                                @"[Reserved1] [int] NULL, " +
                                @"[Reserved2] [nvarchar](max) NULL, " +
                                @"[Reserved3] [nvarchar](max) " + "\r\n" +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY NONCLUSTERED " + "\r\n" +
                                @"( " + "\r\n" +
                                @"[Id] ASC " + "\r\n" +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " + "\r\n" +
                                @") " +
                                @"END " + "\r\n\r\n" +
                                @"IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = '" + indexName + @"') " + "\r\n" +
                                @"BEGIN " + "\r\n" +
                                @"IF EXISTS (SELECT * FROM sys.tables WHERE name = '" + sqlTableName + @"') " + "\r\n" +
                                @"BEGIN " + "\r\n" +
                                @"CREATE CLUSTERED INDEX [" + indexName + @"] ON [dbo].[" + sqlTableName + @"] " + "\r\n" +
                                @"( " + "\r\n" +
                                @"[_When] DESC " + "\r\n" +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " + "\r\n" +
                                @"END " + "\r\n" +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            sqlCommand.ExecuteNonQuery();


            // Execute writes to this flat event table. Every descriptive field is stored directly
            // as text, so an insert needs no lookup ids. Execute does not fill the four
            // alert-status columns or the two reserved columns, so they stay NULL on the rows it
            // inserts. The table gets the same nonclustered key and _When DESC clustered index as
            // tblEvent_UA.
            sqlTableName = "tblEvent_UA_Tha";
            indexName = "ClustIndex-" + sqlTableName + "-_When";
            qryCreateTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + sqlTableName + @"' AND uid = 1 ) " + "\r\n" +
                                @"BEGIN " +
                                @"CREATE TABLE [" + sqlTableName + @"] (" +
                                @"[Id] [bigint] IDENTITY(1,1) NOT NULL, " + "\r\n" +
                                @"[Component] [nvarchar](1024) NULL, " + "\r\n" +
                                @"[ObjectName] [nvarchar](1024) NULL, " + "\r\n" +
                                @"[ObjectType] [nvarchar](1024) NULL, " +
                                @"[Operation] [nvarchar](1024) NULL, " + "\r\n" +
                                @"[ServerName] [nvarchar](1024) NULL, " +
                                @"[Severity] [nvarchar](1024) NULL, " + "\r\n" +
                                @"[What] [nvarchar](max) NULL, " +
                                @"[_When] [datetime] NOT NULL, " + "\r\n" +
                                @"[_Where] [nvarchar](1024) NULL, " +
                                @"[Who] [nvarchar](1024) NULL, " + "\r\n" +
                                @"[AOBH_NorAlert_Status] [nvarchar](1024) NULL, " +
                                @"[AOBH_ThreAlert_Status] [nvarchar](max) NULL, " + "\r\n" +
                                @"[AER_NorAlert_Status] [nvarchar](1024) NULL, " +
                                @"[AER_ThreAlert_Status] [nvarchar](max) NULL, " + "\r\n" +
                                @"[Reserved1] [nvarchar](1024) NULL, " +
                                @"[Reserved2] [nvarchar](max) NULL, " + "\r\n" +
                                @"CONSTRAINT [PK_" + sqlTableName + @"] PRIMARY KEY NONCLUSTERED " + "\r\n" +
                                @"( " + "\r\n" +
                                @"[Id] ASC " + "\r\n" +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " + "\r\n" +
                                @") " +
                                @"END " + "\r\n\r\n" +
                                @"IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = '" + indexName + @"') " + "\r\n" +
                                @"BEGIN " + "\r\n" +
                                @"IF EXISTS (SELECT * FROM sys.tables WHERE name = '" + sqlTableName + @"') " + "\r\n" +
                                @"BEGIN " + "\r\n" +
                                @"CREATE CLUSTERED INDEX [" + indexName + @"] ON [dbo].[" + sqlTableName + @"] " + "\r\n" +
                                @"( " + "\r\n" +
                                @"[_When] DESC " + "\r\n" +
                                @") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " + "\r\n" +
                                @"END " + "\r\n" +
                                @"END " + "\r\n";
            sqlCommand.CommandText = qryCreateTable;
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates viewEvent_UA only when it is absent. Unlike the tables, the existence check runs
        /// as a separate query, because CREATE VIEW must be the first statement in its batch and
        /// cannot sit inside an IF ... BEGIN block. An existing view is never altered here, even if
        /// its columns differ from the definition below.
        /// </summary>
        protected override void ExecuteViews()
        {
            string viewName = "viewEvent_UA";
            string qryCreateView = "SELECT [name] FROM sys.views WHERE [name] = N'" + viewName + "' ";
            SqlCommand sqlCommand = new SqlCommand(qryCreateView, connection, transaction);
            // ExecuteScalar returns the first column of the first row, or null when sys.views has
            // no view of that name. Only the null case creates the view.
            object objView = sqlCommand.ExecuteScalar();
            if (objView == null)
            {
                // Every join is LEFT OUTER, so an event whose id has no matching lookup row, or
                // whose OperationId or SeverityId is NULL, still appears, with NULL in that name
                // column, instead of being dropped. The aliases rename ComponentType to Component
                // and UserName to Who, so these columns match the flat table's names.
                qryCreateView = @"CREATE VIEW [" + viewName + @"] " + "\r\n" +
                                    @"AS " +"\r\n" +
                                    @"SELECT [evt].[Id] " + "\r\n" +
                                        "\t,[compType].[ComponentType] as [Component] " + "\r\n" +
                                        "\t,[evt].[ObjectName] " + "\r\n" +
                                        "\t,[objType].[ObjectType] " + "\r\n" +
                                        "\t,[users].[UserName] as [Who] " + "\r\n" +
                                        "\t,[evt].[_When] " + "\r\n" +
                                        "\t,[operation].[Operation] " + "\r\n" +
                                        "\t,[evt].[What] " + "\r\n" +
                                        "\t,[evt].[_Where] " + "\r\n" +
                                        "\t,[evt].[_From] " + "\r\n" +
                                        "\t,[severity].[Severity] " + "\r\n" +
                                        "\t,[compName].[ComponentName] " + "\r\n" +
                                        @"FROM [tblEvent_UA] evt " + "\r\n" +
                                        @"LEFT OUTER JOIN [tblComponentType_UA] compType " + "\r\n" +
                                        @"ON evt.ComponentTypeId = compType.Id " + "\r\n" +
                                        @"LEFT OUTER JOIN [tblObjectType_UA] objType " + "\r\n" +
                                        @"ON evt.ObjectTypeId = objType.Id " + "\r\n" +
                                        @"LEFT OUTER JOIN [tblUser_UA] users " + "\r\n" +
                                        @"ON evt.UserId = users.Id " + "\r\n" +
                                        @"LEFT OUTER JOIN [tblOperation_UA] operation " + "\r\n" +
                                        @"ON evt.OperationId = operation.Id " + "\r\n" +
                                        @"LEFT OUTER JOIN [tblSeverity_UA] severity " + "\r\n" +
                                        @"ON evt.SeverityId = severity.Id " + "\r\n" +
                                        @"LEFT OUTER JOIN [tblComponentName_UA] compName " + "\r\n" +
                                        @"ON evt.ServerNameId = compName.Id " + "\r\n";
                // The same command object runs the CREATE VIEW, which keeps it on the connection
                // and transaction used for the existence check.
                sqlCommand.CommandText = qryCreateView;
                sqlCommand.ExecuteNonQuery();
            }
        }
    }
}
