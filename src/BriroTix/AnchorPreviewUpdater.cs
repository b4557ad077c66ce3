/*
 * Receives where an anchor was dropped and whether its always-on preview may show, from the
 * anchor's drag handling (AnchorItem.PreviewableUpdate).
 */
namespace BriroTix
{
    public class AnchorPreviewUpdater
    {
        public int VirtualX { get; private set; }
        public int VirtualY { get; private set; }
        public int DropVirtualX { get; private set; }
        public int DropVirtualY { get; private set; }
        public bool AllTheTimeVisible { get; private set; }

        public void SetVirtualX(int value) => VirtualX = value;

        public void SetVirtualY(int value) => VirtualY = value;

        public void SetDropVirtualX(int value) => DropVirtualX = value;

        public void SetDropVirtualY(int value) => DropVirtualY = value;

        public void SetAllTheTimeVisibility(bool value) => AllTheTimeVisible = value;
    }
}
