using System.Text.Json.Serialization;
using BriroTix.WebData;

namespace BriroTixWu.Responses
{
	public class StateResponse : BaseResponse
	{
		private string state;

		[JsonPropertyName ("state")]
		public string State {
			get { return state; }
			set { this.state = value; }
		}

		/// <summary>
		/// State comes first, so a null State gives a leading comma.
		/// </summary>
		public override string ToString ()
		{
			return State + "," + base.ToString ();
		}
	}
}
