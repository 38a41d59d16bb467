/*
 * Creates the database named by the Initial Catalog of strConnection by sending CREATE DATABASE
 * over a connection opened with strMasterConnection. It then opens strConnection once to prove
 * that the new database accepts a login.
 */
using System.Data.SqlClient;

namespace WebConfig
{
	// 创建数据库类
	public class CreateTEDB
	{
		#region "Methods"
		/// <summary>
		/// 在服务器上创建数据库，并用新数据库的连接语句登录一次
		/// </summary>
		/// <param name="strMasterConnection">master 数据库的连接语句</param>
		/// <param name="strConnection">新数据库的连接语句</param>
		/// <returns>创建成功返回 true，连接或创建失败返回 false</returns>
		public bool CreateDataBase(string strMasterConnection, string strConnection)
		{
			try
			{
				string strDatabaseName = new SqlConnectionStringBuilder(strConnection).InitialCatalog;
				using (SqlConnection con = new SqlConnection(strMasterConnection))
				{
					con.Open();
					new SqlCommand("CREATE DATABASE [" + strDatabaseName + "]", con).ExecuteNonQuery();
				}
				// 确认新数据库可以登录
				using (SqlConnection con = new SqlConnection(strConnection))
					con.Open();
				return true;
			}
			catch (SqlException)
			{
				// Any SQL error gives false, including a failed check login after the database was
				// already created; a malformed connection string throws instead.
				return false;
			}
		}
		#endregion
	}
}
