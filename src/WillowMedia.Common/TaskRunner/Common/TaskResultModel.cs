using System.Collections.Generic;

namespace WillowMedia.Common.TaskRunner.Common
{
    /// <summary>
    /// The outcome of one task, with the outcomes of its sub-tasks in Results.
    /// </summary>
    public class TaskResultModel<T>
    {
        public string Label { get; set; }
        public bool Succes { get; set; }
        public T Error { get; set; }
        public Reporting Reporting { get; set; }
        public List<TaskResultModel<T>> Results { get; set; } = new List<TaskResultModel<T>>();
    }
}
