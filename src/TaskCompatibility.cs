namespace FennoRio.TcpTweaker;

/// <summary>
/// Task.IsCompletedSuccessfully, which .NET Framework lacks.
/// </summary>
internal static class TaskCompatibility
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
