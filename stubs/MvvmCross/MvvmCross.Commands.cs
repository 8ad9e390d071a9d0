// Stand-in for MvvmCross.Commands: MvxCommand, MvxCommand<T>, MvxAsyncCommand and MvxAsyncCommand<T> as ICommand.
// A command executes only when CanExecute is true; a non-concurrent async command cannot execute while it runs.
using System.Windows.Input;

namespace MvvmCross.Commands
{
    public abstract class MvxCommandBase : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public abstract bool CanExecute(object? parameter);

        public abstract void Execute(object? parameter);

        protected void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>The parameter as <typeparamref name="T"/>, or default when it is not one (a binding may pass another object).</summary>
        protected static T ToParameter<T>(object? parameter) => parameter is T typed ? typed : default!;
    }

    public class MvxCommand : MvxCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public MvxCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public override bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public override void Execute(object? parameter)
        {
            if (CanExecute(parameter))
                _execute();
        }
    }

    public class MvxCommand<T> : MvxCommandBase
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public MvxCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public override bool CanExecute(object? parameter) => _canExecute?.Invoke(ToParameter<T>(parameter)) ?? true;

        public override void Execute(object? parameter)
        {
            if (CanExecute(parameter))
                _execute(ToParameter<T>(parameter));
        }
    }

    public abstract class MvxAsyncCommandBase : MvxCommandBase
    {
        private readonly bool _allowConcurrentExecutions;
        private int _runningCount;

        protected MvxAsyncCommandBase(bool allowConcurrentExecutions) => _allowConcurrentExecutions = allowConcurrentExecutions;

        /// <summary>False while a run is in progress, unless concurrent runs are allowed.</summary>
        protected bool CanStartRun => _allowConcurrentExecutions || Volatile.Read(ref _runningCount) == 0;

        /// <summary>Runs <paramref name="run"/>; cancellation ends it quietly, other exceptions reach the synchronization context.</summary>
        protected async void Run(Func<Task> run)
        {
            Interlocked.Increment(ref _runningCount);
            RaiseCanExecuteChanged();
            try
            {
                await run();
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                Interlocked.Decrement(ref _runningCount);
                RaiseCanExecuteChanged();
            }
        }
    }

    public class MvxAsyncCommand : MvxAsyncCommandBase
    {
        private readonly Func<CancellationToken, Task> _execute;
        private readonly Func<bool>? _canExecute;

        public MvxAsyncCommand(Func<Task> execute, Func<bool>? canExecute = null, bool allowConcurrentExecutions = false)
            : this(_ => execute(), canExecute, allowConcurrentExecutions) { }

        public MvxAsyncCommand(Func<CancellationToken, Task> execute, Func<bool>? canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public override bool CanExecute(object? parameter) => CanStartRun && (_canExecute?.Invoke() ?? true);

        public override void Execute(object? parameter)
        {
            if (CanExecute(parameter))
                Run(() => _execute(CancellationToken.None));
        }
    }

    public class MvxAsyncCommand<T> : MvxAsyncCommandBase
    {
        private readonly Func<T, CancellationToken, Task> _execute;
        private readonly Func<T, bool>? _canExecute;

        public MvxAsyncCommand(Func<T, Task> execute, Func<T, bool>? canExecute = null, bool allowConcurrentExecutions = false)
            : this((p, _) => execute(p), canExecute, allowConcurrentExecutions) { }

        public MvxAsyncCommand(Func<T, CancellationToken, Task> execute, Func<T, bool>? canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public override bool CanExecute(object? parameter)
            => CanStartRun && (_canExecute?.Invoke(ToParameter<T>(parameter)) ?? true);

        public override void Execute(object? parameter)
        {
            if (CanExecute(parameter))
            {
                var typed = ToParameter<T>(parameter);
                Run(() => _execute(typed, CancellationToken.None));
            }
        }
    }
}
