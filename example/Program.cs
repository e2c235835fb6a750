// Stands in for the Delphi program that loads OperDLL: it creates CallTest, runs one job
// from its command line and, as that host does, prints the progress sent to 127.0.0.1:8091.
using System;
using System.IO;
using System.Net;
using System.Threading;
using OperDLL;

namespace OperHost
{
	class Program
	{
		static void Main(string[] args)
		{
			// the host reads C:/st.dll, C:/Dcount.dll and C:/fc.dll
			Directory.CreateDirectory("C:");
			HttpListener listener = new HttpListener();
			// The library sends its progress JSON to this path in the t1 query parameter.
			listener.Prefixes.Add("http://127.0.0.1:8091/sdfwrsdfs/");
			listener.Start();
			// Background, so it does not keep the process alive after the job.
			new Thread(() =>
			{
				while (true)
				{
					HttpListenerContext context = listener.GetContext();
					Console.WriteLine("progress: " + context.Request.QueryString["t1"]);
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();

			CallTest call = new CallTest();
			// Export may omit the database path; an empty string is then passed.
			if (args[0] == "export")
			{
				call.DelphiCall(args[1], args.Length > 2 ? args[2] : "");
			}
			else if (args[0] == "run")
			{
				Console.WriteLine(call.RunSqlRet(args[1], args[2]));
			}
			else if (args[0] == "get")
			{
				Console.WriteLine(call.GetSqlRet(args[1], args[2]));
			}
		}
	}
}
