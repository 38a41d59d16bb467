// 安装宿主的示例：代替安装包的自定义操作（或 installutil）创建 InstallDB，传入参数并调用 Install 与 Commit
using System.Collections;
using System.Configuration.Install;

public class Setup
{
	/// <summary>
	/// 以 name=value 形式的参数（原样，不改大小写）执行安装
	/// </summary>
	/// <param name="args">server=… user=… pwd=… targetdir=…</param>
	public static void Main(string[] args)
	{
		InstallDB.InstallDB installer = new InstallDB.InstallDB();
		installer.Context = new InstallContext();
		foreach (string arg in args)
		{
			int index = arg.IndexOf('=');
			// Only the first '=' splits, so a value may itself contain '='; an argument with no
			// '=' makes Substring throw.
			installer.Context.Parameters[arg.Substring(0, index)] = arg.Substring(index + 1);
		}
		Hashtable state = new Hashtable();
		installer.Install(state);
		installer.Commit(state);
	}
}
