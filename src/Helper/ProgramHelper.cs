/*
 * Raises the thread pool's minimum worker and I/O completion thread counts.
 */
using System.Threading;

namespace net.syreRa.Helper;

public static class ProgramHelper
{
	public static void FixMinThreads(int minCount = 1, bool force = false)
	{
		ThreadPool.GetMinThreads(out var workerThreads, out var completionPortThreads);
		if (force)
		{
			ThreadPool.SetMinThreads(minCount, completionPortThreads);
		}
		else if (workerThreads < minCount || completionPortThreads < minCount)
		{
			// Each count becomes the larger of minCount and its current value.
			ThreadPool.SetMinThreads(Math.Max(minCount, workerThreads), Math.Max(minCount, completionPortThreads));
		}
	}
}
