using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Transcribe
{
	/// <summary>
	/// Deletes transcription settings and their members. Returns false on error.
	/// </summary>
	class Delete
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public bool Transcribes(List<CallTranscribeSetting> CallTranscribes)
		{
			try { return Sql.Write(new Connection().Connect(), log, "Delete CallTranscribes", T => { foreach (CallTranscribeSetting S in CallTranscribes) { Sql.Execute(T.Connection, T, "DELETE FROM CallTranscribe WHERE ID = @ID", "ID", S.ID); Sql.Execute(T.Connection, T, "DELETE FROM CallTranscribeMembers WHERE CallTranscribeID = @ID", "ID", S.ID); }; return true; }); }
			catch (Exception) { return false; }
		}
	}
}
