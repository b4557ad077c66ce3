namespace w4Ti
{
    /// <summary>
    /// An on-screen UI Automation element used as an obstacle. It holds the bounds read at creation
    /// and rereads them on request.
    /// </summary>
    public class f4TI : E4ZH.m4ZJ
    {
        #region Private member variables

        /// <summary>
        ///     our control's upper left corner's x-coordinate
        /// </summary>
        private int left;

        /// <summary>
        ///     our control's upper left corner's y-coordinate
        /// </summary>
        private int top;

        /// <summary>
        ///     our control's width
        /// </summary>
        private int width;

        /// <summary>
        ///     our control's height
        /// </summary>
        private int height;

        #endregion


        #region Public member methods

        public int A41d() => left;


        public void C418(int value)
        {
            left = value;
        }


        public int C41C() => top;


        public void V41v(int value)
        {
            top = value;
        }


        public int K41B() => width;


        public void u41r(int value)
        {
            width = value;
        }


        public int I41u() => height;


        public void g41Q(int value)
        {
            height = value;
        }

        #endregion


        #region Private member methods

        private Interop.UIAutomationClient.IUIAutomationElement element;


        private Interop.UIAutomationClient.IUIAutomationElement GetElement() => element;


        private void SetElement(Interop.UIAutomationClient.IUIAutomationElement value)
        {
            element = value;
        }


        #endregion


        /// <summary>
        /// Takes bounds already read by the caller, so construction makes no further automation
        /// call.
        /// </summary>
        public f4TI(Interop.UIAutomationClient.IUIAutomationElement automationElement, int x, int y, int elementWidth, int elementHeight)
        {
            C418(x);
            V41v(y);
            u41r(elementWidth);
            g41Q(elementHeight);
            SetElement(automationElement);
        }
        
        /// <summary>
        /// Rereads the live bounding rectangle. Width and height come from the right and bottom
        /// edges minus the new left and top, so left 100 and right 350 give width 250.
        /// </summary>
        public void v41V()
        {
            C418(GetElement().CurrentBoundingRectangle.left);
            V41v(GetElement().CurrentBoundingRectangle.top);
            u41r(GetElement().CurrentBoundingRectangle.right - A41d());
            g41Q(GetElement().CurrentBoundingRectangle.bottom - C41C());
        }
    }
}
