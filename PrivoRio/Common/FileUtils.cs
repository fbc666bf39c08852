/*
 * Declares an empty class whose members all come from SelnoTraCommon.
 */
using SelnoTra;

namespace PrivoRio.Common
{
    public class FileUtils : SelnoTraCommon
    {
    }
}
