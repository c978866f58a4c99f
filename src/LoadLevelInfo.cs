/// <summary>
/// Names a level to load and a checkpoint id, which is -1 when none is given; the parameterless
/// form targets SplashScreen.
/// </summary>
public class LoadLevelInfo
{
	public ELevel level;
	public int checkpointId;

	public LoadLevelInfo()
	{
		level = ELevel.SplashScreen;
		checkpointId = -1;
	}

	public LoadLevelInfo(ELevel level)
	{
		this.level = level;
		checkpointId = -1;
	}

	public LoadLevelInfo(ELevel level, int checkpoint)
	{
		this.level = level;
		checkpointId = checkpoint;
	}
}
