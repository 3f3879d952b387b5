namespace ServiceCensusCore.RequestEntities
{
	/// <summary>
	/// The form of VNS/GetDTSRecordID: an address and the (global) ID of the field to find it in.
	/// </summary>
	public class DTSValueToMatch
	{
		public string value { get; set; }
		public int fieldGID { get; set; }
	}
}
