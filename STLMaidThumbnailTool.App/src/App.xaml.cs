namespace STLMaidThumbnailTool.App;

public partial class App : System.Windows.Application
{
}
