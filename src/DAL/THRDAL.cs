/*
 * Runs SQL on SQL Server or MySQL, chosen by the static DBType and ConnectionString, which must be
 * set before any call. Scalar and non-query calls each open and dispose their own connection. A
 * reader keeps its connection in _readerConnection until Close or Dispose. Statements are built in
 * a THRCommand's SqlCommand, and CreateCommand either attaches that object to a SQL Server
 * connection or copies its text, type and parameters into a MySqlCommand.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Runtime.InteropServices;

namespace MyHRDAL
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum DBType
    {
        /// <summary>
        /// SqlServer is the enum's zero value, so a DBType that was never set selects SQL Server.
        /// </summary>
        SqlServer,
        MySql
    }

    /// <summary>
    /// 数据访问：SQL Server 直接执行 THRCommand.SqlCommand；MySql 以同样的语句、命令类型和参数经 MySqlConnector 执行
    /// </summary>
    public class THRDAL : IDisposable
    {
        /// <summary>
        /// 数据库类型，Program 从配置设置
        /// </summary>
        public static DBType DBType { get; set; }

        /// <summary>
        /// 连接字符串，Program 从配置设置
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// 最近一次执行失败的异常
        /// </summary>
        public Exception LastException { get; private set; }

        // The connection of the last ExecuteReader stays open for the reader until Close().
        private DbConnection _readerConnection;

        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        /// <summary>
        /// 返回第一行第一列，空值返回 null
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                object value = CreateCommand(new THRCommand(sql), connection).ExecuteScalar();
                // Converting DBNull to null lets callers test one value for both an empty result
                // set and a database NULL.
                return value == DBNull.Value ? null : value;
            }
        }

        /// <summary>
        /// 返回读取器，语句出错返回 null；连不上数据库时抛出异常
        /// </summary>
        public DbDataReader ExecuteReader(string sql)
        {
            // Closing first keeps the previous reader's connection from being lost when the field
            // is overwritten.
            Close();
            _readerConnection = CreateConnection();
            _readerConnection.Open();
            // Open sits outside the try, so a connection failure propagates and _readerConnection
            // stays assigned until the next Close.
            try
            {
                // CloseConnection closes the connection when the caller closes the reader.
                return CreateCommand(new THRCommand(sql), _readerConnection).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (DbException ex)
            {
                LastException = ex;
                Close();
                return null;
            }
        }

        /// <summary>
        /// 执行命令，失败返回 false，异常存于 LastException
        /// </summary>
        public bool ExecuteNonQuery(THRCommand cmd)
        {
            try
            {
                // Open is inside the try, so connection failures also return false rather than
                // throw.
                using (DbConnection connection = CreateConnection())
                {
                    connection.Open();
                    CreateCommand(cmd, connection).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                // LastException is not cleared on success, so it can still hold an earlier failure
                // after a true result.
                LastException = ex;
                return false;
            }
        }

        /// <summary>
        /// ExecuteNonQuery runs each command on its own connection, in the database's autocommit, and
        /// closes it before returning, so a failed command leaves nothing open to roll back.
        /// </summary>
        public void RollBack()
        {
        }

        public void Close()
        {
            if (_readerConnection != null)
            {
                _readerConnection.Close();
                _readerConnection = null;
            }
        }

        /// <summary>
        /// 同 Close：一次运行中途返回或抛出时，读取器的连接也随之关闭
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        private static DbConnection CreateConnection()
        {
            // Any value other than MySql falls through to SqlConnection.
            if (DBType == DBType.MySql)
            {
                return new MySqlConnection(ConnectionString);
            }
            return new SqlConnection(ConnectionString);
        }

        private static DbCommand CreateCommand(THRCommand cmd, DbConnection connection)
        {
            if (DBType != DBType.MySql)
            {
                // The same SqlCommand is rebound to each new connection, so one THRCommand can run
                // again after its previous connection was disposed.
                cmd.SqlCommand.Connection = (SqlConnection)connection;
                return cmd.SqlCommand;
            }
            // The MySQL path uses a new command on every call, copying only text, CommandType and
            // parameter names with their values.
            MySqlCommand command = new MySqlCommand(cmd.CommandText, (MySqlConnection)connection);
            command.CommandType = cmd.SqlCommand.CommandType;
            foreach (SqlParameter parameter in cmd.Parameters)
            {
                // Null parameter values are sent as DBNull.Value.
                command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
            }
            return command;
        }
    }

    /// <summary>
    /// 命令：语句、命令类型和参数都存于 SQL Server 的 SqlCommand
    /// </summary>
    public class THRCommand
    {
        public THRCommand()
        {
            // Neither constructor sets a connection; CreateCommand attaches one at execution time.
            SqlCommand = new SqlCommand();
        }

        public THRCommand(string sql)
        {
            SqlCommand = new SqlCommand(sql);
        }

        /// <summary>
        /// The private setter keeps this one SqlCommand for the object's lifetime, so parameters
        /// added through Parameters persist across runs.
        /// </summary>
        public SqlCommand SqlCommand { get; private set; }

        public string CommandText
        {
            get { return SqlCommand.CommandText; }
            set { SqlCommand.CommandText = value; }
        }

        public SqlParameterCollection Parameters
        {
            get { return SqlCommand.Parameters; }
        }
    }
}
