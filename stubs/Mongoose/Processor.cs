// Stand-in for the integration host's processor base (Mongoose.Process) and the few host types it
// hands to a processor: prompts, the logger, cancellation. The host is not rebuilt; Execute runs a
// processor the way the host does, with the host's token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mongoose.Common;
using Mongoose.Common.Data;

namespace Mongoose.Common
{
    public enum PromptSeverity
    {
        MayNotContinue
    }

    public class Prompt
    {
        public string Message { get; set; }
        public PromptSeverity Severity { get; set; }
    }

    public static class LogCategory
    {
        public const string Processor = "Processor";
    }

    /// <summary>
    /// Writes each entry to the console.
    /// </summary>
    public static class Logger
    {
        public static void LogError(string category, object message, object data = null)
        {
            Write("ERROR", category, message, data);
        }

        public static void LogDebug(string message)
        {
            Write("DEBUG", null, message, null);
        }

        public static void LogDebug(string category, string message)
        {
            Write("DEBUG", category, message, null);
        }

        private static void Write(string level, string category, object message, object data)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {category} {message} {data}".TrimEnd());
        }
    }
}

namespace Mongoose.Process
{
    public interface ILongRunningProcess
    {
    }

    public abstract class Processor : IProcessorValueHelper, IDisposable
    {
        private CancellationToken _cancellationToken;

        public ProcessorCache Cache { get; } = new ProcessorCache();

        public ProcessorValueSource ProcessorValueSource { get; } = new ProcessorValueSource();

        public bool IsCancellationRequested => _cancellationToken.IsCancellationRequested;

        /// <summary>
        /// Runs the processor until it returns; the token is the host's stop request.
        /// </summary>
        public List<Prompt> Execute(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            return Execute_Subclass().ToList();
        }

        protected abstract IEnumerable<Prompt> Execute_Subclass();

        public void CheckCancellationToken()
        {
            _cancellationToken.ThrowIfCancellationRequested();
        }

        public ProcessorValue FindOrCreateProcessorValue(string key, string group = null, string subGroup = null)
        {
            return ProcessorValueSource.FindOrCreate(key, group, subGroup);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
