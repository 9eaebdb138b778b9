// Stand-in for the Refractored.XamForms.PullToRefresh package (not served here): hands on to
// Xamarin.Forms' own RefreshView.
using System.Windows.Input;
using Xamarin.Forms;

namespace Refractored.XamForms.PullToRefresh
{
    public class PullToRefreshLayout : RefreshView
    {
        public ICommand RefreshCommand
        {
            get => Command;
            set => Command = value;
        }

        public bool IsPullToRefreshEnabled
        {
            get => IsEnabled;
            set => IsEnabled = value;
        }
    }
}
