using System;
using WMForms = System.Windows.Forms;

namespace BriroTix.UI.Features.HoverPreview
{
    /// <summary>
    /// Represents a form that lets mouse input pass through to the windows beneath it.
    /// </summary>
    internal class HoverCropRectPreviewForm : WMForms.Form
    {
        protected override void WndProc(ref WMForms.Message message)
        {
            // Answering every hit test as transparent sends mouse input to the window beneath. The
            // base handler never sees this message.
            if (message.Msg == 0x84) // WM_NCHITTEST
            {
                message.Result = new IntPtr(-1); // HTTRANSPARENT

                return;
            }

            base.WndProc(ref message);
        }
    }
}
