using Avalonia.Controls;
namespace LorneRa.App.Views { public partial class AboutView : UserControl { public AboutView() => InitializeComponent(); } }
