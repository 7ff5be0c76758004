using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// Ready is 0, so an unset ItemState reads as Ready. Done, Failed and Canceled are the
    /// outcomes the form shows for each file after a run.
    /// </summary>
    internal enum ItemState
    {
        Ready,
        Queued,
        Analyzing,
        Converting,
        Done,
        Failed,
        Canceled
    }
}
