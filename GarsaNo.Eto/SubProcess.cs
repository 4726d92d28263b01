using System.Diagnostics;

namespace GarsaNo
{
	public static class SubProcess
	{
		/// <summary>
		/// Runs the program with these arguments, waits for it to end and returns its exit code.
		/// </summary>
		public static int Call(string program, params string[] args)
		{
			var startInfo = new ProcessStartInfo(program) { UseShellExecute = false };
			foreach (string arg in args)
				startInfo.ArgumentList.Add(arg);
			using (var process = Process.Start(startInfo))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}
}
