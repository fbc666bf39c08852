using SelnoTra;

namespace PrivoRio.Common
{
    /// <summary>
    /// Logging and file helpers come from SelnoTraCommon.
    /// </summary>
    public class Utils : SelnoTraCommon
    {
    }
}
