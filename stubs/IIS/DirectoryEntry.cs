// IIS 元数据库（Windows 上由 IIS 的 ADSI 提供程序在 IIS:// 下提供）的替身，只含 InstallDB 用到的成员。
// 元数据库是当前目录下的文件夹：IIS://localhost/w3svc 即 IIS/localhost/w3svc，
// 每个条目是一个文件夹，每个属性是其中的一个文件（多个值时每行一个），条目的类保存在属性 KeyType 中。
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices
{
	// 元数据库条目
	public class DirectoryEntry
	{
		private readonly string strFolder;

		public DirectoryEntry(string path)
		{
			strFolder = path.Replace("://", "/");
			Properties = new PropertyCollection(strFolder);
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(strFolder); }
		}

		public string Name
		{
			get { return Path.GetFileName(strFolder); }
		}

		public string SchemaClassName
		{
			get { return (string)Properties["KeyType"].Value; }
		}

		public PropertyCollection Properties { get; }

		/// <summary>
		/// 把条目和读过或设过的属性写入文件夹
		/// </summary>
		public void CommitChanges()
		{
			Directory.CreateDirectory(strFolder);
			foreach (KeyValuePair<string, PropertyValueCollection> pair in Properties.values)
				if (pair.Value.Count > 0)
					File.WriteAllText(Path.Combine(strFolder, pair.Key), string.Join("\n", pair.Value.Cast<object>()));
		}
	}

	// 子条目集合
	public class DirectoryEntries : IEnumerable
	{
		private readonly string strFolder;

		internal DirectoryEntries(string folder)
		{
			strFolder = folder;
		}

		/// <summary>
		/// 新建子条目，CommitChanges 后才写入
		/// </summary>
		public DirectoryEntry Add(string name, string schemaClassName)
		{
			DirectoryEntry entry = new DirectoryEntry(Path.Combine(strFolder, name));
			entry.Properties["KeyType"].Value = schemaClassName;
			return entry;
		}

		public IEnumerator GetEnumerator()
		{
			foreach (DirectoryInfo folder in Directory.CreateDirectory(strFolder).GetDirectories())
				yield return new DirectoryEntry(folder.FullName);
		}
	}

	// 属性集合：属性值在第一次用到时从文件读出
	public class PropertyCollection
	{
		private readonly string strFolder;
		internal readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>();

		internal PropertyCollection(string folder)
		{
			strFolder = folder;
		}

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				PropertyValueCollection value;
				if (!values.TryGetValue(propertyName, out value))
				{
					string strFile = Path.Combine(strFolder, propertyName);
					// Stored values come back only as strings, unlike the IIS provider, which
					// keeps numeric and boolean property types.
					values[propertyName] = value = new PropertyValueCollection { Value = File.Exists(strFile) ? File.ReadAllLines(strFile) : null };
				}
				return value;
			}
		}
	}

	// 属性值集合：Value 是一个值，或多个值的数组
	public class PropertyValueCollection : CollectionBase
	{
		public object Value
		{
			get { return Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.ToArray(); }
			set
			{
				Clear();
				if (value != null)
					InnerList.AddRange(value as object[] ?? new[] { value });
			}
		}

		public object this[int index]
		{
			// Assigning at any index replaces the whole value with that one item, unlike the
			// library, where only the element at that index changes.
			set { Value = value; }
		}
	}
}
