// Stand-in for WPFSpark.FluidProgressBar (WPFSpark, not served): a busy bar that runs until it is disposed
// (here an indeterminate progress bar; Dispose stops it).
using System;
using System.Windows.Controls;

namespace WPFSpark
{
    public class FluidProgressBar : ProgressBar, IDisposable
    {
        public FluidProgressBar()
        {
            this.IsIndeterminate = true;
        }

        public void Dispose()
        {
            this.IsIndeterminate = false;
        }
    }
}
