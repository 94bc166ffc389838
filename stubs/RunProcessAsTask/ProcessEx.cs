// Stand-in for the RunProcessAsTask NuGet package, which is not served here. Only what
// WindowsServiceManager.RunProcessAsync calls: ProcessEx.RunAsync and ProcessResults.ExitCode.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RunProcessAsTask
{
    public static class ProcessEx
    {
        /// <summary>
        /// Starts the process and completes when it exits. If the token is cancelled first, the
        /// process is killed and the task ends as cancelled (OperationCanceledException).
        /// </summary>
        public static Task<ProcessResults> RunAsync(ProcessStartInfo processStartInfo, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<ProcessResults>(TaskCreationOptions.RunContinuationsAsynchronously);
            var process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true };
            process.Exited += (sender, e) => completion.TrySetResult(new ProcessResults(process.ExitCode));
            process.Start();
            cancellationToken.Register(() =>
            {
                if (!completion.TrySetCanceled())
                    return;
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // it has exited meanwhile
                }
            });
            return completion.Task;
        }
    }

    public class ProcessResults
    {
        public ProcessResults(int exitCode)
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }
}
