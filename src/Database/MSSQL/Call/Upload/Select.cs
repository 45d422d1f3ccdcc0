using System;
using System.Collections.Generic;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Call.Upload
{
	public class Select
	{
		public List<CallUploadSetting> Uploads()
		{
			throw new NotImplementedException();
		}

		public List<DBTalkgroup> UploadMembers(int CallUploadID, string SystemID)
		{
			throw new NotImplementedException();
		}
	}
}
