// Install 的测试：像宿主一样经由 Setup.Main 安装，每次对着一个新的 SqlServer.exe 替身，在新的临时目录（也是当前目录）中
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class InstallTests : IDisposable
{
	private readonly string strHome = Directory.GetCurrentDirectory();
	private readonly string strFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	private readonly string strSite;
	private Process server;
	private string strServer;

	public InstallTests()
	{
		// The trailing slash lets paths be built by concatenation and must come back unchanged as
		// Root/Path.
		strSite = Path.Combine(strFolder, "Site") + "/";
		Directory.CreateDirectory(strSite);
		// Site reads the relative IIS/localhost/w3svc tree, so making this folder current gives
		// every test an empty metabase.
		Directory.SetCurrentDirectory(strFolder);
		File.Copy(Bin("ReportViewer.exe"), strSite + "ReportViewer.exe");
		File.WriteAllText(strSite + "web.config", "<configuration><connectionStrings><add name=\"sqlcon\" connectionString=\"\" /></connectionStrings></configuration>");
	}

	public void Dispose()
	{
		// The temp folder is the current directory, so the old directory is restored before the
		// temp folder is deleted.
		server.Kill();
		Directory.SetCurrentDirectory(strHome);
		Directory.Delete(strFolder, true);
	}

	private static string Bin(string strName)
	{
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strName);
	}

	// 启动一个新的 SqlServer.exe，端口由它自己选
	private void StartServer()
	{
		server?.Kill();
		// Port 0 lets the OS choose the port; the credentials match the user and pwd that Install
		// passes.
		server = Process.Start(new ProcessStartInfo("mono", "\"" + Bin("SqlServer.exe") + "\" 0 sa S3cret!") { UseShellExecute = false, RedirectStandardOutput = true });
		strServer = "127.0.0.1," + server.StandardOutput.ReadLine().Split(':')[1];
	}

	private void Install()
	{
		StartServer();
		Setup.Main(new[] { "server=" + strServer, "user=sa", "pwd=S3cret!", "targetdir=" + strSite });
	}

	private bool CreateTEDB(string strPassword)
	{
		string strConnection = "server=" + strServer + ";database={0};User ID=sa;Password=" + strPassword;
		return new WebConfig.CreateTEDB().CreateDataBase(string.Format(strConnection, "master"), string.Format(strConnection, "eltdb"));
	}

	private static string Site(string strProperty)
	{
		return File.ReadAllText("IIS/localhost/w3svc/" + strProperty);
	}

	[Fact]
	public void InstallCreatesDatabaseConfigAndSite()
	{
		Install();
		Assert.Contains("connectionString=\"Data Source=" + strServer + ";Initial Catalog=eltdb;Persist Security Info=True;User ID=sa;Password=S3cret!;\"", File.ReadAllText(strSite + "web.config"));
		Assert.Equal("NORRORIO-学校评价系统", Site("1/ServerComment"));
		Assert.Equal(":8001:", Site("1/ServerBindings"));
		Assert.Equal(strSite, Site("1/Root/Path"));
		// The launched ReportViewer.exe writes its log on its own, so this polls up to 50 × 200
		// ms, that is 10 s.
		for (int i = 0; i < 50 && !File.Exists(strSite + "ReportViewer.log"); i++)
			Thread.Sleep(200);
		Assert.True(File.Exists(strSite + "ReportViewer.log"));
		// eltdb already exists after the install, so a second creation must fail.
		Assert.False(CreateTEDB("S3cret!"));
	}

	[Fact]
	public void InstallTakesFreeNameAndNextPort()
	{
		// Site 2 already uses the comment and ports 8005 and 8009, so the new site should be 3,
		// with the suffix 1 and port 8010, one above the highest.
		Directory.CreateDirectory("IIS/localhost/w3svc/2");
		File.WriteAllText("IIS/localhost/w3svc/2/KeyType", "IIsWebServer");
		File.WriteAllText("IIS/localhost/w3svc/2/ServerComment", "NORRORIO-学校评价系统");
		File.WriteAllText("IIS/localhost/w3svc/2/ServerBindings", ":8005:\n:8009:");
		Install();
		Assert.Equal("NORRORIO-学校评价系统1", Site("3/ServerComment"));
		Assert.Equal(":8010:", Site("3/ServerBindings"));
	}

	[Fact]
	public void CreateTEDBFailsOnWrongPassword()
	{
		StartServer();
		Assert.False(CreateTEDB("wrong"));
	}

	[Fact]
	public void InstallFailsOnMissingWebConfigOrSqlcon()
	{
		// First the sqlcon entry is missing, then web.config itself is missing, and each case must
		// raise InstallException.
		File.WriteAllText(strSite + "web.config", "<configuration><connectionStrings /></configuration>");
		Assert.Throws<InstallException>(() => Install());
		File.Delete(strSite + "web.config");
		Assert.Throws<InstallException>(() => Install());
	}
}
