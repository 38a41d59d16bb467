// SQL Server 的替身：SqlServer.exe PORT USER PASSWORD 在 127.0.0.1:PORT 上讲 SqlClient 所需的那部分 TDS 7.4
// （PRELOGIN、LOGIN7、SQL_BATCH），数据库只保存在内存中，只执行 CREATE DATABASE。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class SqlServer
{
	#region "Member Variables/Fields..."
	private static string strUser;
	private static string strPassword;
	private static readonly HashSet<string> databases = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "master" };
	#endregion

	#region "Methods"
	public static void Main(string[] args)
	{
		strUser = args[1];
		strPassword = args[2];
		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		Console.WriteLine("SqlServer listening on " + listener.LocalEndpoint);
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => Serve(client)) { IsBackground = true }.Start();
		}
	}

	/// <summary>
	/// 处理一个连接上的全部消息
	/// </summary>
	private static void Serve(TcpClient client)
	{
		try
		{
			Stream stream = client.GetStream();
			BinaryReader reader = new BinaryReader(stream);
			while (true)
			{
				// 读一条消息（一个或多个包）
				MemoryStream message = new MemoryStream();
				byte[] header;
				do
				{
					header = reader.ReadBytes(8);
					if (header.Length < 8)
						return;
					byte[] part = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
					message.Write(part, 0, part.Length);
				} while ((header[1] & 0x01) == 0);
				MemoryStream answer = new MemoryStream();
				BinaryWriter writer = new BinaryWriter(answer);
				if (header[0] == 0x12)
					// PRELOGIN：版本（6 字节），不支持加密
					writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
				else if (header[0] == 0x10)
					Login(message.ToArray(), writer);
				else if (header[0] == 0x01)
					Batch(message.ToArray(), writer);
				// The whole answer goes out as one packet however long it is, unlike SQL Server,
				// which splits replies at the negotiated packet size.
				byte[] packet = new byte[] { 0x04, 0x01, (byte)((answer.Length + 8) >> 8), (byte)(answer.Length + 8), 0, 0, 1, 0 };
				stream.Write(packet, 0, 8);
				stream.Write(answer.ToArray(), 0, (int)answer.Length);
			}
		}
		catch (IOException)
		{
			// 客户端断开了连接
		}
		finally
		{
			client.Close();
		}
	}

	/// <summary>
	/// LOGIN7：核对用户名、密码和数据库
	/// </summary>
	private static void Login(byte[] data, BinaryWriter writer)
	{
		// 密码的每个字节：先异或 0xA5，再交换高低半字节
		int offset = BitConverter.ToUInt16(data, 44);
		for (int i = offset; i < offset + 2 * BitConverter.ToUInt16(data, 46); i++)
			data[i] = (byte)((data[i] ^ 0xA5) << 4 | (data[i] ^ 0xA5) >> 4);
		string strLoginUser = Field(data, 40);
		string strDatabase = Field(data, 68);
		// A login that names no database asks for the empty name, which never exists here, so it
		// fails, whereas SQL Server would use the login's default database.
		if (strLoginUser != strUser || Field(data, 44) != strPassword)
			Error(writer, 18456, 14, "Login failed for user '" + strLoginUser + "'.");
		else if (!Exists(strDatabase))
			Error(writer, 4060, 11, "Cannot open database \"" + strDatabase + "\" requested by the login. The login failed.");
		else
		{
			Token(writer, 0xE3, body => { body.Write((byte)1); BVarChar(body, strDatabase); BVarChar(body, "master"); });
			Token(writer, 0xAD, body => { body.Write((byte)1); body.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(body, "SqlServer"); body.Write(new byte[] { 16, 0, 0, 0 }); });
			Done(writer, 0);
		}
	}

	/// <summary>
	/// SQL_BATCH：只执行 CREATE DATABASE
	/// </summary>
	private static void Batch(byte[] data, BinaryWriter writer)
	{
		// 跳过 ALL_HEADERS，其余是 SQL 文本
		int offset = BitConverter.ToInt32(data, 0);
		// Only a bare or bracketed word-character name is accepted, unlike SQL Server, which
		// allows other characters in brackets and further clauses.
		Match match = Regex.Match(Encoding.Unicode.GetString(data, offset, data.Length - offset), @"^\s*CREATE\s+DATABASE\s+(\[(\w+)\]|(\w+))\s*;?\s*$", RegexOptions.IgnoreCase);
		string strDatabase = match.Groups[2].Value + match.Groups[3].Value;
		if (!match.Success)
			Error(writer, 50000, 16, "The SQL Server stand-in runs only CREATE DATABASE.");
		else if (Exists(strDatabase))
			Error(writer, 1801, 16, "Database '" + strDatabase + "' already exists. Choose a different database name.");
		else
		{
			lock (databases)
				databases.Add(strDatabase);
			Done(writer, 0);
		}
	}

	private static bool Exists(string strDatabase)
	{
		lock (databases)
			return databases.Contains(strDatabase);
	}

	// LOGIN7 中 offset 处的偏移/长度对所指的字符串
	private static string Field(byte[] data, int offset)
	{
		return Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, offset), 2 * BitConverter.ToUInt16(data, offset + 2));
	}

	// 带 2 字节长度的令牌
	private static void Token(BinaryWriter writer, byte type, Action<BinaryWriter> write)
	{
		MemoryStream body = new MemoryStream();
		write(new BinaryWriter(body));
		writer.Write(type);
		writer.Write((ushort)body.Length);
		writer.Write(body.ToArray());
	}

	private static void BVarChar(BinaryWriter writer, string strValue)
	{
		writer.Write((byte)strValue.Length);
		writer.Write(Encoding.Unicode.GetBytes(strValue));
	}

	private static void Error(BinaryWriter writer, int number, byte level, string strMessage)
	{
		Token(writer, 0xAA, body =>
		{
			body.Write(number);
			body.Write((byte)1);
			body.Write(level);
			body.Write((ushort)strMessage.Length);
			body.Write(Encoding.Unicode.GetBytes(strMessage));
			BVarChar(body, "SqlServer");
			BVarChar(body, string.Empty);
			body.Write(1);
		});
		Done(writer, 0x0002);
	}

	private static void Done(BinaryWriter writer, ushort status)
	{
		writer.Write((byte)0xFD);
		writer.Write(status);
		writer.Write((ushort)0);
		writer.Write(0L);
	}
	#endregion
}
