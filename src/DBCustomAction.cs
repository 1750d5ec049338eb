/*
 * Runs as an installer custom action. When the setupdb parameter is "1", it creates a SQL Server
 * database through a master connection and fills it by running osql.exe on db.sql. On every
 * install, it then rewrites the database connection strings in hotel.Win.exe.config and puts a
 * desktop shortcut to hotel.Win.exe. All inputs come from Context.Parameters: server, user, pwd,
 * dbname and targetdir. Database names are bracket-quoted before going into SQL, and osql
 * arguments are quoted for the Windows command line. Any failure propagates out of Install as an
 * exception.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Xml;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace SetupHotel.DBCustomAction
{
	/// <summary>
	/// RunInstaller(true) lets installer tools discover and run this class as a custom action.
	/// </summary>
	[RunInstaller(true)]
	public class DBCustomAction : Installer
	{
		/// <summary>
		/// Created by InitializeComponent and disposed in Dispose(true).
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Releases the component container only on explicit disposal, then lets Installer release
		/// its own resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		public DBCustomAction()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Runs one non-query statement against DatabaseName over a fresh connection. Install calls
		/// it with "master" because the target database does not exist yet when CREATE DATABASE
		/// runs.
		/// </summary>
		private void ExecuteSql(string conn, string DatabaseName, string Sql)
		{
			SqlConnection Conn = new SqlConnection(conn);
			SqlCommand Cmd = new SqlCommand(Sql, Conn);
			// The connection is opened before the try; the finally block closes it even if
			// ChangeDatabase or the command throws.
			Cmd.Connection.Open();
			try
			{
				Cmd.Connection.ChangeDatabase(DatabaseName);
				Cmd.ExecuteNonQuery();
			}
			finally
			{
				Cmd.Connection.Close();
			}
		}

		/// <summary>
		/// Wraps a name in square brackets and doubles each closing bracket so it reads as one SQL
		/// Server identifier, e.g. a]b becomes [a]]b]. Null passes through as null.
		/// </summary>
		private static string QuoteIdentifier(string name)
		{
			if (name == null)
			{
				return name;
			}
			return "[" + name.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Quotes a value as one Windows command-line argument. Backslashes are only counted until
		/// the next character shows what they precede: before a quote they are doubled plus one, so
		/// a"b becomes "a\"b". Trailing backslashes are doubled so they do not escape the closing
		/// quote, so C:\dir\ becomes "C:\dir\\". Null comes back as null.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			if (value == null)
			{
				return value;
			}
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char ch in value)
			{
				if (ch == '\\')
				{
					backslashes++;
					continue;
				}
				if (ch == '"')
				{
					sb.Append('\\', backslashes * 2 + 1);
				}
				else
				{
					sb.Append('\\', backslashes);
				}
				backslashes = 0;
				sb.Append(ch);
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			// The database step runs only when setupdb is exactly "1"; the config rewrite and
			// shortcut below run in every case.
			if (Context.Parameters["setupdb"] == "1")
			{
				string conn;
				try
				{
					// The login uses SQL authentication with the given user and password. No
					// database is named here, so ExecuteSql switches to master itself.
					conn = string.Format("data source={0};user id={1};password={2};persist security info=false;packet size=4096", Context.Parameters["server"], Context.Parameters["user"], Context.Parameters["pwd"]);
					//创建数据库				
					ExecuteSql(conn, "master", "create database   " + QuoteIdentifier(Context.Parameters["dbname"]));
					Process process = new Process();
					process.StartInfo.FileName = "osql.exe";
					// Placeholders are out of order: {3} is the script path after -i and {4} the
					// database after -d. The script path is targetdir followed directly by db.sql,
					// so it lands inside the folder only if targetdir ends with a separator.
					process.StartInfo.Arguments = string.Format(" -U {0} -P {1} -S {2} -d {4} -i {3} -b",
							   QuoteArgument(Context.Parameters["user"]),
							   QuoteArgument(Context.Parameters["pwd"]),
							   QuoteArgument(Context.Parameters["server"]),
							   QuoteArgument(Context.Parameters["targetdir"] + "db.sql"),
							   QuoteArgument(Context.Parameters["dbname"]));
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.Start();
					// Waits for osql to finish before the script file is deleted; with -b osql
					// exits non-zero on an error, and the script is kept.
					process.WaitForExit();
					// On a non-zero exit the throw skips the Close and the delete below.
					if (process.ExitCode != 0)
					{ throw new InstallException("osql.exe执行db.sql失败"); }
					process.Close();
					// Rebuilds the same script path that was passed to osql and deletes the file
					// only if it is there.
					FileInfo fil = new FileInfo(string.Format("{0}db.sql", Context.Parameters["targetdir"]));
					if (fil.Exists)
					{ fil.Delete(); }
				}
				catch (System.Exception ex)
				{
					throw ex;
				}
			}
			try
			{
				// Unlike db.sql, this path inserts a backslash after targetdir. A missing file
				// stops the install before any edit.
				FileInfo filinfo = new FileInfo(Context.Parameters["targetdir"] + @"\hotel.Win.exe.config");
				if (!filinfo.Exists)
				{ throw new InstallException("没有找到配置文件"); }
				XmlDocument xmldoc = new XmlDocument();
				xmldoc.Load(filinfo.FullName);
				bool modified = false;
				// The indexers return the first child element of that name; if connectionStrings
				// or log4net is absent the indexer yields null and the loop throws. The two named
				// entries get the same server, database and login and differ in max pool size: 100
				// for hotelEntities, 50 for hotelEntitiesThread.
				foreach (XmlNode XNode in xmldoc["configuration"]["connectionStrings"])
				{
					if (XNode.Name == "add")
					{
						if (XNode.Attributes.GetNamedItem("name").Value == "hotelEntities")
						{
							XmlNode att = XNode.Attributes.GetNamedItem("connectionString");
							att.Value = string.Format("metadata=res://*/HotelModel.csdl|res://*/HotelModel.ssdl|res://*/HotelModel.msl;provider=System.Data.SqlClient;provider connection string='Persist Security Info=False;Data Source={0};Initial Catalog={1};User ID={2};Password={3};Packet Size=4096;Pooling=true;Max Pool Size=100;Min Pool Size=1';", Context.Parameters["server"], Context.Parameters["dbname"], Context.Parameters["user"], Context.Parameters["pwd"]);
							modified = true;
						}
						else if (XNode.Attributes.GetNamedItem("name").Value == "hotelEntitiesThread")
						{
							XmlNode att = XNode.Attributes.GetNamedItem("connectionString");
							att.Value = string.Format("metadata=res://*/HotelModel.csdl|res://*/HotelModel.ssdl|res://*/HotelModel.msl;provider=System.Data.SqlClient;provider connection string='Packet Size=4096;Persist Security Info=False;Data Source={0};Initial Catalog={1};User ID={2};Password={3};Pooling=true;Max Pool Size=50;Min Pool Size=1';", Context.Parameters["server"], Context.Parameters["dbname"], Context.Parameters["user"], Context.Parameters["pwd"]);
							modified = true;
						}
					}
				}
				// Applies the same rewrite to add elements placed directly under log4net.
				foreach (XmlNode XNode in xmldoc["configuration"]["log4net"])
				{
					if (XNode.Name == "add")
					{
						if (XNode.Attributes.GetNamedItem("name").Value == "hotelEntities")
						{
							XmlNode att = XNode.Attributes.GetNamedItem("connectionString");
							att.Value = string.Format("metadata=res://*/HotelModel.csdl|res://*/HotelModel.ssdl|res://*/HotelModel.msl;provider=System.Data.SqlClient;provider connection string='Persist Security Info=False;Data Source={0};Initial Catalog={1};User ID={2};Password={3};Packet Size=4096;Pooling=true;Max Pool Size=100;Min Pool Size=1';", Context.Parameters["server"], Context.Parameters["dbname"], Context.Parameters["user"], Context.Parameters["pwd"]);
							modified = true;
						}
						else if (XNode.Attributes.GetNamedItem("name").Value == "hotelEntitiesThread")
						{
							XmlNode att = XNode.Attributes.GetNamedItem("connectionString");
							att.Value = string.Format("metadata=res://*/HotelModel.csdl|res://*/HotelModel.ssdl|res://*/HotelModel.msl;provider=System.Data.SqlClient;provider connection string='Packet Size=4096;Persist Security Info=False;Data Source={0};Initial Catalog={1};User ID={2};Password={3};Pooling=true;Max Pool Size=50;Min Pool Size=1';", Context.Parameters["server"], Context.Parameters["dbname"], Context.Parameters["user"], Context.Parameters["pwd"]);
							modified = true;
						}
					}
				}

				// Only the first appender under log4net is scanned. Its connectionString child
				// gets a plain ADO.NET string rather than an entity string.
				foreach (XmlNode XNode in xmldoc["configuration"]["log4net"]["appender"])
				{
					if (XNode.Name == "connectionString")
					{
						XmlNode att = XNode.Attributes.GetNamedItem("value");
						att.Value = string.Format("server={0};Initial Catalog={1};User ID={2};Password={3};Pooling=true;Max Pool Size=50;Min Pool Size=1;",
							Context.Parameters["server"], Context.Parameters["dbname"], Context.Parameters["user"], Context.Parameters["pwd"]);
						modified = true;
					}
				}

				// Any of the three loops can set modified. If none matched, the install fails and
				// the file stays as it was, because Save comes after this check.
				if (!modified)
				{
					throw new InstallException("hotel.Win.exe.config文件没有包含connString连接字符串设置");
				}
				xmldoc.Save(filinfo.FullName);
				//存放本程序的快捷方式到桌面每次都必须创建一个
				System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(Context.Parameters["targetdir"] + @"\hotel.Win.exe");
				FileInfo appFileinfo = new FileInfo(assembly.Location);
				string path = appFileinfo.DirectoryName;
				WshShell shell = new WshShellClass();
				// The shortcut path is fixed, so each install overwrites the same desktop link.
				IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\示例酒店系统.lnk");
				shortcut.TargetPath = assembly.Location;
				shortcut.WorkingDirectory = path;
				// Window style 1 opens the program in a normal window.
				shortcut.WindowStyle = 1;
				shortcut.Description = "";
				shortcut.IconLocation = assembly.Location;
				shortcut.Save();
			}
			catch (System.Exception ex)
			{
				throw ex;
			}
		}
	}
}
