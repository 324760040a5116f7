using System;
using System.Windows;

namespace ImageViewer.UI.Extensions
{
    /// <summary>
    /// An extension of the viewer, declared in XAML with its view model bound. It is a Freezable
    /// so that, in the viewer's Extensions collection, its bindings see the viewer's data context.
    /// Each display asks every configured extension for its own overlay.
    /// </summary>
    public abstract class BaseImageViewerExtension : Freezable
    {
        public bool IsOverlayConfigured { get; protected set; }

        public abstract BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay);

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
    }
}
