/// <summary>
/// A path contract with one Build method that takes a full-rebuild flag.
/// </summary>
public interface Ferr2D_IPath {
	void Build(bool aFullRebuild);
}
