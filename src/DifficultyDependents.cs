/*
 * Pairs a normal value and a hard value of one type and picks one by difficulty. The serializable
 * subclasses fix that type so the pairs can be stored as fields.
 */
using System;
using CodeStage.AntiCheat.ObscuredTypes;

public class DifficultyDependent<Type>
{
	public Type normal;
	public Type hard;

	public Type Get()
	{
		// Without a game mode the Normal value is used.
		return Get(Singletons.gameMode != null ? Singletons.gameMode.difficulty : EDifficulty.Normal);
	}

	public Type Get(EDifficulty difficulty)
	{
		// Any difficulty other than Hard yields normal.
		switch (difficulty)
		{
		case EDifficulty.Hard:
			return hard;
		default:
			return normal;
		}
	}
}

[Serializable]
public class DifficultyDependentBool : DifficultyDependent<bool>
{
}

[Serializable]
public class DifficultyDependentInt : DifficultyDependent<int>
{
}

[Serializable]
public class DifficultyDependentFloat : DifficultyDependent<float>
{
}

[Serializable]
public class DifficultyDependentMinMax : DifficultyDependent<MinMax>
{
}

[Serializable]
public class DifficultyDependentMinMaxInt : DifficultyDependent<MinMaxInt>
{
}
