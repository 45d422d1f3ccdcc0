/*
 * Declares an Upgrade class with an empty constructor and no other members.
 */
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL
{
    class Upgrade
    {
    
        public Upgrade()
        {
        }


    }
}
