/*
 * Supplies an IProgress to pass into BackgroundWorkerHandler.SetupBackgroundWorker.
 */
namespace ExecutionUtil
{
    public interface IProgressFactory
    {
        IProgress CreateProgress();
    }
}
