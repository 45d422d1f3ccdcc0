using System;
using System.Windows;

namespace Trunking_Recorder
{
	/// <summary>
	/// The about box: title, version, copyright and description of the program.
	/// </summary>
	public partial class WPFAboutBox1 : Window
	{
		public WPFAboutBox1(Window owner)
		{
			InitializeComponent();
			Owner = owner;
		}
	}
}
