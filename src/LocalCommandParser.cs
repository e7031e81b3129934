using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// One shared parser named "Local" serves both the synchronous path and the background queue.
    /// Commands from either path go through the same instance.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class LocalCommandParser
    {
        private static readonly ConcurrentQueue<string> CommandQueue = new();
        private static readonly CommandParser parser = new("Local");
        private static bool working;

        /// <summary>
        /// Executes a command on the local command runner
        /// This method will NOT return until the command has completed
        /// </summary>
        /// <param name="s"> Command to run</param>
        public static void RunCommandSync(string s)
        {
            parser.ParseCommand(s, "Local");
        }
        /// <summary>
        /// Adds a command to a queue. Will be executed on a background task
        /// This method will NOT wait for the command to complete before returning
        /// </summary>
        /// <param name="s">Command to queue</param>
        public static void QueueCommand(string s)
        {
            CommandQueue.Enqueue(s);
            // Only one drain task should run at a time. While it is running, new commands are only
            // enqueued, and its loop picks them up.
            lock (CommandQueue)
            {
                if (CommandQueue.IsEmpty || working) return;
                working = true;
            }
            // The task keeps dequeuing until the queue is empty, so queued commands run one at a
            // time in the order they were queued. The flag is cleared under the lock only when the
            // queue is seen empty, so a command queued meanwhile is run by this task or starts the
            // next one. A command that throws ends the task, but not the queue: the next queued
            // command starts a new one.
            Task.Run(() =>
            {
                try
                {
                    while (working)
                    {
                        while (CommandQueue.TryDequeue(out string? command)) parser.ParseCommand(command, "Local");
                        lock (CommandQueue) working = !CommandQueue.IsEmpty;
                    }
                }
                catch
                {
                    working = false;
                    throw;
                }
            }
            );
        }
    }
}
