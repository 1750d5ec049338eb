// Plays the setup's part: runs DBCustomAction.Install with each /name=value argument as a parameter.
using System.Collections;
using System.Configuration.Install;
using SetupHotel.DBCustomAction;

public static class Setup
{
	public static void Main(string[] args)
	{
		DBCustomAction installer = new DBCustomAction();
		installer.Context = new InstallContext();
		foreach (string arg in args)
		{
			int equals = arg.IndexOf('=');
			installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
		}
		installer.Install(new Hashtable());
	}
}
