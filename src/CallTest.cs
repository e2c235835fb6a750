namespace OperDLL
{
	public class CallTest
	{
		public void DelphiCall(string aswhere, string dbpath)
		{
			OperForm.GetFpXmlstr(aswhere, dbpath);
		}
		public int RunSqlRet(string aswhere, string dbpath)
		{
			return OperForm.ExcuteSQL_Method(aswhere, dbpath);
		}
		public string GetSqlRet(string aswhere, string dbpath)
		{
			return OperForm.Get_sql_Result(aswhere, dbpath);
		}
	}
}
