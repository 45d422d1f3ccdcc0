using System;
using System.Collections.Generic;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database
{
	/// <summary>
	/// The database of the chosen engine: 0 SQLite, 1 SQL Server.
	/// </summary>
	public static class Manager
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public static List<DBTalkgroup> AllTalkgroups = new List<DBTalkgroup>();
		public static List<DBSystem> AllSystems = new List<DBSystem>();
		public static List<DBSite> AllSites = new List<DBSite>();
		public static List<DBUser> AllRadioUsers = new List<DBUser>();

		public static readonly Queue<RecordingDatabase> DBCallQueue = new Queue<RecordingDatabase>();

		public static void Connect()
		{
			throw new NotImplementedException();
		}

		public static void Disconnect()
		{
			throw new NotImplementedException();
		}

		public static void OptimizeDB()
		{
			throw new NotImplementedException();
		}

		public static void RebuildDB()
		{
			throw new NotImplementedException();
		}

		public static List<DBSystem> ListAllSystems()
		{
			throw new NotImplementedException();
		}

		public static List<DBSite> ListAllSites()
		{
			throw new NotImplementedException();
		}

		public static List<DBTalkgroup> ListAllTalkgroups()
		{
			throw new NotImplementedException();
		}

		public static List<DBUser> ListAllUsers()
		{
			throw new NotImplementedException();
		}

		public static List<DBReceiver> ListAllReceivers()
		{
			throw new NotImplementedException();
		}

		public static List<CallStreamSetting> SelectCallStreams()
		{
			throw new NotImplementedException();
		}

		public static List<DBTalkgroup> SelectCallStreamsGroups(int CallStreamID)
		{
			throw new NotImplementedException();
		}

		public static void UpdateCallStreams(List<CallStreamSetting> CallStreams)
		{
			throw new NotImplementedException();
		}

		public static void DeleteCallStreams(List<CallStreamSetting> CallStreams)
		{
			throw new NotImplementedException();
		}

		public static List<CallTranscribeSetting> SelectCallTranscribes()
		{
			throw new NotImplementedException();
		}

		public static void UpdateCallTranscribes(List<CallTranscribeSetting> CallTranscribes)
		{
			throw new NotImplementedException();
		}

		public static void DeleteCallTranscribes(List<CallTranscribeSetting> CallTranscribes)
		{
			throw new NotImplementedException();
		}

		public static List<CallPurgeSetting> SelectCallPurges()
		{
			throw new NotImplementedException();
		}

		public static void UpdateCallPurges(List<CallPurgeSetting> CallPurges)
		{
			throw new NotImplementedException();
		}

		public static List<CallUploadSetting> SelectCallUploads()
		{
			throw new NotImplementedException();
		}

		public static List<DBTalkgroup> SelectCallUploadsGroups(int CallUploadID, string SystemID)
		{
			throw new NotImplementedException();
		}

		public static void UpdateCallUploads(List<CallUploadSetting> CallUploads)
		{
			throw new NotImplementedException();
		}

		public static void DeleteCallUploads(List<CallUploadSetting> CallUploads)
		{
			throw new NotImplementedException();
		}

		public static List<Favorites.Group> SelectFavGroups()
		{
			throw new NotImplementedException();
		}

		public static List<DBTalkgroup> SelectFavGroupMembers(int FavGroupID)
		{
			throw new NotImplementedException();
		}

		public static void UpdateFavGroups(List<Favorites.Group> FavGroups)
		{
			throw new NotImplementedException();
		}

		public static void DeleteFavGroups(List<Favorites.Group> FavGroups)
		{
			throw new NotImplementedException();
		}

		public static List<Notifications.CallNotification> SelectCallNotifications()
		{
			throw new NotImplementedException();
		}

		public static List<DBTalkgroup> SelectCallNotificationMembers(int CallNotificationID)
		{
			throw new NotImplementedException();
		}

		public static void UpdateCallNotifications(List<Notifications.CallNotification> CallNotifications)
		{
			throw new NotImplementedException();
		}

		public static void DeleteCallNotifications(List<Notifications.CallNotification> CallNotifications)
		{
			throw new NotImplementedException();
		}

		public static long InsertCall(RecordingDatabase CallInfo)
		{
			throw new NotImplementedException();
		}

		public static List<RecordingDatabase> ListRecentCalls()
		{
			throw new NotImplementedException();
		}

		public static void UpdateCallText(RecordingDatabase CallInfo)
		{
			throw new NotImplementedException();
		}

		public static CallCollection SelectCalls(List<string> Talkgroups, List<string> Sources, List<string> Systems, List<string> Sites, DateTime? From, DateTime? To, string Text, int Start, int Length)
		{
			throw new NotImplementedException();
		}

		public static int StagePurgeCalls(string SystemID, string TargetID, int DaysToKeep)
		{
			throw new NotImplementedException();
		}

		public static List<string> SelectPurgeCallFiles()
		{
			throw new NotImplementedException();
		}

		public static void ClearPurgeCalls()
		{
			throw new NotImplementedException();
		}

		public static int PurgeGroups()
		{
			throw new NotImplementedException();
		}

		public static int PurgeSites()
		{
			throw new NotImplementedException();
		}

		public static int PurgeSystems()
		{
			throw new NotImplementedException();
		}

		public static int PurgeUsers()
		{
			throw new NotImplementedException();
		}
	}
}
