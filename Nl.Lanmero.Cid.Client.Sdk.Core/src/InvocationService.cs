using System;
using System.Collections.Concurrent;
using System.Threading;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    /// Tells the invocation service whether and how a command may run.
    /// </summary>
    internal interface IExecutionInfo
    {
        bool CanExecute { get; }

        ExecutionMode ExecutionMode { get; }
    }

    /// <summary>
    /// Runs commands off the caller's thread. Single-threaded commands run one at a time in the
    /// order they were given, on one worker thread; multithreaded ones run on the thread pool. A
    /// command's exception is logged and goes no further.
    /// </summary>
    internal class InvocationService
    {
        private readonly ILogger _logger;
        private readonly BlockingCollection<ICommand> _queue = new BlockingCollection<ICommand>();
        private readonly object _lock = new object();
        private Thread _worker;

        public InvocationService(ILogger logger)
        {
            _logger = logger;
        }

        public void Execute(ICommand command, IExecutionInfo executionInfo)
        {
            if (!executionInfo.CanExecute)
                throw new InvocationException("The command cannot be executed now.");

            if (executionInfo.ExecutionMode == ExecutionMode.Multithreaded)
            {
                ThreadPool.QueueUserWorkItem(state => Run(command));
                return;
            }

            lock (_lock)
            {
                if (_worker == null)
                {
                    _worker = new Thread(Work) { IsBackground = true, Name = "InvocationService" };
                    _worker.Start();
                }
            }
            _queue.Add(command);
        }

        private void Work()
        {
            foreach (var command in _queue.GetConsumingEnumerable())
                Run(command);
        }

        private void Run(ICommand command)
        {
            try
            {
                command.Execute();
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("InvocationService: command {0} failed. {1}", command.GetType().Name, command.InvocationId), ex);
            }
        }
    }
}
