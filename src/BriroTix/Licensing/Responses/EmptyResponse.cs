namespace BriroTix.Licensing.Responses
{
   /// <summary>
   /// Declares no properties, so System.Text.Json ignores every field when reading into it.
   /// </summary>
   public class EmptyResponse
    {
    }
}
