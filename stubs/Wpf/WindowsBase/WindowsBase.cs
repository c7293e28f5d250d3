// Stand-in for WPF's WindowsBase assembly, for the stand-in host only: the base types that
// GeoDraftSheets.UI's TopoPlanControl derives from, so plug-in code that merely mentions the
// palette can load on a machine without WPF. Nothing of WPF itself runs.
namespace System.Windows.Threading
{
    public abstract class DispatcherObject { }
}

namespace System.Windows
{
    public class DependencyObject : Threading.DispatcherObject { }
}
