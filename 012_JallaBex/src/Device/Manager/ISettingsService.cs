using System.ServiceModel;

namespace JallaBex.Device.Manager
{
	/// <summary>
	///     The settings service contract.
	/// </summary>
	[ServiceContract]
	public interface ISettingsService
	{
		/// <summary>
		///     Loads the settings.
		/// </summary>
		/// <returns>
		///     The settings.
		/// </returns>
		[OperationContract]
		Settings Load();

		/// <summary>
		///     Saves the settings.
		/// </summary>
		/// <param name="settings">
		///     The settings.
		/// </param>
		[OperationContract]
		void Save(Settings settings);

		/// <summary>
		///     Sets the culture.
		/// </summary>
		/// <param name="name">
		///     The name of the culture.
		/// </param>
		[OperationContract]
		void SetCulture(string name);
	}
}
