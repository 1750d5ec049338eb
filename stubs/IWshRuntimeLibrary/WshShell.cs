// Stand-in for the Windows Script Host's COM library: a shortcut is saved as Name=Value lines.
using System.IO;

namespace IWshRuntimeLibrary
{
	public interface WshShell
	{
		object CreateShortcut(string PathLink);
	}

	public class WshShellClass : WshShell
	{
		public object CreateShortcut(string PathLink)
		{
			return new WshShortcut { FullName = PathLink };
		}
	}

	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		string WorkingDirectory { get; set; }
		int WindowStyle { get; set; }
		string Description { get; set; }
		string IconLocation { get; set; }
		void Save();
	}

	class WshShortcut : IWshShortcut
	{
		public string FullName;
		public string TargetPath { get; set; }
		public string WorkingDirectory { get; set; }
		public int WindowStyle { get; set; }
		public string Description { get; set; }
		public string IconLocation { get; set; }

		/// <summary>
		/// Writes Name=Value text lines, unlike the Windows Script Host, which saves a binary shell
		/// link.
		/// </summary>
		public void Save()
		{
			File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "WindowStyle=" + WindowStyle, "Description=" + Description, "IconLocation=" + IconLocation });
		}
	}
}
