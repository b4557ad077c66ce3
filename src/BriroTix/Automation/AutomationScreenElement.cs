using Interop.UIAutomationClient;
using Mono;

namespace BriroTix.Automation
{
    /// <summary>
    /// Obstacle built from a UI Automation element: a rectangle as x, y, width and height,
    /// refreshed from CurrentBoundingRectangle by zovV.
    /// </summary>
    public class AutomationScreenElement : eonn
    {
        private int x;
        private int y;
        private int width;
        private int height;
        private IUIAutomationElement element;
        public int novf() { return x; }
        public void jovB(int value) { x = value; }
        public int Nov8() { return y; }
        public void uovH(int value) { y = value; }
        public int dovK() { return width; }
        public void Covy(int value) { width = value; }
        public int Lovu() { return height; }
        public void Qov0(int value) { height = value; }

        private IUIAutomationElement GetElement() { return element; }
        private void SetElement(IUIAutomationElement value) { element = value; }
        #region Constructor
        public AutomationScreenElement(IUIAutomationElement automationElement, int left, int top, int elementWidth, int elementHeight)
        {
            jovB(left);
            uovH(top);
            Covy(elementWidth);
            Qov0(elementHeight);
            SetElement(automationElement);
        }
        #endregion

        #region Implementation of ZwgglehwndsCommonObjects
        // Get the latest values of the properties of this class.
        public void zovV()
        {
            // Each property access is a new read. Width and height use the x and y just stored, so
            // a right of 300 with a left of 100 gives width 200.
            jovB(GetElement().CurrentBoundingRectangle.left);
            uovH(GetElement().CurrentBoundingRectangle.top);
            Covy(GetElement().CurrentBoundingRectangle.right - novf());
            Qov0(GetElement().CurrentBoundingRectangle.bottom - Nov8());
        }
        #endregion
	}
}
