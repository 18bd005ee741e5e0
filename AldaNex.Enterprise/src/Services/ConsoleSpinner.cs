using System;
using System.Threading;

namespace AldaNex.Enterprise.Services
{
    /// <summary>
    /// Runs a slow step and, on an interactive console, shows its message with a spinner until
    /// the step returns.
    /// </summary>
    public static class ConsoleSpinner
    {
        public static T Wrap<T>(Func<T> step, string message)
        {
            if (!Environment.UserInteractive || Console.IsOutputRedirected)
                return step();

            Console.WriteLine(message);
            var frame = 0;
            using (new Timer(_ => Console.Write("|/-\\"[frame++ % 4] + "\b"), null, 0, 250))
            {
                return step();
            }
        }
    }
}
