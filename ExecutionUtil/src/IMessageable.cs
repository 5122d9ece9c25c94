/*
 * Receives user-facing text: process output lines as info, failures as errors.
 */
namespace ExecutionUtil
{
    public interface IMessageable
    {
        void ShowInfoMessage(string message);

        void ShowErrorMessage(string message);
    }
}
