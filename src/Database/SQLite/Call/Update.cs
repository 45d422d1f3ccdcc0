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
	/// Stores a call's transcription text. Throws on failure.
	/// </summary>
	class Update
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public bool Text(RecordingDatabase CallInfo)
		{
			return Sql.Write(new Connection().Connect(), log, "Update CallText", T => { Calls.UpdateText(T.Connection, T, CallInfo); return true; });
		}
	}
}
