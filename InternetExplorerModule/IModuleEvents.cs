using System.Runtime.InteropServices;

namespace InternetExplorerModule
{
    /// <summary>
    /// The COM event interface through which the page receives PluginEvent.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IModuleEvents
    {
        [DispId(1)]
        void PluginEvent(string text);
    }
}
