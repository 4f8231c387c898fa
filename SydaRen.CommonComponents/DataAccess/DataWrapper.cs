using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace SydaRen.CommonComponents.DataAccess
{
    /// <summary>
    /// A class to wrap System.Data.SqlClient class library.
    /// Use this class to handle database operations easily. 
    /// For EntityFramework use EntityFrameworkWrapper class.
    /// </summary>
    public class DataWrapper : IDisposable
    {
        /// <summary>
        /// ConnectionString
        /// </summary>
        /// <param name="connectionString"></param>
        public DataWrapper(string connectionString)
        {
            // The connection is opened in the constructor. A failure there is not thrown; it only
            // leaves IsConnected false.
            this.InitializeConnection(connectionString);
        }

        public SqlConnection Connection { get; private set; }
        /// <summary>
        /// Specifies whether the connection is open or not.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Open or Establish a new connection
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private bool InitializeConnection(string connectionString)
        {
            // The connection is newly created, so the Open-state check never finds it open.
            try
            {
                Connection = new SqlConnection(connectionString);
                if (Connection.State == ConnectionState.Open)
                {
                    Connection.Close();
                }

                // Open Connection
                Connection.Open();
                this.IsConnected = true;
            }
            catch (Exception)
            {
                this.IsConnected = false;
            }

            return this.IsConnected;
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Throws if Connection is null, but the catch below swallows that.
                if (Connection.State != ConnectionState.Closed)
                {
                    Connection.Close();
                }

                Connection.Dispose();
            }
            catch (Exception)
            {
            }

        }

        #region Public Methods
        /// <summary>
        /// Execute a select statement.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="commandText"></param>
        /// <param name="parameters"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        public List<T> ExecuteQuery<T>(string commandText, List<SqlParameter> parameters = null, CommandType commandType = CommandType.Text)
        {
            List<T> result = new List<T>();
            // Holds the properties of T whose names exactly match a returned column name (the
            // lookup is case-sensitive); columns without a match are ignored.
            List<System.Reflection.PropertyInfo> objList = new List<System.Reflection.PropertyInfo>();

            try
            {
                // Errors inside the inner block reach the outer one, so a failed query returns null
                // and not the rows read so far.
                SqlCommand command = null;
                SqlDataReader reader = null;
                try
                {
                    // Open Connection
                    if (Connection.State != ConnectionState.Open)
                        Connection.Open();

                    // Create SqlCommand Object
                    command = new SqlCommand(commandText, Connection);
                    command.CommandType = commandType;

                    // Add Passed in Parameters
                    if (parameters != null)
                    {
                        foreach (SqlParameter param in parameters)
                            command.Parameters.Add(param);
                    }

                    // Query Database
                    reader = command.ExecuteReader();

                    // Cache what columns are returned from T-Sql.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var pi = typeof(T).GetProperty(reader.GetName(i));
                        if (pi != null)
                        {
                            objList.Add(pi);
                        }
                    }

                    // Fill the return value
                    while (reader.Read())
                    {
                        T row = Activator.CreateInstance<T>();

                        foreach (var property in objList)
                        {
                            // A DBNull value is skipped, so the property keeps its default. Column
                            // types must already match the property type, because no conversion is
                            // done.
                            if (reader[property.Name] != System.DBNull.Value)
                                property.SetValue(row, reader[property.Name], null);
                        }

                        result.Add(row);
                    }
                    // Closing the connection while the reader is still open is allowed, and the
                    // next call reopens it.
                    command.Connection.Close();
                    reader.Close();
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }

            }
            catch
            {
                return null;
            }


            return result;
        }

        /// <summary>
        /// Execute a statement and return the first column of the first row.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="parameters"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        public object ExecuteScalar(string commandText, List<SqlParameter> parameters = null, CommandType commandType = CommandType.Text)
        {
            // Returns null when the query produces no rows; a failure is thrown to the caller.
            object result = null;

            try
            {
                if (Connection.State != ConnectionState.Open)
                    Connection.Open();

                SqlCommand command = null;
                try
                {
                    // Open Connection
                    if (Connection.State != ConnectionState.Open)
                        Connection.Open();

                    // Create SqlCommand Object
                    command = new SqlCommand(commandText, Connection);
                    command.CommandType = commandType;

                    // Add Passed in Parameters
                    if (parameters != null)
                    {
                        foreach (SqlParameter param in parameters)
                            command.Parameters.Add(param);
                    }

                    // Execute Scalar
                    result = command.ExecuteScalar();
                    command.Connection.Close();
                }
                catch
                {
                    throw;
                }
                finally
                {
                }

            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Execute a non-query statement.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="parameters"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        public object ExecuteNonQuery(string commandText, List<SqlParameter> parameters = null, CommandType commandType = CommandType.Text)
        {
            // Holds the affected-row count as a boxed int; a failure is thrown to the caller.
            object result = null;

            try
            {
                SqlCommand command = null;
                try
                {
                    // Open Connection
                    if (Connection.State != ConnectionState.Open)
                        Connection.Open();

                    // Create SqlCommand Object
                    command = new SqlCommand(commandText, Connection);
                    command.CommandType = commandType;

                    // Add Passed in Parameters
                    if (parameters != null)
                    {
                        foreach (SqlParameter param in parameters)
                            command.Parameters.Add(param);
                    }

                    // Execute Non Query
                    result = command.ExecuteNonQuery();
                    command.Connection.Close();
                }
                catch
                {
                    throw;
                }
                finally
                {
                }

            }
            catch
            {
                throw;
            }

            return result;
        }
        #endregion
    }
}
