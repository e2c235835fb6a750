/*
 * Reads invoice rows from a SQLite database and writes them, with their detail and list rows, into
 * XML batch files; it also runs ad hoc SQL and returns JSON text or an affected-row count. Every
 * query goes through one static connection: m_InitConnection replaces it, and the calling method
 * closes it in its finally block, so InitTable and command execution only work between those two
 * steps. GetFpXmlstr reports progress by sending status codes and counts to a local HTTP endpoint
 * through the shared WebClient. mWrite writes trace lines to log.txt beside the executable. Errors
 * are logged and swallowed, not thrown, so callers see empty strings, empty tables or zero.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Text;

namespace OperDLL
{
	public class OperForm : Form
	{
		/// <summary>
		/// Windows message id used to pass a COPYDATASTRUCT between processes.
		/// </summary>
		private const int WM_COPYDATA = 0x4A;

		public const int USER = 0x500;

		public const int MYMESSAGE = 0x501;

		/// <summary>
		/// ANSI variant of user32 SendMessage; the handle and lParam pointer fields are declared
		/// int, which matches a 32-bit process layout.
		/// </summary>
		[DllImport("user32", EntryPoint = "SendMessageA")]
		public static extern int SendMessage(int Hwnd, int wMsg, int wParam, ref COPYDATASTRUCT lParam);

		private IContainer components = null;

		public OperForm()
		{
			InitializeComponent();
		}

		public struct My_lParam
		{
			public int i;
			public IntPtr lpData;
		}

		/// <summary>
		/// Mirrors the Win32 COPYDATASTRUCT; lpData holds the payload address and cbData its byte
		/// count.
		/// </summary>
		public struct COPYDATASTRUCT
		{
			public int dwData;
			public int cbData;
			public int lpData;
		}

		/// <summary>
		/// Each string marshals as a fixed inline buffer of 5000 characters, so the unmanaged
		/// layout has a constant size whatever the content.
		/// </summary>
		struct WholeInfo
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5000)]
			public string sformname;	    //   窗体名称

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5000)]
			public string scomponentname;   //   控件名称
					
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5000)]
			public string sValue;		   //   值
						
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5000)]
			public string cPath;		   //   主文件

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5000)]
			public string lPath;		   //   数据库 

			public Boolean status;         //   状态位
		}

	
		public static void SaveXmlStr(string text)
		{
			// Output goes to an xmlfile folder next to the executable; the trailing separator lets
			// the file name be joined by plain concatenation.
			string rootdir = Path.Combine(System.Windows.Forms.Application.StartupPath, "xmlfile") + Path.DirectorySeparatorChar;
			if (!Directory.Exists(rootdir))
			{
				Directory.CreateDirectory(rootdir);
			}
			// The name runs from year down to ten-thousandths of a second, giving 18 digits plus
			// the .xml extension.
			String fstr = DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".xml";
			mWrite("save file:" + rootdir + fstr);
			// Append mode means two calls in the same tick add to one file instead of overwriting
			// it.
			FileStream fs1 = new FileStream(rootdir + fstr, FileMode.Append);
			// Encoding.Default writes in the system ANSI code page.
			StreamWriter sw1 = new StreamWriter(fs1, System.Text.Encoding.Default);
			sw1.Write(text);
			sw1.Close();
			fs1.Close();
		}

		/// <summary>
		/// Shared by SendHttpMsg; GetFpXmlstr swaps in a new instance at its start.
		/// </summary>
		static WebClient wb = new WebClient();

		/// <summary>
		/// Appends a timestamped line to log.txt in the startup folder; any IO failure is ignored,
		/// so logging never interrupts a caller.
		/// </summary>
		public static void mWrite(string text)
		{
			try
			{
				File.AppendAllText(Path.Combine(Application.StartupPath, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n");
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The one connection that InitTable and ExcuteSQL_Method run on; each public operation
		/// reopens it via m_InitConnection and closes it in finally.
		/// </summary>
		static IDbConnection connection = null;
		/// <summary>
		/// 创建数据库连接字符串
		/// </summary>
		/// <param name="dbpath">数据库地址</param>
		/// <returns></returns>
		private static String CreateConnstr(string dbpath)
		{
			return String.Format("Data Source={0};Pooling=true;Password=YOUR_DB_PASSWORD;", dbpath);
		}
		/// <summary>
		/// 初始化连接(用于非线程)
		/// </summary>
		/// <param name="dbpath"></param>
		/// <returns></returns>
		public static void m_InitConnection(string dbpath)
		{
			try
			{
				// Overwrites the static connection on every call; if Open throws, the field keeps
				// the unopened object, so later commands fail and are logged.
				connection = new System.Data.SQLite.SQLiteConnection
				{
					ConnectionString = CreateConnstr(dbpath)
				};
				connection.Open();

			}
			catch (Exception e)
			{
				mWrite("115:open " + e.Message);
				// The failure is also pushed to the HTTP listener with code -1.
				OperForm.SendHttpMsg("初始化连接失败" + e.Message, "-1");
			}

		}
		/// <summary>
		/// 用于SQLite数据库创建DataTable(返回DataTable);
		/// </summary>
		/// <param name="sql">SQL语句字符串;</param>
		/// <returns></returns>
		public static DataTable InitTable(string sql, string dbpath, params object[] values)
		{
			DataTable dt = new DataTable();
			try
			{
				// Uses the static connection, so m_InitConnection must have run first; if the
				// connection is null, the resulting exception is logged and an empty table is
				// returned.
				IDbCommand dbCommand = connection.CreateCommand();
				dbCommand.CommandText = sql;
				for (int p = 0; p < values.Length; p++)
				{
					IDbDataParameter parameter = dbCommand.CreateParameter();
					// Positional values bind as @p0, @p1 and so on, matching the placeholders in
					// the detail queries; a null value becomes DBNull.
					parameter.ParameterName = "@p" + p;
					parameter.Value = values[p] ?? DBNull.Value;
					dbCommand.Parameters.Add(parameter);
				}
				IDataReader dataReader = dbCommand.ExecuteReader();
				// A ConstraintException during loading is dropped silently and other errors are
				// only logged, so the caller gets whatever rows were loaded, possibly none.
				dt.Load(dataReader);
				dataReader.Close();
			}
			catch (ConstraintException)
			{
			}
			catch (Exception e)
			{
				mWrite("152:open " + e.Message);
			}
			return dt;
		}


		public static void SendHttpMsg(String retstr, string retcode)
		{
			try
			{
				// Builds a small JSON object by concatenation; for example, retcode 3 and retstr
				// 120 give {"retcode":"3","retstr":"120"}, which is placed into the query string
				// as is.
				string msg = "{\"retcode\":\"" + retcode + "\",\"retstr\":\"" + retstr + "\"}";
				wb.DownloadData("http://127.0.0.1:8091/sdfwrsdfs?t1=" + msg + "&t2=cxg");
			}
			catch (Exception e)
			{
				// A failed request is logged, never rethrown, so an absent listener does not stop
				// an export.
				mWrite("156:http " + e.Message);
			}

		}

		/// <summary>
		/// Escapes &amp;, &lt;, &gt; and double quotes for use as XML element text; for example,
		/// a&amp;b&lt;c becomes a&amp;amp;b&amp;lt;c.
		/// </summary>
		public static String ConvertXml(String xml)
		{

			// The \x01 prefix keeps every real match at index 1 or higher, so fc <= 0 can only
			// mean not found; the prefix is stripped again on return.
			xml = "\x01" + xml;
			int idx = 0;
			while (true)
			{
				int fc = xml.IndexOf("&", idx);
				// Searching resumes after the inserted ampersand so the new &amp; is not escaped
				// again; the later loops restart at 0 because each replacement removes the
				// character being searched for.
				idx = fc + 1;
				if (fc <= 0)
				{
					break;
				}
				xml = xml.Substring(0, fc) + "&amp;" + xml.Substring(fc + 1);
			}
			while (true)
			{
				int fc = xml.IndexOf("<");
				if (fc <= 0)
				{
					break;
				}
				xml = xml.Substring(0, fc) + "&lt;" + xml.Substring(fc + 1);
			}
			while (true)
			{
				int fc = xml.IndexOf(">");
				if (fc <= 0)
				{
					break;
				}
				xml = xml.Substring(0, fc) + "&gt;" + xml.Substring(fc + 1);
			}
			while (true)
			{
				int fc = xml.IndexOf("\"");
				if (fc <= 0)
				{
					break;
				}
				xml = xml.Substring(0, fc) + "&quot;" + xml.Substring(fc + 1);
			}
			// This also removes any \x01 that was already in the input.
			return xml.Replace("\x01", "");

		}

		/// <summary>
		/// Exports the XXFP invoices matching aswhere into XML files of at most 51 rows each; each
		/// row nests its XXFP_MX items and XXFP_XHQD list items.
		/// </summary>
		public static String GetFpXmlstr(string aswhere, string dbpath)
		{
			wb = new WebClient();
			try
			{
				DataTable dt_fp, dt_detail;
				String sql;
				String retstr, FPHM, FPDM, qd_detail, ret_detail, retstr_main, retstr_detail;
				int count = 0;
				// The queries below run against skfpdb.db in the startup folder, which is opened
				// here.
				string curPath = Path.Combine(Application.StartupPath, "skfpdb.db");
				// C:/fc.dll keeps a running count of batch files written and is incremented at
				// each flush.
				String filepath = "C:/fc.dll";

				mWrite("path:" + curPath);
				//   初始化数据库
				m_InitConnection(curPath);

				// aswhere is appended verbatim, so it must be empty or a complete clause such as a
				// WHERE condition.
				sql = "select * from  XXFP  " + aswhere;
				mWrite("start mainfp:" + sql);

				//    前置机发票总数
				dt_fp = InitTable(sql, dbpath);

				int allcount = dt_fp.Rows.Count;
				// C:/st.dll is emptied at the start of every export.
				File.WriteAllText("C:/st.dll", "");

				mWrite("AAAAA:" + Convert.ToString(allcount));

				// Progress codes sent to the listener: 3 is the total invoice count, 33 the
				// current invoice number, 4 the item count of a detail query, and 44 the current
				// item number.
				OperForm.SendHttpMsg(Convert.ToString(allcount), "3");

				retstr = "<?xml version=\"1.0\" encoding=\"GBK\"?><body><data> ";
				string endstr = "</data></body> ";

				retstr_main = "";
				retstr_detail = "";

				for (int i = 0; i < allcount; i++)
				{
					OperForm.SendHttpMsg(Convert.ToString(i + 1), "33");
					count++;
					// C:/Dcount.dll holds the number of rows in the current batch, which restarts
					// after each flush.
					File.WriteAllText("C:/Dcount.dll", Convert.ToString(count));
					//      发票类 
					retstr_main = retstr_main + "<row id = \"" + Convert.ToString(i + 1) + "\"><main>";
					ret_detail = "";
					foreach (DataColumn dc in dt_fp.Columns)
					{
						String col = dc.ColumnName;
						Object ov = dt_fp.Rows[i][col];
						String compnent = ov.ToString();
						// Boolean columns print as True/False through ToString and are stored as
						// 1/0; any other value, including DBNull as an empty string, is
						// XML-escaped, and column names are used directly as element names.
						if (String.Equals(compnent, "True"))
						{
							compnent = "1";
						}
						else
						if (String.Equals(compnent, "False"))
						{
							compnent = "0";
						}
						else
						{
							compnent = OperForm.ConvertXml(compnent);
						}

						ret_detail = ret_detail + "<" + col + ">" + compnent
							+ "</" + col + ">";
					}
					retstr_main = retstr_main + ret_detail + "</main><detail>";

					// Invoice number and code together select the child rows queried next.
					FPHM = dt_fp.Rows[i]["FPHM"].ToString();
					FPDM = dt_fp.Rows[i]["FPDM"].ToString();

					//           发票明细 
					retstr_detail = "";

					// InitTable binds FPHM to @p0 and FPDM to @p1.
					sql = "select * from XXFP_MX where FPHM=@p0 and FPDM=@p1";
					mWrite("start detail");
					dt_detail = InitTable(sql, dbpath, FPHM, FPDM);

					int allcount_detail = dt_detail.Rows.Count;
					mWrite("11111 detail count " + Convert.ToString(allcount_detail));
					OperForm.SendHttpMsg(Convert.ToString(allcount_detail), "4");
					for (int j = 0; j < allcount_detail; j++)
					{
						OperForm.SendHttpMsg(Convert.ToString(j + 1), "44");
						retstr_detail = retstr_detail + "<item id=\"" + Convert.ToString(j + 1) + "\">";
						ret_detail = "";
						foreach (DataColumn dc in dt_detail.Columns)
						{
							String col = dc.ColumnName;
							Object ov = dt_detail.Rows[j][col];
							String compnent = ov.ToString();
							if (String.Equals(compnent, "True"))
							{
								compnent = "1";
							}
							else
							if (String.Equals(compnent, "False"))
							{
								compnent = "0";
							}
							else
							{
								compnent = OperForm.ConvertXml(compnent);
							}

							ret_detail = ret_detail + "<" + col + ">" + compnent
								+ "</" + col + ">";
						}
						retstr_detail = retstr_detail + ret_detail + "</item>";

					}
					mWrite("start qd_detail");
					//           清单明细 
					qd_detail = "";

					sql = "select * from XXFP_XHQD where FPHM=@p0 and FPDM=@p1";
					dt_detail = InitTable(sql, dbpath, FPHM, FPDM);
					// Logs the item count left over from the XXFP_MX query, before allcount_detail
					// is refreshed.
					mWrite("222 detail count " + Convert.ToString(allcount_detail));
					allcount_detail = dt_detail.Rows.Count;
					OperForm.SendHttpMsg(Convert.ToString(allcount_detail), "4");
					for (int j = 0; j < allcount_detail; j++)
					{
						OperForm.SendHttpMsg(Convert.ToString(j + 1), "44");
						qd_detail = qd_detail + "<qditem id=\"" + Convert.ToString(j + 1) + "\">";
						ret_detail = "";
						foreach (DataColumn dc in dt_detail.Columns)
						{
							String col = dc.ColumnName;
							Object ov = dt_detail.Rows[j][col];
							String compnent = ov.ToString();
							if (String.Equals(compnent, "True"))
							{
								compnent = "1";
							}
							else
							if (String.Equals(compnent, "False"))
							{
								compnent = "0";
							}
							else
							{
								compnent = OperForm.ConvertXml(compnent);
							}

							ret_detail = ret_detail + "<" + col + ">" + compnent
								+ "</" + col + ">";
						}
						qd_detail = qd_detail + ret_detail + "</qditem>";

					}


					// A row closes as row id, then main with its columns, then detail with the
					// items followed by the qditems.
					retstr_main = retstr_main + retstr_detail + qd_detail + "</detail></row>";


					// The batch is flushed after the 51st buffered row; for example, 120 invoices
					// give files after rows 51 and 102 plus a final 18-row file, raising the
					// counter by 3.
					if (count > 50)
					{
						if (System.IO.File.Exists(filepath))
						{
							String ft = System.IO.File.ReadAllText(filepath);
							// The file content must parse as an integer; otherwise Convert.ToInt32
							// throws and the export stops in the catch below.
							System.IO.File.WriteAllText(filepath, Convert.ToString(Convert.ToInt32(ft) + 1));

						}
						else
						{
							System.IO.File.WriteAllText(filepath, "1");
						}

						// retstr and endstr wrap the buffered rows into one complete document per
						// file.
						OperForm.SaveXmlStr(retstr + retstr_main + endstr);
						retstr_main = "";
						retstr_detail = "";

						count = 0;
					}

				}
				// Writes any leftover rows; when nothing matched, no file is written and the
				// counter is left unchanged.
				if (count > 0)
				{
					if (System.IO.File.Exists(filepath))
					{
						String ft = System.IO.File.ReadAllText(filepath);
						System.IO.File.WriteAllText(filepath, Convert.ToString(Convert.ToInt32(ft) + 1));
					}
					else
					{
						System.IO.File.WriteAllText(filepath, "1");
					}
					OperForm.SaveXmlStr(retstr + retstr_main + endstr);
				}

			}
			catch (Exception ex)
			{
				// Any failure ends the export with only a log entry; files already written stay on
				// disk.
				mWrite(ex.Message);
			}
			finally
			{
				//           释放资源
				if (connection != null)
				{
					// The connection is closed even after a failure, so it is released for the
					// next call.
					connection.Close();
				}

			}
			mWrite("colfp end");

			// Always returns an empty string; the results exist only as files and HTTP progress
			// messages.
			return "";
		}

		/// <summary>
		/// Empty handler that InitializeComponent attaches to Load.
		/// </summary>
		private void OperForm_Load(object sender, EventArgs e)
		{
		}


		/// <summary> 
		/// 转义json字符串中的引号、反斜杠和控制字符 
		/// </summary> 
		private static string JsonEscape(string value)
		{
			StringBuilder escaped = new StringBuilder();
			foreach (char c in value)
			{
				if (c == '"' || c == '\\')
				{
					escaped.Append('\\').Append(c);
				}
				else if (c < ' ')
				{
					escaped.Append("\\u" + ((int)c).ToString("x4"));
				}
				else
				{
					escaped.Append(c);
				}
			}
			return escaped.ToString();
		}

		/// <summary> 
		/// 将DataTable转换为适合easyui的json格式 
		/// </summary> 
		/// <param name="table">DataTable类型的数据</param> 
		/// <returns></returns> 
		public static string DataTableToJson(System.Data.DataTable table)
		{
			StringBuilder JsonString = new StringBuilder();
			// An empty table yields an empty string, not [].
			if (table.Rows.Count > 0)
			{
				JsonString.Append("[");

				for (int i = 0; i < table.Rows.Count; i++)
				{
					JsonString.Append("{");
					// Every value is emitted as a JSON string via ToString, with DBNull as an
					// empty string; for example, a row with id 7 and name x becomes
					// {"id":"7","name":"x"}.
					for (int j = 0; j < table.Columns.Count; j++)
					{
						if (j < table.Columns.Count - 1)
						{
							JsonString.Append("\"" + table.Columns[j].ColumnName + "\":" + "\"" + JsonEscape(table.Rows[i][j].ToString()) + "\",");
						}
						else if (j == table.Columns.Count - 1)
						{
							JsonString.Append("\"" + table.Columns[j].ColumnName + "\":" + "\"" + JsonEscape(table.Rows[i][j].ToString()) + "\"");
						}
					}
					// Commas go between row objects but not after the last one.
					if (i == table.Rows.Count - 1)
					{
						JsonString.Append("}");
					}
					else
					{
						JsonString.Append("},");
					}
				}
				JsonString.Append("]");
			}
			return JsonString.ToString();
		}

		/// <summary>
		/// Opens dbpath, runs msql and returns its rows as a JSON array string; it returns an empty
		/// string when there are no rows or after a logged failure.
		/// </summary>
		public static String Get_sql_Result(String msql, string dbpath)
		{
			String retstr = "";
			try
			{
				m_InitConnection(dbpath);

				DataTable dt = InitTable(msql, dbpath);
				retstr = OperForm.DataTableToJson(dt);

			}
			catch (Exception ex)
			{
				mWrite("****" + ex.Message);
			}
			finally
			{
				//           释放资源
				if ((connection != null) && (connection.State != ConnectionState.Closed))
				{
					// Closes only when open, since a failed Open in m_InitConnection can leave the
					// connection closed.
					connection.Close();
				}

			}
			return retstr;
		}

		/// <summary>
		/// Runs msql as a non-query on dbpath and returns the affected row count from
		/// ExecuteNonQuery, or 0 when anything fails.
		/// </summary>
		public static int ExcuteSQL_Method(String msql, string dbpath)
		{
			int retcount = 0;
			try
			{
				m_InitConnection(dbpath);

				IDbCommand dbCommand = connection.CreateCommand();
				dbCommand.CommandText = msql;
				retcount=dbCommand.ExecuteNonQuery();

			}
			catch (Exception ex)
			{
				mWrite("****" + ex.Message);
			}
			finally
			{
				//           释放资源
				if ((connection != null) && (connection.State != ConnectionState.Closed))
				{
					connection.Close();
				}

			}
			return retcount;
		}


		/// <summary>
		/// Dispose
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			// Releases designer components before the base form's cleanup.
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Designer
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// OperForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(421, 294);
			this.Name = "OperForm";
			this.Text = "OperForm";
			this.Load += new System.EventHandler(this.OperForm_Load);
			this.ResumeLayout(false);
		}
	}
}
