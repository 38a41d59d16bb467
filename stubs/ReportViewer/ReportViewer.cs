// 站点 ReportViewer.exe 的替身：在自己所在的目录的 ReportViewer.log 中记下它已被启动，然后结束
using System;
using System.IO;

public class ReportViewer
{
	public static void Main()
	{
		File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportViewer.log"), "ReportViewer started " + DateTime.Now + Environment.NewLine);
	}
}
