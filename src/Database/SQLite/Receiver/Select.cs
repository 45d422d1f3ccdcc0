using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Receiver
{
	class Select
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// A trailing "-0" is cut from the label only, as in MSSQL.Receiver.Select
		public List<DBReceiver> Receivers()
		{
			return Sql.Select(() => new Connection().Connect(), log, "SelectReceivers", C => Sql.Read(C, null, "SELECT DISTINCT(Receiver) from Calls ORDER BY Receiver",
				R => new DBReceiver { receiverid = R["Receiver"].ToString(), receiverlabel = R["Receiver"].ToString().EndsWith("-0") ? R["Receiver"].ToString().Substring(0, R["Receiver"].ToString().LastIndexOf("-0")) : R["Receiver"].ToString() }), new List<DBReceiver>());
		}
	}
}
