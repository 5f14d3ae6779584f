using System;
using System.Data;
using System.Data.SqlClient;

namespace libDataProvider
{
    /// --------------------------------------------------------------------------------
    /// <lastupdate>27/02/2019</lastupdate>
    /// <summary>
    /// Thư viện giao tiếp giữa CSDL MS SQL với ứng dụng
    /// </summary>
    /// --------------------------------------------------------------------------------
    public class DataProvider
    {
        #region Properties
        /// --------------------------------------------------------------------------------
        /// <value>string</value>
        /// <summary>
        /// Chuỗi kết nối đến CSDL
        /// </summary>
        /// --------------------------------------------------------------------------------       
        private string _strConnectionString;

        /// --------------------------------------------------------------------------------
        /// <value>SqlConnection</value>
        /// <summary>
        /// Biến kết nối đến CSDL
        /// </summary>
        /// --------------------------------------------------------------------------------       
        private SqlConnection _connection;

        private string _error = "";

        /// --------------------------------------------------------------------------------
        /// <value>string</value>
        /// <summary>
        /// Lưu exception message được lỗi thông qua thư viện
        /// </summary>
        /// --------------------------------------------------------------------------------
        public string Error
        {
            get { return _error; }
            private set { _error = value; }
        }
        #endregion


        #region Method
        /// --------------------------------------------------------------------------------
        /// <lastupdate>27/02/2019</lastupdate>
        /// <summary>
        /// Hàm khởi tạo
        /// </summary>
        /// <param name="constr">Chuỗi kết nối đến cơ sở dữ liệu</param>
        /// --------------------------------------------------------------------------------
        public DataProvider(string constr)
        {
            _strConnectionString = constr;
            _connection = new SqlConnection(_strConnectionString);
        }

        /// --------------------------------------------------------------------------------
        /// <summary>
        /// Tạo kết nối đến CSDL
        /// </summary>
        /// <returns>True nếu thành công, False nếu có lỗi</returns>
        /// --------------------------------------------------------------------------------
        public bool OpenConnect()
        {
            try
            {
                // Rebuilds the connection if it was set to null, using the string stored by the
                // constructor.
                if (_connection == null)
                    _connection = new SqlConnection(_strConnectionString);
                // An already open connection is closed and reopened, so every call starts from a
                // fresh Open() and callers never get an error for opening twice.
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();

                _connection.Open();
                return true;
            }
            catch (SqlException e)
            {
                // Only SqlException is turned into a false result. Other exceptions, such as
                // InvalidOperationException from a bad or empty connection string, reach the
                // caller.
                Error = e.Message;
            }

            return false;
        }

