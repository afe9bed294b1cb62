namespace SelreNia.Views { public class KeyWindow : Avalonia.Controls.Window { } }
