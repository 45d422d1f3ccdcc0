using System;
using System.ComponentModel;
using System.Threading;

namespace Trunking_Recorder
{
	public class Streaming
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public int StreamID { get; private set; }

		public BackgroundWorker StreamBW { get; set; } = new BackgroundWorker();

		public bool Starting { get; set; }

		public Streaming(int StreamID)
		{
			this.StreamID = StreamID;
		}

		public void Start(object sender, DoWorkEventArgs e)
		{
			throw new NotImplementedException();
		}

		public void Clear()
		{
			throw new NotImplementedException();
		}

		public void AddCall(RecordingDatabase Call)
		{
			throw new NotImplementedException();
		}

		public RecordingDatabase[] Calls()
		{
			throw new NotImplementedException();
		}
	}
}
