namespace BriroTixWu.Requests
{
	/// <summary>
	/// Has no members, so a request of this type carries no fields.
	/// </summary>
	public class EmptyRequest
	{
	}
}
