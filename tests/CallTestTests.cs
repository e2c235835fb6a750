using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OperDLL.Tests
{
	// Each test calls CallTest as the Delphi host does, and listens on its port for the progress.
	public class CallTestTests : IDisposable
	{
		CallTest call = new CallTest();
		string dbpath = Path.Combine(Application.StartupPath, "skfpdb.db");
		string xmldir = Path.Combine(Application.StartupPath, "xmlfile");
		string logpath = Path.Combine(Application.StartupPath, "log.txt");
		List<string> received = new List<string>();
		HttpListener listener = new HttpListener();

		public CallTestTests()
		{
			Directory.CreateDirectory("C:");
			// Cleared so the file-count check reads only what this test wrote.
			File.Delete("C:/fc.dll");
			File.Delete(logpath);
			listener.Prefixes.Add("http://127.0.0.1:8091/sdfwrsdfs/");
			listener.Start();
			new Thread(() =>
			{
				// Closing the listener in Dispose makes GetContext throw, which ends this loop;
				// the empty catch lets the thread exit quietly.
				try
				{
					while (true)
					{
						HttpListenerContext context = listener.GetContext();
						received.Add(context.Request.QueryString["t1"]);
						context.Response.Close();
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
			File.Delete(dbpath);
			if (Directory.Exists(xmldir))
			{
				Directory.Delete(xmldir, true);
			}
		}

		/// <summary>
		/// These are the invoice table and its two detail tables, which the export joins by FPDM
		/// and FPHM.
		/// </summary>
		void CreateTables()
		{
			call.RunSqlRet("create table XXFP (FPDM text, FPHM text, GFMC text, ZFBZ bit)", dbpath);
			call.RunSqlRet("create table XXFP_MX (FPDM text, FPHM text, SPMC text)", dbpath);
			call.RunSqlRet("create table XXFP_XHQD (FPDM text, FPHM text, SPMC text)", dbpath);
		}

		string[] XmlFiles()
		{
			// Sorted by name so the files can be checked in the order they were written.
			string[] files = Directory.GetFiles(xmldir);
			Array.Sort(files);
			return files;
		}

		[Fact]
		public void RunSqlRetReturnsTheRowsChangedInAnEncryptedFile()
		{
			Assert.Equal(0, call.RunSqlRet("create table T (A text)", dbpath));
			// The create statement reports 0 and the two-row insert reports 2, the number of rows
			// changed.
			Assert.Equal(2, call.RunSqlRet("insert into T values ('a'), ('b')", dbpath));
			// A plain SQLite file starts with this header, so its absence shows the file is stored
			// encrypted.
			Assert.False(Encoding.ASCII.GetString(File.ReadAllBytes(dbpath)).StartsWith("SQLite format 3"));
		}

		[Fact]
		public void GetSqlRetReturnsTheRowsAsJson()
		{
			call.RunSqlRet("create table T (A text, B bit)", dbpath);
			call.RunSqlRet("insert into T values ('a', 1), ('b\"\\' || char(10), 0)", dbpath);
			Assert.Equal("[{\"A\":\"a\",\"B\":\"True\"},{\"A\":\"b\\\"\\\\\\u000a\",\"B\":\"False\"}]", call.GetSqlRet("select * from T", dbpath));
		}

		[Fact]
		public void DelphiCallExportsTheSelectedInvoicesWithTheirItems()
		{
			CreateTables();
			call.RunSqlRet("insert into XXFP values ('3700', '0001', 'A & B <Co> \"x\"', 1), ('3700', '0002', 'C', 0), ('3701', '0001', 'D', 0)", dbpath);
			call.RunSqlRet("insert into XXFP_MX values ('3700', '0001', 'Pen'), ('3700', '0002', 'Ink'), ('3701', '0001', 'Cup')", dbpath);
			call.RunSqlRet("insert into XXFP_XHQD values ('3700', '0001', 'Pen list'), ('3701', '0001', 'Cup list')", dbpath);

			// The argument is a filter, so only the two 3700 invoices are exported; rows are
			// numbered from 1, and invoice 0002 has no qditem because it has no list row.
			call.DelphiCall("where FPDM='3700'", dbpath);

			Assert.Equal("<?xml version=\"1.0\" encoding=\"GBK\"?><body><data> "
				+ "<row id = \"1\"><main><FPDM>3700</FPDM><FPHM>0001</FPHM><GFMC>A &amp; B &lt;Co&gt; &quot;x&quot;</GFMC><ZFBZ>1</ZFBZ></main><detail>"
				+ "<item id=\"1\"><FPDM>3700</FPDM><FPHM>0001</FPHM><SPMC>Pen</SPMC></item>"
				+ "<qditem id=\"1\"><FPDM>3700</FPDM><FPHM>0001</FPHM><SPMC>Pen list</SPMC></qditem></detail></row>"
				+ "<row id = \"2\"><main><FPDM>3700</FPDM><FPHM>0002</FPHM><GFMC>C</GFMC><ZFBZ>0</ZFBZ></main><detail>"
				+ "<item id=\"1\"><FPDM>3700</FPDM><FPHM>0002</FPHM><SPMC>Ink</SPMC></item></detail></row></data></body> ",
				File.ReadAllText(Assert.Single(XmlFiles())));
			Assert.Equal("{\"retcode\":\"3\",\"retstr\":\"2\"}", received[0]);
			Assert.Equal("{\"retcode\":\"4\",\"retstr\":\"0\"}", received[received.Count - 1]);
		}

		[Fact]
		public void DelphiCallSavesFiftyOneInvoicesAFileAndCountsTheFiles()
		{
			CreateTables();
			// The recursive query inserts 52 invoices numbered 1 to 52, and the empty filter
			// exports them all.
			call.RunSqlRet("with recursive n(i) as (select 1 union all select i + 1 from n where i < 52) insert into XXFP select '3700', i, 'C', 0 from n", dbpath);

			call.DelphiCall("", dbpath);

			string[] files = XmlFiles();
			Assert.Equal(2, files.Length);
			Assert.Equal(51, File.ReadAllText(files[0]).Split(new[] { "<row " }, StringSplitOptions.None).Length - 1);
			Assert.Contains("<row id = \"52\">", File.ReadAllText(files[1]));
			Assert.Equal("2", File.ReadAllText("C:/fc.dll"));
		}

		[Fact]
		public void BadStatementsReturnNothingAndAreLogged()
		{
			Assert.Equal(0, call.RunSqlRet("insert into nosuch values (1)", dbpath));
			Assert.Equal("", call.GetSqlRet("select * from nosuch", dbpath));
			Assert.Contains("no such table: nosuch", File.ReadAllText(logpath));
		}

		/// <summary>
		/// This is static so it can run inside another AppDomain, and it hands its result back
		/// through SetData.
		/// </summary>
		static void RunOnAMissingFolder()
		{
			AppDomain.CurrentDomain.SetData("ret", new CallTest().RunSqlRet("select 1", "/no/such/dir/x.db"));
		}

		[Fact]
		public void AFailedConnectionReachesTheHostAndTheLog()
		{
			// a new domain loads the library afresh, as the host does before its first call
			AppDomain domain = AppDomain.CreateDomain("host", null, AppDomain.CurrentDomain.SetupInformation);
			domain.DoCallBack(RunOnAMissingFolder);
			// A failed open returns 0, sends the host a single message with retcode -1 and writes
			// the SQLite error to the log.
			Assert.Equal(0, domain.GetData("ret"));
			Assert.StartsWith("{\"retcode\":\"-1\"", Assert.Single(received));
			Assert.Contains("115:open unable to open database file", File.ReadAllText(logpath));
		}
	}
}
