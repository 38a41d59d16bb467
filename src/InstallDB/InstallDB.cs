/*
 * Runs as the setup's install step, reading the "server", "user", "pwd" and "targetdir" installer
 * parameters. Install first creates the database and rewrites the "sqlcon" connection string in
 * the target directory's web.config. It then starts ReportViewer.exe hidden and creates an IIS web
 * site through the IIS ADSI provider, with a free name, the next site ID and a new port. Last, it
 * grants directory rights on the target directory. GetNewSitePort stores its chosen port in
 * strSitePort, which CreateNewSite sets before it builds the site.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;

namespace InstallDB
{
	// 安装类
	[System.ComponentModel.RunInstaller(true)]
	public partial class InstallDB : System.Configuration.Install.Installer
	{
		#region "Member Variables/Fields..."
		/// <summary>
		/// Holds the port picked by GetNewSitePort once CreateNewSite runs; empty before that.
		/// </summary>
		private string strSitePort = string.Empty;
		private string strDirectoryPath = string.Empty;
		#endregion

		#region "Methods"

		#region "Constructors..."
		public InstallDB()
		{
			//该调用是设计器所必需的。
			InitializeComponent();
		}
		#endregion

		#region "Overridden Installer Methods..."
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// The order matters: the database exists before web.config points at it, and the IIS site
		/// is created only after the config edit has succeeded.
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			#region 创建数据库部分
			WebConfig.CreateTEDB create = new WebConfig.CreateTEDB();
			// The first string connects to master (null name) to do the creation, the second names
			// eltdb. A failure only shows a message box, and installation goes on.
			if (!create.CreateDataBase(GetConnectionString(null), GetConnectionString("eltdb")))
			{
				System.Windows.Forms.MessageBox.Show("创建数据库失败，请检查服务器地址、用户名和密码是否正确！", "创建数据库失败");
			}
			#endregion

			#region 修改配置文件部分
			// The web.config path is "targetdir" with "web.config" appended directly, so the
			// parameter must end with a path separator. Any exception in this block is rethrown,
			// which fails the install.
			try
			{
				// 取得配置文件路径
				System.IO.FileInfo info = new System.IO.FileInfo(Context.Parameters["targetdir"] + "web.config");
				// 如果不存在则抛出异常
				if (!info.Exists)
					throw new System.Configuration.Install.InstallException("没有找到配置文件");
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.Load(info.FullName);
				// 标识位
				bool flagModifySuc = false;
				// If the connectionStrings element is missing, SelectSingleNode returns null and
				// reading ChildNodes throws.
				foreach (System.Xml.XmlNode node in doc.SelectSingleNode("configuration/connectionStrings").ChildNodes)
				{
					// Every "add" entry named "sqlcon" is rewritten, so duplicates all get the
					// same value; the flag needs just one match.
					if (node.Name == "add")
						if (node.Attributes.GetNamedItem("name").Value == "sqlcon")
						{
							// The catalog is fixed to eltdb, the same name passed to
							// CreateDataBase above.
							node.Attributes.GetNamedItem("connectionString").Value = string.Format("Data Source={0};Initial Catalog=eltdb;Persist Security Info=True;User ID={1};Password={2};", Context.Parameters["server"], Context.Parameters["user"], Context.Parameters["pwd"]);
							flagModifySuc = true;
						}
				}
				// With no "sqlcon" entry the install stops here and the file is not saved.
				if (!flagModifySuc)
					throw new System.Configuration.Install.InstallException("web.Config 文件没有包含connectionString连接字符串设置");
				doc.Save(info.FullName);
			}
			catch (Exception ex)
			{
				// 把安装异常向上继续传递
				throw ex;
			}

			#endregion

			// 以隐藏窗口方式启动ReportViewer.exe
			Process proc = new Process();
			// The process is not waited on, so installation continues while it runs.
			proc.StartInfo.FileName = Path.Combine(Context.Parameters["targetdir"].ToString(), "ReportViewer.exe");
			proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			proc.Start();

			string strSiteName = "NORRORIO-学校评价系统";
			string strSiteNametemp = "NORRORIO-学校评价系统";
			int i = 1;
			// If the base name is taken, it tries the base name plus "1", then plus "2", and so
			// on, until a name matches no ServerComment.
			while (IsExist(strSiteName)) { strSiteName = strSiteNametemp + i.ToString(); i++; }
			CreateNewSite(strSiteName, Context.Parameters["targetdir"]);
			// The bool result is ignored, so a failure to set rights does not stop the install.
			SetDirInfoAttr(Context.Parameters["targetdir"].ToString());
		}

		/// <summary>
		/// 获取数据库连接语句
		/// </summary>
		/// <param name="databasename">数据库名称</param>
		/// <returns>数据库连接语句</returns>
		private string GetConnectionString(string databasename)
		{
			// A null or empty name selects master, e.g. "server=S;database=master;User
			// ID=U;Password=P".
			return "server=" + Context.Parameters["server"].ToString() + ";database=" + (string.IsNullOrEmpty(databasename) ? "master" : databasename) + ";User ID=" + Context.Parameters["user"].ToString() + ";Password=" + Context.Parameters["pwd"].ToString();
		}

		/// <summary>
		/// 获取创建站点时的ID值
		/// </summary>
		/// <returns></returns>
		private string GetNewWebSiteID()
		{
			// Takes the largest numeric name among the site entries and adds one: sites 1 and 3
			// give "4", and no sites give "1". A non-numeric name makes int.Parse throw.
			int intSiteID = 0;
			DirectoryEntry root = new DirectoryEntry("IIS://localhost/w3svc");
			foreach (DirectoryEntry child in root.Children)
			{
				if (child.SchemaClassName == "IIsWebServer")
					intSiteID = Math.Max(intSiteID, int.Parse(child.Name));
			}
			return (intSiteID + 1).ToString();
		}

		/// <summary>
		/// 获取创建站点前的端口数
		/// </summary>
		/// <returns></returns>
		private string GetNewSitePort()
		{
			// Starting at 8000 keeps the result at 8001 or above even when existing sites use
			// lower ports.
			int port = 8000;
			DirectoryEntry root = new DirectoryEntry("IIS://localhost/w3svc");
			foreach (DirectoryEntry child in root.Children)
			{
				if (child.SchemaClassName == "IIsWebServer")
				{
					foreach (object binding in child.Properties["ServerBindings"])
					{
						string temp = binding.ToString();
						// A binding has the form "IP:port:host", so the text between the first and
						// last colon is the port. Bindings ":80:" and ":8080:" give 8080, and the
						// method returns "8081".
						int intPort = int.Parse(temp.Substring(temp.IndexOf(':') + 1, temp.LastIndexOf(':') - temp.IndexOf(':') - 1));
						port = intPort > port ? intPort : port;
					}
				}
			}
			return (port + 1).ToString();
		}
		#endregion

		#region "Private methods could be add to web service..."
		// 判断IIS站点是否存在
		private bool IsExist(string strSiteName)
		{
			// The loop checks every site and does not stop at the first match. ServerComment is
			// the display name that CreateNewSite sets.
			bool blIsFind = false;
			DirectoryEntry root = new DirectoryEntry("IIS://localhost/w3svc");
			foreach (DirectoryEntry child in root.Children)
			{
				if (child.SchemaClassName == "IIsWebServer")
				{
					if (child.Properties["ServerComment"].Value != null)
						if (child.Properties["ServerComment"].Value.ToString() == strSiteName) blIsFind = true;
				}
			}
			return blIsFind;
		}
		private DirectoryEntry CreateNewSite(string strSiteName, string strFilePath)
		{
			try
			{
				// The port is computed before the new site is added, so only existing sites'
				// bindings are counted.
				this.strSitePort = GetNewSitePort();
				DirectoryEntry root = new DirectoryEntry("IIS://localhost/w3svc");
				DirectoryEntry newSite = root.Children.Add(GetNewWebSiteID(), "IIsWebServer");
				newSite.Properties["ServerComment"].Value = strSiteName;
				// Empty IP and host parts give a binding of the form ":port:", which listens on
				// all addresses for that port.
				newSite.Properties["ServerBindings"].Value = string.Format("{0}:{1}:{2}", "", this.strSitePort, "");
				newSite.Properties["ServerAutoStart"].Value = true;
				// The site's content path is set on its "Root" virtual directory.
				DirectoryEntry siteVDir = newSite.Children.Add("Root", "IIsWebVirtualDir");
				siteVDir.Properties["Path"].Value = strFilePath;
				siteVDir.Properties["AppFriendlyName"][0] = "默认应用程序";
				siteVDir.Properties["AccessRead"][0] = true;
				siteVDir.Properties["AccessExecute"][0] = false;
				siteVDir.Properties["AccessWrite"][0] = false;
				siteVDir.Properties["AccessScript"][0] = true;
				siteVDir.Properties["EnableDirBrowsing"][0] = false;
				siteVDir.Properties["DefaultDoc"][0] = "Default.aspx";
				// The directory's changes are committed before the site's.
				siteVDir.CommitChanges();
				newSite.CommitChanges();
				return siteVDir;
			}
			catch (Exception ex)
			{
				// 把安装异常向上继续传递
				throw ex;
			}
		}
		/// <summary>
		/// Unlike the site root, this directory is made an application through AppCreate before its
		/// properties are set. It either returns true or rethrows.
		/// </summary>
		private bool CreateVirtualDirectory(string strDirName, string strDirPath, DirectoryEntry rootEntry)
		{
			try
			{
				DirectoryEntry newVDir = rootEntry.Children.Add(strDirName, "IIsWebVirtualDir");
				newVDir.Invoke("AppCreate", new object[] { true });
				newVDir.Properties["Path"].Value = strDirPath;
				newVDir.Properties["AppFriendlyName"][0] = strDirName;
				newVDir.Properties["AccessRead"][0] = true;
				newVDir.Properties["AccessExecute"][0] = false;
				newVDir.Properties["AccessWrite"][0] = false;
				newVDir.Properties["AccessScript"][0] = true;
				newVDir.Properties["EnableDirBrowsing"][0] = false;
				newVDir.Properties["DefaultDoc"][0] = "Default.aspx";
				newVDir.CommitChanges();
				rootEntry.CommitChanges();
				return true;
			}
			catch (Exception ex)
			{
				// 把安装异常向上继续传递
				throw ex;
			}
		}

		/// <summary>
		/// 设置指定目录的属性(读取和写入属性)
		/// </summary>
		/// <param name="dirPath">目录路径</param>
		/// <returns></returns>
		private bool SetDirInfoAttr(string dirPath)
		{
			try
			{
				// It starts from an empty DirectorySecurity, so the rules added here are the set
				// applied to the directory.
				System.Security.AccessControl.DirectorySecurity dirSecurity = new System.Security.AccessControl.DirectorySecurity();

				string strAccessName = "NETWORK SERVICE";
				// Each account gets three FullControl rules, with ContainerInherit, None and
				// ObjectInherit inheritance, all marked InheritOnly.
				dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(strAccessName, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
				dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(strAccessName, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.None, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
				dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(strAccessName, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
				// This call applies the NETWORK SERVICE rules only.
				Directory.SetAccessControl(dirPath, dirSecurity);

				strAccessName = "ASPNET";
				dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(strAccessName, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
				dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(strAccessName, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.None, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
				dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(strAccessName, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
				// The same object still holds the earlier rules, so this call applies the rules
				// for both accounts.
				Directory.SetAccessControl(dirPath, dirSecurity);
				return true;
			}
			catch
			{
				// Any exception, such as an unknown account name, turns into false.
				return false;
			}
		}
		#endregion
		#endregion
	}

	#region "Non-Members"
	/// <summary>
	/// It has no state or behaviour beyond its parameterless constructor.
	/// </summary>
	public class EmptyStub
	{
		public EmptyStub()
		{
		}
	}
	#endregion

}
