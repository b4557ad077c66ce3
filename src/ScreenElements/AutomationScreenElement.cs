/*
 * Wraps one UI Automation element as a rectangular obstacle for the positioning pass. As the
 * constructor and Apply fill them, Anchor holds x, GetLeft y, GetTop width and GetRight height,
 * and the positioning code reads them the same way.
 */
using Interop.UIAutomationClient;

namespace ScreenElements
{
  public class AutomationScreenElement : ScreenPositioning.IAnchorPosition
  {
    private int anchor;
    private int left;
    private int top;
    private int right;
    private IUIAutomationElement element;

    public int Anchor
    {
      get => this.anchor;
      set => this.anchor = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int GetLeft()
    {
      return this.left;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public void SetLeft(int value)
    {
      this.left = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int GetTop()
    {
      return this.top;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public void SetTop(int value)
    {
      this.top = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int GetRight()
    {
      return this.right;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public void SetRight(int value)
    {
      this.right = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    private IUIAutomationElement GetElement()
    {
      return this.element;
    }

    [System.Runtime.CompilerServices.SpecialName]
    private void SetElement(IUIAutomationElement value)
    {
      this.element = value;
    }

    /// <summary>
    /// Takes left, top, width and height and stores them in that slot order.
    /// </summary>
    public AutomationScreenElement(
      IUIAutomationElement ObjectIUIAutomationElement,
      int ObjectLeft,
      int ObjectTop,
      int ObjectWidth,
      int ObjectHeight)
    {
      this.Anchor = ObjectLeft;
      this.SetLeft(ObjectTop);
      this.SetTop(ObjectWidth);
      this.SetRight(ObjectHeight);
      this.SetElement(ObjectIUIAutomationElement);
    }

    /// <summary>
    /// Re-reads the current bounding rectangle, and the order matters: width uses the new Anchor
    /// and height uses the new top. Example: left 100, top 50, right 300, bottom 80 give Anchor
    /// 100, GetLeft 50, GetTop 200, GetRight 30.
    /// </summary>
    public void Apply()
    {
      this.Anchor = this.GetElement().CurrentBoundingRectangle.left;
      this.SetLeft(this.GetElement().CurrentBoundingRectangle.top);
      this.SetTop(this.GetElement().CurrentBoundingRectangle.right - this.Anchor);
      this.SetRight(this.GetElement().CurrentBoundingRectangle.bottom - this.GetLeft());
    }
  }
}
