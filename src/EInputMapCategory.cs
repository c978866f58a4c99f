/// <summary>
/// Two input map categories: Default (0) and Menus (1).
/// </summary>
public enum EInputMapCategory {
	Default,
	Menus
}
