using fi.zenleren.EMVLumoCore;

/// <summary>
/// One parameter file of the configuration: its name on the download server, its contents and
/// how fresh the stored copy is. A new entry counts as stale, so it is fetched when asked.
/// </summary>
internal sealed class ParameterEntry
{
	internal enum ParameterStatus { OK, DUMMY, INVALID, DOTHIS, FILE_OK }

	private Configuration.EMVLumoParameterType parameterType;
	private string masterFileName = string.Empty;
	private ParameterStatus status = ParameterStatus.DUMMY;

	public ParameterEntry(Configuration.EMVLumoParameterType type)
	{
		parameterType = type;
	}

	public void SetParameter(string masterFileName) { this.masterFileName = masterFileName ?? string.Empty; }
	public string MasterFileName { get { return masterFileName; } }
	public string RequestFileName { get { return masterFileName; } }
	public byte[] ParamData { get; set; }
	public ParameterStatus ParamStatus { get { return status; } }
	public void SetParameterStatus(ParameterStatus s) { status = s; }
}
