// Stand-in for Visual Studio's task library (IVsTask and SVsTaskSchedulerService) over .NET tasks.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace VisualStudio
{
    sealed class TaskSchedulerService : IVsTaskSchedulerService, IVsTaskSchedulerService2
    {
        readonly JoinableTaskContext _context;
        readonly TaskScheduler _mainThread;

        /// <summary>
        /// Made on the main thread, whose scheduler the UI contexts use.
        /// </summary>
        public TaskSchedulerService(MainThread mainThread)
        {
            _context = new JoinableTaskContext(mainThread.Thread, mainThread);
            _mainThread = TaskScheduler.FromCurrentSynchronizationContext();
        }

        public TaskScheduler Scheduler(uint context)
        {
            switch ((VsTaskRunContext)context)
            {
                case VsTaskRunContext.BackgroundThread:
                case VsTaskRunContext.BackgroundThreadLowIOPriority:
                    return TaskScheduler.Default;
                case VsTaskRunContext.CurrentContext:
                    return SynchronizationContext.Current is MainThread ? _mainThread : TaskScheduler.Default;
                default:
                    return _mainThread;
            }
        }

        public object GetAsyncTaskContext() => _context;

        public object GetTaskScheduler(uint context) => Scheduler(context);

        public IVsTask CreateTask(uint context, IVsTaskBody pTaskBody) => CreateTaskEx(context, 0, pTaskBody, null);

        public IVsTask CreateTaskEx(uint context, uint options, IVsTaskBody pTaskBody, object pAsyncState)
        {
            VsTask vsTask = null;
            vsTask = new VsTask(this, new Task<object>(() => VsTask.Run(pTaskBody, vsTask, new IVsTask[0])), context, pAsyncState);
            return vsTask;
        }

        public IVsTask ContinueWhenAllCompleted(uint context, uint dwTasks, IVsTask[] pDependentTasks, IVsTaskBody pTaskBody) =>
            ContinueWhenAllCompletedEx(context, dwTasks, pDependentTasks, 0, pTaskBody, null);

        public IVsTask ContinueWhenAllCompletedEx(uint context, uint dwTasks, IVsTask[] pDependentTasks, uint options, IVsTaskBody pTaskBody, object pAsyncState)
        {
            VsTask vsTask = null;
            var task = Task.WhenAll(pDependentTasks.Select(t => ((VsTask)t).Task))
                .ContinueWith(_ => VsTask.Run(pTaskBody, vsTask, pDependentTasks), CancellationToken.None, TaskContinuationOptions.None, Scheduler(context));
            vsTask = new VsTask(this, task, context, pAsyncState);
            return vsTask;
        }

        public IVsTaskCompletionSource CreateTaskCompletionSource() => new TaskCompletionSource(this, null);

        public IVsTaskCompletionSource CreateTaskCompletionSourceEx(uint options, object asyncState) => new TaskCompletionSource(this, asyncState);

        sealed class TaskCompletionSource : IVsTaskCompletionSource
        {
            readonly TaskCompletionSource<object> _source = new TaskCompletionSource<object>();

            public TaskCompletionSource(TaskSchedulerService service, object asyncState)
            {
                Task = new VsTask(service, _source.Task, (uint)VsTaskRunContext.CurrentContext, asyncState);
            }

            public IVsTask Task { get; }

            public void SetResult(object result) => _source.TrySetResult(result);

            public void SetCanceled() => _source.TrySetCanceled();

            public void SetFaulted(int hr) => _source.TrySetException(Marshal.GetExceptionForHR(hr));

            public void AddDependentTask(IVsTask pTask)
            {
            }
        }
    }

    /// <summary>
    /// A .NET task as an IVsTask.
    /// </summary>
    sealed class VsTask : IVsTask, IVsTaskJoinableTask, IVsTaskEvents
    {
        readonly TaskSchedulerService _service;
        readonly uint _context;
        readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public VsTask(TaskSchedulerService service, Task<object> task, uint context, object asyncState)
        {
            _service = service;
            Task = task;
            _context = context;
            AsyncState = asyncState;
        }

        public Task<object> Task { get; }

        public static object Run(IVsTaskBody body, IVsTask task, IVsTask[] parents)
        {
            body.DoWork(task, (uint)parents.Length, parents, out object result);
            return result;
        }

        /// <summary>
        /// These events are never raised here, whereas Visual Studio raises the blocking-wait
        /// events when a thread begins and ends a blocking wait on the task.
        /// </summary>
        public event EventHandler OnBlockingWaitBegin;
        public event EventHandler OnBlockingWaitEnd;
        public event EventHandler<BlockingTaskEventArgs> OnMarkedAsBlocking;

        public IVsTask ContinueWith(uint context, IVsTaskBody pTaskBody) => ContinueWithEx(context, 0, pTaskBody, null);

        public IVsTask ContinueWithEx(uint context, uint options, IVsTaskBody pTaskBody, object pAsyncState)
        {
            VsTask next = null;
            var task = Task.ContinueWith(_ => Run(pTaskBody, next, new IVsTask[] { this }), CancellationToken.None, TaskContinuationOptions.None, _service.Scheduler(context));
            next = new VsTask(_service, task, context, pAsyncState);
            return next;
        }

        public void Start()
        {
            if (Task.Status == TaskStatus.Created)
            {
                Task.Start(_service.Scheduler(_context));
            }
        }

        public void Cancel() => _cancellation.Cancel();

        public object GetResult() => Task.GetAwaiter().GetResult();

        public void AbortIfCanceled() => _cancellation.Token.ThrowIfCancellationRequested();

        public void Wait() => WaitEx(Timeout.Infinite, 0);

        /// <summary>
        /// The options are ignored here, unlike Visual Studio, which acts on flags such as
        /// VsTaskWaitOptions.AbortOnTaskCancellation. The calling thread just blocks on the task's
        /// wait handle until the task completes or the timeout passes.
        /// </summary>
        public bool WaitEx(int millisecondsTimeout, uint options) => ((IAsyncResult)Task).AsyncWaitHandle.WaitOne(millisecondsTimeout);

        public bool IsFaulted => Task.IsFaulted;

        public bool IsCompleted => Task.IsCompleted;

        public bool IsCanceled => Task.IsCanceled;

        public object AsyncState { get; }

        public string Description { get; set; }

        public CancellationToken CancellationToken => _cancellation.Token;

        public void AssociateJoinableTask(object joinableTask)
        {
        }
    }
}
