/*
 * Extends LoginV30ViewModel with a device identifier, a RootingTableBasePath value and the paths
 * or URLs of script, stylesheet, billing-code and image assets for a login view.
 */
using Renvolia.WES.Web.V30.Models;

namespace Renvolia.WES.KonicaMinolta.V30.ViewModels
{
    public class KmLoginV30ViewModel : LoginV30ViewModel
    {
        public string DeviceId { get; set; }

        public string RootingTableBasePath { get; set; }

        public string JsFilePath { get; set; }
        public string JQueryFilePath { get; set; }
        public string CssFilePath { get; set; }

        public string JsBillingCodesFilePath { get; set; }

        public string CssBillingCodesFilePath { get; set; }

        public string SpriteUrl { get; set; }
        public string CardGifUrl { get; set; }
    }
}
