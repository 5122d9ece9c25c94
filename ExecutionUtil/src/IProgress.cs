/*
 * A progress display: shown, fed named percentages, then closed after setting DialogResult.
 */
using System.Windows;

namespace ExecutionUtil
{
	public interface IProgress
	{
		void SetPercent(string progressName, int percent);
	    void ShowProgress();
		bool DialogResult { set; }
		void Close();
	}
}
