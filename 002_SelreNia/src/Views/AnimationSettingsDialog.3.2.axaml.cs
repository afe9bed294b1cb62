using Avalonia.Controls;
namespace SelreNia.Views;

public partial class AnimationSettingsDialog : Window
{
}
