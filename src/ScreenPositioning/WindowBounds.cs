using System;

namespace ScreenPositioning
{
	public class WindowBounds : ScreenPositioning.IAnchorPosition
	{
		private int left;

		private int top;

		private int width;

		private int height;

		private IntPtr handle;

		public int GetLeft()
		{
			return this.left;
		}

		public void SetLeft(int value)
		{
			this.left = value;
		}

		public int GetTop()
		{
			return this.top;
		}

		public void SetTop(int value)
		{
			this.top = value;
		}

		public int GetWidth()
		{
			return this.width;
		}

		public void SetWidth(int value)
		{
			this.width = value;
		}

		public int GetHeight()
		{
			return this.height;
		}

		public void SetHeight(int value)
		{
			this.height = value;
		}

		public IntPtr GetHandle()
		{
			return this.handle;
		}

		private void SetHandle(IntPtr value)
		{
			this.handle = value;
		}

		public WindowBounds(IntPtr handle)
		{
			this.SetHandle(handle);
		}

		/// <summary>
		/// Stored values only change when this runs. The handle is fixed at construction.
		/// </summary>
		public void UpdateBounds()
		{
			Interop2.NativeMethods.NativeRect rect = default(Interop2.NativeMethods.NativeRect);
			Interop2.NativeMethods.GetWindowRect(this.GetHandle(), ref rect);
			this.SetLeft(rect.Left);
			this.SetTop(rect.Top);
			// Right and Bottom are edge coordinates, not sizes, so size is their difference: Left
			// 100 and Right 900 give width 800.
			this.SetWidth(rect.Right - rect.Left);
			this.SetHeight(rect.Bottom - rect.Top);
		}

		// As an obstacle of the anchor engine: Anchor is x, GetLeft y, GetTop width, GetRight height.
		int ScreenPositioning.IAnchorPosition.Anchor { get => this.GetLeft(); set => this.SetLeft(value); }

		int ScreenPositioning.IAnchorPosition.GetLeft() => this.GetTop();

		void ScreenPositioning.IAnchorPosition.SetLeft(int value) => this.SetTop(value);

		int ScreenPositioning.IAnchorPosition.GetTop() => this.GetWidth();

		int ScreenPositioning.IAnchorPosition.GetRight() => this.GetHeight();

		void ScreenPositioning.IAnchorPosition.Apply() => this.UpdateBounds();
	}
}
