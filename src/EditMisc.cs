/*
 * Carries the file path sent with the editor's data-updated notification, and its handler
 * delegate.
 */
using System;

namespace STXMLEditor
{
	public class DataUpdatedEventArgs : EventArgs
	{
		public DataUpdatedEventArgs(string pstrURL) : base()
		{
			FileName = pstrURL;
		}
	
		public string FileName;
	}

	public delegate void DataUpdatedEventHandler(object sender, DataUpdatedEventArgs e);
}
