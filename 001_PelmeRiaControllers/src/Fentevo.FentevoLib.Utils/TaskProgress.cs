namespace Fentevo.FentevoLib.Utils
{
    /// <summary>
    /// Progress of a long task in percent, with an optional text. A child progress covers a share
    /// of its parent, starting at the parent's percent when the child was attached.
    /// </summary>
    public class TaskProgress
    {
        private readonly TaskProgress? _Parent;
        private readonly int _ParentStart;
        private readonly int _Share;

        public int Percent { get; private set; }
        public string? Text { get; private set; }
        public bool IsCompleted { get; private set; }
        public bool IsFailed { get; private set; }

        /// <summary>
        /// Raised after every change, so a user interface can follow the task.
        /// </summary>
        public event Action<TaskProgress>? Changed;

        public TaskProgress()
        {
        }

        private TaskProgress(TaskProgress parent, int share)
        {
            _Parent = parent;
            _ParentStart = parent.Percent;
            _Share = share;
        }

        /// <summary>
        /// Sets the percent; a null text keeps the current one.
        /// </summary>
        public void Report(int percent, string? text = null)
        {
            Percent = Math.Clamp(percent, 0, 100);
            if (text != null) Text = text;
            _Parent?.Report(_ParentStart + Percent * _Share / 100, text);
            Changed?.Invoke(this);
        }

        /// <summary>
        /// A child whose 0..100 maps onto the next <paramref name="share"/> percent of this one.
        /// </summary>
        public TaskProgress AttachChildProgress(int share)
        {
            return new TaskProgress(this, share);
        }

        public void Complete()
        {
            IsCompleted = true;
            Report(100);
        }

        /// <summary>
        /// Marks the task, and the tasks it is part of, as failed.
        /// </summary>
        public void Fail(string? msg = null)
        {
            IsFailed = true;
            if (msg != null) Text = msg;
            Changed?.Invoke(this);
            _Parent?.Fail(msg);
        }
    }
}
