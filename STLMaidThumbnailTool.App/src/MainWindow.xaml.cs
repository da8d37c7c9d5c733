namespace STLMaidThumbnailTool.App;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The view model reads the registry while it is being constructed, before the window is
        // shown.
        DataContext = new MainViewModel();
    }
}
