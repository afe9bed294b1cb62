namespace SelreNia.Services { public class WebPanelServer { } }
namespace SelreNia.Services.BlackMagic { public class DeckLinkOutputService { } }
