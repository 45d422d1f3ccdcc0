using System;
using Microsoft.Data.SqlClient;

namespace Trunking_Recorder.Database.MSSQL
{
	/// <summary>
	/// Opens connections to the SQL Server database of the settings. Windows authentication or a SQL login
	/// whose password is kept encrypted in the settings.
	/// </summary>
	public class Connection
	{
		public SqlConnection Connect()
		{
			return Connect(Settings.SQLDatabaseName);
		}

		// The master database is used to create the application database when it does not exist yet
		public SqlConnection Connect(string Database)
		{
			SqlConnectionStringBuilder Builder = new SqlConnectionStringBuilder();
			Builder.DataSource = Settings.SQLServer;
			Builder.InitialCatalog = Database;
			Builder.TrustServerCertificate = Settings.SQLTrustServerCert;
			Builder.ApplicationName = "Trunking Recorder";

			SqlConnection Connection;
			if (Settings.SQLWindowsAuth)
			{
				Builder.IntegratedSecurity = true;
				Connection = new SqlConnection(Builder.ConnectionString);
			}
			else
			{
				Connection = new SqlConnection(Builder.ConnectionString, new SqlCredential(Settings.SQLUsername, Settings.SQLPassword));
			}
			Connection.Open();
			return Connection;
		}
	}
}
