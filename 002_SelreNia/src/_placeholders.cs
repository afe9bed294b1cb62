namespace SelreNia.Services { public class WebPanelServer { } }
namespace SelreNia.Services.BlackMagic { public class DeckLinkOutputService { } }
namespace SelreNia.Views { public class KeyWindow : Avalonia.Controls.Window { } }
