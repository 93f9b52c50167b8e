using System.Windows;
using ObviRo.ViewModels;

namespace ObviRo.Views;

public partial class LicenseDialog : Window
{
    public LicenseDialog(LicenseViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The view model asks to close after a successful validation, from its command's
        // continuation.
        vm.OnCloseRequested = () => Dispatcher.Invoke(Close);
    }
}
