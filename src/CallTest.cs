/*
 * Public wrappers that forward a SQL string or filter clause and a database path to OperForm's
 * static methods.
 */
namespace OperDLL
{
	public class CallTest
	{
		public void DelphiCall(string aswhere, string dbpath)
		{
			OperForm.GetFpXmlstr(aswhere, dbpath);
		}
		public int RunSqlRet(string sql, string dbpath)
		{
			return OperForm.ExcuteSQL_Method(sql, dbpath);
		}
		public string GetSqlRet(string sql, string dbpath)
		{
			return OperForm.Get_sql_Result(sql, dbpath);
		}
	}
}
