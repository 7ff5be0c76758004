using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// Ready is 0, so an unset ItemState reads as Ready.
    /// </summary>
    internal enum ItemState
    {
        Ready,
        Analyzing,
        Converting,
        Done,
        Failed,
        Canceled
    }
}