        /// --------------------------------------------------------------------------------
        /// <summary>
        /// Đóng kết nối tới CSDL
        /// </summary>
        /// <returns>True nếu đóng thành công, bằng False nếu có lỗi</returns>
        /// --------------------------------------------------------------------------------
        public bool CloseConnect()
        {
            try
            {
                // Closing an absent or already closed connection counts as success.
                if (_connection != null)
                {
                    if (_connection.State == ConnectionState.Open)
                        _connection.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                return false;
            }
        }

        /// --------------------------------------------------------------------------------
        /// <summary>
        /// Thực thi CSDL, dùng stored procedures lưu trên SQL Server
        /// </summary>
        /// <param name="procName">Tên stored procedures</param>
        /// <param name="sqlParameters">Mảng tham số của Stored procedures</param>
        /// <returns>True nếu thực thi thành công, bằng False nếu thực thi thất bại</returns>
        /// --------------------------------------------------------------------------------
        public bool SqlExcuteNonQueryTest(string procName, params SqlParameter[] sqlParameters)
        {
            try
            {
                if (OpenConnect())
                {
                    SqlCommand cmd = _connection.CreateCommand();

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = procName;

                    // A params array is null only when the caller passes null explicitly. Calling with
                    // no arguments gives an empty array, which adds nothing.
                    if (sqlParameters != null)
                        cmd.Parameters.AddRange(sqlParameters);

                    cmd.ExecuteNonQuery();

                    // Error is cleared only after the procedure runs, so it holds the message from the
                    // most recent failure until the next success.
                    Error = "";

                    return true;
                }
                else
                    return false;
            }
            finally
            {
                // Closes the connection whether the procedure succeeded or threw; the exception
                // still reaches the caller.
                CloseConnect();
            }
        }

        /// --------------------------------------------------------------------------------
        /// <summary>
        /// Thực thi CSDL, dùng stored procedures lưu trên SQL Server
        /// </summary>
        /// <param name="procName">Tên stored procedures</param>
        /// <param name="sqlParameters">Mảng tham số của Stored procedures</param>
        /// <returns>True nếu thực thi thành công, bằng False nếu thực thi thất bại</returns>
        /// --------------------------------------------------------------------------------
        public bool SqlExcuteNonQuery(string procName, params SqlParameter[] sqlParameters)
        {
            try
            {
                // If the open fails, OpenConnect has already stored the message in Error and this
                // method returns false.
                if (OpenConnect())
                {
                    SqlCommand cmd = _connection.CreateCommand();

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = procName;

                    if (sqlParameters != null)
                        cmd.Parameters.AddRange(sqlParameters);

                    cmd.ExecuteNonQuery();

                    Error = "";

                    return true;
                }
                return false;
            }
            catch (SqlException e)
            {
                // This writes the same field as the Error setter.
                _error = e.Message;
                return false;
            }
            finally
            {
                // Runs after every return path, including the successful one, so the connection is
                // closed when this method leaves.
                CloseConnect();
            }
        }

        /// --------------------------------------------------------------------------------
        /// <summary>
        /// Thực thi SQL CSDL, dùng stored procedures lưu trên SQL Server
        /// </summary>
        /// <param name="procName"> Tên stored procedures</param>
        /// <param name="sqlParameters"> Mảng tham số của Stored procedures</param>
        /// <returns>DataTable | null</returns>
        /// --------------------------------------------------------------------------------
        public DataTable SqlExcuteQueryPram(string procName, params SqlParameter[] sqlParameters)
        {
            // The table stays null when the connection cannot be opened or a SqlException is
            // thrown. A procedure that returns no rows gives an empty table, not null.
            DataTable dataTable = null;

            try
            {
                if (OpenConnect())
                {
                    SqlCommand cmd = _connection.CreateCommand();

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = procName;

                    if (sqlParameters != null)
                        cmd.Parameters.AddRange(sqlParameters);

                    // Fill leaves the connection open afterwards because it was already open
                    // before the call. The finally block closes it.
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd);
                    dataTable = new DataTable();

                    // Only the first result set the procedure returns is loaded into the table.
                    dataAdapter.Fill(dataTable);

                    Error = "";
                }
            }
            catch (SqlException e)
            {
                // The table may already be created but only partly filled here, so it is dropped.
                dataTable = null;
                Error = e.Message;
            }
            finally {
                CloseConnect();
            }

            return dataTable;
        }

        /// --------------------------------------------------------------------------------
        /// <summary>
        /// Thực thi SQL CSDL, dùng stored procedures lưu trên SQL Server
        /// </summary>
        /// <param name="procName">Tên stored procedures</param>
        /// <returns>DataTable | null</returns>
        /// --------------------------------------------------------------------------------
        public DataTable SqlExcuteQuery(string procName)
        {
            // Same as SqlExcuteQueryPram but without parameters. The result is null on an open
            // failure or a SqlException, and an empty table when no rows come back.
            DataTable dataTable = null;

            try
            {
                if (OpenConnect())
                {
                    SqlCommand cmd = _connection.CreateCommand();

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = procName;

                    SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd);
                    dataTable = new DataTable();

                    dataAdapter.Fill(dataTable);
                    Error = "";
                }
            }
            catch (SqlException e)
            {
                dataTable = null;
                Error = e.Message;
            }
            finally
            {
                // Closes the connection whether Fill succeeded or threw.
                CloseConnect();
            }

            return dataTable;
        }
        #endregion
    }
}
