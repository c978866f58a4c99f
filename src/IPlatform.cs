/// <summary>
/// A platform contract to initialise, report network connection and report focus state.
/// </summary>
public interface IPlatform {
	void Init();
	bool HasNetworkConnection();
	EApplicationFocusState GetFocusState();
}
