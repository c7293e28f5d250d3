// Stand-in for WPF's System.Xaml assembly, for the stand-in host only: the interface that
// GeoDraftSheets.UI's generated TopoPlanControl code implements.
namespace System.Windows.Markup
{
    public interface IComponentConnector
    {
        void Connect(int connectionId, object target);
        void InitializeComponent();
    }
}
