/*
 * Tests run Setup.Main with the switches setup would pass, against a fresh copy of hotel.Win.exe,
 * its config and db.sql in one shared temp folder. The checks cover the rewritten config, the
 * desktop shortcut and an install that stops on a bad config. The database test starts the
 * SqlServer stub on port 14331 and checks that a database is created once, the script is loaded
 * and a failed load leaves db.sql and the config as they were.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

public class InstallTests
{
	// One target folder for all: the process loads hotel.Win.exe only once.
	static readonly string Target = Path.Combine(Path.GetTempPath(), "hotel setup") + "/";

	/// <summary>
	/// xUnit builds a new instance for every test, so Target is wiped and refilled each time; the
	/// three files come from the test's working directory and must exist there.
	/// </summary>
	public InstallTests()
	{
		if (Directory.Exists(Target))
		{
			Directory.Delete(Target, true);
		}
		Directory.CreateDirectory(Target);
		foreach (string name in new[] { "hotel.Win.exe", "hotel.Win.exe.config", "db.sql" })
		{
			File.Copy(name, Target + name);
		}
	}

	/// <summary>
	/// Setup.Main cuts each argument at its first equals sign, so the values may hold other
	/// characters freely; the comma in the server value adds the port.
	/// </summary>
	static void Install(string setupdb, string dbname)
	{
		Setup.Main(new[] { "/setupdb=" + setupdb, "/server=127.0.0.1,14331", "/user=sa", "/pwd=pw", "/dbname=" + dbname, "/targetdir=" + Target });
	}

	[Fact]
	public void InstallPointsConfigAtDatabase()
	{
		Install("0", "hotel");
		XmlDocument config = new XmlDocument();
		config.Load(Target + "hotel.Win.exe.config");
		// The two connection strings are matched as substrings and the appender value exactly.
		Assert.Contains("Data Source=127.0.0.1,14331;Initial Catalog=hotel;User ID=sa;Password=pw;Packet Size=4096;Pooling=true;Max Pool Size=100;", config.SelectSingleNode("//add[@name='hotelEntities']/@connectionString").Value);
		Assert.Contains("Data Source=127.0.0.1,14331;Initial Catalog=hotel;User ID=sa;Password=pw;Pooling=true;Max Pool Size=50;", config.SelectSingleNode("//add[@name='hotelEntitiesThread']/@connectionString").Value);
		Assert.Equal("server=127.0.0.1,14331;Initial Catalog=hotel;User ID=sa;Password=pw;Pooling=true;Max Pool Size=50;Min Pool Size=1;", config.SelectSingleNode("//appender/connectionString/@value").Value);
	}

	[Fact]
	public void InstallPutsShortcutOnDesktop()
	{
		string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
		Directory.CreateDirectory(desktop);
		// Removing an earlier shortcut first means the read below can only succeed if this install
		// wrote one.
		File.Delete(Path.Combine(desktop, "示例酒店系统.lnk"));
		Install("0", "hotel");
		string[] shortcut = File.ReadAllLines(Path.Combine(desktop, "示例酒店系统.lnk"));
		// The Replace lets the test pass whether or not a backslash follows Target's trailing
		// slash.
		Assert.Equal("TargetPath=" + Target + "hotel.Win.exe", shortcut[0].Replace("/\\", "/"));
		Assert.Equal("WorkingDirectory=" + Target.TrimEnd('/'), shortcut[1]);
	}

	[Fact]
	public void InstallRefusesMissingConfigOrOneWithoutEntries()
	{
		File.Delete(Target + "hotel.Win.exe.config");
		// A missing config must make the install throw without creating one. A config whose
		// sections have no entries must also throw and stay exactly as written.
		Assert.Throws<InstallException>(() => Install("0", "hotel"));
		Assert.False(File.Exists(Target + "hotel.Win.exe.config"));
		string empty = "<configuration><connectionStrings /><log4net><appender /></log4net></configuration>";
		File.WriteAllText(Target + "hotel.Win.exe.config", empty);
		Assert.Throws<InstallException>(() => Install("0", "hotel"));
		Assert.Equal(empty, File.ReadAllText(Target + "hotel.Win.exe.config"));
	}

	[Fact]
	public void InstallCreatesAndLoadsDatabaseOnce()
	{
		string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(data);
		// A background thread keeps the stub from holding the process open; the sleep gives it
		// time to start listening.
		new Thread(() => SqlServer.Main(new[] { "14331", data })) { IsBackground = true }.Start();
		Thread.Sleep(1000);
		// The name holds a bracket and a quote. The stub stores a database under its unescaped
		// name, so the file read below exists only if the installer quoted the name correctly.
		Install("1", "a]b\"c");
		string database = File.ReadAllText(Path.Combine(data, "a]b\"c.sql"));
		Assert.Contains("create table Room", database);
		Assert.Contains("insert into Room", database);
		Assert.False(File.Exists(Target + "db.sql"));
		// The first install rewrote the config, so it is restored before the second install, which
		// must fail with the stub's duplicate-database error.
		File.Copy("hotel.Win.exe.config", Target + "hotel.Win.exe.config", true);
		Assert.Contains("already exists", Assert.Throws<SqlException>(() => Install("1", "a]b\"c")).Message);
		// In the stub this script fails with error 911, which the install must report as an
		// InstallException while keeping db.sql and the restored config.
		File.WriteAllText(Target + "db.sql", "use [missing]");
		Assert.Throws<InstallException>(() => Install("1", "other"));
		Assert.True(File.Exists(Target + "db.sql"));
		Assert.Equal(File.ReadAllText("hotel.Win.exe.config"), File.ReadAllText(Target + "hotel.Win.exe.config"));
	}
}
