// Stand-in for SQL Server: sqlserver.exe PORT DATAFOLDER speaks enough TDS on 127.0.0.1:PORT for SqlClient.
// A database is the file DATAFOLDER/name.sql; each batch but create database and use is appended to it.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public static class SqlServer
{
	static string folder;

	public static void Main(string[] args)
	{
		folder = args[1];
		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		while (true)
		{
			Stream stream = listener.AcceptTcpClient().GetStream();
			new Thread(() => Serve(stream)).Start();
		}
	}

	static byte[] Read(Stream stream, int count)
	{
		byte[] buffer = new byte[count];
		for (int done = 0; done < count; )
		{
			int read = stream.Read(buffer, done, count - done);
			if (read == 0)
			{
				throw new EndOfStreamException();
			}
			done += read;
		}
		return buffer;
	}

	static void Serve(Stream stream)
	{
		// Each connection starts in master whatever database the login names, unlike SQL Server,
		// which opens the requested one.
		string database = "master";
		try
		{
			while (true)
			{
				MemoryStream message = new MemoryStream();
				byte[] header;
				do
				{
					header = Read(stream, 8);
					byte[] payload = Read(stream, (header[2] << 8 | header[3]) - 8);
					message.Write(payload, 0, payload.Length);
				}
				while ((header[1] & 1) == 0);
				MemoryStream reply = new MemoryStream();
				BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
				short status = 0;
				if (header[0] == 0x12)
				{
					writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
				}
				else if (header[0] == 0x10)
				{
					writer.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0 });
				}
				else
				{
					byte[] data = message.ToArray();
					int start = data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24;
					string sql = Encoding.Unicode.GetString(data, start, data.Length - start);
					// A batch that is not a bracketed create database or use is stored unparsed,
					// so no syntax or object error comes back, unlike SQL Server.
					Match match = Regex.Match(sql, @"^\s*(create\s+database|use)\s+\[((?:[^\]]|\]\])*)\]\s*$", RegexOptions.IgnoreCase);
					bool create = match.Groups[1].Value.Length > 3;
					string name = match.Groups[2].Value.Replace("]]", "]");
					string file = Path.Combine(folder, name + ".sql");
					if (!match.Success)
					{
						File.AppendAllText(Path.Combine(folder, database + ".sql"), sql + "\n");
					}
					else if (create && File.Exists(file))
					{
						status = Error(writer, 1801, "Database '" + name + "' already exists.");
					}
					else if (create)
					{
						File.WriteAllText(file, "");
					}
					else if (name != "master" && !File.Exists(file))
					{
						status = Error(writer, 911, "Database '" + name + "' does not exist.");
					}
					else
					{
						database = name;
					}
				}
				if (header[0] != 0x12)
				{
					writer.Write((byte)0xFD);
					writer.Write(status);
					writer.Write((short)0);
					writer.Write(0L);
				}
				int length = (int)reply.Length + 8;
				stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
				reply.WriteTo(stream);
			}
		}
		catch (IOException)
		{
			stream.Close();
		}
	}

	static short Error(BinaryWriter writer, int number, string message)
	{
		writer.Write((byte)0xAA);
		writer.Write((short)(14 + message.Length * 2));
		writer.Write(number);
		writer.Write((byte)1);
		writer.Write((byte)16);
		writer.Write((short)message.Length);
		writer.Write(message.ToCharArray());
		writer.Write((short)0);
		writer.Write(0);
		return 2;
	}
}
