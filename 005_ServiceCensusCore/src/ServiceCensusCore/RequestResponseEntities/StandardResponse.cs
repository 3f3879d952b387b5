using Newtonsoft.Json;

namespace ServiceCensusCore.RequestResponseEntities
{
	/// <summary>
	/// The answer of an action: whether it worked, where to go next and a message. MVC sends an object an
	/// action returns as its ToString(), which gives this as JSON.
	/// </summary>
	public class StandardResponse
	{
		public bool Result { get; set; }
		public string Redirect { get; set; }
		public string Message { get; set; }

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this);
		}
	}
}
