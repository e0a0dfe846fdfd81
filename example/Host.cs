// The host's part, as the program that loads the provider plays it: "Host.exe config" opens the
// settings dialog, "Host.exe job.xml" encodes the job in that file; Ctrl+C aborts the encode.
using System;
using System.Data;
using System.Windows.Forms;
using QuEncProvider;

class Host
{
	[STAThread]
	static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: Host.exe config | Host.exe job.xml");
			return 2;
		}
		Connector connector = new Connector();
		connector.SetOwnerWindow(new Form());
		Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
		{
			e.Cancel = true;
			connector.AbortAction();
		};
		if (args[0] == "config")
		{
			connector.Config();
			return 0;
		}
		DataSet job = new DataSet();
		job.ReadXml(args[0]);
		int result = connector.Encode(job);
		Console.WriteLine("Encode returned " + result);
		return result;
	}
}
