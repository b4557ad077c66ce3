using System;

namespace BriroTix.Guards
{
	/// <summary>
	/// Run does nothing until Enable is called, and a nested Run during an action is dropped.
	/// </summary>
	public class ReentrancyGuard
	{
		private bool _isEnabled;
		private bool _isRunning;

		public void Enable()
		{
			_isEnabled = true;
		}

		public void Run(Action action)
		{
			if (!_isEnabled)
			{
				return;
			}

			if (_isRunning)
			{
				return;
			}

			_isRunning = true;
			try
			{
				action();
			}
			finally
			{
				_isRunning = false;
			}
		}
	}
}
