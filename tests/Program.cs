using System.Threading;
using Xunit.Runner.InProc.SystemConsole;

class Program
{
	// The runner queues a wait on the thread pool as it returns. Mono aborts the process when
	// it ends while that wait is still starting its timer, so the wait is given time to start.
	static int Main(string[] args)
	{
		int Result = ConsoleRunner.Run(args).GetAwaiter().GetResult();
		Thread.Sleep(100);
		return Result;
	}
}
