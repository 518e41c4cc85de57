/*
 * Wraps the address-book data calls of the static partial class Mcsp: address books, their
 * folders, favorites, contacts, contact-group links, and lookups grouped under LDAP. Each method
 * except McAddressBookContactSelectPictureById is marked
 * SqlCommandMethod(CommandType.StoredProcedure). It packs its non-connection arguments into an
 * object array and passes that to SqlCommandGenerator.GenerateCommand, with null as the second
 * argument. Reads fill a new DataSet under a fixed table name. Inserts return the Guid from the
 * first column of the first row. Updates, deletes and links run ExecuteNonQuery. No state is held
 * between calls, so the caller owns the connection, any transaction, and the order in which
 * related rows are written.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Runtime.CompilerServices;


namespace TORVINIA.MailCarrier.StgBase
{
    public partial class Mcsp
    {
        #region Address Book

        /// <summary>
        /// Reads one address book by id into a new DataSet. NoInlining keeps this method as its own
        /// frame on the call stack while GenerateCommand runs, and every SqlCommandMethod here
        /// carries it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsAddressBookSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            // The array holds the values of the parameters not marked NonCommandParameter, in
            // declaration order; here that is just id.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   {
    id
   }));
            DataSet dataSet = new DataSet();
            // SqlDataAdapter.Fill opens a closed connection and closes it again afterwards, but
            // leaves an already open one open. Callers read the rows from the "McRsAddressBook"
            // table; any extra result sets become "McRsAddressBook1" and so on.
            adapter.Fill(dataSet, "McRsAddressBook");
            return dataSet;
        }

        /// <summary>
        /// Same shape as McRsAddressBookSelectById, keyed by the user instead of the book, so the
        /// table can hold any number of rows, including none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsAddressBookSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   {
    userId
   }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McRsAddressBook");
            return dataSet;
        }

        /// <summary>
        /// Creates an address book and returns its new id. The connection must already be open,
        /// because ExecuteScalar does not open it the way Fill does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McRsAddressBookInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid ownerId, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int resType)
        {
            // Four values in the same order as the method signature: ownerId, name, desc, resType.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[4]
   {
    ownerId,
    name,
    desc,
    resType
   });
            // A command on a connection with a pending local transaction must be enlisted in it,
            // or execution throws; passing null runs the insert on its own.
            if (tran != null)
                sqlCommand.Transaction = tran;
            // The id is parsed from the text of the scalar. If no row comes back, ExecuteScalar
            // returns null and ToString throws NullReferenceException. A DBNull result gives an
            // empty string, and the Guid constructor rejects it with FormatException.
            return new Guid(sqlCommand.ExecuteScalar().ToString());
        }

        /// <summary>
        /// Overload that also sends flag as a fifth value after resType; the rest of the flow
        /// matches the four-value insert.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McRsAddressBookInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid ownerId, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int resType, int flag)
        {
            // flag follows resType, so the array runs ownerId, name, desc, resType, flag.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[5]
   {
    ownerId,
    name,
    desc,
    resType,
    flag
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            return new Guid(sqlCommand.ExecuteScalar().ToString());
        }

        /// <summary>
        /// Widest insert overload: it adds order after flag, giving six values, and returns the new
        /// id the same way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McRsAddressBookInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid ownerId, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int resType, int flag, int order)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[6]
   {
    ownerId,
    name,
    desc,
    resType,
    flag,
    order
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            return new Guid(sqlCommand.ExecuteScalar().ToString());
        }

        /// <summary>
        /// Updates the name and description of the address book given by id and returns nothing.
        /// Whether any row matched is not checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsAddressBookUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameter(64)] string name, [SqlParameter(255)] string desc)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[3]
   {
    id,
    name,
    desc
   });
            // Enlist only when a transaction is given, as in the inserts, so the update commits or
            // rolls back with the caller's other work.
            if (tran != null)
                sqlCommand.Transaction = tran;
            // ExecuteNonQuery needs an open connection. Its affected-row count is discarded, so a
            // missing id passes silently here.
            sqlCommand.ExecuteNonQuery();
        }


        /// <summary>
        /// Adds flag as a fourth value after desc; resType is not part of any update overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsAddressBookUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int flag)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[4]
   {
    id,
    name,
    desc,
    flag
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds order after flag, giving five values: id, name, desc, flag, order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsAddressBookUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int flag, int order)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[5]
   {
    id,
    name,
    desc,
    flag,
    order
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes an address book. It has no transaction parameter, so the command always runs
        /// unenlisted, and it throws if the connection has a pending local transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsAddressBookDelete([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   { id });
            // 300 seconds, ten times the 30-second SqlCommand default, so a long-running delete is
            // not cut off at half a minute.
            sqlCommand.CommandTimeout = 300;
            sqlCommand.ExecuteNonQuery();
        }


        #endregion

        #region Address Book Folder

        /// <summary>
        /// Reads one folder by id into a table named "McAddressBookFolder"; all three folder reads
        /// use that name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookFolderSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   {
    id
   }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookFolder");
            return dataSet;
        }

        /// <summary>
        /// Lists the folders of the address book given by abId.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookFolderSelectByAbId([NonCommandParameter] SqlConnection connection, Guid abId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   {
   abId
   }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookFolder");
            return dataSet;
        }

        /// <summary>
        /// Keyed by owner rather than by address book; it fills the same "McAddressBookFolder"
        /// table, so the row shape can be read the same way as the other folder reads.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookFolderSelectRoot([NonCommandParameter] SqlConnection connection, Guid ownerId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   {
    ownerId
   }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookFolder");
            return dataSet;
        }

        /// <summary>
        /// Creates a folder under addrbookId with the given parentId and returns its new id.
        /// parentId is a plain Guid, so it cannot carry a database NULL.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McAddressBookFolderInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid addrbookId, [SqlParameter(64)] string name, Guid parentId)
        {
            // Order is addrbookId, name, parentId.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[3]
   {
    addrbookId,
    name,
    parentId
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            // Same parsing as the address-book insert: a null or DBNull scalar makes this line
            // throw instead of returning an id.
            return new Guid(sqlCommand.ExecuteScalar().ToString());
        }

        /// <summary>
        /// Renames or re-parents a folder. name and parentId are SqlTypes, so callers can pass
        /// SqlString.Null or SqlGuid.Null, which plain string and Guid cannot express.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookFolderUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameter(64)] SqlString name, SqlGuid parentId)
        {
            // id, name and parentId in signature order. The SqlTypes values go into the array as
            // they are.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[3]
   {
    id,
    name,
    parentId
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes a folder, optionally inside the caller's transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookFolderDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   {
                    id
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            // 90 seconds, three times the 30-second default. It is set after enlisting; both must
            // be in place before ExecuteNonQuery.
            sqlCommand.CommandTimeout = 90;
            sqlCommand.ExecuteNonQuery();
        }

        #endregion

        #region Address Book Favortie

        /// <summary>
        /// Reads the favorite entry for one user and contact pair into "McAddressBookFavorite".
        /// Both ids are passed, userId first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookFavoriteSelect([NonCommandParameter] SqlConnection connection, Guid userId, Guid contactId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[2]
   {
                    userId,
                    contactId
   }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookFavorite");
            return dataSet;
        }

        /// <summary>
        /// Lists a user's favorites. Unlike the paired lookup, the rows land in a table named
        /// "McAddressBookContact", and callers must look them up under that name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookFavoriteSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            // Only userId is sent.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
   {
                    userId
   }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Marks a contact as a favorite of a user. The order userId then contactId must match the
        /// delete below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookFavoriteInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, Guid contactId)
        {
            // Same two values, in the same order, as McAddressBookFavoriteSelect.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[2]
   {
    userId,
    contactId
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the favorite link for the same userId and contactId pair that the insert takes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookFavoriteDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, Guid contactId)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[2]
   {
    userId,
    contactId
   });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        #endregion

        #region Address Book Contact

        /// <summary>
        /// Get contact from database
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookContactSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            // One contact by id into "McAddressBookContact", the table name shared by every
            // contact-shaped read in this class.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
                id
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }
        /// <summary>
        /// Get contact from database include ct_picture
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookContactSelectByIdEx([NonCommandParameter] SqlConnection connection, Guid id)
        {
            // Takes the same single id as McAddressBookContactSelectById and fills the same table
            // name, so a caller can switch between the two without changing how it reads the
            // DataSet.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
                id
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// All contacts of one folder, into "McAddressBookContact".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookContactSelectByFolderId([NonCommandParameter] SqlConnection connection, Guid folderId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
                folderId
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// All contacts of one user, into the same table name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookContactSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
                userId
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Searches one address book. folderIdList and subQuery are passed as strings with the
        /// command, and what they may contain is up to the stored procedure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookContactSearch([NonCommandParameter] SqlConnection connection, Guid abId, [SqlParameter(500)] string folderIdList, [SqlParameter(1000)] string subQuery)
        {
            // abId, folderIdList, subQuery in signature order.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[3]
    {
                    abId,
                    folderIdList,
                    subQuery
    });
            // The timeout must be set on the command before it is wrapped in the adapter, because
            // Fill runs this same command object. 60 seconds doubles the 30-second default.
            sqlCommand.CommandTimeout = 60;
            SqlDataAdapter adapter = new SqlDataAdapter(sqlCommand);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Search across a user's contacts: userId takes the place of abId and folderIdList, and
        /// subQuery is passed the same way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookContactSearchAll([NonCommandParameter] SqlConnection connection, Guid userId, [SqlParameter(1000)] string subQuery)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[2]
    {
                    userId,
                    subQuery
    });
            // Same 60-second timeout as the single-book search, set before Fill.
            sqlCommand.CommandTimeout = 60;
            SqlDataAdapter adapter = new SqlDataAdapter(sqlCommand);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Creates a contact in folderId and returns its id. pointer is a ref argument: the value
        /// after the call comes from the command, so the caller's variable is overwritten.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McAddressBookContactInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid folderId, int ctType, [SqlParameter(64)] string firstName, [SqlParameter(64)] string lastName, [SqlParameter(64)] string middleName, [SqlParameter(255)] string displayName, [SqlParameter(64)] string title, [SqlParameter(64)] string nickName, [SqlParameter(128)] string email, [SqlParameter(255)] string homeStreet, [SqlParameter(64)] string homeCity, [SqlParameter(32)] string homeZipcode, [SqlParameter(64)] string homeState, [SqlParameter(32)] string homeCountry, [SqlParameter(32)] string homePhone, [SqlParameter(32)] string homeFax, [SqlParameter(32)] string homeMobile, [SqlParameter(255)] string homeWebPage, [SqlParameter(255)] string jobStreet, [SqlParameter(64)] string jobCity, [SqlParameter(32)] string jobZipcode, [SqlParameter(64)] string jobState, [SqlParameter(32)] string jobCountry, [SqlParameter(255)] string jobWebPage, [SqlParameter(32)] string jobPhone, [SqlParameter(32)] string jobFax, [SqlParameter(32)] string jobPager, [SqlParameter(64)] string jobCompany, [SqlParameter(64)] string jobTitle, [SqlParameter(64)] string jobDepartment, [SqlParameter(64)] string jobOffice, [SqlParameter(255)] string memo, [SqlParameter(128)] SqlString email2, [SqlParameter(128)] SqlString email3, SqlDateTime birthday, [SqlParameter(16)] ref SqlBinary pointer)
        {
            // 36 values: folderId, ctType, the personal and job fields, memo, email2, email3,
            // birthday, then pointer last. Moving an entry shifts every value after it onto the
            // wrong parameter.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[36]
    {
                    folderId,
                    ctType,
                    firstName,
                    lastName,
                    middleName,
                    displayName,
                    title,
                    nickName,
                    email,
                    homeStreet,
                    homeCity,
                    homeZipcode,
                    homeState,
                    homeCountry,
                    homePhone,
                    homeFax,
                    homeMobile,
                    homeWebPage,
                    jobStreet,
                    jobCity,
                    jobZipcode,
                    jobState,
                    jobCountry,
                    jobWebPage,
                    jobPhone,
                    jobFax,
                    jobPager,
                    jobCompany,
                    jobTitle,
                    jobDepartment,
                    jobOffice,
                    memo,
                    email2,
                    email3,
                    birthday,
                    pointer
    });
            // Enlist in the caller's transaction when one is given.
            if (tran != null)
                sqlCommand.Transaction = tran;
            // The scalar is kept in obj so the parameter collection can be read before the Guid
            // conversion, which may throw.
            object obj = sqlCommand.ExecuteScalar();
            // Reads the @Pointer parameter back after execution so its value reaches the caller.
            // The cast throws InvalidCastException if Value is not a SqlBinary, and the returned
            // id is then lost even though the row may already be written.
            pointer = (SqlBinary)sqlCommand.Parameters["@Pointer"].Value;
            // A null scalar makes this line throw after pointer has already been updated.
            return new Guid(obj.ToString());
        }

        /// <summary>
        /// Overwrites the fields of the contact given by id. It takes neither folderId nor ctType,
        /// so moving a contact goes through McAddressBookContactMove. memo is a SqlString here but
        /// a string in the insert.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookContactUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameter(64)] string firstName, [SqlParameter(64)] string lastName, [SqlParameter(64)] string middleName, [SqlParameter(255)] string displayName, [SqlParameter(64)] string title, [SqlParameter(64)] string nickName, [SqlParameter(128)] string email, [SqlParameter(255)] string homeStreet, [SqlParameter(64)] string homeCity, [SqlParameter(32)] string homeZipcode, [SqlParameter(64)] string homeState, [SqlParameter(32)] string homeCountry, [SqlParameter(32)] string homePhone, [SqlParameter(32)] string homeFax, [SqlParameter(32)] string homeMobile, [SqlParameter(255)] string homeWebPage, [SqlParameter(255)] string jobStreet, [SqlParameter(64)] string jobCity, [SqlParameter(32)] string jobZipcode, [SqlParameter(64)] string jobState, [SqlParameter(32)] string jobCountry, [SqlParameter(255)] string jobWebPage, [SqlParameter(32)] string jobPhone, [SqlParameter(32)] string jobFax, [SqlParameter(32)] string jobPager, [SqlParameter(64)] string jobCompany, [SqlParameter(64)] string jobTitle, [SqlParameter(64)] string jobDepartment, [SqlParameter(64)] string jobOffice, [SqlParameter(255)] SqlString memo, [SqlParameter(128)] SqlString email2, [SqlParameter(128)] SqlString email3, SqlDateTime birthday, [SqlParameter(16)] ref SqlBinary pointer)
        {
            // 35 values, beginning with id and ending with pointer. The order matches the insert
            // after its folderId and ctType, so the two lists can be kept in step.
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[35]
    {
                    id,
                    firstName,
                    lastName,
                    middleName,
                    displayName,
                    title,
                    nickName,
                    email,
                    homeStreet,
                    homeCity,
                    homeZipcode,
                    homeState,
                    homeCountry,
                    homePhone,
                    homeFax,
                    homeMobile,
                    homeWebPage,
                    jobStreet,
                    jobCity,
                    jobZipcode,
                    jobState,
                    jobCountry,
                    jobWebPage,
                    jobPhone,
                    jobFax,
                    jobPager,
                    jobCompany,
                    jobTitle,
                    jobDepartment,
                    jobOffice,
                    memo,
                    email2,
                    email3,
                    birthday,
                    pointer
    });
            // Enlist in the caller's transaction when one is given.
            if (tran != null)
                sqlCommand.Transaction = tran;
            // The affected-row count is discarded.
            sqlCommand.ExecuteNonQuery();
            // Output values are read after ExecuteNonQuery completes. The same cast rule as the
            // insert applies.
            pointer = (SqlBinary)sqlCommand.Parameters["@Pointer"].Value;
        }

        /// <summary>
        /// Reads the picture column of one contact with an inline parameterized SELECT instead of a
        /// generated stored-procedure command. It has no transaction parameter, and the connection
        /// must already be open.
        /// </summary>
        public static SqlDataReader McAddressBookContactSelectPictureById(SqlConnection connection, Guid id)
        {
            // The contact id goes in as a typed UniqueIdentifier parameter, never spliced into the
            // SQL text.
            SqlCommand sqlCommand = new SqlCommand("SELECT ct_picture FROM dbo.McAddressBookContact WHERE ct_id = @ContactId", connection);
            sqlCommand.Parameters.Add("@ContactId", SqlDbType.UniqueIdentifier);
            sqlCommand.Parameters["@ContactId"].Value = id;
            // The caller owns the returned reader and must close it. Until then the connection is
            // busy, and without MARS no other command can run on it. An unknown id yields a reader
            // with no rows.
            return sqlCommand.ExecuteReader();
        }

        /// <summary>
        /// Deletes one contact by id, enlisted when tran is not null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookContactDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
        id
    });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Moves the contact id into folderId. The two Guids go in that order, and swapping them
        /// would pass the wrong id to each parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookContactMove([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, Guid folderId)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[2]
    {
                    id,
                    folderId
    });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        #endregion

        #region Address Book Contact Group

        /// <summary>
        /// Reads by groupId, and the result is filled into the "McAddressBookContact" table name
        /// rather than a group-specific one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAddressBookContactGroupSelectById([NonCommandParameter] SqlConnection connection, Guid groupId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
                groupId
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Links contactId to groupid. The group id comes first, as in the delete below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookContactGroupInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid groupid, Guid contactId)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[2]
    {
                    groupid,
                    contactId
    });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the link for the same groupid and contactId pair, in the same order as the
        /// insert.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAddressBookContactGroupDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid groupid, Guid contactId)
        {
            SqlCommand sqlCommand = SqlCommandGenerator.GenerateCommand(connection, null, new object[2]
    {
                    groupid,
                    contactId
    });
            if (tran != null)
                sqlCommand.Transaction = tran;
            sqlCommand.ExecuteNonQuery();
        }

        #endregion

        #region LDAP

        /// <summary>
        /// Contacts for ownerId into "McAddressBookContact", opening and closing the connection
        /// through Fill if it is closed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McspLdapGetUserContacts([NonCommandParameter] SqlConnection connection, Guid ownerId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
                ownerId
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Same argument and table name as McspLdapGetUserContacts; only the stored procedure
        /// behind the method differs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McspLdapGetShareContacts([NonCommandParameter] SqlConnection connection, Guid ownerId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
                ownerId
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Contacts for the address book given by id, into "McAddressBookContact".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McspLdapGetAddrBookContacts([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
    {
               id
    }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAddressBookContact");
            return dataSet;
        }

        /// <summary>
        /// Looks up owner data from a contact id into a table named "OwnerInfo", not a contact
        /// table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McspLdapGetPrivateOwnerFromContact([NonCommandParameter] SqlConnection connection, Guid contactId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
     {
               contactId
     }));
            DataSet dataSet = new DataSet();
            // Callers read the result under "OwnerInfo"; an unknown contactId gives no rows there.
            adapter.Fill(dataSet, "OwnerInfo");
            return dataSet;
        }

        /// <summary>
        /// Companion of McspLdapGetPrivateOwnerFromContact. It takes the same contactId and fills
        /// the same "OwnerInfo" table name, so both results can be read the same way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McspLdapGetShareOwnerFromContact([NonCommandParameter] SqlConnection connection, Guid contactId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[1]
     {
               contactId
     }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "OwnerInfo");
            return dataSet;
        }

        #endregion
    }
}
