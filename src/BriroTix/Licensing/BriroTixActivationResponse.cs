namespace BriroTix.Licensing
{
	/// <summary>
	/// CheckKey sets IsSuccess only for a "Success" body, and ErrorMessage only for marked
	/// failures. It never sets IsExpired or IsTrial.
	/// </summary>
	public class BriroTixActivationResponse
	{
		private bool isSuccess;
		private bool isExpired;
		private bool isTrial;
		private string errorMessage;

		public bool IsSuccess {
			get { return isSuccess; }
			set { isSuccess = value; }
		}

		public bool IsExpired {
			get { return isExpired; }
			set { isExpired = value; }
		}

		public bool IsTrial {
			get { return isTrial; }
			set { isTrial = value; }
		}

		public string ErrorMessage {
			get { return errorMessage; }
			set { errorMessage = value; }
		}
	}
}
