using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call
{
	/// <summary>
	/// Writes one call: a Calls row and a CallsPatches row for every target (SQL in Database.Calls). Throws on failure.
	/// </summary>
	class Insert
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public long Call(RecordingDatabase CallInfo)
		{
			return Sql.Write(new Connection().Connect(), log, "InsertCall", T => Calls.Insert(T.Connection, T, CallInfo));
		}
	}
}
