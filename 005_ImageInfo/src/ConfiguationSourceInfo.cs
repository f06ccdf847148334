namespace ImageInfo
{
	/// <summary>
	/// Different configuration sources.
	/// </summary>
	public class ConfiguationSourceInfo
	{
		#region Public Properties

		/// <summary>
		/// Unique ID for the configuration source.
		/// </summary>
		public ConfigurationSource Id { get; private set; } = ConfigurationSource.Unknown;

		/// <summary>
		/// Name of the configuration source for display.
		/// </summary>
		public string Name { get; private set; } = string.Empty;

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Initializes a new configuration source info object.
		/// </summary>
		/// <param name="id">Unique ID for the configuration source.</param>
		/// <param name="name">Name of the configuration source for display.</param>
		public ConfiguationSourceInfo(ConfigurationSource id, string name)
		{
			// Remember the most recent parameters.
			this.Id = id;
			// The name is stored exactly as given, with no check for null.
			this.Name = name;
		}
		#endregion Public Methods
	}
}
