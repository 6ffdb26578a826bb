/*
 * Holds one hop of the setup-mode path: a display name plus inbound and outbound link-quality
 * text; the two quality values raise change notifications when set, Name does not.
 */
using Fenrevel.Wpf;

#pragma warning disable 8618

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    class PathNode : BindableBase
    {
        public string Name { get; set; }

        private string _linkQuality;
        public string LinkQuality
        {
            get => _linkQuality;
            set => SetProperty(ref _linkQuality, value);
        }

        private string _outQuality;
        public string OutLinkQuality
        {
            get => _outQuality;
            set => SetProperty(ref _outQuality, value);
        }
    }
}
