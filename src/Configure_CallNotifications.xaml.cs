using System;
using System.Windows;

namespace Trunking_Recorder
{
	/// <summary>
	/// Edits the call notification rules and their talkgroups.
	/// </summary>
	public partial class Configure_CallNotifications : Window
	{
		public Configure_CallNotifications()
		{
			InitializeComponent();
		}
	}
}
