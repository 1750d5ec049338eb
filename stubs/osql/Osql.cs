// Stand-in for SQL Server's osql.exe: runs the script -i in database -d, batch by batch, split at lines that hold only GO.
// On an SQL error it prints the message and goes on; with -b it exits with code 1.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

public static class Osql
{
	public static void Main(string[] args)
	{
		Dictionary<string, string> options = new Dictionary<string, string>();
		for (int i = 0; i < args.Length; i++)
		{
			options[args[i]] = args[i] == "-b" ? "" : args[++i];
		}
		SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
		builder.DataSource = options["-S"];
		builder.UserID = options["-U"];
		builder.Password = options["-P"];
		using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
		{
			connection.Open();
			connection.ChangeDatabase(options["-d"]);
			foreach (string batch in Regex.Split(File.ReadAllText(options["-i"]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				try
				{
					if (batch.Trim() != "")
					{
						new SqlCommand(batch, connection).ExecuteNonQuery();
					}
				}
				catch (SqlException ex)
				{
					Console.WriteLine(ex.Message);
					if (options.ContainsKey("-b"))
					{
						Environment.Exit(1);
					}
				}
			}
		}
	}
}
