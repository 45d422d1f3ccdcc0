using Microsoft.Data.SqlClient;

namespace Trunking_Recorder.Database.MSSQL
{
    /// <summary>
    /// Opens connections to the SQL Server database of the settings. Windows authentication or a SQL login
    /// whose password is kept encrypted in the settings.
    /// </summary>
    public class Connection
    {
        // The client pools connections by the credential object, so one is kept until the login changes
        private static SqlCredential Credential;
        private static string CredentialLogin;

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
                // The stored password text is encrypted; it changes only when the password is set
                string Login = Settings.SQLUsername + "\n" + Trunking_Recorder.Properties.Settings.Default.SQLPassword;
                if (Credential == null || Login != CredentialLogin)
                {
                    Credential = new SqlCredential(Settings.SQLUsername, Settings.SQLPassword);
                    CredentialLogin = Login;
                }
                Connection = new SqlConnection(Builder.ConnectionString, Credential);
            }
            Connection.Open();
            return Connection;
        }
    }
}
