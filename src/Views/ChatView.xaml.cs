using System.Collections.Specialized;
using System.Windows.Controls;

namespace ObviRo.Views;

public partial class ChatView : UserControl
{
    public ChatView()
    {
        InitializeComponent();
        // Keep the newest message in view.
        ((INotifyCollectionChanged)MessageList.Items).CollectionChanged += (_, _) => MessageScroll.ScrollToEnd();
    }
}
