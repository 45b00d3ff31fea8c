// Replacement for Microsoft's Data Access Application Block (SqlHelper): the called members only,
// over the real System.Data.SqlClient.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data {
	public sealed class SqlHelper {
		static SqlCommand Command(SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters) {
			SqlCommand cmd = new SqlCommand(commandText, connection);
			cmd.CommandType = commandType;
			// The application block turns a null input value into DBNull.Value before adding it.
			// This stub adds parameters unchanged, so such a parameter counts as not supplied.
			foreach (SqlParameter p in commandParameters)
				cmd.Parameters.Add(p);
			connection.Open();
			return cmd;
		}

		// The reader closes its connection when it is closed.
		public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters) {
			SqlConnection connection = new SqlConnection(connectionString);
			try {
				return Command(connection, commandType, commandText, commandParameters).ExecuteReader(CommandBehavior.CloseConnection);
			} catch {
				connection.Close();
				throw;
			}
		}

		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters) {
			using (SqlConnection connection = new SqlConnection(connectionString))
				return Command(connection, commandType, commandText, commandParameters).ExecuteScalar();
		}

		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters) {
			using (SqlConnection connection = new SqlConnection(connectionString))
				return Command(connection, commandType, commandText, commandParameters).ExecuteNonQuery();
		}
	}
}
